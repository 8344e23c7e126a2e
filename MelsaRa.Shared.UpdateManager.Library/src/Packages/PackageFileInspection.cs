using System.Collections.Generic;

namespace MelsaRa.Shared.UpdateManager.Library.Packages;

/// <summary>
/// Represents the result of inspecting one local update package file.
/// </summary>
internal sealed record PackageFileInspection
{
	/// <summary>
	/// Gets the enriched file information.
	/// </summary>
	internal required PackageFileInfo Info { get; init; }

	/// <summary>
	/// Gets the localized result message key.
	/// </summary>
	internal string MessageKey { get; init; }

	/// <summary>
	/// Gets the positional message arguments for <see cref="MessageKey"/>.
	/// </summary>
	internal IReadOnlyList<string> MessageArgs { get; init; } = [];

	/// <summary>
	/// Gets the Windows error code when the inspection failed due to an operating system exception.
	/// </summary>
	internal int? ErrorCode { get; init; }

	/// <summary>
	/// Gets the optional diagnostic detail.
	/// </summary>
	internal string Detail { get; init; }
}
