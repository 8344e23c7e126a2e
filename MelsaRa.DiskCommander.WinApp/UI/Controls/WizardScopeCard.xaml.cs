/*
 * Wizard card showing a title, a target name, a status line and a hint, each held in a string
 * dependency property so that XAML can bind to it. Title defaults to a resource string and the
 * others default to empty. DescribeTarget turns a FileObject into the text used for a target name.
 */
using MelsaRa.Shared.FileSystem;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls;

/// <summary>
/// A top-style card for the duplicate wizard showing which directory is the current target.
/// </summary>
public partial class WizardScopeCard : System.Windows.Controls.UserControl
{
	public WizardScopeCard()
	{
		InitializeComponent();
	}

	/// <summary>
	/// The default title is read from resources once, when the dependency property is registered
	/// for the type.
	/// </summary>
	public static readonly System.Windows.DependencyProperty TitleProperty =
		System.Windows.DependencyProperty.Register(nameof(Title), typeof(string), typeof(WizardScopeCard),
			new System.Windows.PropertyMetadata(Properties.Resources.DuplicatesWizard_Scope_TargetTitle));

	public static readonly System.Windows.DependencyProperty TargetNameProperty =
		System.Windows.DependencyProperty.Register(nameof(TargetName), typeof(string), typeof(WizardScopeCard),
			new System.Windows.PropertyMetadata(string.Empty));

	public static readonly System.Windows.DependencyProperty StatusTextProperty =
		System.Windows.DependencyProperty.Register(nameof(StatusText), typeof(string), typeof(WizardScopeCard),
			new System.Windows.PropertyMetadata(string.Empty));

	public static readonly System.Windows.DependencyProperty HintTextProperty =
		System.Windows.DependencyProperty.Register(nameof(HintText), typeof(string), typeof(WizardScopeCard),
			new System.Windows.PropertyMetadata(string.Empty));

	public string Title
	{
		get => (string)GetValue(TitleProperty);
		set => SetValue(TitleProperty, value);
	}

	public string TargetName
	{
		get => (string)GetValue(TargetNameProperty);
		set => SetValue(TargetNameProperty, value);
	}

	public string StatusText
	{
		get => (string)GetValue(StatusTextProperty);
		set => SetValue(StatusTextProperty, value);
	}

	public string HintText
	{
		get => (string)GetValue(HintTextProperty);
		set => SetValue(HintTextProperty, value);
	}

	/// <summary>
	/// Checks are made in order: null gives the Computer label, a root or sub-root gives FullName,
	/// and a volume gives Name. Anything else gives FullPath, falling back to Name when FullPath is
	/// empty. Every branch returns a non-null string, using empty when the chosen property is null.
	/// </summary>
	public static string DescribeTarget(FileObject? fileObject)
	{
		if (fileObject == null)
		{
			return Properties.Resources.Computer;
		}

		if (fileObject.IsRootOrSubRoot)
		{
			return fileObject.FullName ?? string.Empty;
		}

		if (fileObject.IsVolume)
		{
			return fileObject.Name ?? string.Empty;
		}

		return !string.IsNullOrEmpty(fileObject.FullPath)
			? fileObject.FullPath
			: fileObject.Name ?? string.Empty;
	}
}
