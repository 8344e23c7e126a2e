/*
 * Holds one row of an analysis comparison: its path, change status, and each side's size and
 * modified date, plus display attributes copied from a file entry. Each settable property stores
 * its value and raises a change notification under its own name. SizeDifference, ChangeStatusText
 * and the category-visibility flag are computed on each read.
 */
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskStat.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.MVVM;
using System;
using System.Windows.Media;

namespace MelsaRa.DiskStat.WinApp.ViewModels
{
    public class ComparisonItemVM : ObservableObject
    {
        private String _path = String.Empty;
        private String _name = String.Empty;
        private Boolean _isFolder;
        /// <summary>
        /// Defaults to Added, the first enum member, until the comparison sets it.
        /// </summary>
        private ChangeType _changeStatus;
        /// <summary>
        /// Each size stays 0 when the entry is absent from that analysis.
        /// </summary>
        private Int64 _sizeAnalysis1;
        private Int64 _sizeAnalysis2;
        private DateTime? _modifiedDateAnalysis1;
        private DateTime? _modifiedDateAnalysis2;

        private Boolean _isHidden;
        private Boolean _isEncrypted;
        private Boolean _isCompressed;
        /// <summary>
        /// Rows count as accessible until an entry says otherwise.
        /// </summary>
        private Boolean _isAccessible = true;
        private Boolean _ignored;
        private FileCategory _category;
        private ImageSource? _iconPath;

        public String Path
        {
            get { return _path; }
            set
            {
                _path = value;
                RaisePropertyChanged("Path");
            }
        }

        public String Name
        {
            get { return _name; }
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        public Boolean IsFolder
        {
            get { return _isFolder; }
            set
            {
                _isFolder = value;
                RaisePropertyChanged("IsFolder");
            }
        }

        public ChangeType ChangeStatus
        {
            get { return _changeStatus; }
            set
            {
                _changeStatus = value;
                RaisePropertyChanged("ChangeStatus");
            }
        }

        public Int64 SizeAnalysis1
        {
            get { return _sizeAnalysis1; }
            set
            {
                _sizeAnalysis1 = value;
                RaisePropertyChanged("SizeAnalysis1");
            }
        }

        public Int64 SizeAnalysis2
        {
            get { return _sizeAnalysis2; }
            set
            {
                _sizeAnalysis2 = value;
                RaisePropertyChanged("SizeAnalysis2");
            }
        }

        /// <summary>
        /// Second size minus first: 1000 then 1500 gives 500. An Added row has 0 on the first side,
        /// so its difference is its full size; a Deleted row gives a negative value.
        /// </summary>
        public Int64 SizeDifference => SizeAnalysis2 - SizeAnalysis1;

        public DateTime? ModifiedDateAnalysis1
        {
            get { return _modifiedDateAnalysis1; }
            set
            {
                _modifiedDateAnalysis1 = value;
                RaisePropertyChanged("ModifiedDateAnalysis1");
            }
        }

        public DateTime? ModifiedDateAnalysis2
        {
            get { return _modifiedDateAnalysis2; }
            set
            {
                _modifiedDateAnalysis2 = value;
                RaisePropertyChanged("ModifiedDateAnalysis2");
            }
        }

        public Boolean IsHidden
        {
            get { return _isHidden; }
            set
            {
                _isHidden = value;
                RaisePropertyChanged("IsHidden");
            }
        }

        public Boolean IsEncrypted
        {
            get { return _isEncrypted; }
            set
            {
                _isEncrypted = value;
                RaisePropertyChanged("IsEncrypted");
            }
        }

        public Boolean IsCompressed
        {
            get { return _isCompressed; }
            set
            {
                _isCompressed = value;
                RaisePropertyChanged("IsCompressed");
            }
        }

        public Boolean IsAccessible
        {
            get { return _isAccessible; }
            set
            {
                _isAccessible = value;
                RaisePropertyChanged("IsAccessible");
            }
        }

        public Boolean Ignored
        {
            get { return _ignored; }
            set
            {
                _ignored = value;
                RaisePropertyChanged("Ignored");
            }
        }

        public FileCategory Category
        {
            get { return _category; }
            set
            {
                _category = value;
                RaisePropertyChanged("Category");
            }
        }

        public ImageSource? IconPath
        {
            get { return _iconPath; }
            set
            {
                _iconPath = value;
                RaisePropertyChanged("IconPath");
            }
        }

        /// <summary>
        /// Reads the current user setting on every access instead of caching it.
        /// </summary>
        public Boolean IsCategoryWithFileTypeVisible => SharedConfig.UserSettings.ShowCategoriesWithFileTypes;

        /// <summary>
        /// Maps the status to its localized caption, falling back to the English word when the
        /// resource returns null.
        /// </summary>
        public String ChangeStatusText
        {
            get
            {
                switch (ChangeStatus)
                {
                    case ChangeType.Added:
                        return Resources.Comparison_Status_Added ?? "Added";
                    case ChangeType.Deleted:
                        return Resources.Comparison_Status_Deleted ?? "Deleted";
                    case ChangeType.Modified:
                        return Resources.Comparison_Status_Modified ?? "Modified";
                    case ChangeType.Unchanged:
                        return Resources.Comparison_Status_Unchanged ?? "Unchanged";
                    default:
                        return String.Empty;
                }
            }
        }

        /// <summary>
        /// Set by the comparison: Added for entries only in the second analysis, Deleted for
        /// entries only in the first, and Modified or Unchanged for entries in both, depending on
        /// size and modified date.
        /// </summary>
        public enum ChangeType
        {
            Added,
            Deleted,
            Modified,
            Unchanged
        }
    }
}
