namespace MelsaRa.ShellConfig.Lib
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;

    using MelsaRa.ValnoLio.Offline;
    using MelsaRa.ValnoLio.Offline.Target;

    /// <summary>
    /// The Windows installations on the attached drives (other than the running one), read from
    /// their own SOFTWARE and SYSTEM hives: build, edition, installation type, install date and the
    /// drive letters they assign.
    /// </summary>
    public sealed class TargetSystem
    {
        #region Fields

        private const string Source = "TargetSystem";

        private const string CurrentVersionKey = @"Microsoft\Windows NT\CurrentVersion";

        private const string DosDevices = @"\DosDevices\";

        /// <summary>A GPT partition's entry starts with these bytes, followed by the partition GUID.</summary>
        private static readonly byte[] GptPrefix = Encoding.ASCII.GetBytes("DMIO:ID:");

        #endregion

        #region Properties

        public List<WindowsInstallation> WindowsList { get; } = new List<WindowsInstallation>();

        #endregion

        #region Methods

        /// <summary>
        /// Reads every installation that <see cref="TargetRoot.FindInstallations"/> finds; one whose
        /// hives cannot be read is reported and left out.
        /// </summary>
        public void Scan()
        {
            WindowsList.Clear();

            foreach(var windows in TargetRoot.FindInstallations())
            {
                try
                {
                    WindowsList.Add(Read(windows));
                }
                catch(Exception exception) when(exception is IOException || exception is InvalidDataException || exception is UnauthorizedAccessException)
                {
                    Diagnostics.Write(Diagnostics.Severity.Error, Source, windows + " cannot be read: " + exception.Message, exception);
                }
            }
        }

        private static WindowsInstallation Read(string windows)
        {
            var config = Path.Combine(windows, "System32", "config");
            var warnings = new List<string>();
            var software = HiveFile.Load(Path.Combine(config, "SOFTWARE"), warnings, "SOFTWARE hive", "the installation is incomplete.", "Another program holds it open.");
            var system = HiveFile.Load(Path.Combine(config, "SYSTEM"), warnings, "SYSTEM hive", "the installation is incomplete.", "Another program holds it open.");
            foreach(var warning in warnings)
            {
                Diagnostics.Write(Diagnostics.Severity.Warning, Source, windows + ": " + warning);
            }

            var version = software.GetKey(CurrentVersionKey)?.Values ?? new List<Registry.Abstractions.KeyValue>();
            string? Text(string name) => version.FirstOrDefault(value => value.ValueName.Equals(name, StringComparison.OrdinalIgnoreCase))?.ValueData;

            // CurrentBuild with the update revision (UBR), when there is one: 19045.3803.
            var build = Text("CurrentBuild") ?? Text("CurrentBuildNumber") ?? "?";
            if(Text("UBR") is { } revision)
            {
                build += "." + revision;
            }

            // InstallDate: seconds since 1970, UTC.
            var installed = long.TryParse(Text("InstallDate"), NumberStyles.None, CultureInfo.InvariantCulture, out var seconds)
                                ? DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime
                                : DateTime.MinValue;

            var mounted = new List<MountedDevice>();
            foreach(var value in system.GetKey("MountedDevices")?.Values ?? new List<Registry.Abstractions.KeyValue>())
            {
                if(value.ValueName.StartsWith(DosDevices, StringComparison.OrdinalIgnoreCase))
                {
                    mounted.Add(Decode(value.ValueName.Substring(DosDevices.Length), value.ValueDataRaw));
                }
            }

            return new WindowsInstallation(windows, build, Text("EditionID") ?? "?", Text("InstallationType") ?? "?", installed,
                                           mounted.OrderBy(device => device.MountPoint, StringComparer.OrdinalIgnoreCase).ToList());
        }

        /// <summary>
        /// A MountedDevices entry: 12 bytes are an MBR disk signature and the partition's byte
        /// offset, "DMIO:ID:" and 16 bytes a GPT partition GUID, anything else a device path in UTF-16.
        /// </summary>
        private static MountedDevice Decode(string mountPoint, byte[] data)
        {
            if(data.Length == 12)
            {
                return new MountedDevice(mountPoint, MountedDeviceType.Mbr,
                                         "disk " + BitConverter.ToUInt32(data, 0).ToString("X8", CultureInfo.InvariantCulture) + ", offset " + BitConverter.ToUInt64(data, 4).ToString(CultureInfo.InvariantCulture));
            }

            if(data.Length == GptPrefix.Length + 16 && data.AsSpan(0, GptPrefix.Length).SequenceEqual(GptPrefix))
            {
                return new MountedDevice(mountPoint, MountedDeviceType.Gpt, new Guid(data.AsSpan(GptPrefix.Length)).ToString("B"));
            }

            return new MountedDevice(mountPoint, MountedDeviceType.Device, Encoding.Unicode.GetString(data, 0, data.Length - data.Length % 2).TrimEnd('\0'));
        }

        #endregion
    }

    /// <summary>An installation: its Windows folder, build, edition, installation type (Client, Server, ...), install
    /// date (UTC) and the drive letters it assigns.</summary>
    public sealed class WindowsInstallation
    {
        internal WindowsInstallation(string fullpath, string build, string edition, string installationType, DateTime installDateTime, IReadOnlyList<MountedDevice> mountedDevices)
        {
            Fullpath = fullpath;
            Build = build;
            Edition = edition;
            InstallationType = installationType;
            InstallDateTime = installDateTime;
            MountedDevices = mountedDevices;
        }

        public string Fullpath { get; }

        public string Build { get; }

        public string Edition { get; }

        public string InstallationType { get; }

        public DateTime InstallDateTime { get; }

        public IReadOnlyList<MountedDevice> MountedDevices { get; }
    }

    /// <summary>How a MountedDevices entry names its partition.</summary>
    public enum MountedDeviceType
    {
        /// <summary>MBR disk signature and partition offset.</summary>
        Mbr,

        /// <summary>GPT partition GUID.</summary>
        Gpt,

        /// <summary>A device path (removable media, for example).</summary>
        Device
    }

    /// <summary>A drive letter an installation assigns (C:) and the partition it assigns it to.</summary>
    public sealed class MountedDevice
    {
        internal MountedDevice(string mountPoint, MountedDeviceType type, string partitionIdentity)
        {
            MountPoint = mountPoint;
            Type = type;
            PartitionIdentity = partitionIdentity;
        }

        public string MountPoint { get; }

        public MountedDeviceType Type { get; }

        public string PartitionIdentity { get; }
    }
}
