namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// Code integrity policy status.
/// </summary>
public enum CodeIntegrityPolicyStatus
{
    /// <summary>No policy.</summary>
    Off,

    /// <summary>Audit-only policy.</summary>
    Audit,

    /// <summary>Enforced policy.</summary>
    Enforced,
}
