using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.UI.MainControls;
using MelsaRa.DiskCommander.WinApp.ViewModels;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using Resources = MelsaRa.DiskCommander.WinApp.Properties.Resources;

namespace MelsaRa.DiskCommander.WinApp.Dialogs
{
    /// <summary>
    /// A window holding the <see cref="DuplicatesWizardControl"/> — Duplicate Search as
    /// its own non-modal (complex) dialog: an app-wide singleton that hides rather than
    /// closes, keeps its last search, and — while under way — outlives the page it was
    /// opened from.
    /// </summary>
    public partial class DuplicatesWindow : Window
    {
        /// <summary>
        /// There is one window for the whole app. It is created on first use and only really closed
        /// through CloseForGood.
        /// </summary>
        private static DuplicatesWindow? _instance;
        private static bool _closingForGood;

        /// <summary>
        /// Creating the instance is lazy and not thread-safe, so it must be reached from the UI
        /// thread only.
        /// </summary>
        public static DuplicatesWindow Instance => _instance ??= new DuplicatesWindow();

        /// <summary>The instance if it's been created; never creates it (for UI-less queries).</summary>
        public static DuplicatesWindow? InstanceIfBuilt => _instance;

        /// <summary>
        /// Relayed from the wizard: the search state changed.
        /// </summary>
        public static event EventHandler? AnswerChanged;

        /// <summary>The wizard view (lazily created).</summary>
        public DuplicatesWizardControl Control
        {
            get
            {
                if (_control == null)
                {
                    _control = new DuplicatesWizardControl();
                    _control.SetResourceReference(System.Windows.Controls.Control.FontSizeProperty, "ContentTextFontSize");
                    // The wizard's state changes are passed on both to the main content and to
                    // static subscribers. The event sender is null because the event is static.
                    _control.ViewModel.SearchStateChanged +=
                        (_, _) => { MainWindow.Instance?.DiskCommanderContent?.OnDuplicateSearchStateChanged(); AnswerChanged?.Invoke(null, System.EventArgs.Empty); };
                    // The wizard is added to the Host grid only once, when it is first created.
                    Host.Children.Add(_control);
                }
                return _control;
            }
        }

        /// <summary>The wizard view if it's been created; never creates it.</summary>
        public DuplicatesWizardControl? ControlIfBuilt => _control;
        private DuplicatesWizardControl? _control;

        private DuplicatesWindow()
        {
            InitializeComponent();
            PlaceWhereLeft();
            // Hiding the window is how "close" is done — re-show puts it back where
            // the user left it.
            IsVisibleChanged += (_, e) =>
            {
                // Bounds are saved every time the window hides, because hiding is how it gets
                // closed.
                if (e.NewValue is bool visible && !visible)
                    KeepBounds();
            };
        }

