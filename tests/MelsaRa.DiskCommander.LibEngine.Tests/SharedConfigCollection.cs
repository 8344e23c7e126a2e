namespace MelsaRa.DiskCommander.LibEngine.Tests;

/// <summary>Tests that set the process-wide configuration run one after another.</summary>
[CollectionDefinition(Name)]
public class SharedConfigCollection
{
    public const string Name = "SharedConfig";
}
