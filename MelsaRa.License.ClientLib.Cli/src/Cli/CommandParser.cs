/*
 * Splits a command-line argument array into an optional leading command word and a map of long
 * options. Only Parse fills a parser. GetOption and HasOption then read the map, lowercasing the
 * name they are given so that lookups match regardless of case.
 */
using System;
using System.Collections.Generic;

namespace MelsaRa.License.ClientLib.Cli.Cli;

/// <summary>
/// Parses command-line arguments into command and options.
/// </summary>
public class CommandParser
{
    private readonly Dictionary<string, string> _options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public string Command { get; private set; } = string.Empty;
    public bool HasCommand => !string.IsNullOrEmpty(Command);

    public static CommandParser Parse(string[] args)
    {
        var parser = new CommandParser();

        if (args.Length == 0)
        {
            return parser;
        }

        int startIndex = 0;

        // Check if first argument is a command (doesn't start with -)
        if (args[0].Length > 0 && args[0][0] != '-')
        {
            // An empty or dash-led first argument is not taken as the command. It is then scanned
            // with the options and ignored unless it starts with "--".
            parser.Command = args[0].ToLowerInvariant();
            startIndex = 1;
        }

        // Parse options
        for (int i = startIndex; i < args.Length; i++)
        {
            string arg = args[i];

            // Arguments that are not long options are skipped silently. These include single-dash
            // flags, extra bare words and a lone "--".
            if (arg.StartsWith("--", StringComparison.Ordinal) && arg.Length > 2)
            {
                // Long option: --name value or --name=value
                string name = arg.Substring(2);
                string value;
                string normalizedName;

                int equalsIndex = name.IndexOf('=');
                // The split happens at the first '='. So "--key=a=b" gives the name "key" and the
                // value "a=b", and "--=x" gives an empty name.
                if (equalsIndex >= 0)
                {
                    normalizedName = name.Substring(0, equalsIndex).ToLowerInvariant();
                    value = name.Substring(equalsIndex + 1);
                }
                else if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    normalizedName = name.ToLowerInvariant();
                    // The next argument becomes the value unless it starts with "--". So "--out
                    // -v" takes "-v" as its value, and ++i stops the loop from visiting that
                    // argument again.
                    value = args[++i];
                }
                else
                {
                    normalizedName = name.ToLowerInvariant();
                    // A long option at the end, or one followed by another long option, gets an
                    // empty value. HasOption still reports it as present.
                    value = string.Empty;
                }

                // A repeated option overwrites the earlier value, so the last occurrence wins.
                parser._options[normalizedName] = value;
            }
        }

        return parser;
    }

    public string GetOption(string name, string defaultValue = "")
    {
        return _options.TryGetValue(name.ToLowerInvariant(), out string? value) ? value : defaultValue;
    }

    public bool HasOption(string name)
    {
        return _options.ContainsKey(name.ToLowerInvariant());
    }
}
