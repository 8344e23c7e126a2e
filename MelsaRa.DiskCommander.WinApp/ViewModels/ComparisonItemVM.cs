using System;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskCommander.WinApp.ViewModels;

/// <summary>
/// ViewModel for a single item in analysis comparison (file or folder) with change status and size information.
/// </summary>
public class ComparisonItemVM : ObservableObject
{
    #region Fields

    private string _path = string.Empty;
    private string _name = string.Empty;
    private bool _isFolder;
    private ChangeType _changeStatus;
    private long _sizeAnalysis1;
    private long _sizeAnalysis2;
    private DateTime? _modifiedDateAnalysis1;
    private DateTime? _modifiedDateAnalysis2;
    private bool _isHidden;
    private bool _isEncrypted;
    private bool _isCompressed;
    /// <summary>
    /// Items default to accessible, so an item whose display properties were never copied does not
    /// show as inaccessible.
    /// </summary>
    private bool _isAccessible = true;
    private bool _ignored;
    private MelsaRa.DiskCommander.LibEngine.DataStructures.FileCategory _category;
    private System.Windows.Media.ImageSource? _iconPath;
    #endregion

    #region Properties

    /// <summary>
    /// Full path to the given object
    /// </summary>
    public string Path
    {
        get => _path;
        set
        {
            _path = value;
            RaisePropertyChanged(nameof(Path));
        }
    }

    /// <summary>
    /// Name of the object
    /// </summary>
    public string Name
    {
        get => _name;
        set
        {
            _name = value;
            RaisePropertyChanged(nameof(Name));
        }
    }

    /// <summary>
    /// Tells if the object is a folder
    /// </summary>
    public bool IsFolder
    {
        get => _isFolder;
        set
        {
            _isFolder = value;
            RaisePropertyChanged(nameof(IsFolder));
        }
    }

    /// <summary>
    /// What kind of change in comparison
    /// </summary>
    public ChangeType ChangeStatus
    {
        get => _changeStatus;
        set
        {
            _changeStatus = value;
            RaisePropertyChanged(nameof(ChangeStatus));
        }
    }

    /// <summary>
    /// Size of an object in the first analysis
    /// </summary>
    public long SizeAnalysis1
    {
        get => _sizeAnalysis1;
        set
        {
            _sizeAnalysis1 = value;
            RaisePropertyChanged(nameof(SizeAnalysis1));
        }
    }

    /// <summary>
    /// Size of an object in the second analysis
    /// </summary>
    public long SizeAnalysis2
    {
        get => _sizeAnalysis2;
        set
        {
            _sizeAnalysis2 = value;
            RaisePropertyChanged(nameof(SizeAnalysis2));
        }
    }

    /// <summary>
    /// Size difference in selected comparison
    /// </summary>
    public long SizeDifference => SizeAnalysis2 - SizeAnalysis1;

    /// <summary>
    /// Last modified date of an item in the first analysis
    /// </summary>
    public DateTime? ModifiedDateAnalysis1
    {
        get => _modifiedDateAnalysis1;
        set
        {
            _modifiedDateAnalysis1 = value;
            RaisePropertyChanged(nameof(ModifiedDateAnalysis1));
        }
    }

    /// <summary>
    /// Last modified date of an item in the second analysis
    /// </summary>
    public DateTime? ModifiedDateAnalysis2
    {
        get => _modifiedDateAnalysis2;
        set
        {
            _modifiedDateAnalysis2 = value;
            RaisePropertyChanged(nameof(ModifiedDateAnalysis2));
        }
    }

    /// <summary>
    /// Whether item is hidden
    /// </summary>
    public bool IsHidden
    {
        get => _isHidden;
        set
        {
            _isHidden = value;
            RaisePropertyChanged(nameof(IsHidden));
        }
    }

    /// <summary>
    /// Whether item is encrypted
    /// </summary>
    public bool IsEncrypted
    {
        get => _isEncrypted;
        set
        {
            _isEncrypted = value;
            RaisePropertyChanged(nameof(IsEncrypted));
        }
    }

    /// <summary>
    /// Whether item is compressed
    /// </summary>
    public bool IsCompressed
    {
        get => _isCompressed;
        set
        {
            _isCompressed = value;
            RaisePropertyChanged(nameof(IsCompressed));
        }
    }

    /// <summary>
    /// Whether item is accessible
    /// </summary>
    public bool IsAccessible
    {
        get => _isAccessible;
        set
        {
            _isAccessible = value;
            RaisePropertyChanged(nameof(IsAccessible));
        }
    }

    /// <summary>
    /// Whether item is ignored
    /// </summary>
    public bool Ignored
    {
        get => _ignored;
        set
        {
            _ignored = value;
            RaisePropertyChanged(nameof(Ignored));
        }
    }

    /// <summary>
    /// Mirrors FileCategory from FileObject
    /// </summary>
    public MelsaRa.DiskCommander.LibEngine.DataStructures.FileCategory Category
    {
        get => _category;
        set
        {
            _category = value;
            RaisePropertyChanged(nameof(Category));
        }
    }

    /// <summary>
    /// Icon to display for the item.
    /// </summary>
    public System.Windows.Media.ImageSource? IconPath
    {
        get => _iconPath;
        set
        {
            _iconPath = value;
            RaisePropertyChanged(nameof(IconPath));
        }
    }

    /// <summary>
    /// User setting whether visualization should be rendered with a secondary symbol
    /// for the file type (e.g. icon for xaml file will include "C#" symbol)
    /// </summary>
    public bool IsCategoryWithFileTypeVisible =>
        MelsaRa.DiskCommander.LibEngine.Configuration.SharedConfig.UserSettings.ShowCategoriesWithFileTypes;

    /// <summary>
    /// Localized label of the item's ChangeStatus, for tooltips and accessibility.
    /// Empty when there is no status to report.
    /// </summary>
    public string ChangeStatusText => ChangeStatus switch
    {
        ChangeType.Added => Resources.Comparison_Status_Added ?? "Added",
        ChangeType.Deleted => Resources.Comparison_Status_Deleted ?? "Deleted",
        ChangeType.Modified => Resources.Comparison_Status_Modified ?? "Modified",
        ChangeType.Unchanged => Resources.Comparison_Status_Unchanged ?? "Unchanged",
        _ => string.Empty
    };

    #endregion

    #region Nested Types

    /// <summary>
    /// Type of change detected between analysis 1 and analysis 2
    /// </summary>
    public enum ChangeType
    {
        /// <summary>
        /// Item exists in analysis2 but not in analysis1
        /// </summary>
        Added,

        /// <summary>
        /// Item exists in analysis1 but not in analysis2
        /// </summary>
        Deleted,

        /// <summary>
        /// Item exists in both analysis but with different size or date
        /// </summary>
        Modified,

        /// <summary>
        /// Item exists in both analyses with identical attributes
        /// </summary>
        Unchanged
    }
    #endregion
}
