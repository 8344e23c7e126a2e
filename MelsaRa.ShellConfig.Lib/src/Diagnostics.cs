namespace MelsaRa.ShellConfig.Lib
{
    using System;

    /// <summary>
    /// The one way the library's scanners and the driver loader report what they do: every message
    /// goes to <see cref="Handler"/>; while no handler is set the messages are dropped.
    /// </summary>
    public static class Diagnostics
    {
        #region Enums

        /// <summary>
        /// How much a message matters, from the least to the most; a caller can compare them.
        /// </summary>
        public enum Severity
        {
            Debug,
            Info,
            Warning,
            Error
        }

        #endregion

        #region Delegates

        /// <summary>
        /// Receives one message; <paramref name="exception"/> is null when the message has no
        /// exception behind it (its text is part of <paramref name="message"/> anyway).
        /// </summary>
        public delegate void MessageHandler(Severity severity, string source, string message, Exception exception);

        #endregion

        #region Properties

        public static MessageHandler? Handler { get; set; }

        #endregion

        #region Methods

        internal static void Write(Severity severity, string source, string message, Exception? exception = null)
        {
            Handler?.Invoke(severity, source, message, exception!);
        }

        #endregion
    }
}
