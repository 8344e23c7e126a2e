using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.Shared.FileSystem;

namespace MelsaRa.DiskCommander.WinApp.Logic.Scan;

public static class ScanResumeTarget {
  private const char NodePrefix = '#';

  /// <summary>
  /// Encodes the folder the user views: a regular path, or a node marker with the node's object type
  /// for a subroot. Null when there is nothing to encode.
  /// </summary>
  public static string Encode(FileObject target) {
    if (target == null) {
      return null;
    }
    // A subroot is encoded by its object type.
    if (target.IsSubRoot) {
      var type = target.AbstractObject?.AbstractObjectType;
      return type == null ? null : NodePrefix + type.ToString();
    }

    // Empty paths encode to null, so nothing is saved for them.
    return string.IsNullOrEmpty(target.FullPath) ? null : target.FullPath;
  }

  /// <summary>
  /// Resolves an encoded view to the live node: a node marker to its root node, a path from
  /// the computer root. Null when the node can't be found.
  /// </summary>
  public static FileObject Resolve(string value) {
    if (string.IsNullOrEmpty(value)) {
      return null;
    }

    // Any value not starting with "#" is taken as a path and looked up from the computer root.
    if (value[0] != NodePrefix) {
      return FileObject.Computer?.Find(value);
    }

    // Only the four root node types resolve; any other type or an unparsable name gives null.
    return System.Enum.TryParse(value[1..], out AbstractObjectType type) ? type switch {
      AbstractObjectType.Computer => FileObject.Computer,
      AbstractObjectType.LocalDrives => FileObject.LocalDrives,
      AbstractObjectType.NetworkDrives => FileObject.NetworkDrives,
      AbstractObjectType.LoadedAnalyses => FileObject.LoadedSnapshots,
      _ => null
    } : null;
  }

  /// <summary>
  /// Encodes the main content page. Returns null for any other page.
  /// </summary>
  public static string EncodePage(Destination destination) => destination switch {
    HomeDestination => "Home",
    LocationDestination => "Files",
    ResultDestination result => result.Kind == ResultKind.Analysis ? "Result:" + ResultKind.Analysis + ":" + result.Lens : "Result:" + result.Kind,
    ToolDestination tool => "Tool:" + tool.Tool,
    _ => null
  };

  /// <param name="value">Encoded page (<see cref="EncodePage"/>), or null for an unknown one.</param>
  public static Destination ResolvePage(string value, FileObject folder) {
    if (string.IsNullOrEmpty(value)) {
      return null;
    }

    // Parts beyond those each page reads are ignored.
    var parts = value.Split(':');
    switch (parts[0]) {
      case "Home":
        return new HomeDestination();
      case "Files":
        return new LocationDestination(folder);
      case "Result": {
        // A missing or unknown kind falls through to null.
        if (parts.Length <= 1 || !System.Enum.TryParse<ResultKind>(parts[1], out var kind)) {
          break;
        }

        // A missing or unknown lens falls back to the overview.
        return parts.Length > 2 && System.Enum.TryParse<AnalysisLens>(parts[2], out var lens) ? new ResultDestination(kind, folder, lens) : new ResultDestination(kind, folder, AnalysisLens.Overview);
      }
      case "Tool":
        return parts.Length > 1 && System.Enum.TryParse<ToolKind>(parts[1], out var tool) ? new ToolDestination(tool) : null;
    }

    return null;
  }
}
