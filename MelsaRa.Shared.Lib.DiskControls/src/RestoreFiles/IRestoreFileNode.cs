/*
 * Describes one node of the restore tree. Flags mark it as root, volume, folder or file, and it
 * carries aggregates over its children such as count, file length and latest creation time. A
 * nullable IsSelected gives a third, null state beside checked and unchecked.
 */
using System;
using System.Collections.Generic;

namespace MelsaRa.Shared.Lib.DiskControls.RestoreFiles;

/// <summary>
/// One node in a restore browser's tree — a volume root, folder, or file.
/// </summary>
public interface IRestoreFileNode
{
    string Name { get; }
    string? FullPath { get; }
    long Length { get; }
    DateTime? CreationTime { get; }

    DateTime? ChildrenMaxCreationTime { get; }
    long ChildrenFilesLength { get; }
    bool IsRoot { get; }
    bool IsVolume { get; }
    bool IsFolder { get; }
    bool IsFile { get; }

    bool IsSpecialParentFolder { get; }

    bool? IsSelected { get; set; }
    long ChildrenCount { get; }
    IEnumerable<IRestoreFileNode> Children { get; }
    bool AtLeastOneChildSelected { get; }

    IReadOnlyList<IRestoreFileNode> AllSelectedChildren { get; }

    long ChildrenFilesLengthEnabled { get; }
}
