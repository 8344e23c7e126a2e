using System.Reflection;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.UpdateManager.WinApp.Configuration;
using MelsaRa.UpdateManager.WinApp.UI.Models;
using MelsaRa.UpdateManager.WinApp.UI.Support;
using Res = MelsaRa.UpdateManager.WinApp.Properties.Resources;

namespace MelsaRa.UpdateManager.WinApp.Tests;

public class StartAndPreviewTests
{
    [Fact]
    public void Settings_TheViewsOptionsSurviveSavingAndLoading()
    {
        // A unique temp file per run keeps parallel runs apart; the finally block removes it.
        string file = Path.Combine(Path.GetTempPath(), "um-settings-" + Guid.NewGuid().ToString("N") + ".xml");
        try
        {
            var settings = new AppUserSettings();
            settings.InitSettings(file);
            settings.ShowSupersededUpdates = true;
            settings.ShowHiddenUpdates = true;
            settings.IncludeDriverUpdates = true;
            settings.DoNotShowProductCards = true;
            settings.UpdateCheckEnabled = false;
            settings.LogEnabled = true;
            Assert.True(settings.Save(true));

            var loaded = new AppUserSettings();
            Assert.True(loaded.InitSettings(file));
            Assert.True(loaded.ShowSupersededUpdates && loaded.ShowHiddenUpdates && loaded.IncludeDriverUpdates && loaded.DoNotShowProductCards && loaded.LogEnabled);
            Assert.False(loaded.UpdateCheckEnabled);
            Assert.Equal(file, loaded.GetConfigFilename());

            // A missing file keeps the defaults and still remembers where to save.
            var fresh = new AppUserSettings();
            // A missing file makes InitSettings return false while the defaults stay, such as
            // UpdateCheckEnabled true.
            Assert.False(fresh.InitSettings(file + ".missing"));
            Assert.True(fresh.UpdateCheckEnabled);
        }
        finally
        {
            // File.Delete does not throw when the file does not exist.
            File.Delete(file);
        }
    }

    private static IReadOnlyDictionary<string, PreviewState> Scenarios()
    {
        // Scenarios is a private static array of (name, factory) tuples read by reflection; each
        // factory runs once here, so renaming or retyping the field fails only at run time.
        var table = (Array)typeof(PreviewScenarios).GetField("Scenarios", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        return table.Cast<ValueTuple<string, Func<PreviewState>>>().ToDictionary(s => s.Item1, s => s.Item2());
    }

    [Fact]
    public void PreviewScenarios_BuildConsistentStates()
    {
        var states = Scenarios();
        Assert.Equal(PreviewScenarios.Names, states.Keys);
        // ToDictionary already throws on duplicate names; this also checks that Names has none.
        Assert.Equal(states.Count, PreviewScenarios.Names.Distinct().Count());
        foreach (var (name, state) in states)
        {
            // A selected target is always one of the listed ones.
            Assert.True(state.Target is null || state.Targets.Contains(state.Target), name);
            // A finish state needs an outcome, since ResolveOutcome below is called with Outcome!.
            Assert.True(state.Step != FlowStep.Finish || state.Outcome is not null, name);
        }

        // The live-only notice relies on the offline target being selected.
        Assert.False(states["wu-liveonly"].Target!.IsLive);
        Assert.Equal(EmptyKind.WuLiveOnly, ChromeRules.ResolveEmptyState(new ChromeInput
        {
            Task = UmTask.WindowsUpdate, TargetKind = states["wu-liveonly"].Target!.Kind, TargetAvailable = true, LiveTargetExists = true
        })!.Kind);
    }

    [Fact]
    public void PreviewScenarios_FinishStatesReadAsTheirNamesSay()
    {
        var states = Scenarios();
        // Resolves a named state's outcome from its own task, outcome and target.
        RunOutcome Outcome(string name) => ChromeRules.ResolveOutcome(states[name].Task, states[name].Outcome!, states[name].Target);

        Assert.Equal(CountText.ResultWuInstalled(2), Outcome("finish-success").BannerTitle);
        Assert.True(Outcome("finish-restart").RestartRequired);
        Assert.Equal(string.Format(Res.Result_Partial_Title_Format, 2, 3), Outcome("finish-partial").BannerTitle);
        Assert.Equal(string.Format(Res.Result_Stopped_Title_Format, 1, 2), Outcome("finish-stopped").BannerTitle);
        Assert.Equal(UpdateTargetKind.OfflineWindows, states["target-choose"].Targets[0].Kind);
    }
}
