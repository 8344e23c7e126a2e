/*
 * Builds a catalog search for one remembered drive, recording the drive, whether the query's scope
 * is applied, and the label that tags each hit's source.
 */
using System.ComponentModel;

using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace MelsaRa.DiskCommander.WinApp.Logic
{
    internal sealed partial class CatalogSearch : MelsaRa.DiskCommander.LibEngine.Search.ISearchCatalog
    {
        #region Static Data Members

        /// <summary>
        /// Formats the resource text with the drive's display name in the current culture; the
        /// constructor stores the result as SourceKey.
        /// </summary>
        public static string SourceKeyOf(MelsaRa.DiskCommander.LibEngine.DataStructures.RememberedDrive drive) => string.Format(System.Globalization.CultureInfo.CurrentCulture, MelsaRa.DiskCommander.WinApp.Properties.Resources.Search_Source_Remembered, RememberedDriveStore.DisplayName(drive));

        #endregion

        #region Construction

        public CatalogSearch(MelsaRa.DiskCommander.LibEngine.DataStructures.RememberedDrive drive, bool applyScope = true)
        {
            Drive = drive;
            ApplyScope = applyScope;
            SourceKey = SourceKeyOf(drive);
        }

        #endregion
    }
}
