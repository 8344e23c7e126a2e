namespace MelsaRa.ShellConfig.Lib
{
    using System.Collections.Generic;
    using System.Management;

    /// <summary>
    /// The WMI queries of the scanners: each row is handed out and disposed after its use.
    /// </summary>
    internal static class Wmi
    {
        #region Fields

        internal const string CimV2 = @"root\CIMV2";

        #endregion

        #region Methods

        /// <summary>
        /// The query runs lazily. The searcher and the result live until the enumeration ends or is
        /// disposed. A row is disposed as soon as the caller asks for the next one, so it must not
        /// be kept or read after its step.
        /// </summary>
        internal static IEnumerable<ManagementObject> Query(string scope, string query)
        {
            using(var searcher = new ManagementObjectSearcher(scope, query))
            using(var rows = searcher.Get())
            {
                foreach(ManagementObject row in rows)
                {
                    using(row)
                    {
                        yield return row;
                    }
                }
            }
        }

        internal static string? Text(ManagementBaseObject row, string property)
        {
            return row[property]?.ToString();
        }

        internal static long Number(ManagementBaseObject row, string property)
        {
            // A missing or null property gives 0. A UInt64 value above long.MaxValue makes
            // Convert.ToInt64 throw OverflowException.
            return row[property] is { } value ? System.Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture) : 0;
        }

        #endregion
    }
}
