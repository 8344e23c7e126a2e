/*
 * Builds localized sentences whose wording depends on a count. Each public helper hands a resource
 * pair, a singular sentence and a plural format, to Format, which picks one by count. A count of
 * exactly 1 takes the singular text; every other count, including 0 and negatives, takes the
 * format with the count inserted as argument {0}. Formatting uses the current culture.
 */
using MelsaRa.UpdateManager.WinApp.Properties;

namespace MelsaRa.UpdateManager.WinApp.UI.Support;

/// <summary>
/// Count-aware sentence text: a singular sentence for one item, otherwise a
/// format that receives the count as its first argument.
/// </summary>
internal static class CountText
{
    public static string Format(int count, string one, string format, params object[] args)
    {
        // Only exactly 1 counts as singular, so 0 items gets the plural wording.
        if (count == 1)
        {
            // With no extra arguments the singular text is returned as is, so it is never parsed
            // as a format string. With arguments, those arguments fill {0} onward in the singular
            // text.
            return args.Length == 0
                ? one
                : string.Format(System.Globalization.CultureInfo.CurrentCulture, one, args);
        }

        // The count is prepended to the caller's arguments. For count 3 and args ["the image"],
        // values becomes [3, "the image"], so the format sees {0}=3 and {1}="the image".
        var values = new object[args.Length + 1];
        values[0] = count;
        Array.Copy(args, 0, values, 1, args.Length);
        return string.Format(System.Globalization.CultureInfo.CurrentCulture, format, values);
    }

    public static string Selected(int count) =>
        Format(count, Resources.Selection_Count_One, Resources.Selection_Count_Format);

    public static string FilesIgnored(int count) =>
        Format(count, Resources.Notice_FilesIgnored_One, Resources.Notice_FilesIgnored_Format);

    public static string LegacyImported(int count) =>
        Format(count, Resources.Notice_LegacyImported_One, Resources.Notice_LegacyImported_Format);

    /// <summary>
    /// The target phrase lands in {0} of the singular sentence but in {1} of the plural format,
    /// because the count takes {0} there.
    /// </summary>
    public static string RemoveReviewTitle(int count, string targetInSentence) =>
        Format(count, Resources.Remove_Review_Title_One,
            Resources.Remove_Review_Title_Format, targetInSentence);

    public static string RemoveStart(int count) =>
        Format(count, Resources.Remove_Start_One, Resources.Remove_Start_Format);

    public static string InstallReviewTitle(int count, string targetInSentence) =>
        Format(count, Resources.Install_Review_Title_One,
            Resources.Install_Review_Title_Format, targetInSentence);

    public static string InstallStart(int count) =>
        Format(count, Resources.Install_Start_One, Resources.Install_Start_Format);

    public static string WuFoundTitle(int count) =>
        Format(count, Resources.Wu_Found_Title_One, Resources.Wu_Found_Title_Format);

    public static string WuInstall(int count) =>
        Format(count, Resources.Wu_Install_One, Resources.Wu_Install_Format);

    public static string UndoStart(int count) =>
        Format(count, Resources.Undo_Start_One, Resources.Undo_Start_Format);

    public static string ResultRemoved(int count) =>
        Format(count, Resources.Result_Removed_Title_One, Resources.Result_Removed_Title_Format);

    public static string ResultInstalled(int count) =>
        Format(count, Resources.Result_Installed_Title_One, Resources.Result_Installed_Title_Format);

    public static string ResultWuInstalled(int count) =>
        Format(count, Resources.Result_WuInstalled_Title_One, Resources.Result_WuInstalled_Title_Format);

    public static string ResultUndone(int count) =>
        Format(count, Resources.Result_Undone_Title_One, Resources.Result_Undone_Title_Format);
}
