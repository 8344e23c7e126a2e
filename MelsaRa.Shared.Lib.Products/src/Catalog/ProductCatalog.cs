using MelsaRa.Shared.Lib.Products;

namespace MelsaRa.Shared.Lib.Products.Catalog;

/// <summary>One product of the family: its id, name, Go-ID of its web page (0: none) and program file.</summary>
public sealed class ProductCatalogEntry
{
    public ProductCatalogEntry(string id, string productName, int goID, string executableName)
    {
        Id = id;
        ProductName = productName;
        GoID = goID;
        Tool = new ToolDefinition(id, productName, executableName);
    }

    public string Id { get; }

    public string ProductName { get; }

    /// <summary>The Go-ID of the product's web page; 0 when it has none.</summary>
    public int GoID { get; }

    /// <summary>The product as a tool that a host program installs and starts.</summary>
    public ToolDefinition Tool { get; }

    /// <summary>The product's web page, tagged with the program that links to it; null without Go-ID.</summary>
    public Uri? PageUri(string campaign) =>
        GoID > 0 ? new Uri($"https://www.melsara.com/go/{GoID}?ref={Uri.EscapeDataString(campaign)}") : null;

    public override string ToString() => ProductName;
}

/// <summary>The products of the family that the programs offer and link to.</summary>
public static class ProductCatalog
{
    public static readonly ProductCatalogEntry CheckAndRepair = new("CheckAndRepair", "ALRITRA CheckAndRepair", 91712, "CheckAndRepair.exe");
    public static readonly ProductCatalogEntry DiskImage = new("DiskImage", "ALRITRA DiskImage", 91100, "DiskImage.exe");
    public static readonly ProductCatalogEntry DiskRecovery = new("DiskRecovery", "ALRITRA DiskRecovery", 91200, "DiskRecovery.exe");
    public static readonly ProductCatalogEntry Defrag = new("Defrag", "ALRITRA Defrag", 91300, "Defrag.exe");
    public static readonly ProductCatalogEntry SafeErase = new("SafeErase", "ALRITRA SafeErase", 91400, "SafeErase.exe");
    public static readonly ProductCatalogEntry AppBuster = new("AppBuster", "ALRITRA AppBuster", 91500, "AppBuster.exe");
    public static readonly ProductCatalogEntry ShutUp10 = new("ShutUp10", "ALRITRA ShutUp10", 91600, "ShutUp10.exe");
    public static readonly ProductCatalogEntry Syspectr = new("Syspectr", "ALRITRA Syspectr", 91800, "Syspectr.exe");

    // Companion tools that the host programs install and start; they have no page of their own.
    public static readonly ProductCatalogEntry SystemCleaner = new("SystemCleaner", "ALRITRA SystemCleaner", 0, "SystemCleaner.exe");
    public static readonly ProductCatalogEntry VisualDisk = new("VisualDisk", "ALRITRA VisualDisk", 0, "VisualDisk.exe");
    public static readonly ProductCatalogEntry DriveLED = new("DriveLED", "ALRITRA DriveLED", 0, "DriveLED.exe");
}
