namespace MelsaRa.SafeErase.Function.Core
{
	/// <summary>The resolved target of a link: its path, kind and file identity.</summary>
	/// <param name="Path">The final target path, without a trailing separator.</param>
	/// <param name="IsDirectory">True when the target is a folder.</param>
	/// <param name="Identity">Names the file itself, so two paths to it compare equal.</param>
	public readonly record struct LinkTargetInfo(string Path, bool IsDirectory, string Identity);
}
