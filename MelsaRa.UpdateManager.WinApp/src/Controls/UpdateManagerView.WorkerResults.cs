using System.Windows.Controls;
using MelsaRa.Shared.UpdateManager.Library;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

namespace MelsaRa.UpdateManager.WinApp.UI.Controls;

public partial class UpdateManagerView : UserControl, IUpdateManagerCallbacks
{
   /// <summary>
   /// Ergebnis des Batch-Hintergrundlaufs — der BatchResult und der gelesene Stand des Live-Neustart-Ziels.
   /// </summary>
   private sealed record RunResult(BatchResult Batch, LiveRestartState Restart = null);

   /// <summary>
   /// Ergebnis des Erkennungslaufs — Umgebung, Ziele, verwaiste eingehaengte Abbilder, Live-Neustart-Stand,
   /// Windows-Update-Status, die Zahl der uebernommenen Altdateien und das veroeffentlichte Ziel.
   /// </summary>
   private sealed record DetectResult(
      EngineEnvironment Environment,
      EngineResult<IReadOnlyList<TargetInfo>> Targets,
      EngineResult<IReadOnlyList<MountedImageTarget>> Orphans,
      LiveRestartState Restart,
      WuStatus WuStatus,
      int LegacyImported,
      OfflineWindowsTarget Published);

   /// <summary>
   /// Ergebnis des Einhaengelaufs — das Mount-Ergebnis und die Zielinformation dazu.
   /// </summary>
   private sealed record MountResult(EngineResult<MountedImageTarget> Mount, TargetInfo Info);

   /// <summary>
   /// Ergebnis des Uebernahmelaufs — das Ergebnis des erneuten Einhaengens, die Zielinformation
   /// und ob das Abbild als unsauber gilt.
   /// </summary>
   private sealed record AdoptResult(EngineResult Remount, TargetInfo Info, bool Dirty);
}
