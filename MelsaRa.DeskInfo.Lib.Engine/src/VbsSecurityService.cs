/*
 * Services numbered 1 to 7, so 0, the default of an unset value, has no member. A numeric code in
 * range casts straight to its member.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum VbsSecurityService
    {
        CredentialGuard = 1,
        HypervisorEnforcedCodeIntegrity = 2,
        SecureLaunch = 3,
        SmmFirmwareMeasurement = 4,
        KernelModeHardwareEnforcedStackProtection = 5,
        KernelModeHardwareEnforcedStackProtectionAudit = 6,
        HypervisorEnforcedPagingTranslation = 7,
    }
}
