namespace MelsaRa.Shared.Lib.Base.Support;

/// <summary>
/// Command line helpers: a switch matches an argument that starts with it, ignoring case
/// (<c>/SCAN:</c> matches <c>/scan:C:\</c>), and its value is the rest of the argument.
/// Applications derive their own parser from it.
/// </summary>
public class AppStart
{
    /// <summary>Whether the argument is the given switch.</summary>
    public static bool GetArgument(string? argument, string parameter)
    {
        return argument != null && !string.IsNullOrEmpty(parameter)
               && argument.StartsWith(parameter, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether the argument is the given switch; if so, <paramref name="value"/> receives the
    /// text after the switch (unchanged otherwise).
    /// </summary>
    public static bool GetArgument(string? argument, string parameter, ref string value)
    {
        if (!GetArgument(argument, parameter))
        {
            return false;
        }
        value = argument![parameter.Length..];
        return true;
    }

    /// <summary>Appends a switch (and its value) to an argument string, separated by a space.</summary>
    public static string AddParameter(string? arguments, string parameter, string? value = null)
    {
        string argument = parameter + (value == null ? string.Empty
            : value.Any(char.IsWhiteSpace) && !value.Contains('"') ? "\"" + value + "\"" : value);
        return string.IsNullOrEmpty(arguments) ? argument : arguments + " " + argument;
    }
}
