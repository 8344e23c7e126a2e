using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace MelsaRa.Shared.Lib.DiskControls.RestoreFiles
{
	/// <summary>
	/// Compares two file rows for the file grid's sort. The special parent-folder row always sorts
	/// first regardless of direction; otherwise folders and files are kept apart and rows are
	/// ordered by the sort column.
	/// </summary>
	public class RestoreFileRowComparer : IComparer<RestoreFileRowViewModel>
	{
		/// <summary>
		/// Holds a property name; an unknown name falls through to the full path ordering.
		/// </summary>
		private string SortColumn { get; }

		private ListSortDirection Direction { get; }

		public RestoreFileRowComparer(ListSortDirection direction, string sortColumn)
		{
			this.Direction = direction;
			this.SortColumn = sortColumn;
		}

		public int Compare(RestoreFileRowViewModel? a, RestoreFileRowViewModel? b)
		{
			if (a is null)
				throw new ArgumentNullException(nameof(a));

			if (b is null)
				throw new ArgumentNullException(nameof(b));

			// Parent rows are placed before direction is applied, so they stay first in both
			// directions.
			if (a.IsSpecialParentFolder && !b.IsSpecialParentFolder)
				return -1;
			else if (!a.IsSpecialParentFolder && b.IsSpecialParentFolder)
				return 1;
			else if (a.IsSpecialParentFolder && b.IsSpecialParentFolder)
				return 0;

			int result;

			// Folders sort before files in ascending order; the final step reverses this in
			// descending order.
			if (a.IsFile && b.IsFolder)
			{
				result = 1;
			}
			else if (a.IsFolder && b.IsFile)
			{
				result = -1;
			}
			else
			{
				switch (SortColumn)
				{
					case nameof(RestoreFileRowViewModel.IsSelected):
						// A row is ranked higher when its selection is true; two rows with the same
						// state compare as equal.
						result = (a.IsSelected == true).CompareTo(b.IsSelected == true);
						break;

					case nameof(RestoreFileRowViewModel.ChildrenLength):
						result = a.ChildrenLength == b.ChildrenLength ? 0 : a.ChildrenLength > b.ChildrenLength ? 1 : -1;
						break;

					case nameof(RestoreFileRowViewModel.ChildrenCount):
						result = a.ChildrenCount == b.ChildrenCount ? 0 : a.ChildrenCount > b.ChildrenCount ? 1 : -1;
						break;

					case nameof(RestoreFileRowViewModel.CreationTime):
						result = Nullable.Compare(a.CreationTime, b.CreationTime);
						break;

					case nameof(RestoreFileRowViewModel.FullPath):
					default:
						// A case-sensitive comparison under the invariant culture, so the order
						// does not change with the user's locale.
						result = string.Compare(a.FullPath, b.FullPath, false, CultureInfo.InvariantCulture);
						break;
				}
			}

			// Reverses every result except the parent rows', so folders come after files when
			// descending.
			return Direction == ListSortDirection.Ascending ? result : result * -1;
		}
	}
}
