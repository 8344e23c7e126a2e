/*
 * Turns search-box text into a SearchQuery in two passes. Tokenizer scans the string into Token
 * values that carry their offset and length, so errors can point at the right place, and a
 * successful scan always ends the list with an End token. The parser then walks that list with a
 * cursor by recursive descent: OR, then AND, then NOT, then primary. Name words become a boolean
 * expression tree, but field tokens such as size: or ext: add no node; they set query-wide fields
 * on the parser instance, and ParseQuery copies those into the result at the end. Since fields
 * apply to the whole search, BooleanDepth and FieldsConsumed catch any field placed in an OR
 * branch or under NOT. Each parser instance is built inside Parse and used for one text only.
 */
using System.Text.RegularExpressions;

namespace MelsaRa.DiskCommander.LibEngine.Search;

/// <summary>
/// Turns the text of a search box into a <see cref="SearchQuery"/>.
/// The parser never throws on user input; every problem comes back as a <see cref="SearchQueryParseResult"/> with the
/// place where it occurred.
/// </summary>
public sealed class SearchQueryParser
{
    readonly string Text;
    readonly SearchQueryParserOptions Options;

    /// <summary>
    /// Holds the tokens from one successful scan, which always end with an End token, so Current
    /// has an element to read even on empty input.
    /// </summary>
    readonly List<Token> Tokens;
    /// <summary>
    /// Index into Tokens; Advance never moves it past the final End token.
    /// </summary>
    int Position;

    /// <summary>
    /// Counts how many OR right branches or NOT operands are being parsed right now; while it is
    /// above zero, TryApplyField rejects any field.
    /// </summary>
    int BooleanDepth;
    /// <summary>
    /// Counts applied fields so TryParseOr can spot a field in the left branch of an OR, which is
    /// parsed at depth zero before the OR token is seen.
    /// </summary>
    int FieldsConsumed;
    /// <summary>
    /// Gives the error span when that left-branch field is rejected.
    /// </summary>
    Token LastFieldToken;

    /// <summary>
    /// Query-wide criteria stay at their defaults unless a field sets them; a later field of the
    /// same sort replaces an earlier one, except ext, which appends.
    /// </summary>
    SearchKind Kind;
    SearchPathCriteria Path;
    List<string> Extensions;
    SearchCategoryFilter Category;

    /// <summary>
    /// These start as Any, so a query without the matching field puts no limit on them.
    /// </summary>
    SearchSizeRange Size = SearchSizeRange.Any;
    SearchDateRange Modified = SearchDateRange.Any;
    SearchDateRange Created = SearchDateRange.Any;
    SearchAttributeFilter Attributes = SearchAttributeFilter.Any;

    SearchQueryParser(string text, SearchQueryParserOptions options, List<Token> tokens)
    {
        Text = text;
        Options = options;
        Tokens = tokens;
    }

    /// <summary>
    /// Parses <paramref name="text"/>; options can be left out, in which case default options are used.
    /// </summary>
    public static SearchQueryParseResult Parse(string text, SearchQueryParserOptions options = null)
    {
        // A null text becomes empty, which scans to a lone End token and yields a query that
        // matches every name.
        options ??= new SearchQueryParserOptions();
        text ??= string.Empty;

        // Scan errors, such as an unclosed quote or regex, come back before any parsing and cover
        // the text from the opening character to the end.
        if (!Tokenizer.TryTokenize(text, out List<Token> tokens, out string error, out int errorPosition, out int errorLength))
            return SearchQueryParseResult.Failure(error, errorPosition, errorLength);

        var parser = new SearchQueryParser(text, options, tokens);
        return parser.ParseQuery();
    }

