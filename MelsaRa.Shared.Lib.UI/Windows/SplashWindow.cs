using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.Shared.Lib.UI.Windows;

/// <summary>
/// The start screen: the product picture with a status text, shown while the application loads.
/// It can run on a thread of its own so that it keeps painting while the main thread is busy.
/// </summary>
public class SplashWindow
{
    /// <summary>What the splash shows and where the text sits on the picture.</summary>
    public class SplashWindowSettings
    {
        /// <summary>Pack URI or file path of the picture.</summary>
        public string? SplashScreenPath { get; set; }

        public double Width { get; set; } = 480;

        public double Height { get; set; } = 320;

        public Brush? Foreground { get; set; }

        public string? Text { get; set; }

        /// <summary>The position of the text on the picture.</summary>
        public Thickness Margin { get; set; }
    }

    private readonly SplashWindowSettings _settings;
    private readonly string? _windowPosition;
    private readonly Brush? _foreground;
    private Window? _window;
    private Dispatcher? _dispatcher;

    /// <param name="settings">What to show.</param>
    /// <param name="windowPosition">The saved placement of the main window (see <see cref="WindowPlacement"/>); the splash appears centred on it, else on the primary screen.</param>
    public SplashWindow(SplashWindowSettings settings, string? windowPosition)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _windowPosition = windowPosition;
        // Frozen here, on the caller's thread, so that the splash thread may use it.
        if (settings.Foreground?.CloneCurrentValue() is { CanFreeze: true } foreground)
        {
            foreground.Freeze();
            _foreground = foreground;
        }
    }

    /// <summary>
    /// Shows the splash. With <paramref name="topMost"/> it stays above other windows; with
    /// <paramref name="ownThread"/> it runs on a dispatcher thread of its own.
    /// </summary>
    public void Show(bool topMost, bool ownThread)
    {
        if (_window != null || _dispatcher != null)
        {
            return;
        }

        if (!ownThread)
        {
            _window = CreateWindow(topMost);
            _dispatcher = _window.Dispatcher;
            _window.Show();
            return;
        }

        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            _window = CreateWindow(topMost);
            _dispatcher = Dispatcher.CurrentDispatcher;
            _window.Closed += (_, _) => _dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
            _window.Show();
            ready.Set();
            Dispatcher.Run();
        })
        {
            IsBackground = true,
            Name = "SplashScreen"
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait(TimeSpan.FromSeconds(5));
    }

    /// <summary>Closes the splash and brings <paramref name="activate"/> (the main window) to the front, when given.</summary>
    public void Close(Window? activate = null)
    {
        Invoke(window => window.Close());
        _window = null;
        _dispatcher = null;
        activate?.Dispatcher.BeginInvoke(() => activate.RestoreToForeground());
    }

    private void Invoke(Action<Window> action)
    {
        Window? window = _window;
        Dispatcher? dispatcher = _dispatcher;
        if (window == null || dispatcher == null || dispatcher.HasShutdownStarted)
        {
            return;
        }

        if (dispatcher.CheckAccess())
        {
            action(window);
        }
        else
        {
            dispatcher.Invoke(() => action(window));
        }
    }

    private Window CreateWindow(bool topMost)
    {
        var grid = new Grid();
        if (LoadPicture(_settings.SplashScreenPath) is { } picture)
        {
            grid.Children.Add(new Image { Source = picture, Stretch = Stretch.Uniform });
        }
        else
        {
            grid.Background = SystemColors.WindowBrush;
        }

        Brush foreground = _foreground ?? SystemColors.WindowTextBrush;
        grid.Children.Add(new TextBlock
        {
            Text = _settings.Text ?? string.Empty,
            Foreground = foreground,
            Margin = _settings.Margin,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        });

        var window = new Window
        {
            Width = _settings.Width,
            Height = _settings.Height,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = topMost,
            Content = grid,
            WindowStartupLocation = WindowStartupLocation.Manual
        };
        Point position = StartPosition(_windowPosition, new Size(_settings.Width, _settings.Height));
        window.Left = position.X;
        window.Top = position.Y;
        return window;
    }

    /// <summary>Centred on the saved main window rectangle when there is one, else on the work area.</summary>
    internal static Point StartPosition(string? windowPosition, Size size)
    {
        Rect bounds = SystemParameters.WorkArea;
        if (WindowPlacement.TryParse(windowPosition, out WindowPlacement.WINDOWPLACEMENT placement))
        {
            RECT(placement.normalPosition, ref bounds);
        }

        return WindowEx.CenteredPosition(bounds, size);

        static void RECT(WindowPlacement.RECT r, ref Rect rect)
        {
            // The placement is in device pixels; the splash is small enough for that to be close.
            rect = new Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
        }
    }

    private static ImageSource? LoadPicture(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(path, UriKind.RelativeOrAbsolute);
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is IOException or UriFormatException or NotSupportedException or FileFormatException)
        {
            return null;
        }
    }
}
