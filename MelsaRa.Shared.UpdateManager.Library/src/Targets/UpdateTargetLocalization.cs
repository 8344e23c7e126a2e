namespace MelsaRa.Shared.UpdateManager.Library.Targets;

/// <summary>The text keys of the argument checks of the targets.</summary>
internal static class UpdateTargetLocalizationKeys
{
    internal const string ImageFilePathRequired = "Target_ImageFilePathRequired";
}

/// <summary>Texts for exception messages, which stay English whatever language the host shows.</summary>
internal static class AppLocalization
{
    /// <summary>The English text of a key.</summary>
    internal static string Isolated(string key) => EngineTextCatalog.Get(key);
}
