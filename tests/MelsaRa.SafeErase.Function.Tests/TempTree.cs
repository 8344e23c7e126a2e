using System.Runtime.InteropServices;

namespace MelsaRa.SafeErase.Function.Tests;

/// <summary>A scratch folder the test makes and removes again.</summary>
internal sealed class TempTree : IDisposable
{
    public TempTree()
    {
        Root = Path.Combine(Path.GetTempPath(), "se-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
    }

    public string Root { get; }

    public string File(string relative, byte[] content)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, content);
        return path;
    }

    public string Folder(string relative) => Directory.CreateDirectory(Path.Combine(Root, relative)).FullName;

    /// <summary>Every byte of every file below the root, so a test can look for old content.</summary>
    public IEnumerable<byte[]> AllContents() =>
        Directory.Exists(Root)
            ? Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories).Select(System.IO.File.ReadAllBytes)
            : [];

    public static byte[] Text(string text, int repeat = 1) =>
        System.Text.Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat(text, repeat)));

    [DllImport("libc", SetLastError = true, EntryPoint = "link")]
    private static extern int LinkNative(string existing, string newName);

    /// <summary>A second name for the file (POSIX), through which its data can be read after the wipe.</summary>
    public static void HardLink(string existing, string newName)
    {
        if (LinkNative(existing, newName) != 0)
        {
            throw new IOException("link failed: " + Marshal.GetLastPInvokeError());
        }
    }

    public void Dispose()
    {
        try
        {
            if (Directory.Exists(Root))
            {
                foreach (var file in Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories))
                {
                    System.IO.File.SetAttributes(file, FileAttributes.Normal);
                }

                Directory.Delete(Root, true);
            }
        }
        catch
        {
        }
    }
}
