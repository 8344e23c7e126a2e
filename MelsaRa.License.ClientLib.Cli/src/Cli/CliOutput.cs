/*
 * Formats command-line output. Successful and informational messages go to one writer, and
 * failures go to another with an "Error: " prefix. A CommandResult is sent to one or the other by
 * its Success flag.
 */
using System;
using System.IO;

namespace MelsaRa.License.ClientLib.Cli.Cli;

/// <summary>
/// Handles output formatting for CLI commands.
/// </summary>
public class CliOutput
{
    private readonly TextWriter _out;
    private readonly TextWriter _error;

    /// <summary>
    /// If a writer is omitted, the console stream is used instead. Passing StringWriter instances
    /// lets the output be captured.
    /// </summary>
    public CliOutput(TextWriter? stdout = null, TextWriter? stderr = null)
    {
        _out = stdout ?? Console.Out;
        _error = stderr ?? Console.Error;
    }

    public void WriteResult(CommandResult result)
    {
        if (result.Success)
        {
            WriteSuccess(result.Message);
        }
        else
        {
            WriteError(result.Message);
        }
    }

    public void WriteSuccess(string message) => _out.WriteLine(message);
    public void WriteError(string message) => _error.WriteLine($"Error: {message}");
    public void WriteInfo(string message) => _out.WriteLine(message);

    /// <summary>
    /// After a fixed header line and a blank line, each command string is printed on its own line,
    /// indented by two spaces.
    /// </summary>
    public void WriteUsage(string programName, string[] commands)
    {
        _out.WriteLine($"Usage: {programName} <command> [options]");
        _out.WriteLine();
        _out.WriteLine("Commands:");
        foreach (var cmd in commands)
        {
            _out.WriteLine($"  {cmd}");
        }
    }
}
