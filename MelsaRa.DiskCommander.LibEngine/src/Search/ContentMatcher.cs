using System.Text;
using System.Text.RegularExpressions;

namespace MelsaRa.DiskCommander.LibEngine.Search
{
    /// <summary>
    /// What the content pass found in one file: the number of matches, the first matched lines
    /// ("line number: text"), and why the file was passed over when it was.
    /// </summary>
    public sealed class ContentResult
    {
        /// <summary>Matches in the whole file; the lines listed may be fewer.</summary>
        public int TotalMatches { get; init; }

        public bool HasMatch => TotalMatches > 0;

        /// <summary>The first matched lines, as "line number: text".</summary>
        public IReadOnlyList<string> Matches { get; init; } = Array.Empty<string>();

        /// <summary>Bytes read from the file.</summary>
        public long BytesRead { get; init; }

        /// <summary>The text encoding the file was read with; empty when it was not read as text.</summary>
        public string EncodingName { get; init; } = string.Empty;

        public ContentSkipReason SkipReason { get; init; }
    }

    /// <summary>
    /// Reads files as text and looks for the query's text, line by line: literally, as a whole
    /// word, as a regular expression, or as a list of words of which any or all must occur.
    /// </summary>
    internal sealed class ContentMatcher
    {
        /// <summary>Longest line text kept in a match listing.</summary>
        private const int MaxLineLength = 300;

        /// <summary>Bytes looked at to tell a binary file from a text file.</summary>
        private const int SniffLength = 8192;

        private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

        private readonly SearchContentQuery Query;
        private readonly Regex[] Patterns;
        private readonly bool RequireAll;
        private readonly Encoding Encoding;

        public ContentMatcher(SearchContentQuery query)
        {
            Query = query;
            Patterns = Array.Empty<Regex>();
            if (query is null || query.IsEmpty)
            {
                return;
            }
            RegexOptions options = RegexOptions.CultureInvariant | (query.CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
            try
            {
                Encoding = string.IsNullOrEmpty(query.EncodingName) ? null : Encoding.GetEncoding(query.EncodingName);
                switch (query.Mode)
                {
                    case SearchContentMode.Regex:
                        Patterns = [new Regex(query.Text, options, RegexTimeout)];
                        break;
                    case SearchContentMode.WholeWord:
                        Patterns = [new Regex(@"\b" + Regex.Escape(query.Text) + @"\b", options, RegexTimeout)];
                        break;
                    case SearchContentMode.AnyWord:
                    case SearchContentMode.AllWords:
                        RequireAll = query.Mode == SearchContentMode.AllWords;
                        Patterns = query.Text.Split([' ', '\t', ',', ';'], StringSplitOptions.RemoveEmptyEntries)
                            .Distinct(query.CaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase)
                            .Select(word => new Regex(Regex.Escape(word), options, RegexTimeout))
                            .ToArray();
                        break;
                    default:
                        Patterns = [new Regex(Regex.Escape(query.Text), options, RegexTimeout)];
                        break;
                }
            }
            catch (ArgumentException)
            {
                // An invalid pattern or an unknown encoding: the matcher is not valid.
                Patterns = Array.Empty<Regex>();
            }
        }

        /// <summary>False for an empty text, an invalid regular expression or an unknown encoding.</summary>
        public bool IsValid => Patterns.Length > 0;

        /// <summary>
        /// Reads the file and counts the matches. Throws <see cref="OperationCanceledException"/>
        /// when the token is cancelled during the read.
        /// </summary>
        public ContentResult Match(string fullPath, int maxMatches, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);
                if (stream.Length > Query.MaxFileSizeInBytes)
                {
                    return new ContentResult { SkipReason = ContentSkipReason.TooLarge };
                }

                var sniff = new byte[(int)Math.Min(SniffLength, stream.Length)];
                int sniffed = stream.ReadAtLeast(sniff, sniff.Length, throwOnEndOfStream: false);
                if (Query.SkipBinaryFiles && Encoding is null && LooksBinary(sniff.AsSpan(0, sniffed)))
                {
                    return new ContentResult { SkipReason = ContentSkipReason.Binary, BytesRead = sniffed };
                }
                stream.Position = 0;

                return ReadLines(stream, maxMatches, cancellationToken);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
            {
                return new ContentResult { SkipReason = ContentSkipReason.Unreadable };
            }
        }

        private ContentResult ReadLines(FileStream stream, int maxMatches, CancellationToken cancellationToken)
        {
            using var reader = new StreamReader(stream, Encoding ?? Encoding.UTF8, detectEncodingFromByteOrderMarks: Encoding is null);
            var lines = new List<string>();
            var found = new bool[Patterns.Length];
            int total = 0;
            int lineNumber = 0;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                lineNumber++;
                if ((lineNumber & 0xFF) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                int inLine = 0;
                for (int i = 0; i < Patterns.Length; i++)
                {
                    int count = CountMatches(Patterns[i], line);
                    if (count > 0)
                    {
                        found[i] = true;
                        inLine += count;
                    }
                }
                if (inLine == 0)
                {
                    continue;
                }
                total += inLine;
                if (lines.Count < maxMatches)
                {
                    string text = line.Trim();
                    lines.Add(lineNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) + ": "
                              + (text.Length > MaxLineLength ? text[..MaxLineLength] : text));
                }
            }

            // With all words required, a file lacking one of them has no match at all.
            if (RequireAll && Array.IndexOf(found, false) >= 0)
            {
                total = 0;
                lines.Clear();
            }
            return new ContentResult
            {
                TotalMatches = total,
                Matches = lines,
                BytesRead = stream.Position,
                EncodingName = reader.CurrentEncoding.WebName
            };
        }

        private static int CountMatches(Regex pattern, string line)
        {
            try
            {
                int count = 0;
                for (Match match = pattern.Match(line); match.Success; match = match.NextMatch())
                {
                    // An empty match (a pattern such as "a*") counts once per line at most.
                    count++;
                    if (match.Length == 0)
                    {
                        break;
                    }
                }
                return count;
            }
            catch (RegexMatchTimeoutException)
            {
                return 0;
            }
        }

        /// <summary>A zero byte in a file without a UTF-16 or UTF-32 byte order mark marks it as binary.</summary>
        private static bool LooksBinary(ReadOnlySpan<byte> sample)
        {
            if (sample.Length >= 2 && (sample[0] == 0xFF && sample[1] == 0xFE || sample[0] == 0xFE && sample[1] == 0xFF))
            {
                return false;
            }
            return sample.IndexOf((byte)0) >= 0;
        }
    }
}
