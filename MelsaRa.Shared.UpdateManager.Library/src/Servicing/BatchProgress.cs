using MelsaRa.Shared.WinRE.Dism;

namespace MelsaRa.Shared.UpdateManager.Library.Servicing;

/// <summary>
/// Turns the progress of the items of a batch into one fraction 0..1 of the whole batch. Each item
/// takes an equal share; a phase is a part of the current item's share (for example its download),
/// and DISM's progress reports fill the current phase.
/// </summary>
internal sealed class BatchProgress : IProgress<DismProgress>
{
    private readonly Action<double> _report;
    private readonly int _itemCount;
    private int _index;
    private double _phaseStart;
    private double _phaseShare = 1;

    /// <param name="report">Receives the batch fraction.</param>
    /// <param name="itemCount">The number of items; less than one counts as one.</param>
    internal BatchProgress(Action<double> report, int itemCount)
    {
        _report = report ?? throw new ArgumentNullException(nameof(report));
        _itemCount = Math.Max(itemCount, 1);
    }

    /// <summary>Starts the item at <paramref name="index"/> (0-based); its whole share is one phase.</summary>
    internal void BeginItem(int index)
    {
        _index = Math.Clamp(index, 0, _itemCount - 1);
        _phaseStart = 0;
        _phaseShare = 1;
        ReportItem(0);
    }

    /// <summary>Ends the current item: its whole share is done.</summary>
    internal void CompleteItem() => _report(Math.Min(1d, (_index + 1d) / _itemCount));

    /// <summary>Ends the batch.</summary>
    internal void Complete() => _report(1d);

    /// <summary>Starts a phase of the current item: from <paramref name="start"/> over <paramref name="share"/> of the item.</summary>
    internal void BeginPhase(double start, double share)
    {
        _phaseStart = Math.Clamp(start, 0, 1);
        _phaseShare = Math.Clamp(share, 0, 1 - _phaseStart);
        ReportPhase(0);
    }

    /// <summary>Reports the current phase as <paramref name="fraction"/> done.</summary>
    internal void ReportPhase(double fraction)
    {
        var done = double.IsFinite(fraction) ? Math.Clamp(fraction, 0, 1) : 0;
        ReportItem(_phaseStart + (_phaseShare * done));
    }

    /// <summary>DISM's progress of the current phase.</summary>
    public void Report(DismProgress value)
        => ReportPhase(value.Total == 0 ? 0 : (double)value.Current / value.Total);

    private void ReportItem(double itemFraction) => _report((_index + itemFraction) / _itemCount);
}
