using System;
using System.Collections.Generic;

using MelsaRa.DiskCommander.LibEngine.Search;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskCommander.WinApp.ViewModels
{

/// <summary>
/// A search result row. The match column and tooltip carry the in-file hit count for content
/// hits; <see cref="RawHit"/> exposes the underlying hit for navigation.
/// </summary>
public sealed partial class SearchHitVM : ObservableObject
	{
		#region Construction

		public SearchHitVM(SearchHit hit,
			IReadOnlyDictionary<string, ContentResult>? content = null)
		{
			Hit = hit;
			Content = content;
		}

		/// <summary>
		/// Raised when the user toggles the row's mark box – the host owns the mark set, which
		/// the checkbox is a second way to write.
		/// </summary>
		public event Action<SearchHitVM, bool>? MarkRequested;

		/// <summary>
		/// Sets the checkbox from the host's mark set without raising <see cref="MarkRequested"/>.
		/// </summary>
		public void SetMarked(bool marked)
		{
			// No MarkRequested is raised here, so the host applying a mark does not loop back into
			// a new request.
			if (MarkedValue == marked)
				return;

			MarkedValue = marked;
			RaisePropertyChanged(nameof(IsMarked));
		}

		/// <summary>
		/// Re-reads the binding from the host's mark set – silent, so nothing echoes back as a
		/// request.
		/// </summary>
		public void RefreshMarkedBinding()
			=> RaisePropertyChanged(nameof(IsMarked));

		#endregion Construction

		#region Properties

		/// <summary>
		/// The folder part of the hit's location ('/'-separated for remote hits, '\' otherwise),
		/// computed once.
		/// </summary>
		public string Folder
		{
			get
			{
				// Cached once computed; the hit is readonly, so the folder never changes.
				if (FolderValue != null)
					return FolderValue;

				var path = FullPath;
				// Remote paths split on '/', local ones on '\'. A separator at index 0 or none at
				// all leaves the whole path as the folder.
				var cut = IsFromRemote ? path.LastIndexOf('/') : path.LastIndexOf('\\');

				FolderValue = cut > 0 ? path[..cut] : path;
				return FolderValue;
			}
		}

		/// <summary>
		/// Whether the hit came from a catalog.
		/// </summary>
		public bool IsFromCatalog => CatalogSearch.IsCatalogHit(Hit);

		/// <summary>
		/// Whether the hit is inside an archive – by the hit itself or by the tree node it
		/// belongs to.
		/// </summary>
		public bool IsFromArchive
			=> ArchiveSearch.IsArchiveHit(Hit) || (TreeSearch.NodeOf(Hit)?.IsArchiveEntry ?? false);

		/// <summary>
		/// Whether the hit lives on a remote server.
		/// </summary>
		public bool IsFromRemote => RemoteSearch.IsRemoteHit(Hit);

		/// <summary>
		/// The raw hit, for navigating to its location.
		/// </summary>
		internal SearchHit RawHit => Hit;

		/// <summary>
		/// The content matches for this hit, looked up on the first request and cached; null when
		/// the hit has none.
		/// </summary>
		public ContentResult? ContentMatches
		{
			get
			{
				// The resolved flag caches a failed lookup too, so a hit with no matches is looked
				// up only once and then stays null.
				if (ContentResolved)
					return ContentValue;

				// The lookup key is the hit's full path, so the dictionary must be keyed by the
				// same path form.
				if (Content != null
					&& Content.TryGetValue(FullPath, out var matches))
					ContentValue = matches;

				ContentResolved = true;
				return ContentValue;
			}
		}

		public bool HasContentMatches => ContentMatches?.HasMatch == true;

		/// <summary>
		/// The hit count alone for the count column, empty when there are no content matches.
		/// </summary>
		public string HitCountText
		{
			get
			{
				var matches = ContentMatches;

				return matches?.HasMatch == true
					? matches.TotalMatches.ToString("N0")
					: string.Empty;
			}
		}

		/// <summary>
		/// Bound to the row's mark box. The setter only requests the change through
		/// <see cref="MarkRequested"/>; the host, which owns the mark set, applies it via
		/// <see cref="SetMarked"/>.
		/// </summary>
		public bool IsMarked
		{
			get => MarkedValue;
			set
			{
				// The value is not stored here; the box keeps showing the old state until the host
				// calls SetMarked, and with no subscriber the toggle is lost.
				if (MarkedValue == value)
					return;

				// The host owns the mark set and applies the change via SetMarked
				MarkRequested?.Invoke(this, value);
			}
		}

		#endregion Properties

		#region Private

		/// <summary>
		/// UTC to the local clock for display; an unset value keeps its minimum rather than
		/// converting into a nonsense date.
		/// </summary>
		private static DateTime ToLocal(DateTime utc)
			=> utc == DateTime.MinValue ? DateTime.MinValue : utc.ToLocalTime();

		public override string ToString()
			=> FullPath;

		private readonly SearchHit Hit;
		private readonly IReadOnlyDictionary<string, ContentResult>? Content;
		private string NameValue;
		private string PathValue;
		private string FolderValue;
		private ContentResult? ContentValue;
		private bool ContentResolved;
		private bool MarkedValue;

		#endregion Private
	}
}