    SearchQueryParseResult ParseQuery()
    {
        // Stays null when the text holds only fields or nothing, and the query then falls back to
        // MatchAllNames.Instance.
        SearchNameExpression nameExpression = null;

        if (Current.Kind != TokenKind.End)
        {
            if (!TryParseOr(out nameExpression, out SearchQueryParseResult failure))
                return failure;

            // Anything TryParseOr stops on other than End is left over; for "a)", parsing stops at
            // ")" and the error points at offset 1.
            if (Current.Kind != TokenKind.End)
                return Error("unexpected input", Current);
        }

        // Content is only kept when Options.Content is non-null and IsEmpty is false; the
        // extension list is copied into an array.
        var query = new SearchQuery
        {
            Text = Text,
            Name = nameExpression ?? MatchAllNames.Instance,
            Scope = Options.Scope,
            Kind = Kind,
            Size = Size,
            Modified = Modified,
            Created = Created,
            Attributes = Attributes,
            Path = Path,
            Extensions = Extensions == null ? null : new SearchExtensionSet(Extensions.ToArray()),
            Category = Category,
            Content = Options.Content?.IsEmpty == false ? Options.Content : null
        };

        return SearchQueryParseResult.Success(query);
    }

    // ---- grammar: SPACE is an AND, ";" is an OR, NOT negates, AND binds tighter than OR, brackets group --------

    bool TryParseOr(out SearchNameExpression expression, out SearchQueryParseResult failure)
    {
        // Snapshot taken so that a field consumed in the first AND group can be rejected once an
        // OR follows it, e.g. "size:>1MB OR a" fails and points at the size token.
        int fieldsBeforeBranch = FieldsConsumed;
        if (!TryParseAnd(out expression, out failure))
            return false;

        if (Current.Kind != TokenKind.Or)
            return true;

        if (FieldsConsumed != fieldsBeforeBranch)
        {
            expression = null;
            failure = FieldOutsideNameError(LastFieldToken);
            return false;
        }

        var branches = new List<SearchNameExpression>();
        // The left group may yield no expression, as in "OR a", which then parses as just the "a"
        // branch.
        if (expression != null)
            branches.Add(expression);

        while (Current.Kind == TokenKind.Or)
        {
            Token orToken = Current;
            Advance();
            // Right branches are parsed at raised depth, so a field there is rejected as soon as
            // TryApplyField sees it.
            BooleanDepth++;
            bool parsedRight = TryParseAnd(out SearchNameExpression right, out failure);
            BooleanDepth--;

            if (!parsedRight)
            {
                expression = null;
                return false;
            }

            // A right group with no operand, as in "a OR" at the end of the text, is reported at
            // the OR token.
            if (right == null)
            {
                expression = null;
                failure = Error("nothing after OR", orToken);
                return false;
            }

            branches.Add(right);
        }

        expression = branches.Count == 0 ? null : SearchNameExpression.Any(branches);
        return true;
    }

    bool TryParseAnd(out SearchNameExpression expression, out SearchQueryParseResult failure)
    {
        expression = null;
        failure = default;

        // Whitespace between operands already means AND, so operands are collected until a token
        // that cannot start one: Or, CloseParen or End.
        var operands = new List<SearchNameExpression>();

        while (true)
        {
            // An explicit AND is skipped, but it must be followed by something that starts an
            // operand, so "a AND" and "a AND OR b" fail at the AND token.
            if (Current.Kind == TokenKind.And)
            {
                Token andToken = Current;
                Advance();
                if (!StartsOperand(Current.Kind))
                {
                    failure = Error("nothing after AND", andToken);
                    return false;
                }
                continue;
            }

            if (!StartsOperand(Current.Kind))
                break;

            if (!TryParseUnary(out SearchNameExpression operand, out failure))
                return false;

            // Fields and words that split into nothing give a null operand, which is dropped;
            // "size:>1MB a" yields All([a]), and "size:>1MB" alone yields null.
            if (operand != null)
                operands.Add(operand);
        }

        if (operands.Count > 0)
            expression = SearchNameExpression.All(operands);

        return true;
    }

