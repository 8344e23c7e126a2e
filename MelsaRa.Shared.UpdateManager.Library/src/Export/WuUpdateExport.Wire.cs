/*
 * Gives a new WuUpdateExport non-null defaults for its ID, title and four list properties; the
 * other strings, such as Description, start as null.
 */
using System;

namespace MelsaRa.Shared.UpdateManager.Library.Export;

internal sealed partial record WuUpdateExport
{
    /// <summary>Public parameterless constructor with default values.</summary>
    public WuUpdateExport()
    {
        UpdateId = string.Empty;
        Title = string.Empty;
        // The lists start as empty arrays, so they can be enumerated without a null check.
        KbArticleIds = Array.Empty<string>();
        Categories = Array.Empty<string>();
        MoreInfoUrls = Array.Empty<string>();
        SupersededUpdateIds = Array.Empty<string>();
    }
}
