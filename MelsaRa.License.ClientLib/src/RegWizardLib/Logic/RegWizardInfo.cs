using MelsaRa.License.ClientLib;

namespace MelsaRa.License.RegWizardLib.Logic;

/// <summary>What the registration wizard shows and offers for one product.</summary>
public class RegWizardInfo
{
    public RegWizardInfo(ClientLicense license)
    {
        License = license ?? throw new ArgumentNullException(nameof(license));
    }

    /// <summary>The licence the wizard activates.</summary>
    public ClientLicense License { get; }

    /// <summary>Opens the shop; without it no "buy now" is offered.</summary>
    public Action? BuyNowCallback { get; set; }

    /// <summary>Opens the product's home page; without it no link is offered.</summary>
    public Action? OpenHomePageCallback { get; set; }

    /// <summary>Pack URI of the product's icon.</summary>
    public string? ProductIcon { get; set; }

    public string? ProductName { get; set; }

    public Version? ProductVersion { get; set; }

    /// <summary>No trial licence is offered.</summary>
    public bool NoTrial { get; set; }
}
