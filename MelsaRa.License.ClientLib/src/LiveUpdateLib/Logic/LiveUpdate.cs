using LicenseServer;
using MelsaRa.License.ClientLib;
using MelsaRa.License.SharedLib.Data;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.License.LiveUpdateLib.Logic;

/// <summary>
/// The licence-bound check for a new version: the licence server is asked whether a newer version
/// is offered for the product and licence. The result of the last check is kept in
/// <see cref="LastCheck"/>.
/// </summary>
public class LiveUpdate
{
    private readonly ClientLicense _license;

    public LiveUpdate(ClientLicense license)
    {
        _license = license ?? throw new ArgumentNullException(nameof(license));
    }

    /// <summary>The result of the last check in this session; null before the first.</summary>
    public UpdateCheck? LastCheck { get; private set; }

    /// <summary>
    /// Asks the licence server for a newer version. Without <paramref name="force"/> a check that
    /// already ran in this session is not repeated.
    /// </summary>
    public void DoUpdateCheck(bool force)
    {
        if (!force && LastCheck is not null)
        {
            return;
        }

        var request = new LicenseRequest(LicenseRequestKind.UpdateCheck, _license.ProductId, _license.GetSerialNo(), null,
            string.Empty, Product.VersionString);
        LicenseReply reply = LicenseService.Send(request);

        // The check only counts when the server answers; a refusal leaves "no update known".
        Internals.Log?.Info("Update check: {0}", reply.Message);
        LastCheck = new UpdateCheck { IsProductCurrent = reply.Accepted };
    }

    /// <summary>
    /// Run when the program ends: checks once if no check ran in this session, and tells whether a
    /// newer version is offered.
    /// </summary>
    public bool CheckForLiveUpdateAfterExit()
    {
        DoUpdateCheck(false);
        return LastCheck?.IsUpdateAvailable == true;
    }
}
