/*
 * License states as fixed numbers 0 to 6, so a numeric status casts straight to a member. Other
 * numbers give unnamed values.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    // Properties copied from http://go.microsoft.com/fwlink/?linkid=850261.
    public enum WindowsLicenseStatus
    {
        Unlicensed = 0,
        Licensed = 1,
        OobGracePeriod = 2,
        OotGracePeriod = 3,
        NonGenuineGracePeriod = 4,
        Notification = 5,
        ExtendedGracePeriod = 6,
    }
}
