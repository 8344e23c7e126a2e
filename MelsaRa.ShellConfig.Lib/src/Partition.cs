namespace MelsaRa.ShellConfig.Lib
{
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// The volumes of the attached disks (WMI Win32_Volume), with or without a drive letter.
    /// </summary>
    public sealed class Partition
    {
        #region Properties

        public List<PartitionInfo> Partitions { get; } = new List<PartitionInfo>();

        #endregion

        #region Methods

        public void Scan()
        {
            Partitions.Clear();

            foreach(var volume in Wmi.Query(Wmi.CimV2, "SELECT DeviceID, DriveLetter, Label, FileSystem, Capacity, FreeSpace FROM Win32_Volume"))
            {
                var line = (Wmi.Text(volume, "DriveLetter") ?? "--") + " \"" + Wmi.Text(volume, "Label") + "\" " + (Wmi.Text(volume, "FileSystem") ?? "RAW")
                           + ", " + Gigabytes(Wmi.Number(volume, "Capacity")) + " (" + Gigabytes(Wmi.Number(volume, "FreeSpace")) + " free) " + Wmi.Text(volume, "DeviceID");
                Partitions.Add(new PartitionInfo(line));
            }
        }

        private static string Gigabytes(long bytes)
        {
            return (bytes / 1073741824.0).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        }

        #endregion
    }

    /// <summary>A volume: drive letter, label, file system, size, free space and volume name in one line.</summary>
    public sealed class PartitionInfo
    {
        internal PartitionInfo(string displayInfo)
        {
            DisplayInfo = displayInfo;
        }

        public string DisplayInfo { get; }
    }
}
