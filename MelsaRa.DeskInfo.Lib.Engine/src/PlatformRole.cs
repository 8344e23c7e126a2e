namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// The power platform role of the machine; values match Win32_ComputerSystem.PCSystemTypeEx.
/// </summary>
public enum PlatformRole
{
    Unspecified = 0,
    Desktop = 1,
    Mobile = 2,
    Workstation = 3,
    EnterpriseServer = 4,
    SohoServer = 5,
    AppliancePc = 6,
    PerformanceServer = 7,
    Slate = 8,
}
