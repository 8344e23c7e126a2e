using MelsaRa.DiskCommander.WinApp.Licensing;
using MelsaRa.DiskCommander.WinApp.Main;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls
{
    public partial class HomeControl : UserControl
    {
        private const double MinTileWidth = 320;
        private const double TileGap = 12;
        private const double PageMargin = 32;

        public HomeControl()
        {
            InitializeComponent();

            // Labels in the languages that only use the ellipsis need no ellipsis of ours.
            foreach (var label in new[] { OpenBackupTitle, OpenKeptTitle, ConnectCloudTitle, ConnectNetworkTitle })
            {
                // Trailing ellipsis, dots, spaces and non-breaking spaces are trimmed, so "Open
                // backup…" shows as "Open backup".
                label.Text = label.Text.TrimEnd('…', '.', ' ', '\u00A0');
            }

            SizeChanged += (_, _) => LayOutTiles();
        }


        // Called after the home shows so a changed license or configuration shows up.
        public void Refresh()
        {
            // The ValnoLio edition hides most tiles and never locks the ones it shows.
            bool valnoLio = MelsaRa.DiskCommander.LibEngine.Configuration.Edition.IsValnoLio;
            // Premium tiles are locked without premium features, unless the ValnoLio edition runs.
            bool locked = !MelsaRa.DiskCommander.LibEngine.Configuration.Edition.HasPremiumFeatures && !valnoLio;

            SetTile(FreeUpSpaceTile, visible: !valnoLio);
            SetTile(DuplicatesTile, visible: !valnoLio);
            SetTile(CleanUpTile, visible: !valnoLio && Logic.Tools.ToolHost.CanCleanUp);
            SetTile(FilesInUseTile, visible: !valnoLio, locked: locked);
            SetTile(ToolsTile, visible: !valnoLio);
            // The backup tile depends only on disk image support, so it can still show in the
            // ValnoLio edition.
            SetTile(OpenBackupTile, visible: MelsaRa.DiskCommander.LibEngine.Configuration.SharedConfig.EnableDiskImageSupport, locked: locked);
            SetTile(OpenKeptTile, visible: !valnoLio, locked: locked);
            SetTile(ConnectCloudTile, visible: !valnoLio, locked: locked);

            RefreshElevationHint();
            LayOutTiles();
        }

        internal static void SetTile(Button tile, bool visible, bool locked = false)
        {
            tile.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // The tag carries the lock state for the tile's style; false is the default, so
            // unlocked tiles clear any earlier lock.
            tile.Tag = locked;
        }

        // Three columns on a wide window, two, or one on a narrow one; the tiles stay in order and
        // only the last row can be short.
        private void LayOutTiles()
        {
            double available = ActualWidth - PageMargin;

            // Before the first layout the width is zero; the method returns then and waits for a
            // later size change.
            if (available <= 0)
                return;

            // The page column takes the width it can, held in place and cut off beyond the
            // wide-window cap.
            Page.Width = System.Math.Min(available, Page.MaxWidth);
            // A column needs its minimum width plus one gap, and adding one gap to the width
            // balances the missing trailing gap: at width 1000, (1000 + 12) / (320 + 12) gives
            // 3.04, so 3 columns.
            int columns = (int)System.Math.Floor((Page.Width + TileGap) / (MinTileWidth + TileGap));
            // Narrow widths give 0, which is raised to 1; more than 3 columns are never used.
            Tiles.Columns = System.Math.Clamp(columns, 1, 3);
        }
        public void RefreshElevationHint()
        {
            ElevationHintCard.Visibility = Logic.Scan.ElevationOffer.ShouldShowHomeHint
                ? Visibility.Visible : Visibility.Collapsed;
        }
        private void ElevationRestart_Click(object sender, RoutedEventArgs e)
            => Shell?.RestartForFastAnalysis();
        private void ElevationDismiss_Click(object sender, RoutedEventArgs e)
            => Shell?.DismissElevationHint();

        private static Main.Content Shell => MainWindow.Instance?.ShellContent;

        // Runs the given result view over all local drives.
        private static void RunOnAllDrives(Logic.Navigation.ResultKind kind)
            => Shell?.RunVerbOn(FileObject.LocalDrives, kind);

        private void FreeUpSpace_Click(object sender, RoutedEventArgs e) => Shell?.OpenFreeUpSpace(FileObject.LocalDrives);
        private void Search_Click(object sender, RoutedEventArgs e) => Shell?.FocusQuickFilter();
        private void Duplicates_Click(object sender, RoutedEventArgs e)
            => Dialogs.DuplicatesWindow.ShowFor(FileObject.LocalDrives?.LoadedChildren?.ToList().Where(drive => drive.IsVolume).ToList()
                ?? new List<FileObject>());
        private void CleanUp_Click(object sender, RoutedEventArgs e) => Logic.Tools.ToolHost.CleanUp();
        private void FilesInUse_Click(object sender, RoutedEventArgs e)
            => FeatureGate.RunOrPromptUpgrade(
                PremiumFeature.OpenFiles,
                () => RunOnAllDrives(Logic.Navigation.ResultKind.FilesInUse));
        private void Tools_Click(object sender, RoutedEventArgs e) => Shell?.Navigate(new Logic.Navigation.ToolDestination(Logic.Navigation.ToolKind.Tools));
        private void OpenBackup_Click(object sender, RoutedEventArgs e) => MainWindow.Instance?.DiskCommanderContent.OpenBackup();
        private void OpenKeptResult_Click(object sender, RoutedEventArgs e) => MainWindow.Instance?.DiskCommanderContent.OpenKeptResult();
        private void ConnectCloud_Click(object sender, RoutedEventArgs e) => Logic.RemoteStorage.RemoteStorageCommands.Add();
        private void ConnectNetworkDrive_Click(object sender, RoutedEventArgs e)
        {
            // Drives are reloaded only when the dialog reports a connection.
            if (Helpers.NetworkDriveDialog.Show(Window.GetWindow(this)))
                MainWindow.Instance?.UpdateDrives();
        }

        public void SyncSkipAtStartup() { }
    }
}
