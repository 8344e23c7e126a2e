using System.Globalization;

namespace MelsaRa.DiskCommander.WinApp.Logic
{
    /// <summary>The culture the program shows its texts in.</summary>
    internal static class DiskCommanderCultureInfo
    {
        public static CultureInfo GetUICulture() =>
            MelsaRa.DiskCommander.WinApp.Properties.Resources.Culture ?? CultureInfo.CurrentUICulture;
    }
}
