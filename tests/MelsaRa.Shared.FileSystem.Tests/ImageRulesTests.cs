using System.Runtime.InteropServices;
using System.Security;
using MelsaRa.Shared.FileSystem.DiskImage;
using MelsaRa.Shared.FileSystem.Security;

namespace MelsaRa.Shared.FileSystem.Tests;

/// <summary>The exclusion entries of a disk image and the passwords of images.</summary>
public sealed class ImageRulesTests
{
    [Fact]
    public void Exclusion_entries_cover_their_folder_tree_or_file_pattern_on_their_own_volume()
    {
        // The volume is given as lower-case 'c', and entries for "C:" still apply to it.
        var rules = new ImageExclusionRules([@"C:\Temp\", @"\\Logs\\*.log", @"D:\Other\*", "  "], 'c');

        // An entry ending in a backslash covers that folder and everything below it, in any case.
        // A name that only starts the same, like "\Temporary", is not covered.
        Assert.True(rules.IsExcluded(@"\Temp", isDirectory: true));
        Assert.True(rules.IsExcluded(@"\temp\deep\x.txt", isDirectory: false));
        Assert.False(rules.IsExcluded(@"\Temporary", isDirectory: true));
        Assert.False(rules.IsExcluded(@"\Temporary\x.txt", isDirectory: false));
        // A reparse point inside an excluded tree is not excluded.
        Assert.False(rules.IsExcluded(@"\Temp\link", isDirectory: false, isReparsePoint: true));

        // The doubled separators still match the pattern, with or without a leading backslash, in
        // subfolders and in any case. The Logs folder itself is not covered.
        Assert.True(rules.IsExcluded(@"Logs\a.LOG", isDirectory: false));
        Assert.True(rules.IsExcluded(@"\Logs\old\b.log", isDirectory: false));
        Assert.False(rules.IsExcluded(@"\Logs\a.txt", isDirectory: false));
        Assert.False(rules.IsExcluded(@"\Logs", isDirectory: true));

        // Another volume's entry applies only where no drive letter is known.
        Assert.False(rules.IsExcluded(@"\Other\x", isDirectory: false));
        // With no volume letter given the D: entry applies, and "*.*" also covers the folder
        // itself.
        Assert.True(new ImageExclusionRules([@"D:\Other\*.*"]).IsExcluded(@"\Other", isDirectory: true));
        Assert.True(new ImageExclusionRules(null).IsEmpty);
    }

    [Fact]
    public void A_stored_password_is_handed_out_as_a_copy_per_image_until_removed()
    {
        var manager = DiskImagePasswordManager.Instance;
        // The manager is a single shared instance, so each run uses its own image name.
        string image = $"/images/{Guid.NewGuid():N}.omg";

        using (var password = Secure("first"))
            manager.StorePassword(image, password);
        using (var replacement = Secure("second"))
            manager.StorePassword(image.ToUpperInvariant(), replacement);

        var copy = manager.GetPassword(image);
        Assert.Equal("second", Plain(copy));
        // Disposing a copy that was handed out must leave the stored password intact.
        copy.Dispose();
        Assert.Equal("second", Plain(manager.GetPassword(image)));
        Assert.True(manager.HasPassword(image));
        Assert.Null(manager.GetPassword("/images/other.omg"));

        manager.RemovePassword(image);
        Assert.False(manager.HasPassword(image));
        Assert.Null(manager.GetPassword(image));
        Assert.Throws<ArgumentNullException>(() => manager.StorePassword(image, null!));
    }

    private static SecureString Secure(string text)
    {
        var secure = new SecureString();
        foreach (var c in text)
            secure.AppendChar(c);
        return secure;
    }

    private static string Plain(SecureString secure)
    {
        // The text goes to unmanaged memory, which is zeroed and freed in finally even if reading
        // fails.
        var pointer = Marshal.SecureStringToGlobalAllocUnicode(secure);
        try
        {
            return Marshal.PtrToStringUni(pointer)!;
        }
        finally
        {
            Marshal.ZeroFreeGlobalAllocUnicode(pointer);
        }
    }
}
