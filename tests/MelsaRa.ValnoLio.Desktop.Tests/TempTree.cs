namespace MelsaRa.ValnoLio.Desktop.Tests;

/// <summary>A folder of its own per test, removed afterwards.</summary>
internal sealed class TempTree : IDisposable
{
    public TempTree() => Directory.CreateDirectory(Root);

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "vld-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>Writes a file (and its folders) below the root; returns its full path.</summary>
    public string File(string relative, string text = "")
    {
        string path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    public string Folder(string relative) => Directory.CreateDirectory(Path.Combine(Root, relative)).FullName;

    public void Dispose()
    {
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
