/*
 * Properties numbered 1 to 8, so 0, the default of an unset value, has no member. Numeric codes in
 * range cast straight to members.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum VbsSecurityProperty
    {
        BaseVirtualizationSupport = 1,
        SecureBoot = 2,
        DmaProtection = 3,
        SecureMemoryOverwrite = 4,
        UefiCodeReadonly = 5,
        SmmSecurityMitigations = 6,
        ModeBasedExecutionControl = 7,
        ApicVirtualization = 8,
    }
}
