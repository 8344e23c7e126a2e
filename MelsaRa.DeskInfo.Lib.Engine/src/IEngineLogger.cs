/*
 * Logging sink for the engine at four levels, where only Warn and Error accept an optional
 * exception.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public interface IEngineLogger
    {
        void Debug(string message);

        void Info(string message);

        void Warn(string message, Exception? exception = null);

        void Error(string message, Exception? exception = null);
    }
}