    bool TryParseUnary(out SearchNameExpression expression, out SearchQueryParseResult failure)
    {
        // NOT can repeat, e.g. "NOT NOT a" or "--a", and each level nests another Not around the
        // operand.
        if (Current.Kind == TokenKind.Not)
        {
            Token notToken = Current;
            Advance();

            if (!StartsOperand(Current.Kind))
            {
                expression = null;
                failure = Error("nothing after NOT", notToken);
                return false;
            }

            // Raised depth makes "-size:>1MB" fail with the field error instead of negating a
            // criterion that applies to the whole search.
            BooleanDepth++;
            bool parsedOperand = TryParseUnary(out SearchNameExpression operand, out failure);
            BooleanDepth--;

            if (!parsedOperand)
            {
                expression = null;
                return false;
            }

            // The operand can parse and still be null, e.g. "NOT ()" or "NOT ;", and that case is
            // reported like a missing operand.
            if (operand == null)
            {
                expression = null;
                failure = Error("nothing after NOT", notToken);
                return false;
            }

            expression = SearchNameExpression.Not(operand);
            return true;
        }

        return TryParsePrimary(out expression, out failure);
    }

    bool TryParsePrimary(out SearchNameExpression expression, out SearchQueryParseResult failure)
    {
        expression = null;
        failure = default;

        Token token = Current;
        switch (token.Kind)
        {
            // A bracketed group re-enters the OR level at the same depth, so "(size:>1MB a)" is
            // allowed; if the closing bracket is missing, the error covers the opening one.
            case TokenKind.OpenParen:
                Advance();
                if (!TryParseOr(out expression, out failure))
                    return false;

                if (Current.Kind != TokenKind.CloseParen)
                {
                    failure = Error("missing closing bracket", token);
                    return false;
                }
                Advance();
                return true;

            // Field tokens return no expression; their effect lands in the parser's criteria
            // fields.
            case TokenKind.Field:
                Advance();
                return TryApplyField(token, out failure);

            case TokenKind.Word:
            case TokenKind.Quoted:
            case TokenKind.Regex:
                Advance();
                return TryCreateTerm(token, out expression, out failure);

            default:
                failure = Error("unexpected input", token);
                return false;
        }
    }

    /// <summary>
    /// Lists the token kinds that can begin a unary operand; every other kind ends an AND group.
    /// </summary>
    static bool StartsOperand(TokenKind kind) =>
        kind is TokenKind.Word or TokenKind.Quoted or TokenKind.Regex or TokenKind.OpenParen or TokenKind.Not or TokenKind.Field;

    // ---- terms -----------------------------------------------------------------------------------------------

    bool TryCreateTerm(Token token, out SearchNameExpression expression, out SearchQueryParseResult failure)
    {
        expression = null;
        failure = default;

        // Whether terms match the name or the full path is settled once per parse by
        // Options.MatchFullPath.
        SearchTermTarget target = Options.MatchFullPath ? SearchTermTarget.FullPath : SearchTermTarget.Name;

        // Quoted text is always one substring term, so "a;b" in quotes matches a semicolon
        // literally.
        if (token.Kind == TokenKind.Quoted)
            return TryCreateSingleTerm(token, token.Value, SearchTermKind.Substring, target, out expression, out failure);

        if (token.Kind == TokenKind.Regex)
            return TryCreateSingleTerm(token, token.Value, SearchTermKind.Regex, target, out expression, out failure);

        // Plain words split on ';' into OR branches with trimmed, non-empty pieces: "*.txt; *.md"
        // gives Any([*.txt, *.md]), while ";" gives no pieces and no expression.
        string[] pieces = token.Value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (pieces.Length == 0)
            return true;

        var branches = new List<SearchNameExpression>(pieces.Length);
        foreach (string piece in pieces)
        {
            if (!TryCreateSingleTerm(token, piece, KindOf(piece), target, out SearchNameExpression branch, out failure))
                return false;

            if (branch != null)
                branches.Add(branch);
        }

        if (branches.Count > 0)
            expression = SearchNameExpression.Any(branches);

        return true;
    }

    SearchTermKind KindOf(string pattern)
    {
        // Any default other than Wildcard is applied to every plain-word piece as it stands.
        if (Options.DefaultTermKind != SearchTermKind.Wildcard)
            return Options.DefaultTermKind;

        // With the Wildcard default, "*.txt" becomes a wildcard term and "report" a substring
        // term.
        bool hasWildcard = pattern.IndexOf('*') >= 0 || pattern.IndexOf('?') >= 0;
        return hasWildcard ? SearchTermKind.Wildcard : SearchTermKind.Substring;
    }

