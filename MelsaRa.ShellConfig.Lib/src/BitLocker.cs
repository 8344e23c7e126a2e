namespace MelsaRa.ShellConfig.Lib
{
    using System;
    using System.Collections.Generic;
    using System.Management;

    using MelsaRa.DeskInfo.Lib.Engine;

    /// <summary>
    /// The encryptable volumes (WMI Win32_EncryptableVolume, administrators only), with their
    /// protection status and key protectors.
    /// </summary>
    public sealed class BitLocker
    {
        #region Fields

        private const string VolumeEncryptionNamespace = @"root\CIMV2\Security\MicrosoftVolumeEncryption";

        #endregion

        #region Properties

        public List<BitLockerDrive> Drives { get; } = new List<BitLockerDrive>();

        #endregion

        #region Methods

        public void Scan()
        {
            // Each scan replaces the list; a query that throws partway leaves only the volumes
            // read so far.
            Drives.Clear();

            foreach(var volume in Wmi.Query(VolumeEncryptionNamespace, "SELECT * FROM Win32_EncryptableVolume"))
            {
                var deviceId = Wmi.Text(volume, "DeviceID") ?? "?";
                // Any value other than 0 or 1 maps to Unknown.
                var status = Wmi.Number(volume, "ProtectionStatus") switch
                {
                    0 => BitLockerProtectionStatus.Off,
                    1 => BitLockerProtectionStatus.On,
                    _ => BitLockerProtectionStatus.Unknown
                };

                // KeyProtectorType 0 lists the protectors of every type.
                var ids = Invoke(volume, "GetKeyProtectors", "KeyProtectorType", 0u)?["VolumeKeyProtectorID"] as string[] ?? Array.Empty<string>();
                // Case-insensitive keys let GetKeyProtectorType find an ID whatever its casing.
                var types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach(var id in ids)
                {
                    var type = Invoke(volume, "GetKeyProtectorType", "VolumeKeyProtectorID", id);
                    // A failed lookup still records an entry, so every listed ID has a type.
                    types[id] = type == null ? "unknown" : ProtectorTypeName(Wmi.Number(type, "KeyProtectorType"));
                }

                // Volumes without a drive letter are shown by their DeviceID.
                Drives.Add(new BitLockerDrive(Wmi.Text(volume, "DriveLetter") ?? deviceId, status, ids, types));
            }
        }

        /// <summary>
        /// Calls a method of the volume; null when the method reports a failure (a nonzero
        /// ReturnValue).
        /// </summary>
        private static ManagementBaseObject? Invoke(ManagementObject volume, string method, string parameter, object value)
        {
            // Only the argument object is disposed here; the returned result belongs to the
            // caller.
            using(var arguments = volume.GetMethodParameters(method))
            {
                arguments[parameter] = value;
                var result = volume.InvokeMethod(method, arguments, null);
                return Wmi.Number(result, "ReturnValue") == 0 ? result : null;
            }
        }

        /// <summary>
        /// These are the KeyProtectorType numbers of Win32_EncryptableVolume; 0 and anything
        /// unlisted give "unknown".
        /// </summary>
        private static string ProtectorTypeName(long type)
        {
            return type switch
            {
                1 => "TPM",
                2 => "external key",
                3 => "numerical password",
                4 => "TPM and PIN",
                5 => "TPM and startup key",
                6 => "TPM, PIN and startup key",
                7 => "public key",
                8 => "passphrase",
                9 => "TPM certificate",
                10 => "CNG protector",
                _ => "unknown"
            };
        }

        #endregion
    }

    /// <summary>An encryptable volume: its drive letter (or volume name), protection status and key protectors.</summary>
    public sealed class BitLockerDrive
    {
        private readonly IReadOnlyDictionary<string, string> _protectorTypes;

        internal BitLockerDrive(string displayInfo, BitLockerProtectionStatus status, IReadOnlyList<string> keyProtectorIds, IReadOnlyDictionary<string, string> protectorTypes)
        {
            DisplayInfo = displayInfo;
            Status = status;
            KeyProtectorIDs = keyProtectorIds;
            _protectorTypes = protectorTypes;
        }

        public string DisplayInfo { get; }

        public BitLockerProtectionStatus Status { get; }

        public IReadOnlyList<string> KeyProtectorIDs { get; }

        /// <summary>The kind of the key protector with this ID (TPM, numerical password, ...).</summary>
        public string GetKeyProtectorType(string keyProtectorId)
        {
            return _protectorTypes.TryGetValue(keyProtectorId, out var type) ? type : "unknown";
        }
    }
}
