namespace MelsaRa.DiskCommander.LibEngine.Configuration;

/// <summary>
/// Product editions; ValnoLio stands as its own value beside Premium and Free.
/// </summary>
public enum ProductEdition
{
    Premium,
    Free,
    ValnoLio
}
