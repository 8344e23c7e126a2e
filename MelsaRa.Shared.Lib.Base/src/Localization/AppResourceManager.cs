namespace MelsaRa.Shared.Lib.Base.Localization;

/// <summary>
/// Holds the application's replacement texts: placeholders such as <c>#APPNAME#</c> or
/// <c>#COMPANY#</c> in resource strings are replaced by the values the application sets at start.
/// Every <see cref="CustomResourceManager"/> applies the set in force.
/// </summary>
public class AppResourceManager
{
    private static volatile ReplacementTexts? _current;

    /// <summary>
    /// Puts the set in force for every resource lookup from now on. An unfinished set is finished
    /// here.
    /// </summary>
    public void SetReplacements(ReplacementTexts replacements)
    {
        ArgumentNullException.ThrowIfNull(replacements);
        replacements.Finish();
        _current = replacements;
    }

    /// <summary>Replaces every placeholder of the set in force in the text.</summary>
    public static string? ApplyReplacements(string? text) => _current is { } set ? set.Apply(text) : text;

    /// <summary>A set of placeholder/value pairs, filled with AddReplacement and closed with Finish.</summary>
    public class ReplacementTexts
    {
        private readonly Dictionary<string, string> _pairs = new(StringComparer.Ordinal);
        private KeyValuePair<string, string>[]? _finished;

        /// <summary>Adds (or replaces) one placeholder and its value; not allowed after Finish.</summary>
        public void AddReplacement(string placeholder, string? value)
        {
            ArgumentException.ThrowIfNullOrEmpty(placeholder);
            if (_finished != null)
            {
                throw new InvalidOperationException("The replacement texts are finished.");
            }
            _pairs[placeholder] = value ?? string.Empty;
        }

        /// <summary>
        /// Closes the set. Placeholders inside the values are resolved (a value may use another
        /// placeholder), and longer placeholders are applied first.
        /// </summary>
        public void Finish()
        {
            if (_finished != null)
            {
                return;
            }
            var resolved = _pairs.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            // Each pass resolves one level of nesting; as many passes as pairs end any chain.
            for (int pass = 0; pass < resolved.Count; pass++)
            {
                bool changed = false;
                foreach (var key in resolved.Keys.ToList())
                {
                    var value = Replace(resolved[key], resolved.Where(p => p.Key != key));
                    if (value != resolved[key])
                    {
                        resolved[key] = value;
                        changed = true;
                    }
                }
                if (!changed)
                {
                    break;
                }
            }
            _finished = resolved.OrderByDescending(p => p.Key.Length).ToArray();
        }

        internal string? Apply(string? text) => text == null || _finished == null ? text : Replace(text, _finished);

        private static string Replace(string text, IEnumerable<KeyValuePair<string, string>> pairs)
        {
            if (text.IndexOf('#') < 0)
            {
                return text;
            }
            foreach (var pair in pairs)
            {
                text = text.Replace(pair.Key, pair.Value, StringComparison.Ordinal);
            }
            return text;
        }
    }
}
