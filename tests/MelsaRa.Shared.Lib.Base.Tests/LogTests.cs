using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Base.Tests;

public class LogTests
{
    [Fact]
    public void Log_WritesOnlyAtOrAboveItsLevel_AndNothingAfterDeInitialize()
    {
        var file = Path.Combine(Path.GetTempPath(), "LogTests-" + Guid.NewGuid().ToString("N"), "app.log");
        var log = new Log();
        // Nothing is written before Initialize. The last assertion's "initialize" check covers
        // this line and the one after DeInitialize.
        log.Info("before initialize");

        // At warning level, the debug and info calls below leave no line in the file.
        Assert.True(log.Initialize(file, "TestApp", Log.LevelWarning, false, false, true));
        log.Debug("debug {0}", 1);
        log.Info("info {0}", 2);
        log.Warning("warning {0}", 3);
        log.Error(new InvalidOperationException("boom"), "error {0}", 4);
        // A message without arguments is written as it stands, so its braces are not read as
        // format holes.
        log.Error("braces {not a format} stay");
        log.DeInitialize();
        log.Error("after deinitialize");

        var lines = File.ReadAllLines(file);
        // The folder is removed before the assertions, so a failing assertion still leaves no
        // temporary files.
        Directory.Delete(Path.GetDirectoryName(file)!, true);

        Assert.Contains(lines, l => l.Contains("TestApp log started"));
        Assert.Contains(lines, l => l.Contains("WARNING") && l.EndsWith("warning 3"));
        Assert.Contains(lines, l => l.Contains("ERROR") && l.Contains("error 4: System.InvalidOperationException: boom"));
        Assert.Contains(lines, l => l.EndsWith("braces {not a format} stay"));
        Assert.DoesNotContain(lines, l => l.Contains("debug") || l.Contains("info 2") || l.Contains("initialize"));
    }

    /// <summary>
    /// An unmatched brace keeps the text unchanged and appends the arguments in brackets: "odd {0"
    /// with 1 gives "odd {0 [1]".
    /// </summary>
    [Theory]
    [InlineData("Folder scan failed for {FolderPath}", new object[] { @"C:\x" }, @"Folder scan failed for C:\x")]
    [InlineData("odd {0", new object[] { 1 }, "odd {0 [1]")]
    public void Format_FillsNumberedAndNamedHoles(string format, object[] args, string expected)
    {
        Assert.Equal(expected, Log.Format(format, args));
    }
}
