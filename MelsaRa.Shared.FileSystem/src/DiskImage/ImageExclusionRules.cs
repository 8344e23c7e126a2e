using System.Text.RegularExpressions;

namespace MelsaRa.Shared.FileSystem.DiskImage
{
    /// <summary>
    /// Resolves raw exclusion entries into matchers the image engine's file walk can consult. An entry has
    /// the form \FolderPath\FilePattern, may use the wildcards * and ?, and may carry a leading drive letter
    /// that must match this volume. Matcher paths are backslash-led with a single leading separator and
    /// case-insensitive.
    /// </summary>
    /// <remarks>
    /// A file pattern of "*" (or "*.*") or a trailing separator makes a rule that covers the whole folder
    /// tree; any other pattern matches file names below the folder.
    /// </remarks>
    public sealed class ImageExclusionRules
    {
        private sealed class Rule
        {
            public Rule(string directoryPrefix, string namePattern)
            {
                DirectoryPrefix = directoryPrefix;
                // Only "*" covers the whole tree; "*.*" is turned into "*" by Parse before a rule
                // is built.
                CoversWholeTree = namePattern == "*";
                // The pattern is escaped first, so only * and ? act as wildcards: * becomes .* and
                // ? becomes a single character.
                NamePattern = new Regex(
                    "^" + Regex.Escape(namePattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }

            public string DirectoryPrefix { get; }
            public Regex NamePattern { get; }
            public bool CoversWholeTree { get; }
        }

        private readonly List<Rule> _rules;

        /// <param name="entries">The raw exclusion entries.</param>
        /// <param name="volumeDriveLetter">Drive letter of the volume under evaluation; an entry carrying a
        /// different drive letter does not apply. Pass '\0' when no drive letter applies, in which case a
        /// leading drive letter is stripped before matching.</param>
        public ImageExclusionRules(IEnumerable<string>? entries, char volumeDriveLetter = '\0')
        {
            // Entries that are blank or scoped to another drive letter turn into null and are
            // filtered out.
            _rules = entries?.Select(entry => Parse(entry, volumeDriveLetter))
                              .Where(rule => rule != null)
                              .Select(rule => rule!)
                              .ToList() ?? [];
        }

        public bool IsEmpty => _rules.Count == 0;

        /// <summary>
        /// Whether an item falls under an exclusion entry, i.e. whether it or its subtree must be skipped.
        /// </summary>
        /// <param name="volumePath">Backslash path from the volume root, backslash-led (@"\Windows\System32\drivers").</param>
        /// <param name="isDirectory">True for directories, false for files.</param>
        /// <param name="isReparsePoint">True when the item is a reparse point; a reparse point that is not a
        /// directory is never excluded.</param>
        public bool IsExcluded(string? volumePath, bool isDirectory, bool isReparsePoint = false)
        {
            if (_rules.Count == 0 || string.IsNullOrEmpty(volumePath))
            {
                return false;
            }

            var path = volumePath.StartsWith('\\') ? volumePath : @"\" + volumePath;

            if (isDirectory)
            {
                // A trailing separator is added so that the prefix "\Temp\" matches "\Temp" itself
                // but not "\Temporary".
                var directory = path.EndsWith('\\') ? path : path + @"\";
                // Directories match only whole-tree rules, so a file-name pattern never hides a
                // folder.
                return _rules.Any(rule => rule.CoversWholeTree && directory.StartsWith(rule.DirectoryPrefix, StringComparison.OrdinalIgnoreCase));
            }

            if (isReparsePoint)
            {
                return false;
            }

            var separator = path.LastIndexOf('\\');
            var parent = path[..(separator + 1)];
            var name = path[(separator + 1)..];
            // StartsWith also matches deeper folders, so "\Logs\*.tmp" excludes "\Logs\a\b.tmp" as
            // well.
            return _rules.Any(rule => parent.StartsWith(rule.DirectoryPrefix, StringComparison.OrdinalIgnoreCase) && rule.NamePattern.IsMatch(name));
        }

        private static Rule? Parse(string entry, char volumeDriveLetter)
        {
            if (string.IsNullOrWhiteSpace(entry))
            {
                return null;
            }

            var path = entry;

            // Collapse doubled separators (@"\\$Extend\\" -> @"\$Extend\").
            while (path.Contains(@"\\"))
            {
                path = path.Replace(@"\\", @"\");
            }

            // A leading drive letter scopes the entry to that volume; another volume's letter does not apply.
            if (path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0]))
            {
                if (volumeDriveLetter != '\0' && char.ToUpperInvariant(path[0]) != char.ToUpperInvariant(volumeDriveLetter))
                {
                    return null;
                }

                // The drive letter and colon are removed, leaving the volume-relative part, for
                // example "C:\Temp\" becomes "\Temp\".
                path = path[2..];
            }

            if (!path.StartsWith('\\'))
            {
                path = @"\" + path;
            }

            var separator = path.LastIndexOf('\\');
            var namePattern = path[(separator + 1)..];
            string directoryPrefix;
            if (namePattern.Length == 0)
            {
                // Trailing-separator entry: folder pattern only, file "*".
                namePattern = "*";
                // The trailing separator is kept, so "\Temp\" gives the prefix "\Temp\", which
                // directory "\Temp\" matches and "\Temporary\" does not.
                directoryPrefix = path;
            }
            else
            {
                // The prefix keeps its trailing separator; for example, "\Logs\*.log" gives
                // "\Logs\" and "*.log".
                directoryPrefix = path[..(separator + 1)];
            }

            if (namePattern == "*.*")
            {
                namePattern = "*";
            }

            return new Rule(directoryPrefix, namePattern);
        }
    }
}
