/*
 * Holds the state behind a view of open files: a replaceable collection of open-file items plus
 * status flags and a count, each set through the base class's SetProperty.
 */
using MelsaRa.Shared.Lib.UI.MVVM;
using MelsaRa.DiskStat.WinApp.ViewModels;
using System.Collections.ObjectModel;



namespace MelsaRa.DiskStat.WinApp.UI.MainControls;

public class OpenFilesViewModel : ObservableObject
{
	ObservableCollection<OpenFileVM> _openFiles = new ObservableCollection<OpenFileVM>();
	public ObservableCollection<OpenFileVM> OpenFiles
	{
		get => _openFiles;
		// Only assigning a new collection passes through here; adding to or removing from the
		// current one does not.
		set => SetProperty(ref _openFiles, value);
	}


	bool _isProcessing = false;
	public bool IsProcessing
	{
		get => _isProcessing;
		set => SetProperty(ref _isProcessing, value);
	}

	bool _hasData = false;
	public bool HasData
	{
		get => _hasData;
		set => SetProperty(ref _hasData, value);
	}

	int _dataCount = 0;
	public int DataCount
	{
		get => _dataCount;
		set => SetProperty(ref _dataCount, value);
	}

	/// <summary>
	/// Starts true, unlike the other two flags, which start false.
	/// </summary>
	bool _isAccessible = true;
	public bool IsAccessible
	{
		get => _isAccessible;
		set => SetProperty(ref _isAccessible, value);
	}
}
