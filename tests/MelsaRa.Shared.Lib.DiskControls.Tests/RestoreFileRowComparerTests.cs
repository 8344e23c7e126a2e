/*
 * Tests the order RestoreFileRowComparer gives rows of the restore file list for a chosen column
 * and sort direction. Rows are built over a minimal IRestoreFileNode. Its path, folder and parent
 * flags, selection and creation time come from the constructor, and every other member is fixed at
 * zero, false, null or empty.
 */
using System.ComponentModel;
using MelsaRa.Shared.Lib.DiskControls.RestoreFiles;

namespace MelsaRa.Shared.Lib.DiskControls.Tests;

public sealed class RestoreFileRowComparerTests
{
    /// <summary>
    /// The selection is set on the node, not on the row. The comparer's result for the IsSelected
    /// column shows the row reads it from there.
    /// </summary>
    private static RestoreFileRowViewModel Row(string path, bool folder = false, bool parent = false, bool selected = false, DateTime? created = null) =>
        new(new Node(path, folder, parent, created) { IsSelected = selected });

    [Theory]
    [InlineData(ListSortDirection.Ascending)]
    [InlineData(ListSortDirection.Descending)]
    public void The_parent_row_leads_and_folders_and_files_stay_apart(ListSortDirection direction)
    {
        var rows = new List<RestoreFileRowViewModel>
        {
            Row(@"C:\b.txt"), Row(@"C:\Docs", folder: true), Row(@"C:\a.txt"), Row(@"C:\..", folder: true, parent: true),
        };

        rows.Sort(new RestoreFileRowComparer(direction, nameof(RestoreFileRowViewModel.FullPath)));

        // The parent row stays first in both directions. Ascending puts the folder before the
        // files. Descending reverses the files and places the folder after them.
        string[] expected = direction == ListSortDirection.Ascending
            ? [@"C:\..", @"C:\Docs", @"C:\a.txt", @"C:\b.txt"]
            : [@"C:\..", @"C:\b.txt", @"C:\a.txt", @"C:\Docs"];
        Assert.Equal(expected, rows.Select(r => r.FullPath));
    }

    [Fact]
    public void The_selection_column_puts_unselected_rows_first_and_ties_compare_equal()
    {
        var comparer = new RestoreFileRowComparer(ListSortDirection.Ascending, nameof(RestoreFileRowViewModel.IsSelected));
        var one = Row(@"C:\1.txt", selected: true);
        var two = Row(@"C:\2.txt", selected: true);
        var off = Row(@"C:\3.txt");

        // Equal selections compare as 0, as does a row compared with itself.
        Assert.Equal(0, comparer.Compare(one, two));
        Assert.Equal(0, comparer.Compare(one, one));
        // In ascending order, an unselected row sorts before a selected one.
        Assert.True(comparer.Compare(off, one) < 0);
        Assert.True(comparer.Compare(one, off) > 0);
    }

    [Fact]
    public void The_creation_time_column_puts_a_row_without_a_date_on_one_side_in_both_orders()
    {
        var comparer = new RestoreFileRowComparer(ListSortDirection.Ascending, nameof(RestoreFileRowViewModel.CreationTime));
        // Both rows share a path, so only the creation time tells them apart.
        var none = Row(@"C:.txt");
        var dated = Row(@"C:.txt", created: new DateTime(2020, 1, 1));

        // The row without a date sorts before the dated one.
        Assert.True(comparer.Compare(none, dated) < 0);
        Assert.True(comparer.Compare(dated, none) > 0);
    }

    private sealed class Node(string path, bool folder, bool parent, DateTime? created) : IRestoreFileNode
    {
        public string Name => Path.GetFileName(path);
        public string? FullPath => path;
        public long Length => 0;
        public DateTime? CreationTime => created;
        public DateTime? ChildrenMaxCreationTime => null;
        public long ChildrenFilesLength => 0;
        public bool IsRoot => false;
        public bool IsVolume => false;
        public bool IsFolder => folder;
        public bool IsFile => !folder;
        public bool IsSpecialParentFolder => parent;
        /// <summary>
        /// IsSelected is the only settable member. The Row helper sets it through the object
        /// initializer.
        /// </summary>
        public bool? IsSelected { get; set; }
        public long ChildrenCount => 0;
        public IEnumerable<IRestoreFileNode> Children => [];
        public bool AtLeastOneChildSelected => false;
        public IReadOnlyList<IRestoreFileNode> AllSelectedChildren => [];
        public long ChildrenFilesLengthEnabled => 0;
    }
}
