namespace MelsaRa.DiskCommander.LibEngine.Search
{
    /// <summary>
    /// A set of file extensions a result is limited to (without the leading dot, case-insensitive).
    /// Empty means no restriction. <see cref="Equals(SearchExtensionSet)"/> compares by content, so
    /// the set can be a member of the result-set value type without changing its equality contract.
    /// </summary>
    public sealed class SearchExtensionSet : IEquatable<SearchExtensionSet>
    {
        private readonly string[] Extensions;

        /// <param name="extensions">Extensions to keep, with or without a leading dot. Empty or null keeps everything.</param>
        public SearchExtensionSet(params string[] extensions) => Extensions = Normalize(extensions);

        /// <summary>True when at least one extension is set, so <see cref="Matches"/> can be consulted at all.</summary>
        public bool IsSet => Extensions.Length != 0;

        /// <summary>Number of extensions in the set.</summary>
        public int Count => Extensions.Length;

        /// <summary>True when the file name's extension is one of the set's; trivially true for an unset instance.</summary>
        public bool Matches(ReadOnlySpan<char> name)
        {
            if (Extensions.Length == 0) return true;
            var dot = name.LastIndexOf('.');
            // A name with no dot, such as "README", or ending in a dot, such as "a.", has no
            // extension and is rejected. ".gitignore" yields "gitignore".
            if (dot < 0 || dot == name.Length - 1) return false;
            var ext = name[(dot + 1)..];
            foreach (var wanted in Extensions)
                if (ext.Equals(wanted.AsSpan(), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>True when both sets hold the same extensions, in the same order and case-insensitively.</summary>
        public bool Equals(SearchExtensionSet other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            // Order matters, so {"txt","log"} and {"log","txt"} are unequal even though they match
            // the same names.
            if (Extensions.Length != other.Extensions.Length) return false;
            for (var i = 0; i < Extensions.Length; i++)
                if (!string.Equals(Extensions[i], other.Extensions[i], StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <inheritdoc />
        public override bool Equals(object obj) => Equals(obj as SearchExtensionSet);

        /// <inheritdoc />
        public override int GetHashCode()
        {
            var hash = new HashCode();
            // Hashing uses the same ordinal case-insensitive comparer as Equals, so "TXT" and
            // "txt" sets hash alike and the equality contract holds.
            foreach (var extension in Extensions) hash.Add(extension, StringComparer.OrdinalIgnoreCase);
            return hash.ToHashCode();
        }

        private static string[] Normalize(string[] extensions)
        {
            if (extensions is null || extensions.Length == 0) return Array.Empty<string>();
            var cleaned = new string[extensions.Length];
            var count = 0;
            foreach (var raw in extensions)
            {
                // Blank entries are dropped rather than kept as empty extensions, so passing only
                // blanks still yields an unset instance.
                if (string.IsNullOrWhiteSpace(raw)) continue;
                // " *.TXT " becomes "TXT". The asterisk is trimmed before the dot, so "*.txt" and
                // ".txt" both reduce to the bare extension. Case is kept here and ignored when
                // comparing.
                var ext = raw.Trim().TrimStart('*').TrimStart('.');
                if (ext.Length == 0 || ext == "*") continue;
                cleaned[count++] = ext;
            }
            // Shrinks the array to the kept entries so that Count, IsSet and equality see only
            // real extensions.
            Array.Resize(ref cleaned, count);
            return cleaned;
        }
    }
}
