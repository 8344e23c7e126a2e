using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// The <c>Win32_Service</c> / <c>Win32_SystemDriver</c> vocabulary shared by the service table commands: the column shapes over the
/// properties they read, and the parse that turns SCM state text into a typed value so the report carries the code rather than a display
/// label. Derived from the enum's members, so a value missing from an enum degrades to text carrying the SCM literal.
/// </summary>
internal static class ServiceReportValues
{
    /// <summary>
    /// Memoizes the humanized-name -> enum map per enum type (see SystemReportFormatter.Humanize).
    /// </summary>
    private static class Vocabulary<TEnum> where TEnum : struct, Enum
    {
        /// <summary>
        /// Built once per enum type when first used. ToDictionary throws if two members humanize to
        /// the same name, case-insensitively, and that surfaces as a TypeInitializationException
        /// for that enum.
        /// </summary>
        internal static readonly Dictionary<string, TEnum> Values = Enum.GetValues<TEnum>()
            .ToDictionary(value => SystemReportFormatter.Humanize(value.ToString()), value => value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary> A column whose SCM state text parses into <typeparamref name="TEnum"/>, reading <c>property</c> (defaulting to <c>key</c>). </summary>
    internal static WmiColumn Column<TEnum>(string key, string? property = null) where TEnum : struct, Enum
    {
        string source = property ?? key;
        // ReadProperties lists the source property so narrowed queries still fetch it even when
        // the key differs.
        return new WmiColumn(key, source) { Read = obj => Parse<TEnum>(WmiQuery.GetString(obj, source)), ReadProperties = [source] };
    }

    /// <summary>
    /// Turns SCM state text into a typed value, case-insensitively over the enum's humanized names; anything unrecognized remains text,
    /// carrying the SCM literal.
    /// </summary>
    internal static SystemReportValue Parse<TEnum>(string? text) where TEnum : struct, Enum
    {
        // The lookup uses the trimmed name, but the text fallback keeps the original untrimmed
        // text, and null stays null.
        string? name = text?.Trim();
        return name is not null && Vocabulary<TEnum>.Values.TryGetValue(name, out TEnum value)
            ? SystemReportValue.Enum(value)
            : SystemReportValue.Text(text);
    }
}
