/*
 * Wraps a Filter for data binding and builds a one-line summary of it. Every bindable property
 * reads from and writes to the wrapped Filter, so the view model has no state of its own. Setters
 * pass the value straight to the Filter and raise a change notification. Reset replaces the whole
 * Filter, so it must notify every wrapper property for the bindings to pick up the new values.
 */
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskStat.WinApp.ViewModels;

public class FilterVM : ObservableObject
{
	public Filter Filter
	{
		get;
		private set;
	}

	public FilterVM(Filter filter)
	{
        Filter = filter;
	}

    public void Reset()
    {
        // Because every wrapper property delegates to Filter, swapping the object changes all of
        // them at once; the notifications below cover each one, including the read-only ones.
        Filter = new Filter();
        RaisePropertyChanged("Filter");
        RaisePropertyChanged("HasData");
        RaisePropertyChanged("Pattern");
        RaisePropertyChanged("PatternMode");
        RaisePropertyChanged("Scope");
        RaisePropertyChanged("DateModified");
        RaisePropertyChanged("Size");
        RaisePropertyChanged("PathLength");
        RaisePropertyChanged("FileCategory");
        RaisePropertyChanged("CheckSubFolders");
    }

    /// <summary>
    /// Builds the summary as the pattern (prefixed "[*] " in Regex mode) or a no-pattern text,
    /// followed by one resource text per active criterion. For example, Regex mode with pattern
    /// "abc" and nothing else gives "[*] abc" once the trailing space is trimmed.
    /// </summary>
    public override string ToString()
    {
        var result = string.Empty;
        if (HasData)
        {
            if (!string.IsNullOrEmpty(Pattern))
            {
                if (this.PatternMode == FilterPatternModeEnum.Regex)
                {
                    result += "[*] " + Pattern;
                } else
                {
                    result += Pattern;
                }
                
            } else
            {
				result += Properties.Resources.FilterVM_Filter_NoPattern;
            }

            result += " ";
            result += this.Scope == FilterScopeEnum.AllSubFolders ? Properties.Resources.FilterVM_Filter_ScopeAllSubFolders:string.Empty;
			result += this.Size != FilterSizeEnum.None ? Properties.Resources.FilterVM_Filter_HasSize : string.Empty;
			result += this.DateModified != FilterDateModifiedEnum.None ? Properties.Resources.FilterVM_Filter_HasDateModified : string.Empty;
			result += this.PathLength != FilterPathLengthEnum.None ? Properties.Resources.FilterVM_Filter_HasPathLength : string.Empty;
			// A null FileCategory means no category criterion.
			result += this.FileCategory != null ? Properties.Resources.FilterVM_Filter_HasFileCategory : string.Empty;

            result = result.Trim();

		}

        // When HasData is false, result is still empty here, so the summary falls back to this
        // resource text.
        if (string.IsNullOrEmpty(result))
        {
            result = Properties.Resources.FilterVM_Filter_HasData;
        }

        return result;
    }

    #region Filter Properties

    public bool HasData
    {
        get { return Filter.HasData; }
    }

    public string Pattern
    {
        get { return Filter.Pattern;  }
        set
        {
            Filter.Pattern = value;
            RaisePropertyChanged("Pattern");
        }
    }

    /// <summary>
    /// PatternMode and CheckSubFolders have no setters here, so they can only change through the
    /// Filter itself or through Reset.
    /// </summary>
    public FilterPatternModeEnum PatternMode
    {
        get { return Filter.PatternMode; }
    }


    public FilterScopeEnum Scope
    {
        get { return Filter.Scope; }
        set
        {
            Filter.Scope = value;
            RaisePropertyChanged("Scope");
        }
    }

    public FilterDateModifiedEnum DateModified
    {
        get { return Filter.DateModified; }
        set
        {
            Filter.DateModified = value;
            RaisePropertyChanged("DateModified");
        }
    }

    public FilterSizeEnum Size
    {
        get { return Filter.Size; }
        set
        {
            Filter.Size = value;
            RaisePropertyChanged("Size");
        }
    }

    public FilterPathLengthEnum PathLength
    {
        get { return Filter.PathLength; }
        set
        {
            Filter.PathLength = value;
            RaisePropertyChanged("PathLength");
        }
    }

    public FileCategory FileCategory
    {
        get { return Filter.FileCategory; }
        set
        {
            Filter.FileCategory = value;
            RaisePropertyChanged("FileCategory");
        }
    }

    public bool CheckSubFolders
    {
        get { return Filter.CheckSubFolders; }
    }

    #endregion
}
