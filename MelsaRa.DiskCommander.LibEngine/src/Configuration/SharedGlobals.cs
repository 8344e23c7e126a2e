using System.Collections.ObjectModel;
using System.Diagnostics;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskCommander.LibEngine.Configuration
{
	/// <summary>
	/// The product's fixed values: its name, identity, icon, languages and web pages.
	/// </summary>
	public static class SharedGlobals
	{
		private const string ApplicationName = "ALRITRA DiskCommander";

		public static string HomePageURI => "https://www.melsara.com/";

		private static string ProductPageURI => HomePageURI + "diskcommander/";

		private static string BuyNowURI => ProductPageURI + "buy/";

		/// <summary>The product name with its edition, as titles and reports show it.</summary>
		public static string ApplicationNameFull => ApplicationName + Edition.DisplayNameSuffix;

		/// <summary>Identifies the product to the licence client.</summary>
		public static readonly Guid ProductID = new Guid("f47200f1-2ac8-4f9f-baa2-6d57362ee674");

		/// <summary>The application icon, as a pack URI of the program's resources.</summary>
		public const string ApplicationIcon = "pack://application:,,,/Resources/appicon.ico";

		/// <summary>The languages of the user interface besides the system's.</summary>
		public static readonly ReadOnlyCollection<string> Localizations = new(["en", "de", "fr"]);

		public static void OpenHomePage() => OpenInBrowser(HomePageURI);

		public static void OpenProductPage() => OpenInBrowser(ProductPageURI);

		public static void OpenBuyNow() => OpenInBrowser(BuyNowURI);

		private static void OpenInBrowser(string uri)
		{
			try
			{
				using var _ = Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
			}
			catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
			{
				Internals.Log?.Warning(ex, "The page {0} could not be opened", uri);
			}
		}
	}
}
