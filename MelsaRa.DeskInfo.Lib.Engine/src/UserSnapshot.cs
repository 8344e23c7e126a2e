namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// The machine and the signed-in user the engine runs for.
/// </summary>
public sealed record UserSnapshot
{
    public string? MachineName { get; init; }

    public string? UserName { get; init; }
}