    bool TryCreateSingleTerm(Token token, string pattern, SearchTermKind kind, SearchTermTarget target, out SearchNameExpression expression, out SearchQueryParseResult failure)
    {
        expression = null;
        failure = default;

        // An empty quoted string or "//" produces no term and no error.
        if (pattern.Length == 0)
            return true;

        // Validation is left to SearchNameTerm.TryCreate; its message is reported over the whole
        // token, which for a ';' list is the whole joined word.
        if (!SearchNameTerm.TryCreate(pattern, kind, target, Options.CaseSensitive, out SearchNameTerm term, out string termError))
        {
            failure = Error(termError ?? "invalid term", token);
            return false;
        }

        expression = term;
        return true;
    }

    // ---- fields ----------------------------------------------------------------------------------------------

    bool TryApplyField(Token token, out SearchQueryParseResult failure)
    {
        failure = default;

        // Catches fields in an OR right branch or under NOT; fields in an OR's left branch are
        // caught later in TryParseOr.
        if (BooleanDepth > 0)
        {
            failure = FieldOutsideNameError(token);
            return false;
        }

        // Counted before the value is checked, but a bad value ends the parse anyway.
        FieldsConsumed++;
        LastFieldToken = token;

        string value = token.Value;

        // The tokenizer supplies the canonical lowercase name for known aliases, or the lowercased
        // name as written, which falls through to the default case.
        switch (token.Field)
        {
            case "size":
                if (!ValueParser.TryParseSize(value, out SearchSizeRange size, out string sizeError))
                {
                    failure = Error(sizeError, token);
                    return false;
                }
                Size = size;
                return true;

            case "modified":
            case "created":
                // Relative dates are resolved against Options.NowUtc, so a fixed clock gives
                // repeatable results.
                if (!ValueParser.TryParseDate(value, Options.NowUtc, out SearchDateRange date, out string dateError))
                {
                    failure = Error(dateError, token);
                    return false;
                }

                if (token.Field == "modified")
                    Modified = date;
                else
                    Created = date;
                return true;

            case "olderthan":
            case "newerthan":
                if (!ValueParser.TryParseDuration(value, out TimeSpan age, out string ageError))
                {
                    failure = Error(ageError, token);
                    return false;
                }
                // Both fields set Modified, replacing any earlier modified: value: olderthan uses
                // OlderThan with the age, newerthan uses Since from the point Ago gives for that
                // age.
                Modified = token.Field == "olderthan"
                    ? SearchDateRange.OlderThan(age, Options.NowUtc)
                    : SearchDateRange.Since(SearchDateRange.Ago(age, Options.NowUtc));
                return true;

            case "ext":
                // Values accumulate across fields: "ext:jpg,png ext:gif" collects jpg, png and
                // gif, and empty parts between commas are dropped.
                Extensions ??= new List<string>();
                Extensions.AddRange(value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                return true;

            case "category":
                if (!SearchCategoryFilter.TryParse(value, Options.FileCategories, out SearchCategoryFilter category))
                {
                    failure = Error($"'{value}' is not a category – use picture, photoraw, video, music, document, system, application, storeapp, file or the name of one of your own", token);
                    return false;
                }
                Category = category;
                return true;

            case "attr":
                // The current filter is passed in, so repeated attr: fields build on each other
                // instead of starting over.
                if (!ValueParser.TryParseAttributes(value, Attributes, out SearchAttributeFilter attributes, out string attributeError))
                {
                    failure = Error(attributeError, token);
                    return false;
                }
                Attributes = attributes;
                return true;

            case "kind":
                // Matching is case-insensitive, so "kind:Folders" is accepted.
                switch (value.ToLowerInvariant())
                {
                    case "file":
                    case "files":
                        Kind = SearchKind.FilesOnly;
                        return true;
                    case "dirs":
                    case "folder":
                    case "folders":
                    case "dir":
                        Kind = SearchKind.FoldersOnly;
                        return true;
                    case "both":
                    case "any":
                        Kind = SearchKind.FilesAndFolders;
                        return true;
                    default:
                        failure = Error($"'{value}' is not a kind – use files, folders or both", token);
                        return false;
                }

            case "path":
                // path, pathlength and depth share one SearchPathCriteria, and each `with`
                // replaces only its own members, so "path:src depth:2" keeps both.
                Path = (Path ?? new SearchPathCriteria()) with { Contains = value };
                return true;

            case "pathlength":
                if (!ValueParser.TryParseIntRange(value, out int? minLength, out int? maxLength, out string lengthError))
                {
                    failure = Error(lengthError, token);
                    return false;
                }
                Path = (Path ?? new SearchPathCriteria()) with { MinLength = minLength, MaxLength = maxLength };
                return true;

            case "depth":
                if (!ValueParser.TryParseIntRange(value, out int? minDepth, out int? maxDepth, out string depthError))
                {
                    failure = Error(depthError, token);
                    return false;
                }
                Path = (Path ?? new SearchPathCriteria()) with { MinDepth = minDepth, MaxDepth = maxDepth };
                return true;

            default:
                // Reached by made-up names such as "foo:bar", which the tokenizer turns into
                // fields on purpose.
                failure = Error($"unknown criterion '{token.Field}' – put the text in quotes to search for it literally", token);
                return false;
        }
    }

    /// <summary>
    /// Used both for fields at raised depth and for fields found to the left of an OR.
    /// </summary>
    static SearchQueryParseResult FieldOutsideNameError(Token token) =>
        Error($"'{token.Field}' applies to the whole search and cannot be used inside OR or NOT", token);

    // ---- token cursor ----------------------------------------------------------------------------------------

    Token Current => Tokens[Position];

    /// <summary>
    /// Stops at the last index, so Current stays on the End token however often Advance is called.
    /// </summary>
    void Advance()
    {
        if (Position < Tokens.Count - 1)
            Position++;
    }

    static SearchQueryParseResult Error(string message, Token token) =>
        SearchQueryParseResult.Failure(message, token.Start, token.Length);

    /// <summary>
    /// Start and Length are offsets into the text as typed, so error spans can be shown there
    /// directly.
    /// </summary>
    internal readonly struct Token
    {
        public Token(TokenKind kind, string value, int start, int length, string field = null)
        {
            Kind = kind;
            Value = value;
            Start = start;
            Length = length;
            // Non-field tokens get an empty Field, so switches and error messages never see null.
            Field = field ?? string.Empty;
        }

        public TokenKind Kind { get; }
        public string Value { get; }
        public string Field { get; }
        public int Start { get; }
        public int Length { get; }
    }

    internal enum TokenKind
    {
        Word, Quoted, Regex, Field,
        And, Or, Not,
        OpenParen, CloseParen,
        /// <summary>
        /// Sentinel that closes every successful token list.
        /// </summary>
        End
    }
}

static class Tokenizer
{
    /// <summary>
    /// Maps each alias to its canonical field name, ignoring case, so "Older:" and "OLDERTHAN:"
    /// both give "olderthan".
    /// </summary>
    static readonly Dictionary<string, string> Fields = new(StringComparer.OrdinalIgnoreCase)
    {
        ["size"] = "size",
        ["modified"] = "modified", ["changed"] = "modified",
        ["created"] = "created",
        ["olderthan"] = "olderthan", ["older"] = "olderthan",
        ["newerthan"] = "newerthan", ["newer"] = "newerthan",
        ["ext"] = "ext", ["extension"] = "ext",
        ["attr"] = "attr", ["attribute"] = "attr", ["attributes"] = "attr",
        ["kind"] = "kind", ["type"] = "kind",
        ["path"] = "path",
        ["pathlength"] = "pathlength", ["pathlen"] = "pathlength",
        ["depth"] = "depth",
        ["category"] = "category", ["cat"] = "category"
    };

