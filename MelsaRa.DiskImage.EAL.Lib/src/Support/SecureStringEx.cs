/*
 * Copies a SecureString's characters into an ordinary managed string through a temporary unmanaged
 * Unicode buffer, which is zeroed and freed afterwards; null or empty input returns an empty
 * string.
 */
using System.Runtime.InteropServices;
using System;
using System.Security;

namespace  MelsaRa.DiskImage.EAL.Lib.Support
{
    public static class SecureStringEx
    {
        public static string ConvertToString(this SecureString secureString)
        {
            if (secureString == null || secureString.Length == 0)
            {
                return string.Empty;
            }

            IntPtr unmanagedString = IntPtr.Zero;
            try
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                return Marshal.PtrToStringUni(unmanagedString) ?? string.Empty;
            }
            finally
            {
                // Runs after the managed copy is made, so the returned string survives while the
                // unmanaged plaintext is wiped before release.
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }
    } 
} 
