using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;

namespace MelsaRa.ValnoLio.DeviceManager.WinApp;

/// <summary>
/// Access to the view's own, localized strings at runtime, including
/// the culture switch (<c>/LANG:&lt;culture&gt;</c>).
/// </summary>
public static class Loc
{
    private static readonly ResourceManager Manager = new(
        "MelsaRa.ValnoLio.DeviceManager.WinApp.Properties.Resources", typeof(Loc).Assembly);

    /// <summary>
    /// The culture to localize to, <c>null</c> for the OS culture.
    /// Used by both the UI and the service database; set once at
    /// startup, before any string is read.
    /// </summary>
    public static CultureInfo? Culture { get; set; }

    /// <summary>The localized string for <paramref name="key"/>, key itself if missing.</summary>
    public static string Text(string key) => Manager.GetString(key, Culture) ?? key;

    /// <summary>The localized string for <paramref name="key"/>, formatted with <paramref name="args"/>.</summary>
    public static string Format(string key, params object?[] args) =>
        string.Format(Culture ?? CultureInfo.CurrentUICulture, Text(key), args);

    /// <summary>The window title for the given view.</summary>
    public static string Title(Listing view) => Text(view switch
    {
        Listing.Services => "Title.Services",
        Listing.Drivers => "Title.Drivers",
        _ => "App.Title",
    });

    /// <summary>The display name of a start type.</summary>
    public static string Start(StartType start) => Text("Start." + start);

    /// <summary>
    /// The start type as shown in the list, with the delayed/trigger
    /// qualifiers when present.
    /// </summary>
    public static string StartText(ServiceEntry e)
    {
        if (!e.HasKnownStart)
            return Text("Start.Undefined");
        var parts = new List<string>();
        // Delayed applies only to Auto start, and trigger applies to Auto or Demand; with neither,
        // just the plain start name is shown.
        if (e.DelayedAutoStart && e.Start == StartType.Automatic)
            parts.Add(Text("Start.Delayed"));
        // "is" binds before "&&", so this reads TriggerStart && (Start is Auto or Demand).
        if (e.TriggerStart && e.Start is StartType.Automatic or StartType.Manual)
            parts.Add(Text("Start.Trigger"));
        return parts.Count == 0
            ? Start(e.Start)
            : $"{Start(e.Start)} ({string.Join(", ", parts)})";
    }

    /// <summary>The display name of an entry kind.</summary>
    public static string Kind(ServiceEntry e) => Text(e.Kind == EntryKind.Driver ? "Kind.Driver" : "Kind.Service");

    /// <summary>The service type, differentiated: kernel, file system, shared/own, per-user.</summary>
    public static string TypeDetail(ServiceEntry e) => (e.Type ?? 0) switch
    {
        1 => Text("Type.Kernel"),
        2 => Text("Type.FileSystem"),
        var t when (t & 0x40u) != 0 => Text("Type.PerUser"),
        var t when (t & 0x20u) != 0 => Text("Type.Shared"),
        var t when (t & 0x10u) != 0 => Text("Type.Own"),
        _ => Kind(e),
    };
}

/// <summary>
/// Localizes XAML text: <c>{local:Loc Key}</c>. Resolved when the
/// markup is processed – all views build after the startup has
/// stabilized, so the current culture is the right one.
/// </summary>
[System.Windows.Markup.MarkupExtensionReturnType(typeof(string))]
public sealed class LocExtension : System.Windows.Markup.MarkupExtension
{
    public LocExtension(string key) => Key = key;

    public string Key { get; set; }

    /// <summary>
    /// The text is resolved once, when the XAML loads, so a later culture change does not update
    /// views already built.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Loc.Text(Key);
}