    public static bool TryTokenize(string text, out List<SearchQueryParser.Token> tokens, out string error, out int errorPosition, out int errorLength)
    {
        tokens = new List<SearchQueryParser.Token>();
        error = null;
        errorPosition = 0;
        errorLength = 0;

        // The order of checks matters: brackets, quotes and regexes first, then the '-' and '!'
        // prefixes, then && and ||, and only then words, which may still turn into keywords or
        // fields.
        int i = 0;
        while (i < text.Length)
        {
            char ch = text[i];

            if (char.IsWhiteSpace(ch))
            {
                i++;
                continue;
            }

            int start = i;

            switch (ch)
            {
                case '(':
                    tokens.Add(new SearchQueryParser.Token(SearchQueryParser.TokenKind.OpenParen, "(", start, 1));
                    i++;
                    continue;
                case ')':
                    tokens.Add(new SearchQueryParser.Token(SearchQueryParser.TokenKind.CloseParen, ")", start, 1));
                    i++;
                    continue;
                case '"':
                    // Quoted text has no escape; it runs to the next '"', and an unclosed quote is
                    // reported from that quote to the end of the text.
                    if (!TryReadQuoted(text, ref i, out string quoted))
                    {
                        error = "missing closing quote";
                        errorPosition = start;
                        errorLength = text.Length - start;
                        return false;
                    }
                    tokens.Add(new SearchQueryParser.Token(SearchQueryParser.TokenKind.Quoted, quoted, start, i - start));
                    continue;
                case '/':
                    // A regex runs from '/' to the next '/' that is not escaped.
                    if (!TryReadRegex(text, ref i, out string pattern))
                    {
                        error = "missing closing slash of the regular expression";
                        errorPosition = start;
                        errorLength = text.Length - start;
                        return false;
                    }
                    tokens.Add(new SearchQueryParser.Token(SearchQueryParser.TokenKind.Regex, pattern, start, i - start));
                    continue;
            }

            // NOT: a leading '-' or the word NOT, e.g. "-temp" or "NOT temp"; a single '!' also works.
            if ((ch == '-' || ch == '!') && i + 1 < text.Length && !char.IsWhiteSpace(text[i + 1]))
            {
                // The prefix needs a non-space after it, so a lone "-" or one at the end of the
                // text is read as a word instead.
                tokens.Add(new SearchQueryParser.Token(SearchQueryParser.TokenKind.Not, "NOT", start, 1));
                i++;
                continue;
            }

            // || and && are accepted as OR and AND.
            if (text.AsSpan(i).StartsWith("&&".AsSpan(), StringComparison.Ordinal))
            {
                // Only recognised where a token starts; inside a word, as in "a&&b", ReadWord
                // takes the whole thing.
                tokens.Add(new SearchQueryParser.Token(SearchQueryParser.TokenKind.And, "AND", start, 2));
                i += 2;
                continue;
            }
            if (text.AsSpan(i).StartsWith("||".AsSpan(), StringComparison.Ordinal))
            {
                tokens.Add(new SearchQueryParser.Token(SearchQueryParser.TokenKind.Or, "OR", start, 2));
                i += 2;
                continue;
            }

            string word = ReadWord(text, ref i);
            int length = i - start;

            // Keywords must be the whole word, in any case: "or" is an OR, "ORDER" stays a word,
            // and a quoted "OR" stays quoted text.
            if (word.Equals("AND", StringComparison.OrdinalIgnoreCase))
            {
                tokens.Add(new SearchQueryParser.Token(SearchQueryParser.TokenKind.And, "AND", start, length));
                continue;
            }
            if (word.Equals("OR", StringComparison.OrdinalIgnoreCase))
            {
                tokens.Add(new SearchQueryParser.Token(SearchQueryParser.TokenKind.Or, "OR", start, length));
                continue;
            }
            if (word.Equals("NOT", StringComparison.OrdinalIgnoreCase))
            {
                tokens.Add(new SearchQueryParser.Token(SearchQueryParser.TokenKind.Not, "NOT", start, length));
                continue;
            }

            // A colon at index 0 does not make a field; the value may be quoted, e.g. path:"my
            // docs" gives "my docs", because ReadWord keeps the quoted spaces and Unquote strips
            // the outer quotes.
            int colon = word.IndexOf(':');
            if (colon > 0)
            {
                string field = word.Substring(0, colon);

                if (Fields.TryGetValue(field, out string canonical))
                {
                    tokens.Add(new SearchQueryParser.Token(SearchQueryParser.TokenKind.Field, Unquote(word.Substring(colon + 1)), start, length, canonical));
                    continue;
                }

                // "xyz:" looks like a field someone made up; that is reported rather than silently searched for.
                if (field.Length >= 2 && IsLetters(field))
                {
                    // A prefix of at least two letters counts as a field, so "c:\temp" with its
                    // one-letter prefix is still searched as a word.
                    tokens.Add(new SearchQueryParser.Token(SearchQueryParser.TokenKind.Field, Unquote(word.Substring(colon + 1)), start, length, field.ToLowerInvariant()));
                    continue;
                }
            }

            // A word after a plain word ending in ';', or starting with ';' itself, joins that word,
            // so "a; b" and "a ; b" mean the same as "a;b".
            if (tokens.Count > 0 && tokens[^1].Kind == SearchQueryParser.TokenKind.Word && (tokens[^1].Value[^1] == ';' || word[0] == ';'))
            {
                // Merging needs the previous token to be a plain word; "a; b" and "a ;b" join into
                // one word with a space, and its span runs from the first word's start to the end
                // of this one.
                SearchQueryParser.Token previous = tokens[^1];
                tokens[^1] = new SearchQueryParser.Token(SearchQueryParser.TokenKind.Word, previous.Value + " " + word, previous.Start, i - previous.Start);
                continue;
            }

            tokens.Add(new SearchQueryParser.Token(SearchQueryParser.TokenKind.Word, word, start, length));
        }

        // Placed at the text's length with zero length, so errors at the end point just past the
        // last character.
        tokens.Add(new SearchQueryParser.Token(SearchQueryParser.TokenKind.End, string.Empty, text.Length, 0));
        return true;
    }

