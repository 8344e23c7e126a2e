using MelsaRa.DiskStat.WinApp.Configuration;
using MelsaRa.DiskStat.WinApp.UI.Controls;
using MelsaRa.Shared.Lib.Base.Logging;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using System.Windows.Threading;

namespace MelsaRa.DiskStat.WinApp.Logic;

/// <summary>
/// Represents the progress state of a scanning operation with UI updates.
/// </summary>
/// <remarks>
/// This class manages progress tracking and delegates UI updates to ScanProgressControl.
/// It includes automatic throttling to prevent UI thread saturation.
/// </remarks>
internal class ProgressState : IDisposable
{
    private long ProgressMaxValue;
    private long ProgressCurrentValue;
    private double ProgressValueInPercent;
    private double LastProgressValueInPercent;
    private ScanProgressControl? ScanProgressControl;
    private UIUpdateThrottler? _uiThrottler;

    /// <summary>
    /// Gets whether the operation was cancelled by the user.
    /// </summary>
    public bool IsCancelled => ScanProgressControl?.IsCancelled ?? false;

    /// <summary>
    /// Gets or sets whether progress should be inverted (100% - current%).
    /// </summary>
    public bool Invert { get; set; }

    /// <summary>
    /// Gets or sets whether logarithmic scaling should be applied to progress calculation.
    /// </summary>
    public bool Logarithmic { get; set; }

    /// <summary>
    /// Initializes the progress state with a scan progress control.
    /// </summary>
    /// <param name="scanProgressControl">The control to display progress on.</param>
    public void Init(ScanProgressControl scanProgressControl)
    {
        if (scanProgressControl == null) { throw new ArgumentNullException(nameof(scanProgressControl)); }

        ScanProgressControl = scanProgressControl;

        // Initialize throttler if enabled
        if (ResponsivenessConfig.IsThrottlingEnabled)
        {
            // The throttler runs PerformUIUpdate on the control's dispatcher; without throttling,
            // updates run on the calling thread.
            _uiThrottler = new UIUpdateThrottler(
                PerformUIUpdate,
                ResponsivenessConfig.GetUIUpdateInterval(),
                scanProgressControl.Dispatcher);
        }

        // -1 never equals a computed percent, so the first update always reaches the control.
        LastProgressValueInPercent = -1;
        ProgressValueInPercent = 0;
        ProgressCurrentValue = 0;

        ScanProgressControl?.Start();
    }

    /// <summary>
    /// Sets the maximum value for progress calculation.
    /// </summary>
    /// <param name="maxValue">The maximum value (e.g., total bytes or items).</param>
    public void SetMaxValue(long maxValue)
    {
        ProgressMaxValue = maxValue;
        RequestUpdate();
    }

    /// <summary>
    /// Sets the current progress value.
    /// </summary>
    /// <param name="currentValue">The current value (bytes processed or items done).</param>
    public void SetCurrentValue(long currentValue)
    {
        ProgressCurrentValue = currentValue;
        RequestUpdate();
    }

    /// <summary>
    /// Requests a UI progress bar update (may be throttled).
    /// </summary>
    private void RequestUpdate()
    {
        if (ResponsivenessConfig.IsThrottlingEnabled)
        {
            // No throttler exists if Init was not called, so the request is dropped.
            _uiThrottler?.RequestUpdate();
        }
        else
        {
            PerformUIUpdate();
        }
    }

    /// <summary>
    /// Performs the actual UI update if progress percentage changed.
    /// Runs on UI thread through throttler or dispatcher.
    /// </summary>
    private void PerformUIUpdate()
    {
        // Edge case: empty collection, or maximum not yet set
        if (ProgressMaxValue == 0)
        {
            // Zero max with progress shows 100%; zero max with zero progress shows 0%
            // (100% when inverted).
            ProgressValueInPercent = ProgressCurrentValue > 0 || Invert ? 100 : 0;
        }
        else
        {
            // In log mode values are shifted by one, so a value of 0 maps to 0 and a max of 1
            // still gives a non-zero divisor.
            double max = Logarithmic ? Math.Log(ProgressMaxValue + 1.0) : ProgressMaxValue;
            double curr = Logarithmic ? Math.Log(ProgressCurrentValue + 1.0) : ProgressCurrentValue;
            
            if (Invert)
            {
                // Example: max 200, current 50 gives 75% when inverted, 25% otherwise.
                ProgressValueInPercent = 100.0 * (max - curr) / max;
            }
            else
            {
                ProgressValueInPercent = 100.0 * curr / max;
            }
        }

        // Only update UI if value actually changed
        if (ProgressValueInPercent != LastProgressValueInPercent)
        {
            LastProgressValueInPercent = ProgressValueInPercent;
            ScanProgressControl?.UpdateProgress(ProgressValueInPercent);
            Logging.Internals.Log?.Debug($"ProgressValueInPercent={ProgressValueInPercent}%");
        }
    }

    /// <summary>
    /// Cleans up resources.
    /// </summary>
    public void Dispose()
    {
        _uiThrottler?.Dispose();
    }
}
