using MelsaRa.SafeErase.Function.Core;

namespace MelsaRa.SafeErase.Function.Tests;

/// <summary>Wiping files and folders the test makes. A second hard link made beforehand lets the
/// test read the data blocks after the wiped name is gone.</summary>
public class WipeTests
{
    /// <summary>
    /// With 65,536-byte buffers, 131,072 bytes fill two buffers and 18,928 bytes are left over.
    /// </summary>
    private static readonly byte[] Secret = TempTree.Text("SECRET-DATA-", 12500); // 150,000 bytes: two full buffers and a rest

    /// <summary>
    /// Any surviving fragment that still contains "SECRET" counts as old data.
    /// </summary>
    private static bool HoldsSecret(byte[] content) =>
        System.Text.Encoding.ASCII.GetString(content).Contains("SECRET");

    [Fact]
    public void WipedFileIsGoneAndItsDataOverwritten()
    {
        using var tree = new TempTree();
        var file = tree.File("victim/report.docx", Secret);
        var peek = Path.Combine(tree.Root, "peek");
        // The extra name keeps the file's data alive after the wiped name is removed, so "peek"
        // reads the blocks that were overwritten.
        TempTree.HardLink(file, peek);
        var reports = new List<EraseProgressData>();

        Assert.True(SafeEraseCore.WipeFile(file, EraseMethod.Bsi, data => { reports.Add(data); return true; }));

        Assert.False(File.Exists(file));
        // The folder must be empty, which shows that no renamed copy of the file is left behind.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(file)!));
        var left = File.ReadAllBytes(peek);
        // The data must be overwritten at full length, not cut short.
        Assert.Equal(Secret.Length, left.Length);
        Assert.False(HoldsSecret(left));
        var done = reports.Last();
        Assert.True(done.IsItemDone);
        Assert.Contains(done.Outcome, new[] { EraseOutcome.Overwritten, EraseOutcome.OverwrittenLocationNotGuaranteed });
        // Bsi writes six passes, so the highest pass reported during Erase is 6.
        Assert.Equal(6, reports.Where(r => r.ProcessStep == EraseProgressData.ProcessingStep.Erase).Select(r => r.PassCurrent).Max());
    }

    [Fact]
    public void CancelledWipeKeepsTheFileAndSaysItIsPartlyOverwritten()
    {
        using var tree = new TempTree();
        var file = tree.File("a.txt", Secret);
        var reports = new List<EraseProgressData>();

        // The callback returns false at the first Erase report. The wipe then stops after one
        // buffer, returns false and keeps the file.
        Assert.False(SafeEraseCore.WipeFile(file, EraseMethod.Zeros, data => { reports.Add(data); return data.ProcessStep != EraseProgressData.ProcessingStep.Erase; }));

        var left = File.ReadAllBytes(file);
        // Only the first 65,536-byte buffer was zeroed. The rest of the file still holds the
        // secret.
        Assert.All(left.Take(65536), b => Assert.Equal(0, b));
        Assert.True(HoldsSecret(left.Skip(65536).ToArray()));
        Assert.Contains(reports, r => r.IsError && r.Win32Error == SafeEraseCore.ErrorCancelledPartlyOverwritten);
    }

    [Fact]
    public void WipedFolderTreeIsGoneAndNothingReadsBack()
    {
        using var tree = new TempTree();
        var victim = tree.Folder("victim");
        var deep = tree.File("victim/a/b/deep.txt", Secret);
        tree.File("victim/a/empty.txt", []);
        var readOnly = tree.File("victim/ro.txt", Secret);
        // A read-only file must be wiped like any other file.
        File.SetAttributes(readOnly, FileAttributes.ReadOnly);
        tree.Folder("victim/a/emptyfolder");
        var outside = tree.File("outside.txt", Secret);
        // This link points outside the tree. Without followLinks, only the link is removed and the
        // target must stay unchanged.
        File.CreateSymbolicLink(Path.Combine(victim, "link-out.txt"), outside);
        var peek = Path.Combine(tree.Root, "peek");
        TempTree.HardLink(deep, peek);

        Assert.True(SafeEraseCore.WipeDirectory(victim, EraseMethod.Nsa3, _ => true));

        Assert.False(Directory.Exists(victim));
        // Only the untouched outside file and the peek name are left; no scrambled leftovers.
        Assert.Equal(["outside.txt", "peek"], Directory.EnumerateFileSystemEntries(tree.Root).Select(Path.GetFileName).Order());
        Assert.Equal(Secret, File.ReadAllBytes(outside));
        Assert.False(HoldsSecret(File.ReadAllBytes(peek)));
    }

