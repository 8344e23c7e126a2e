using System.Runtime.InteropServices;

namespace MelsaRa.SafeErase.Function.Core
{
	/// <summary>
	/// The rules for where a followed link may lead: inside a walked folder, onto a local volume,
	/// and never into a system folder.
	/// </summary>
	public static class LinkTargetPolicy
	{
		private static readonly StringComparison PathComparison =
			RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

		/// <summary>
		/// True when <paramref name="path"/> is <paramref name="root"/> itself or lies below it.
		/// A sibling that only shares the name's beginning ("C:\Data2" against "C:\Data") is not
		/// below it.
		/// </summary>
		public static bool IsSameOrBelow(string path, string root)
		{
			if (String.IsNullOrEmpty(path) || String.IsNullOrEmpty(root))
			{
				return false;
			}

			string candidate = Normalize(path);
			string parent = Normalize(root);

			if (String.Equals(candidate, parent, PathComparison))
			{
				return true;
			}

			// A root such as "C:\" or "/" keeps its separator when trimmed.
			string prefix = Path.EndsInDirectorySeparator(parent) ? parent : parent + Path.DirectorySeparatorChar;
			return candidate.StartsWith(prefix, PathComparison);
		}

		/// <summary>
		/// True for a fully qualified path on a volume of this machine; false for relative paths,
		/// network shares, device paths and mapped network drives.
		/// </summary>
		public static bool IsLocalPath(string path)
		{
			if (String.IsNullOrEmpty(path))
			{
				return false;
			}

			string normalized = FileSystemLinks.NormalizeWin32Path(path);
			if (normalized.StartsWith("\\\\", StringComparison.Ordinal) || !Path.IsPathFullyQualified(normalized))
			{
				return false;
			}

			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				return true;
			}

			try
			{
				string? root = Path.GetPathRoot(normalized);
				if (String.IsNullOrEmpty(root))
				{
					return false;
				}

				DriveType type = new DriveInfo(root).DriveType;
				return type is DriveType.Fixed or DriveType.Removable or DriveType.Ram;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// True for a volume root, for the Windows and program folders and everything below them,
		/// and for the folder of all user profiles and the current profile itself.
		/// </summary>
		public static bool IsProtected(string path)
		{
			if (String.IsNullOrEmpty(path))
			{
				return true;
			}

			string normalized = Normalize(path);
			string? root = Path.GetPathRoot(normalized);
			if (root is not null && String.Equals(Path.TrimEndingDirectorySeparator(root), Path.TrimEndingDirectorySeparator(normalized), PathComparison))
			{
				return true;
			}

			foreach (var folder in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
			{
				string systemFolder = Environment.GetFolderPath(folder);
				if (systemFolder.Length > 0 && IsSameOrBelow(normalized, systemFolder))
				{
					return true;
				}
			}

			string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
			if (profile.Length == 0)
			{
				return false;
			}

			string? profiles = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(profile));
			return String.Equals(normalized, Normalize(profile), PathComparison)
				|| (profiles is not null && String.Equals(normalized, Normalize(profiles), PathComparison));
		}

		private static string Normalize(string path) =>
			Path.TrimEndingDirectorySeparator(FileSystemLinks.NormalizeWin32Path(path));
	}
}
