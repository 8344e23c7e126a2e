namespace MelsaRa.ShellConfig.Lib
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The display modes of the primary display (EnumDisplaySettings) and which of them is active.
    /// </summary>
    public sealed class Screen
    {
        #region Fields

        private const int EnumCurrentSettings = -1;

        #endregion

        #region Properties

        /// <summary>Every mode the display driver offers, in the driver's order.</summary>
        public List<ScreenMode> ScreenList { get; } = new List<ScreenMode>();

        /// <summary>
        /// True when the active mode has the most pixels of all modes, at the deepest colour of that
        /// size.
        /// </summary>
        public bool OptimalSettings { get; private set; }

        #endregion

        #region Methods

        public void Scan()
        {
            ScreenList.Clear();

            var mode = NewDevMode();
            var current = EnumDisplaySettings(null, EnumCurrentSettings, ref mode) ? mode : (DevMode?)null;

            for(var index = 0; ; index++)
            {
                mode = NewDevMode();
                if(!EnumDisplaySettings(null, index, ref mode))
                {
                    break;
                }

                var active = current is { } c && c.dmPelsWidth == mode.dmPelsWidth && c.dmPelsHeight == mode.dmPelsHeight
                             && c.dmBitsPerPel == mode.dmBitsPerPel && c.dmDisplayFrequency == mode.dmDisplayFrequency;
                ScreenList.Add(new ScreenMode(mode.dmPelsWidth, mode.dmPelsHeight, mode.dmBitsPerPel, mode.dmDisplayFrequency, active));
            }

            OptimalSettings = IsOptimal(ScreenList);
        }

        /// <summary>
        /// Whether an active mode has the best resolution (most pixels) and, at that resolution, the
        /// deepest colour of all modes.
        /// </summary>
        private static bool IsOptimal(IReadOnlyCollection<ScreenMode> modes)
        {
            var best = modes.OrderByDescending(mode => (long)mode.Width * mode.Height).ThenByDescending(mode => mode.BitsPerPixel).FirstOrDefault();
            return best != null && modes.Any(mode => mode.ActiveSetting && mode.Width == best.Width && mode.Height == best.Height && mode.BitsPerPixel == best.BitsPerPixel);
        }

        private static DevMode NewDevMode()
        {
            return new DevMode { dmSize = (short)Marshal.SizeOf<DevMode>() };
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DevMode devMode);

        #endregion

        #region Nested types

        /// <summary>DEVMODEW as a display driver fills it.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DevMode
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public int dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
        }

        #endregion
    }

    /// <summary>A display mode: resolution, colour depth, refresh rate, and whether it is the active one.</summary>
    public sealed class ScreenMode
    {
        internal ScreenMode(int width, int height, int bitsPerPixel, int displayFrequency, bool activeSetting)
        {
            Width = width;
            Height = height;
            BitsPerPixel = bitsPerPixel;
            DisplayFrequency = displayFrequency;
            ActiveSetting = activeSetting;
        }

        public int Width { get; }

        public int Height { get; }

        public int BitsPerPixel { get; }

        public int DisplayFrequency { get; }

        public bool ActiveSetting { get; }
    }
}
