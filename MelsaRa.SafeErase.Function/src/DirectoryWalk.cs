namespace MelsaRa.SafeErase.Function.Core
{
	/// <summary>What a folder walk found below the selection.</summary>
	public sealed class DirectoryWalk
	{
		public List<FileInfo> Files { get; } = new List<FileInfo>();
		public List<string> Directories { get; } = new List<string>();
		public List<string> DirectoryLinks { get; } = new List<string>();
		public List<FollowedLink> FollowedLinks { get; } = new List<FollowedLink>();
		public List<string> FailedFolders { get; } = new List<string>();

		private DirectoryWalk()
		{
		}

		/// <summary>
		/// Iterative depth-first walk with an explicit stack, so deep trees cannot overflow the
		/// call stack. A folder that fails to enumerate is listed in FailedFolders and the walk
		/// goes on.
		/// </summary>
		public static DirectoryWalk Run(string directoryPath, bool followLinks = false)
		{
			var walk = new DirectoryWalk();
			var linkFollower = followLinks ? new LinkFollower(directoryPath) : null;
			// Each entry carries the list its subfolders are added to: the walk's own list, or the
			// list of the followed link that reached them.
			var stack = new Stack<(string Path, List<string> Directories)>();
			stack.Push((directoryPath, walk.Directories));

			while (stack.Count > 0)
			{
				var (currentPath, currentDirectories) = stack.Pop();
				try
				{
					// ExactPath keeps names ending in a space or dot, and long paths, reachable.
					var currentDirectory = new DirectoryInfo(FileSystemLinks.ExactPath(currentPath));
					foreach (FileSystemInfo entry in currentDirectory.EnumerateFileSystemInfos())
					{
						var isDirectory = entry.Attributes.HasFlag(FileAttributes.Directory);
						var isLink = FileSystemLinks.IsLink(entry);

						// A followed link is fully handled here; an unfollowed link falls through
						// and is recorded as a link, never entered.
						if (isLink && linkFollower is not null && linkFollower.TryFollow(entry, isDirectory,
							out var followedLink))
						{
							walk.FollowedLinks.Add(followedLink);
							// A target already part of the walk is not pushed again, so no folder
							// is enumerated twice.
							if (followedLink.IsDirectory && !followedLink.TargetAlreadyIncluded)
							{
								stack.Push((followedLink.TargetPath, followedLink.Directories));
							}

							continue;
						}

						if (isDirectory && isLink)
						{
							walk.DirectoryLinks.Add(entry.FullName);
						}
						else if (isDirectory)
						{
							currentDirectories.Add(entry.FullName);

							// A directory reached by two links is walked once, below the one that got here first.
							if (linkFollower is null || linkFollower.MarkVisited(entry.FullName))
							{
								stack.Push((entry.FullName, currentDirectories));
							}
						}
						else
						{
							walk.Files.Add((FileInfo)entry);
						}
					}
				}
				catch (Exception ex)
				{
					walk.FailedFolders.Add(currentPath);
					SafeEraseCore.ErrorHandler?.Invoke(ex, $"Failed to enumerate folder: {currentPath}");
				}
			}

			return walk;
		}

		private sealed class LinkFollower
		{
			/// <summary>
			/// Both sets hold file identities, not paths, so two names for one file or folder count
			/// once.
			/// </summary>
			private readonly HashSet<string> _visitedFolders = new HashSet<string>(StringComparer.Ordinal);
			private readonly HashSet<string> _followedFiles = new HashSet<string>(StringComparer.Ordinal);
			/// <summary>
			/// The first root is the selection itself; followed folder targets are added after it.
			/// </summary>
			private readonly List<string> _walkRoots = new List<string>();

			public LinkFollower(string rootPath)
			{
				_walkRoots.Add(FileSystemLinks.GetRealPath(rootPath));
				// The selection is marked first so that a link back to it is seen as already
				// visited.
				MarkVisited(rootPath);
			}

			public bool MarkVisited(string folder) =>
				!FileSystemLinks.TryGetIdentity(folder, out var identity) || _visitedFolders.Add(identity);

			public bool TryFollow(FileSystemInfo link, bool isDirectory, out FollowedLink? followed)
			{
				followed = default;

				// Mount points lead onto another volume and are never followed.
				if (isDirectory && FileSystemLinks.IsVolumeMountPoint((DirectoryInfo)link))
				{
					return false;
				}

				// A target whose kind differs from the link's own entry is not followed.
				if (!FileSystemLinks.TryResolveFinalTarget(link, out var target) || target.IsDirectory != isDirectory)
				{
					return false;
				}

				// A target already inside an erased folder is recorded, not erased: the names it
				// keeps inside that folder are what the report must show.
				if (IsInsideWalk(target.Path))
				{
					followed = new FollowedLink(link.FullName, target.Path, isDirectory, targetAlreadyIncluded: true);
					return true;
				}

				// A target outside every erased folder erases only the link itself.
				if (!LinkTargetPolicy.IsLocalPath(target.Path) || LinkTargetPolicy.IsProtected(target.Path))
				{
					return false;
				}

				bool alreadyFollowed;
				if (isDirectory)
				{
					// A link into the folder being walked is a loop, and its children would be
					// enumerated again from every name they have ever been reached by.
					if (LinkTargetPolicy.IsSameOrBelow(_walkRoots[0], target.Path))
					{
						return false;
					}

					// An identity seen before still yields a FollowedLink, but marked as already
					// included so it is not walked again.
					alreadyFollowed = !_visitedFolders.Add(target.Identity);
					// The walk now enumerates this folder through the link, so any file or folder link
					// it holds must resolve against where the link sits.
					if (!alreadyFollowed)
					{
						_walkRoots.Add(target.Path);
					}
				}
				else
				{
					// A second name for the same file would report its bytes twice.
					alreadyFollowed = !_followedFiles.Add(target.Identity);
				}

				followed = new FollowedLink(link.FullName, target.Path, isDirectory, alreadyFollowed);
				return true;
			}

			private bool IsInsideWalk(string path) =>
				_walkRoots.Exists(root => LinkTargetPolicy.IsSameOrBelow(path, root));
		}
	}

	/// <summary>A link below the selection that was followed to its target.</summary>
	public sealed class FollowedLink
	{
		/// <summary>The folders found beneath the target.</summary>
		public List<string> Directories { get; } = new List<string>();

		internal FollowedLink(string linkPath, string targetPath, bool isDirectory, bool targetAlreadyIncluded)
		{
			LinkPath = linkPath;
			TargetPath = targetPath;
			IsDirectory = isDirectory;
			TargetAlreadyIncluded = targetAlreadyIncluded;
		}

		/// <summary>The link whose target was resolved.</summary>
		public string LinkPath { get; }

		/// <summary>The resolved target path.</summary>
		public string TargetPath { get; }

		/// <summary>True when the target is a folder.</summary>
		public bool IsDirectory { get; }

		/// <summary>
		/// True when the target is already part of the walk: it lies inside a walked folder, or
		/// an earlier link has already reached it.
		/// </summary>
		public bool TargetAlreadyIncluded { get; }
	}
}
