/*
 * Immutable outcome of a CLI command. Ok always uses exit code 0, while Error defaults to 1 but
 * takes any code the caller supplies.
 */
namespace MelsaRa.License.ClientLib.Cli;

/// <summary>
/// Represents the result of a command execution.
/// </summary>
public class CommandResult
{
    public bool Success { get; }
    public string Message { get; }
    public int ExitCode { get; }

    /// <summary>
    /// Because the constructor is private, Ok and Error are the only ways to build a result.
    /// </summary>
    private CommandResult(bool success, string message, int exitCode)
    {
        Success = success;
        Message = message;
        ExitCode = exitCode;
    }

    public static CommandResult Ok(string message) => new CommandResult(true, message, 0);
    public static CommandResult Error(string message, int exitCode = 1) => new CommandResult(false, message, exitCode);
}
