namespace MelsaRa.DeskInfo.Lib.Engine {

    /// <summary>
    /// Event data for the arrival of a USB device.
    /// </summary>
    public sealed class UsbDeviceArrivedEventArgs : EventArgs {
        /// <param name="pnpDeviceID">PNPDeviceID of the newly-arrived device (e.g. <c>USB\VID_0781&amp;PID_5581\201906B9F68C</c>).</param>
        /// <param name="description">Human-readable description from Win32_PnPEntity (e.g. "SanDisk Cruzer Blade USB Device").</param>
        /// <param name="drive">Looked-up <see cref="UsbDeviceInfo"/> for the device; <c>null</c> when none was found.</param>
        internal UsbDeviceArrivedEventArgs(string pnpDeviceID, string description, UsbDeviceInfo drive) {
            // The arguments are stored as given, with no null checks. The properties are
            // read-only, so every handler sees the same data. The constructor is internal, so only
            // this assembly can create it.
            PNPDeviceID = pnpDeviceID;
            Description = description;
            Drive = drive;
        }

        /// <summary>
        /// PNPDeviceID of the newly-arrived device (e.g. <c>USB\VID_0781&amp;PID_5581\201906B9F68C</c>).
        /// </summary>
        public string PNPDeviceID { get; }

        /// <summary>
        /// Human-readable description from Win32_PnPEntity (e.g.
        /// "SanDisk Cruzer Blade USB Device").
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// Looked-up <see cref="UsbDeviceInfo"/> for the device.
        /// <c>null</c> when none was found.
        /// </summary>
        public UsbDeviceInfo Drive { get; }
    }
}
