using System.Resources;
using MelsaRa.Shared.Lib.Base.Localization;

namespace MelsaRa.Shared.Lib.Base.Tests;

/// <summary>Laid out as a generated resource class: its manager is created on first use.</summary>
public static class TestTexts
{
    /// <summary>
    /// The field and property keep the layout of a generated resource class. After Install, the
    /// property must return a CustomResourceManager, as the second test checks.
    /// </summary>
    private static ResourceManager? resourceMan;

    public static ResourceManager ResourceManager => resourceMan ??= new ResourceManager("MelsaRa.Shared.Lib.Base.Tests.TestTexts", typeof(TestTexts).Assembly);

    public static string? Greeting => ResourceManager.GetString("Greeting");
}

// The replacement texts are process wide, so these tests run one after the other in this class.
public class LocalizationTests
{
    /// <summary>
    /// The replacements resolve in a chain: #APPNAMEFULL# becomes "#APPNAME# Professional", then
    /// "#COMPANY# Tool Professional", and finally "Contoso Tool Professional".
    /// </summary>
    [Fact]
    public void ReplacementTexts_AreAppliedLongestFirst_AndResolveEachOther()
    {
        var replacements = new AppResourceManager.ReplacementTexts();
        replacements.AddReplacement("#APPNAME#", "#COMPANY# Tool");
        replacements.AddReplacement("#APPNAMEFULL#", "#APPNAME# Professional");
        replacements.AddReplacement("#COMPANY#", "Contoso");
        new AppResourceManager().SetReplacements(replacements);

        Assert.Equal("Contoso Tool Professional by Contoso (Contoso Tool)",
            AppResourceManager.ApplyReplacements("#APPNAMEFULL# by #COMPANY# (#APPNAME#)"));
        // Once the set has been handed to SetReplacements, it refuses further additions.
        Assert.Throws<InvalidOperationException>(() => replacements.AddReplacement("#X#", "y"));
    }

    [Fact]
    public void Install_GivesGeneratedResourceClassesTheReplacementTexts()
    {
        var replacements = new AppResourceManager.ReplacementTexts();
        replacements.AddReplacement("#APPNAME#", "Contoso Tool");
        new AppResourceManager().SetReplacements(replacements);

        CustomResourceManager.Install(typeof(TestTexts).Assembly);

        Assert.IsType<CustomResourceManager>(TestTexts.ResourceManager);
        Assert.Equal("Welcome to Contoso Tool", TestTexts.Greeting);
    }
}
