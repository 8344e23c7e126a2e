namespace MelsaRa.DiskStat.WinApp.Logic.Cleanup
{
    /// <summary>
    /// Members ascend in risk, so a comparison such as level &gt;= Medium selects the items that
    /// need confirmation.
    /// </summary>
    public enum RiskLevel
    {
        Safe,       // Can be recreated automatically; no impact on system
        Low,        // Minor impact; user may notice slight performance reduction until cache rebuilds
        Medium,     // User-created content at risk; requires user confirmation
        High        // System-critical content; requires elevated confirmation
    }
}