        /// <summary>
        /// Puts the window back where the user left it — even after a restart — as
        /// long as that place is still on a display.
        /// </summary>
        private void PlaceWhereLeft()
        {
            string[] parts = (SharedConfig.UserSettings.DuplicatesWindowBounds ?? string.Empty).Split(',');
            if (parts.Length < 4
                || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double left)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double top)
                || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double width)
                || !double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double height))
                return;

            // The size is clamped to the minimum, so a saved size that is too small still opens a
            // usable window.
            var saved = new Rect(left, top, System.Math.Max(width, MinWidth), System.Math.Max(height, MinHeight));
            // Only a place on a display we still have (docking/undocking) is usable.
            var virtualScreen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                                         SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            var onScreen = Rect.Intersect(saved, virtualScreen);
            // The window is kept only if at least a 120×60 part of it falls on the current virtual
            // screen, which leaves enough to grab and move it back.
            if (onScreen.IsEmpty || onScreen.Width < 120 || onScreen.Height < 60)
                return;

            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = saved.Left;
            Top = saved.Top;
            Width = saved.Width;
            Height = saved.Height;
            // The optional fifth part, "max", brings back the maximized state over the restored
            // normal bounds.
            if (parts.Length > 4 && parts[4] == "max")
                WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// Saves the place — the normal bounds, not a maximized one, so un-maximizing
        /// after a restart still gets a sane window.
        /// </summary>
        private void KeepBounds()
        {
            // RestoreBounds is used when the window is maximized or minimized, so the saved value
            // is always the normal size and position.
            var rect = WindowState == WindowState.Normal
                ? new Rect(Left, Top, ActualWidth, ActualHeight)
                : RestoreBounds;
            if (rect.IsEmpty || rect.Width <= 0 || rect.Height <= 0)
                return;

            UserSettings us = SharedConfig.UserSettings;
            // The format is "left,top,width,height[,max]" with invariant-culture whole numbers.
            // For example "100,80,900,600,max", which PlaceWhereLeft reads back.
            us.DuplicatesWindowBounds = string.Join(",", new[]
            {
                rect.Left.ToString("0", CultureInfo.InvariantCulture),
                rect.Top.ToString("0", CultureInfo.InvariantCulture),
                rect.Width.ToString("0", CultureInfo.InvariantCulture),
                rect.Height.ToString("0", CultureInfo.InvariantCulture),
            }) + (WindowState == WindowState.Maximized ? ",max" : string.Empty);
        }

        /// <summary>
        /// Opens it for a place. Mid-search the original area stays put.
        /// </summary>
        public static void ShowFor(FileObject? place)
        {
            // Nothing opens during shutdown or in that edition.
            if (_closingForGood || Edition.IsValnoLio)
                return;
            var window = Instance;
            var control = window.Control;
            var vm = control.ViewModel;
            // A running search keeps its place, and so does a place already covered by the current
            // search, so reopening does not throw away the existing state.
            if (place != null && !vm.IsUnderWay && !ReferenceEquals(control.DataContext, place)
                && !vm.Covers(place))
                control.DataContext = place;
            Present(window, control);
        }

        /// <summary>
        /// Opens it for several places — Duplicates… takes any selection. Only applied
        /// when there are places to search; mid-search the original selection stays.
        /// </summary>
        public static void ShowFor(IReadOnlyList<FileObject> places)
        {
            if (_closingForGood || Edition.IsValnoLio)
                return;
            var window = Instance;
            var control = window.Control;
            // An empty selection, or a search that is running, leaves the wizard unchanged. Only
            // then does opening for new places reset it.
            if (!control.ViewModel.IsUnderWay && places.Count > 0)
            {
                // The wizard starts over on the new places.
                control.ViewModel.Places.Open(places);
                control.DataContext = null;
                control.ViewModel.StartOver();
            }
            Present(window, control);
        }

        private static void Present(DuplicatesWindow window, DuplicatesWizardControl control)
        {
            if (!window.IsVisible)
                window.Show();
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Activate();

            // This runs on every presentation, not only the first, so the wizard refreshes each
            // time it is brought up.
            control.OnNavigatedTo();
            // Saved results fill the place, so a search isn't started.
            control.ViewModel.RestoreSavedAsync();
        }

        /// <summary>
        /// The "Duplicates", as it is on a place: how many sets, how much can be gained.
        /// Null if no search has finished there.
        /// </summary>
        public static string? FoundOn(FileObject place)
        {
            // Nothing is created here, so asking for totals never builds the window.
            var totals = _instance?._control?.ViewModel.TotalsOn(place);
            if (totals == null)
                return null;
            var (count, files, gain, _) = totals.Value;
            // A finished search that found zero sets gets the "none" text, while null means the
            // place was never searched.
            return count == 0
                ? Properties.Resources.Result_Duplicates_None
                : string.Format(CultureInfo.CurrentCulture, Properties.Resources.Result_Duplicates_Found,
                    count.ToString("N0", CultureInfo.CurrentCulture),
                    files.ToString("N0", CultureInfo.CurrentCulture),
                    Shared.Lib.UI.Converter.Converter.ConvertBytes(gain, 2, true));
        }

        /// <summary>True while a search is under way — deciding whether a new answer can apply.</summary>
        public static bool IsSearching => _instance?._control?.ViewModel.IsUnderWay ?? false;

        /// <summary>
        /// True while a search or a clean-up is running.
        /// </summary>
        public static bool IsBusy => IsSearching || (_instance?._control?.ViewModel.IsCleanUpRunning ?? false);

        /// <summary>
        /// Really closes (app shutdown) — otherwise the window just hides, keeping its search.
        /// </summary>
        public static void CloseForGood()
        {
            // This flag is set before Close, so Window_Closing lets the close go through instead
            // of cancelling it, and any later ShowFor does nothing.
            _closingForGood = true;
            _instance?.Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_closingForGood)
                return;
            e.Cancel = true;   // keep the instance — a search that may still be running
            Hide();
        }

        /// <summary>
        /// Escape (without modifiers) hides the window while no search is under way.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape combined with modifier keys is left alone, so those shortcuts still reach the
            // controls.
            if (e.Key != System.Windows.Input.Key.Escape || System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.None)
                return;
            // While a search is running, Escape is not handled, so the window stays visible with
            // its progress.
            if (_control?.ViewModel.IsUnderWay != true)
            {
                e.Handled = true;
                Hide();
            }
        }
    }
}
