namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

/// <summary>The UpdateType values of the Windows Update Agent.</summary>
internal static class WuaUpdateTypeCode
{
    internal const int Driver = 2;
}

/// <summary>The UpdateOperation values of a history entry.</summary>
internal static class WuaOperationCode
{
    internal const int Installation = 1;
    internal const int Uninstallation = 2;
}

/// <summary>The OperationResultCode values of searches, downloads and installations.</summary>
internal static class OpResultCode
{
    internal const int SucceededWithErrors = 3;
    internal const int Failed = 4;
    internal const int Aborted = 5;
}
