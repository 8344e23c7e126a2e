namespace MelsaRa.Shared.Lib.Base.Settings;

/// <summary>The settings of a log settings page.</summary>
public interface ILogSettings
{
    /// <summary>Whether the application log is written.</summary>
    bool LogEnabled { get; set; }

    /// <summary>Whether the application has a diagnostic log besides the application log.</summary>
    bool HasDiagnosticLog { get; }

    bool DiagnosticLogEnabled { get; set; }

    /// <summary>Where the diagnostic log is written; null when there is none.</summary>
    string? DiagnosticLogLocation { get; }
}
