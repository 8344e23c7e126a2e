using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.UpdateManager.Library.Servicing;
using MelsaRa.Shared.WinRE.Dism;

namespace MelsaRa.Shared.UpdateManager.Library.Packages;

internal sealed partial class PackageFileInspector
{
    /// <summary>
    /// Extracts one CAB of an <c>.msu</c> into the scratch folder and queries it through the image
    /// session. A CAB that cannot be extracted or read stays Unknown; the extracted copy is deleted
    /// afterwards.
    /// </summary>
    private PackageFileInspector.Content QueryInnerCab(
        IDismImageSession session,
        string msuPath,
        string cabName,
        string scratch,
        CancellationToken cancellationToken)
    {
        string extracted;
        try
        {
            extracted = _expander.ExtractFile(msuPath, cabName, scratch, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Internals.Log?.Warning(exception, "{0} could not be extracted from {1}", cabName, msuPath);
            return PackageFileInspector.Content.Unknown(cabName);
        }

        try
        {
            return PackageFileInspector.Content.Queried(cabName, session.GetPackageInfoByPath(extracted, ignoreCheck: false));
        }
        catch (DismLayerException exception)
        {
            // 0x800F081E: the package is not applicable to this image.
            if (DismErrors.TryGetErrorCode(exception) == DismErrors.NotApplicable)
            {
                return PackageFileInspector.Content.NotApplicable(cabName);
            }

            Internals.Log?.Warning(exception, "The package {0} inside {1} could not be read", cabName, msuPath);
            return PackageFileInspector.Content.Unknown(cabName);
        }
        finally
        {
            TryDeleteFile(extracted);
        }
    }
}
