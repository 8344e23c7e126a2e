using System.Security.Principal;

namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// BitLocker protection status for a volume. From
/// <c>Win32_EncryptableVolume.ProtectionStatus</c>.
///   <list type="bullet">
///     <item><description><see cref="Off"/> — Protection Off (status 0).</description></item>
///     <item><description><see cref="On"/>  — Protection On (status 1).</description></item>
///     <item><description><see cref="Unknown"/> — state could not be determined.</description></item>
///   </list>
/// </summary>
public enum BitLockerProtectionStatus
{
    /// <summary>Protection off (suspended).</summary>
    Off,

    /// <summary>Protection on.</summary>
    On,

    /// <summary>State could not be determined.</summary>
    Unknown,
}

/// <summary>
/// BitLocker conversion (encryption) state for a volume. From
/// <c>Win32_EncryptableVolume.ConversionStatus</c>.
/// </summary>
public enum BitLockerConversionStatus
{
    /// <summary>The volume is not encrypted.</summary>
    FullyDecrypted,

    /// <summary>The volume is encrypted.</summary>
    FullyEncrypted,

    /// <summary>Mid-encryption (Encryption In Progress).</summary>
    EncryptionInProgress,

    /// <summary>Mid-decryption (Decryption In Progress).</summary>
    DecryptionInProgress,

    /// <summary>Encryption paused.</summary>
    EncryptionPaused,

    /// <summary>Decryption paused.</summary>
    DecryptionPaused,
}

/// <summary>
/// BitLocker encryption method. From <c>Win32_EncryptableVolume.EncryptionMethod</c>.
/// </summary>
public enum BitLockerEncryptionMethod
{
    /// <summary>No encryption method.</summary>
    None,

    /// <summary>AES 128-bit with Elephant diffuser.</summary>
    Aes128WithDiffuser,

    /// <summary>AES 256-bit with Elephant diffuser.</summary>
    Aes256WithDiffuser,

    /// <summary>AES 128-bit.</summary>
    Aes128,

    /// <summary>AES 256-bit.</summary>
    Aes256,

    /// <summary>Hardware-based encryption.</summary>
    HardwareEncryption,

    /// <summary>XTS-AES 128-bit.</summary>
    XtsAes128,

    /// <summary>XTS-AES 256-bit.</summary>
    XtsAes256,
}

/// <summary>
/// BitLocker state of a volume as shown by the Windows shell.
/// </summary>
public enum BitLockerShellState
{
    /// <summary>The volume cannot be encrypted.</summary>
    NotEncryptable = 0,

    /// <summary>BitLocker on.</summary>
    On = 1,

    /// <summary>BitLocker off.</summary>
    Off = 2,

    /// <summary>Encryption in progress.</summary>
    Encrypting = 3,

    /// <summary>Decryption in progress.</summary>
    Decrypting = 4,

    /// <summary>Protection suspended.</summary>
    Suspended = 5,

    /// <summary>The volume is locked.</summary>
    Locked = 6,

    /// <summary>Encryption waiting for activation.</summary>
    WaitingForActivation = 8,
}
