using System;
using System.Management;

using Microsoft.Win32;

namespace MelsaRa.DeskInfo.Lib.Engine;

internal class WinProductKey
{
    enum ProductIDLocation
    {
        CurrentProductID,
        InstallationProductID
    }

    public static string? GetProductKey
    {
        get
        {
            // The current key is tried first; the DefaultProductKey subkey is only consulted when
            // the current one yields nothing.
            string? ProductID = GetProductID(ProductIDLocation.CurrentProductID);
            if (ProductID is null)
                ProductID = GetProductID(ProductIDLocation.InstallationProductID);
            return ProductID;
        }
    }

    /// <summary>
    /// The firmware-resident OEM product key, read from
    /// <c>root\CIMV2\SoftwareLicensingService.OA3xOriginalProductKey</c>.
    /// <c>null</c> when empty or unreadable.
    /// </summary>
    public static string? GetOEMProductKey
    {
        get
        {
            try
            {
                // It stays empty when the query returns no rows, so an empty result and an empty
                // property both end as null.
                string productKey = "";
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT OA3xOriginalProductKey FROM SoftwareLicensingService");
                // With several instances, the last one read wins.
                foreach (ManagementObject result in searcher.Get())
                {
                    productKey = result["OA3xOriginalProductKey"].ToString() ?? string.Empty;
                    result.Dispose();
                }
                return string.IsNullOrEmpty(productKey) ? null : productKey;
            }
            catch
            {
            }
            return null;
        }
    }

    /// <summary>
    /// Any failure (a missing key, a denied read, a value that is not a byte array) gives null, so
    /// the caller just moves on to the next location.
    /// </summary>
    private static string? GetProductID(ProductIDLocation productIDLocation)
    {
        try
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                                                                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
            // The empty suffix selects CurrentVersion itself, and the other location selects its
            // DefaultProductKey child.
            var productKeyLocation = productIDLocation == ProductIDLocation.CurrentProductID ? "" : @"\DefaultProductKey";
            RegistryKey? localKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion" + productKeyLocation);
            var digitalProductId = localKey?.GetValue("DigitalProductId");
            if (digitalProductId is not null)
            {
                return DecodeProductKey((byte[])digitalProductId);
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// This modifies the caller's array in place: byte 66 may be masked, and the 15 key bytes are
    /// overwritten by the repeated division.
    /// </summary>
    private static string? DecodeProductKey(byte[] digitalProductId)
    {
        const int KeyOffset = 52;

        var isWindows8OrLater = (Environment.OSVersion.Version.Major == 6 &&
                                 Environment.OSVersion.Version.Minor >= 2) ||
                                Environment.OSVersion.Version.Major > 6;

        var productKey = string.Empty;

        if (isWindows8OrLater)
        {
            // Clearing bit 0x08 of byte 66 (0xf7 masks only that bit) keeps it out of the base-24
            // value decoded below.
            digitalProductId[66] = (byte)(digitalProductId[66] & 0xf7);
        }

        // There are 24 symbols, so each step of the loop below peels off one base-24 digit.
        var digits = "BCDFGHJKMPQRTVWXY2346789";
        int lastIndex = 0;
        // There are 25 digits, built from the right by prepending, so the last remainder found
        // becomes the first character.
        for (int digitIndex = 24; digitIndex >= 0; digitIndex--)
        {
            int digitValue = 0;
            // This is long division of the 15-byte big number at KeyOffset by 24. The quotient is
            // written back so that the next digit comes from it, and digitValue ends as the
            // remainder.
            for (int byteIndex = 14; byteIndex >= 0; byteIndex--)
            {
                digitValue = digitValue * 256;
                digitValue = digitalProductId[byteIndex + KeyOffset] + digitValue;
                digitalProductId[byteIndex + KeyOffset] = (byte)(digitValue / 24);
                digitValue %= 24;
                lastIndex = digitValue;
            }
            char digit = digits[digitValue];
            productKey = digit + productKey;
        }

        // An all-zero key field decodes to 25 copies of the first symbol, and that is reported as
        // no key.
        if (string.Compare(productKey, "BBBBBBBBBBBBBBBBBBBBBBBBB", StringComparison.OrdinalIgnoreCase) == 0)
            return null;

        if (isWindows8OrLater)
        {
            // The first character is dropped and "N" goes in at lastIndex, so the length stays 25.
            // For example, with lastIndex 3, "ABCDE…" becomes "BCDNE…".
            var keypart1 = productKey.Substring(1, lastIndex);
            var insert = "N";
            var keypart2 = productKey.Substring(lastIndex + 1, productKey.Length - (lastIndex + 1));
            productKey = keypart1 + insert + keypart2;
        }

        // Dashes go in at 5, 11, 17 and 23, so the 25 characters become five groups of five, 29
        // characters in total.
        var index = 5;
        while (index < productKey.Length)
        {
            productKey = productKey.Insert(index, "-");
            index += 6;
        }

        return productKey;
    }
}
