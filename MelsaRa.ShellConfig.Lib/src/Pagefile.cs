namespace MelsaRa.ShellConfig.Lib
{
    using System.Collections.Generic;

    /// <summary>
    /// The page files that are set up (WMI Win32_PageFileSetting); a page file that Windows manages
    /// by itself has no setting.
    /// </summary>
    public sealed class Pagefile
    {
        #region Properties

        public List<PagefileSetting> Settings { get; } = new List<PagefileSetting>();

        #endregion

        #region Methods

        public void Scan()
        {
            Settings.Clear();

            foreach(var setting in Wmi.Query(Wmi.CimV2, "SELECT Name, InitialSize, MaximumSize FROM Win32_PageFileSetting"))
            {
                Settings.Add(new PagefileSetting(Wmi.Text(setting, "Name") ?? "?", Wmi.Number(setting, "InitialSize"), Wmi.Number(setting, "MaximumSize")));
            }
        }

        #endregion
    }

    /// <summary>A page file and its initial and maximum size in MB (0 and 0: the size is managed by Windows).</summary>
    public sealed class PagefileSetting
    {
        internal PagefileSetting(string name, long initialSize, long maximumSize)
        {
            Name = name;
            InitialSize = initialSize;
            MaximumSize = maximumSize;
        }

        public string Name { get; }

        public long InitialSize { get; }

        public long MaximumSize { get; }
    }
}
