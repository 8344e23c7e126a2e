namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// One key/value pair in a property list (Win32_OperatingSystem's props).
/// </summary>
public sealed record SystemReportProperty(
    string Key,
    SystemReportValue Value);

/// <summary>
/// A titled group of properties in a section's property view.
/// </summary>
/// <remarks>
/// <para>
/// <b>Title or TitleKey.</b> <see cref="Title"/> is literal text (devices and programs that are
/// named, interface rows); <see cref="TitleKey"/>, when set, is a DeskInfo string key the
/// presentation layer resolves at display time, so a section's own labels follow the display
/// language.
/// </para>
/// <para>
/// <b>Insertion order is display order.</b> No sorting.
/// </para>
/// </remarks>
public sealed record SystemReportPropertyGroup(
    string? Title,
    IReadOnlyList<SystemReportProperty> Properties,
    string? TitleKey = null);