    [Fact]
    public void LinkIsOnlyUnnamed()
    {
        using var tree = new TempTree();
        var target = tree.File("target.txt", Secret);
        var link = Path.Combine(tree.Root, "link.txt");
        File.CreateSymbolicLink(link, target);
        EraseOutcome? outcome = null;

        // Wiping a symbolic link removes only the name. The target keeps every byte.
        Assert.True(SafeEraseCore.WipeFile(link, EraseMethod.Zeros, data => { if (data.IsItemDone) outcome = data.Outcome; return true; }));

        Assert.False(File.Exists(link));
        Assert.Equal(Secret, File.ReadAllBytes(target));
        Assert.Equal(EraseOutcome.LinkRemoved, outcome);
    }

    [Fact]
    public void FollowedLinksWipeOutsideTargetsOnceAndSkipLoops()
    {
        using var tree = new TempTree();
        var victim = tree.Folder("victim");
        var inside = tree.File("victim/inside.txt", Secret);
        var outsideFile = tree.File("elsewhere/target.txt", Secret);
        var keep = tree.File("elsewhere/keep.txt", Secret);
        tree.File("outdir/g.txt", Secret);
        var outDir = Path.Combine(tree.Root, "outdir");
        // Two links point to the same outside file, one points back inside, one points to an
        // outside folder, and one loops to the root itself.
        File.CreateSymbolicLink(Path.Combine(victim, "to-file"), outsideFile);
        File.CreateSymbolicLink(Path.Combine(victim, "to-file-again"), outsideFile);
        File.CreateSymbolicLink(Path.Combine(victim, "to-inside"), inside);
        Directory.CreateSymbolicLink(Path.Combine(victim, "to-dir"), outDir);
        Directory.CreateSymbolicLink(Path.Combine(victim, "loop"), victim);

        var walk = DirectoryWalk.Run(victim, followLinks: true);
        var byName = walk.FollowedLinks.ToDictionary(link => Path.GetFileName(link.LinkPath));
        // A target that lies inside the walk, or that was already reached through another link, is
        // marked as included. Only one of the two links to the same file gets false, so that file
        // is wiped once.
        Assert.True(byName["to-inside"].TargetAlreadyIncluded);
        Assert.True(byName["loop"].TargetAlreadyIncluded);
        Assert.False(byName["to-dir"].TargetAlreadyIncluded);
        Assert.NotEqual(byName["to-file"].TargetAlreadyIncluded, byName["to-file-again"].TargetAlreadyIncluded);
        // Files behind a followed folder link become part of the walk.
        Assert.Contains(walk.Files, file => file.Name == "g.txt");
        // Without following, links are only recorded and nothing behind them is walked.
        var plain = DirectoryWalk.Run(victim);
        Assert.Empty(plain.FollowedLinks);
        // File links are listed as plain files. Folder links such as to-dir and loop are not
        // listed at all.
        Assert.Equal(["inside.txt", "to-file", "to-file-again", "to-inside"], plain.Files.Select(f => f.Name).Order());

        var followed = new List<string>();
        Assert.True(SafeEraseCore.WipeDirectory(victim, EraseMethod.Zeros,
            data => { if (data.Outcome == EraseOutcome.LinkFollowed) followed.Add(Path.GetFileName(data.ItemName)); return true; }, followLinks: true));

        Assert.False(Directory.Exists(victim));
        Assert.False(File.Exists(outsideFile));
        Assert.False(Directory.Exists(outDir));
        Assert.Equal(Secret, File.ReadAllBytes(keep));
        // All five links are reported as followed, including those whose target was already
        // included.
        Assert.Equal(["loop", "to-dir", "to-file", "to-file-again", "to-inside"], followed.Order());
    }

    /// <summary>
    /// Paths are compared by whole names: "/data2" is not below "/data", a trailing separator does
    /// not matter, and "/" holds everything.
    /// </summary>
    [Theory]
    [InlineData("/data/x", "/data", true)]
    [InlineData("/data", "/data/", true)]
    [InlineData("/data2/x", "/data", false)]
    [InlineData("/data", "/data/x", false)]
    [InlineData("/anything", "/", true)]
    public void SameOrBelowComparesWholeNames(string path, string root, bool expected) =>
        Assert.Equal(expected, LinkTargetPolicy.IsSameOrBelow(path, root));

    [Fact]
    public void LinkTargetsMustBeLocalAndUnprotected()
    {
        // The root and the user profile are protected, while a path under the temp folder is not.
        // UNC paths and relative paths are not local.
        Assert.True(LinkTargetPolicy.IsProtected("/"));
        Assert.True(LinkTargetPolicy.IsProtected(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
        Assert.False(LinkTargetPolicy.IsProtected(Path.Combine(Path.GetTempPath(), "x")));
        Assert.True(LinkTargetPolicy.IsLocalPath("/tmp/x"));
        Assert.False(LinkTargetPolicy.IsLocalPath(@"\\server\share\x"));
        Assert.False(LinkTargetPolicy.IsLocalPath("relative/x"));
    }
}
