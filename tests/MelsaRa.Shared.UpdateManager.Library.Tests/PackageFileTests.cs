using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Targets;

namespace MelsaRa.Shared.UpdateManager.Library.Tests;

/// <summary>Finding the update files of a folder and checking them against an offline Windows.</summary>
public sealed class PackageFileTests
{
    [Fact]
    public void UpdateFilesOfAFolderAreCollected()
    {
        using var temp = new TempFolder();
        var top = temp.File("updates/windows11.0-kb5036893-x64.msu");
        var nested = temp.File("updates/ssu/SSU-22621.3447-x64.CAB");
        temp.File("updates/WSUSSCAN.cab");
        temp.File("updates/readme.txt");
        var single = temp.File("other/ndp481-kb5036620-x64.msu");

        // The blank entry is skipped. Only .msu and .cab files are taken, with the extension
        // matched regardless of case. WSUSSCAN.cab is left out by name.
        var recursive = UpdateManagerEngine.CollectPackageFiles([temp.Combine("updates"), single, "  "]);
        // Without recursion only the folder's own files count, so the CAB in the ssu subfolder
        // drops out.
        var flat = UpdateManagerEngine.CollectPackageFiles([temp.Combine("updates")], recursive: false);

        // The result is sorted ordinally, ignoring case, by full path, not grouped by input entry.
        Assert.Equal(new[] { single, nested, top }.Order(StringComparer.OrdinalIgnoreCase), recursive);
        Assert.Equal([top], flat);
    }

    [Fact]
    public void FilesAreCheckedAgainstTheTarget()
    {
        using var temp = new TempFolder();
        var root = temp.Combine("offline");
        Directory.CreateDirectory(root);
        temp.File("updates/windows11.0-kb5036893-x64.cab");
        temp.File("updates/ssu-22621.3447-x64.cab");
        temp.File("updates/windows10.0-kb5000001-x64.cab");
        temp.File("updates/ndp481-kb5036620-x64.msu");
        temp.File("updates/broken-kb5000002.msu");
        var image = new FakeImage();
        // The fake image knows a package only for mapped file names. The unmapped windows10 CAB
        // makes the lookup throw and comes out NotApplicable.
        image.PackageOfFile["windows11.0-kb5036893-x64.cab"] = "Package_for_RollupFix~31bf3856ad364e35~amd64~~22621.3447.1.7";
        image.PackageOfFile["ssu-22621.3447-x64.cab"] = "Package_for_ServicingStack_3447~31bf3856ad364e35~amd64~~22621.3447.1.2";
        // The stack package is already in the image, so its file reports AlreadyInstalled.
        image.Add("Package_for_ServicingStack_3447~31bf3856ad364e35~amd64~~22621.3447.1.2");
        image.PackageOfFile["ndp481-windows11.0-kb5036620-x64.cab"] = "Package_for_DotNetRollup_481~31bf3856ad364e35~amd64~~10.0.9236.1";
        var expander = new ListedExpander();
        // Only the inner CAB maps to a package. The scan CAB and the properties text do not appear
        // in Contents. The broken .msu has no entry, so listing it throws.
        expander.Payloads["ndp481-kb5036620-x64.msu"] = ["ndp481-windows11.0-kb5036620-x64.cab", "WSUSSCAN.cab", "ndp481-kb5036620-x64-pkgProperties.txt"];
        using var engine = TestEngine.Create(temp, image, expander: expander);
        var files = UpdateManagerEngine.CollectPackageFiles([temp.Combine("updates")]);

        var result = engine.InspectPackageFiles(new OfflineWindowsTarget(root), files, CancellationToken.None);

        Assert.True(result.Success, result.ErrorMessage);
        var byFile = result.Value.ToDictionary(info => Path.GetFileName(info.FilePath));
        Assert.Equal((Applicability.Applicable, UpdateKind.CumulativeUpdate, "KB5036893"), Describe(byFile["windows11.0-kb5036893-x64.cab"]));
        Assert.Equal((Applicability.AlreadyInstalled, UpdateKind.ServicingStack, null), Describe(byFile["ssu-22621.3447-x64.cab"]));
        Assert.Equal((Applicability.NotApplicable, UpdateKind.CumulativeUpdate, "KB5000001"), Describe(byFile["windows10.0-kb5000001-x64.cab"]));
        // An .msu is judged by the CABs inside it; one whose payload cannot be listed is not offered for installation.
        Assert.Equal((Applicability.Applicable, UpdateKind.DotNetFramework, "KB5036620"), Describe(byFile["ndp481-kb5036620-x64.msu"]));
        Assert.Equal(["ndp481-windows11.0-kb5036620-x64.cab"], byFile["ndp481-kb5036620-x64.msu"].Contents.Select(content => content.FileName));
        // An invalid file still keeps the kind and KB number taken from its name.
        Assert.Equal((Applicability.Invalid, UpdateKind.CumulativeUpdate, "KB5000002"), Describe(byFile["broken-kb5000002.msu"]));
        // The extracted CABs do not outlive the check.
        Assert.Empty(Directory.EnumerateFiles(temp.Combine("data"), "*.cab", SearchOption.AllDirectories));

        static (Applicability, UpdateKind, string?) Describe(PackageFileInfo info) => (info.Applicability, info.Kind, info.KbArticleId);
    }
}
