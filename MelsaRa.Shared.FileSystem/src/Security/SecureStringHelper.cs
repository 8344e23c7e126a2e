using System.Runtime.InteropServices;
using System.Security;

namespace MelsaRa.Shared.FileSystem.Security
{
    /// <summary>
    /// Helper class for working with SecureString to PInvoke boundary
    /// </summary>
    public static class SecureStringHelper
    {
        /// <summary>
        /// Converts SecureString to unmanaged memory pointer for PInvoke
        /// Caller is responsible for freeing with Marshal.ZeroFreeGlobalAllocUnicode
        /// </summary>
        public static IntPtr SecureStringToGlobalAllocUnicode(SecureString secureString)
        {
            // A null or empty input yields IntPtr.Zero, so callers must check for zero before
            // passing the pointer on or freeing it.
            if (secureString == null || secureString.Length == 0)
                return IntPtr.Zero;

            return Marshal.SecureStringToGlobalAllocUnicode(secureString);
        }

        /// <summary>
        /// Safely disposes SecureString
        /// </summary>
        public static void DisposeSecureString(SecureString secureString)
        {
            if (secureString != null)
            {
                secureString.Dispose();
            }
        }

        /// <summary>
        /// Creates SecureString from char array and immediately clears the source array
        /// </summary>
        public static SecureString CreateSecureStringAndClear(char[] chars)
        {
            var secureString = new SecureString();
            try
            {
                // A null array throws here, and the finally block then throws again on
                // chars.Length.
                foreach (char c in chars)
                {
                    secureString.AppendChar(c);
                }
                // MakeReadOnly stops callers from changing the returned value.
                secureString.MakeReadOnly();
                return secureString;
            }
            finally
            {
                // Clear the source array immediately
                Array.Clear(chars, 0, chars.Length);
            }
        }

        /// <summary>
        /// Use unmanaged string with automatic cleanup
        /// </summary>
        public static void UseUnmanagedString(SecureString secureString, Action<IntPtr> action)
        {
            if (secureString == null || secureString.Length == 0)
            {
                // The action still runs with IntPtr.Zero for an empty or null password, so it has
                // to handle the no-password case itself.
                action(IntPtr.Zero);
                return;
            }

            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                action(ptr);
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                {
                    // The buffer is zeroed before it is freed, even when the action throws.
                    Marshal.ZeroFreeGlobalAllocUnicode(ptr);
                }
            }
        }
    }
}
