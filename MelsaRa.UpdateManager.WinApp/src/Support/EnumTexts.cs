/*
 * Maps Library domain enum values to display text. Each Text overload calls Lookup with its own
 * key prefix. Lookup reads the resource named prefix plus enum name in Resources.Culture. It
 * returns the bare enum name when that resource is missing or empty. The two-argument PackageState
 * overload swaps in next-start wording for the two pending states on an offline target.
 */
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;
using MelsaRa.UpdateManager.WinApp.Properties;

namespace MelsaRa.UpdateManager.WinApp.UI.Support;

/// <summary>
/// Localized names for Library domain enum values. Unknown values fall back to
/// the enum name.
/// </summary>
internal static class EnumTexts
{
    public static string Text(PackageState value) =>
        Lookup("PackageState_", value);

    /// <summary>
    /// Package-state label that depends on the target: a live target uses the
    /// plain label, an offline target shows the pending states as taking effect
    /// at the next start.
    /// </summary>
    public static string Text(PackageState value, bool liveTarget)
    {
        // A live target needs no special wording, so it takes the plain lookup.
        if (liveTarget)
        {
            return Text(value);
        }

        // On an offline target only UninstallPending and InstallPending change wording. Every
        // other state falls through to the same plain label a live target gets.
        return value switch
        {
            PackageState.UninstallPending => Resources.PackageState_UninstallPending_NextStart,
            PackageState.InstallPending => Resources.PackageState_InstallPending_NextStart,
            _ => Text(value),
        };
    }

    public static string Text(PackageReleaseType value) =>
        Lookup("ReleaseType_", value);

    public static string Text(UpdateKind value) =>
        Lookup("Kind_", value);

    public static string Text(this ItemOutcome value) =>
        Lookup("Outcome_", value);

    public static string Text(this OperationType value) =>
        Lookup("Operation_", value);

    public static string Text(Applicability value) =>
        Lookup("Applicability_", value);

    public static string Text(this RestartBehavior value) =>
        Lookup("Restart_", value);

    public static string Text(UpdateTargetKind value) =>
        Lookup("TargetKind_", value);

    public static string Text(MountState value) =>
        Lookup("MountState_", value);

    public static string Text(WuResultCode value) =>
        Lookup("WuResult_", value);

    public static string Text(WuHistoryOperation value) =>
        Lookup("WuOperation_", value);

    public static string Text(RollbackAction value) =>
        Lookup("RollbackAction_", value);

    private static string Lookup<TEnum>(string prefix, TEnum value)
        where TEnum : struct, Enum
    {
        // The enum's name forms the key, so PackageState.InstallPending is looked up as
        // "PackageState_InstallPending". A value with no named member yields its number, such as
        // "7".
        var name = value.ToString();
        var localized = Resources.ResourceManager.GetString(prefix + name, Resources.Culture);
        // A missing or empty resource falls back to the raw name, so an unlocalized value still
        // shows readable text instead of nothing.
        return string.IsNullOrEmpty(localized) ? name : localized;
    }
}
