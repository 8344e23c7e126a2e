/*
 * Logger whose methods discard every message and exception; the private constructor leaves
 * Instance as the only object.
 */
namespace MelsaRa.DeskInfo.Lib.Engine;

internal sealed class NullEngineLogger : IEngineLogger
{
    public static readonly NullEngineLogger Instance = new NullEngineLogger();

    private NullEngineLogger()
    {
    }

    public void Debug(string message)
    {
    }

    public void Info(string message)
    {
    }

    public void Warn(string message, Exception? exception = null)
    {
    }

    public void Error(string message, Exception? exception = null)
    {
    }
}
