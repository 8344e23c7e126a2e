using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.UpdateManager.WinApp.UI.Models;
using MelsaRa.UpdateManager.WinApp.UI.Support;
using Res = MelsaRa.UpdateManager.WinApp.Properties.Resources;

namespace MelsaRa.UpdateManager.WinApp.Tests;

public class TargetTextsTests
{
    /// <summary>
    /// Builds version 10.0.build; UBR, product and display version are optional.
    /// </summary>
    private static OsVersionInfo Os(int build, int? ubr = null, string? product = null, string? displayVersion = null) =>
        new() { Version = new Version(10, 0, build), Ubr = ubr, ProductName = product, DisplayVersion = displayVersion };

    [Fact]
    public void OsText_NamesWindows11FromTheBuildAndShowsTheUbr()
    {
        // Windows 11 keeps major version 10 and often the product name "Windows 10".
        Assert.Equal("Windows 11 Pro", TargetTexts.OsName(Os(26100, product: "Windows 10 Pro")));
        // Build 19045 with no product name reads as plain "Windows 10".
        Assert.Equal("Windows 10", TargetTexts.OsName(Os(19045)));
        Assert.Equal("22631.4317", TargetTexts.BuildText(Os(22631, 4317)));
        // A UBR of zero is left off the build text.
        Assert.Equal("22631", TargetTexts.BuildText(Os(22631, 0)));
        Assert.Equal(string.Format(Res.Target_Os_Format, "Windows 11", "24H2", "26100.6584"), TargetTexts.OsText(Os(26100, 6584, displayVersion: "24H2")));
        Assert.Equal(Res.Target_OsUnknown, TargetTexts.OsText(null));
    }

    [Fact]
    public void DisplayText_NamesTheImageOnlyForTheSessionMountAndAddsTheSuffixes()
    {
        var mount = new MountedImageTarget("/mnt/img") { ImageFilePath = "/images/install.wim", ImageIndex = 6, IsReadOnly = true };
        // A session mount is named by image file name and index, then the read-only and
        // unavailable suffixes, each after a single space.
        var asSession = TargetTexts.DisplayText(mount, null, isSessionMount: true, isAvailable: false);
        Assert.Equal(string.Format(Res.Target_ImageFile_Format, "install.wim", 6, Res.Target_OsUnknown) + " " + Res.Target_ReadOnly_Suffix + " " + Res.Target_Unavailable_Suffix, asSession);
        // A mount that isn't the session's is named by its folder path.
        Assert.StartsWith(string.Format(Res.Target_MountedFolder_Format, "/mnt/img", Res.Target_OsUnknown), TargetTexts.DisplayText(mount, null, false, true));

        Assert.Equal(Res.Target_Live, TargetTexts.DisplayText(UpdateTarget.Live, null, false, true));
        Assert.Equal(TargetTexts.ImageInSentence("/images/install.wim", 6), TargetTexts.InSentence(mount, isSessionMount: true));
        Assert.Equal(string.Format(Res.Target_Mounted_InSentence_Format, "/mnt/img"), TargetTexts.InSentence(mount, isSessionMount: false));
    }

    [Fact]
    public void ExportShortName_IsAFileNamePartEvenForStoredHistories()
    {
        Assert.Equal(Res.Export_ShortName_Live, TargetTexts.ExportShortName(UpdateTarget.Live));
        // The short name is the image's file name without extension.
        Assert.Equal("install", TargetTexts.ExportShortName(new ImageFileTarget("/images/install.wim", 1)));
        // For a stored history, the extension and the bracketed version are dropped from the
        // display path.
        Assert.Equal("install", TargetTexts.ExportShortName(new HistoryTargetSummary { Key = "image-key", Kind = UpdateTargetKind.ImageFile, DisplayPath = "install.wim [10.0.19045]" }));
        // Without a display path the key names the file.
        Assert.Equal("image-key", TargetTexts.ExportShortName(new HistoryTargetSummary { Key = "image-key", Kind = UpdateTargetKind.ImageFile }));
    }

    [Fact]
    public void TargetItem_FlagsForeignMountsAndVirtualDisks()
    {
        // A mount not owned by the engine is foreign; the uppercase .VHDX still counts, so the
        // extension check ignores case.
        var foreign = new TargetItem(new MountedImageTarget("/mnt/a") { ImageFilePath = "/disks/system.VHDX" });
        Assert.True(foreign.IsForeignMount);
        Assert.True(foreign.IsVhd);
        Assert.False(foreign.IsSessionMount);

        // An engine-owned session mount is not foreign, and when unavailable its text ends with
        // the suffix.
        var session = new TargetItem(new TargetInfo { Target = new MountedImageTarget("/mnt/b") { IsOwnedByEngine = true }, IsAvailable = false, UnavailableReason = "gone" }, isSessionMount: true);
        Assert.True(session.IsSessionMount);
        Assert.False(session.IsForeignMount);
        Assert.False(session.IsAvailable);
        Assert.EndsWith(Res.Target_Unavailable_Suffix, session.DisplayText);

        // Only a mounted image can be the session's mount.
        Assert.False(new TargetItem(UpdateTarget.Live, isSessionMount: true).IsSessionMount);
        // A new target with the same mount path matches; null never does.
        Assert.True(session.Matches(new MountedImageTarget("/mnt/b")));
        Assert.False(session.Matches(null));
    }
}