    static bool TryReadQuoted(string text, ref int i, out string value)
    {
        // Entered with i on the opening quote; on success i ends just past the closing quote, and
        // the value excludes both quotes.
        i++;
        int start = i;
        while (i < text.Length && text[i] != '"')
            i++;

        if (i >= text.Length)
        {
            value = text[start..];
            return false;
        }

        value = text[start..i];
        i++;
        return true;
    }

    static bool TryReadRegex(string text, ref int i, out string pattern)
    {
        i++;
        int start = i;
        while (i < text.Length)
        {
            // A backslash carries the next character along, so "/a\/b/" gives the pattern "a\/b"
            // with the escape left in; a backslash as the last character is taken like any other.
            if (text[i] == '\\' && i + 1 < text.Length)
            {
                i += 2;
                continue;
            }
            if (text[i] == '/')
                break;
            i++;
        }

        if (i >= text.Length)
        {
            pattern = text[start..];
            return false;
        }

        pattern = text[start..i];
        i++;
        return true;
    }

    static string ReadWord(string text, ref int i)
    {
        int start = i;
        while (i < text.Length)
        {
            char ch = text[i];
            // Brackets end a word, so "(a)" splits into three tokens, but brackets and spaces
            // inside a quoted section of the word are kept.
            if (char.IsWhiteSpace(ch) || ch == '(' || ch == ')')
                break;
            if (ch == '"')
            {
                i++;
                // A quote left open inside a word just runs to the end of the text, with no error.
                while (i < text.Length && text[i] != '"')
                    i++;
                if (i < text.Length)
                    i++;
                continue;
            }
            i++;
        }
        return text[start..i];
    }

    static bool IsLetters(string value)
    {
        foreach (char ch in value)
        {
            // char.IsLetter accepts non-ASCII letters too; an empty string passes here, but the
            // caller first requires at least two characters.
            if (!char.IsLetter(ch))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Quotes are stripped only when they sit at both ends, so an unclosed value such as "a is kept
    /// as written.
    /// </summary>
    static string Unquote(string value) =>
        value.Length >= 2 && value[0] == '"' && value[^1] == '"'
            ? value[1..^1]
            : value;
}
