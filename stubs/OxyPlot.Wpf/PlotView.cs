// Stand-in for the PlotView control of the package "OxyPlot.Wpf": a WPF control that shows an
// OxyPlot.Core PlotModel. The model lays itself out and draws through OxyPlot.Core's own Render
// onto a WPF DrawingContext (WpfRenderContext); its mouse controller is OxyPlot.Core's PlotController.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf;

/// <summary>Shows a <see cref="PlotModel"/>.</summary>
public class PlotView : Control, IPlotView
{
    public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
        nameof(Model), typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null, OnModelChanged));

    private readonly IController _defaultController = new PlotController();
    private PlotModel? _currentModel;
    private bool _updateData = true;

    static PlotView()
    {
        BackgroundProperty.OverrideMetadata(typeof(PlotView), new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));
    }

    public PlotView()
    {
        ClipToBounds = true;
        SizeChanged += (_, _) => InvalidateVisual();
    }

    /// <summary>The model shown; null shows nothing.</summary>
    public PlotModel? Model
    {
        get => (PlotModel?)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    public PlotModel? ActualModel => _currentModel;

    Model? IView.ActualModel => _currentModel;

    /// <summary>The controller of mouse and key input (OxyPlot.Core's default bindings).</summary>
    public IController ActualController => _defaultController;

    public OxyRect ClientArea => new(0, 0, ActualWidth, ActualHeight);

    private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((PlotView)d).AttachModel();

    private void AttachModel()
    {
        if (_currentModel != null)
        {
            ((IPlotModel)_currentModel).AttachPlotView(null);
            _currentModel = null;
        }
        if (Model != null)
        {
            ((IPlotModel)Model).AttachPlotView(this);
            _currentModel = Model;
        }
        InvalidatePlot(true);
    }

    /// <summary>Redraws the plot; with <paramref name="updateData"/> the series read their data again.</summary>
    public void InvalidatePlot(bool updateData = true)
    {
        _updateData |= updateData;
        if (Dispatcher.CheckAccess())
            InvalidateVisual();
        else
            Dispatcher.BeginInvoke(new Action(InvalidateVisual));
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        var area = new Rect(0, 0, ActualWidth, ActualHeight);
        if (Background != null)
            drawingContext.DrawRectangle(Background, null, area);
        if (_currentModel == null || area.Width <= 0 || area.Height <= 0)
            return;

        ((IPlotModel)_currentModel).Update(_updateData);
        _updateData = false;
        var rc = new WpfRenderContext(drawingContext, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        ((IPlotModel)_currentModel).Render(rc, new OxyRect(0, 0, area.Width, area.Height));
        rc.CleanUp();
    }

    public void HideTracker() => ToolTip = null;

    public void ShowTracker(TrackerHitResult trackerHitResult) => ToolTip = trackerHitResult?.ToString();

    public void HideZoomRectangle() { }

    public void ShowZoomRectangle(OxyRect rectangle) { }

    public void SetCursorType(CursorType cursorType) { }

    public void SetClipboardText(string text) => Clipboard.SetText(text);
}
