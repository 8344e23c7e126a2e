using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Base.Settings;

/// <summary>
/// Base of the settings classes: each is kept as an XML file (XmlSerializer, the class's own
/// public properties) at the path its <see cref="GetConfigFilename"/> names.
/// </summary>
[Serializable]
public abstract class SettingsBase
{
    /// <summary>The elements that hold the log settings; see <see cref="Save"/>.</summary>
    private static readonly string[] LogSettingElements = ["LogEnabled", "LogLevel", "DiagnosticLogEnabled"];

    /// <summary>The XML as last loaded or saved; null until <see cref="SaveState"/> runs.</summary>
    private string? _savedState;

    /// <summary>The colour scheme of the application: the system's, light or dark.</summary>
    public enum AppViewModeEnum
    {
        System,
        Light,
        Dark
    }

    /// <summary>The full path of the settings file; empty while it is not known.</summary>
    public virtual string GetConfigFilename() => string.Empty;

    /// <summary>
    /// Reads an object of the given settings type from the XML file. Returns null when the file
    /// is missing or cannot be read; the reason is logged.
    /// </summary>
    public static object? Load(Type type, string filename)
    {
        ArgumentNullException.ThrowIfNull(type);
        if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
        {
            Internals.Log?.Info("Settings file '{0}' does not exist", filename);
            return null;
        }

        try
        {
            using var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            return new XmlSerializer(type).Deserialize(reader);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or XmlException)
        {
            Internals.Log?.Warning(ex, "Settings file '{0}' could not be read", filename);
            return null;
        }
    }

    /// <summary>
    /// Records the current values as saved; <see cref="Save"/> leaves an existing file alone
    /// while nothing has changed since.
    /// </summary>
    public void SaveState()
    {
        _savedState = Serialize().ToString();
    }

    /// <summary>
    /// Writes the settings to <see cref="GetConfigFilename"/> (folder created, file replaced
    /// whole). With <paramref name="saveLogSettings"/> false the log settings in an existing
    /// file are kept as they are there, so a log switched on for this run only is not stored.
    /// Returns false when there is no file name or writing failed (logged).
    /// </summary>
    public virtual bool Save(bool saveLogSettings = true)
    {
        string filename = GetConfigFilename();
        if (string.IsNullOrEmpty(filename))
        {
            Internals.Log?.Warning("Settings of type {0} have no file name and are not saved", GetType().Name);
            return false;
        }

        try
        {
            XDocument document = Serialize();
            string state = document.ToString();
            if (!saveLogSettings && File.Exists(filename))
            {
                KeepStoredElements(document, filename, LogSettingElements);
            }
            if (state == _savedState && File.Exists(filename))
            {
                return true;
            }

            var directory = Path.GetDirectoryName(Path.GetFullPath(filename));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            using (var writer = XmlWriter.Create(filename, new XmlWriterSettings { Indent = true }))
            {
                document.Save(writer);
            }
            _savedState = state;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or XmlException)
        {
            Internals.Log?.Error(ex, "Settings file '{0}' could not be written", filename);
            return false;
        }
    }

    private XDocument Serialize()
    {
        var document = new XDocument();
        using (var writer = document.CreateWriter())
        {
            new XmlSerializer(GetType()).Serialize(writer, this);
        }
        return document;
    }

    /// <summary>Puts the named top-level elements of the stored file into the document.</summary>
    private static void KeepStoredElements(XDocument document, string filename, IEnumerable<string> names)
    {
        XElement? stored;
        try
        {
            stored = XDocument.Load(filename).Root;
        }
        catch (XmlException)
        {
            return;
        }
        if (stored == null || document.Root == null)
        {
            return;
        }
        foreach (var name in names)
        {
            var current = document.Root.Element(name);
            var kept = stored.Element(name);
            if (kept == null)
            {
                current?.Remove();
            }
            else if (current != null)
            {
                current.ReplaceWith(new XElement(kept));
            }
            else
            {
                document.Root.Add(new XElement(kept));
            }
        }
    }

    /// <summary>
    /// Turns a language code ("de", "DE", "en-GB") into the name of a specific culture
    /// ("de-DE", "en-GB"). Returns an empty string for an empty or unknown code.
    /// </summary>
    public static string ConvertLangCodeToCulture(string? langCode)
    {
        string code = langCode?.Trim() ?? string.Empty;
        if (code.Length == 0)
        {
            return string.Empty;
        }
        try
        {
            var culture = CultureInfo.GetCultureInfo(code, predefinedOnly: true);
            if (culture.Equals(CultureInfo.InvariantCulture))
            {
                return string.Empty;
            }
            return culture.IsNeutralCulture ? CultureInfo.CreateSpecificCulture(culture.Name).Name : culture.Name;
        }
        catch (CultureNotFoundException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The name of the language in that language ("Deutsch", "français"), for a language
    /// list; the code itself when it names no culture.
    /// </summary>
    public static string GetCultureName(string? langCode)
    {
        string code = langCode?.Trim() ?? string.Empty;
        if (code.Length == 0)
        {
            return string.Empty;
        }
        try
        {
            var culture = CultureInfo.GetCultureInfo(code, predefinedOnly: true);
            // A specific culture is shown by its language alone ("Deutsch", not "Deutsch (Deutschland)").
            if (!culture.IsNeutralCulture && !culture.Parent.Equals(CultureInfo.InvariantCulture))
            {
                culture = culture.Parent;
            }
            return culture.NativeName;
        }
        catch (CultureNotFoundException)
        {
            return code;
        }
    }

    /// <summary>The text with its first letter upper case ("français" → "Français").</summary>
    public static string CapitalizeFirstLetter(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }
        return char.ToUpper(text[0], CultureInfo.CurrentCulture) + text[1..];
    }
}
