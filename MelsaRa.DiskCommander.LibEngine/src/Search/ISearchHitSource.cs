/*
 * Two contracts: a hit source answering per-index lookups of name, path, sizes, times, attributes
 * and folder status, and a name matcher that also reports whether it needs paths and whether it
 * narrows another.
 */
using System;

namespace MelsaRa.DiskCommander.LibEngine.Search;

public interface ISearchHitSource
{
    string VolumeRoot { get; }

    string GetName(int index);
    string GetFullPath(int index);
    long GetSize(int index);
    long GetAllocatedSize(int index);
    long GetCreationFiletime(int index);
    long GetLastWriteFiletime(int index);
    uint GetAttributes(int index);
    bool IsDirectory(int index);
}

public interface ISearchNameMatcher
{
    bool Matches(ReadOnlySpan<char> name, ReadOnlySpan<char> fullPath);

    bool RequiresFullPath { get; }

    bool Narrows(ISearchNameMatcher other);
}
