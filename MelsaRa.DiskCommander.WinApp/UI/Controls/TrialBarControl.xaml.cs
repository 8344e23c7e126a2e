// --------------------------------------------------------------------------------------------
#region Using directives
// --------------------------------------------------------------------------------------------

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

#endregion



// ReSharper disable once CheckNamespace
namespace MelsaRa.DiskCommander.WinApp.UI.Controls;


// ------------------------------------------------------------------------------------------------
#region TrialBarControl
// ------------------------------------------------------------------------------------------------

/// <summary>
/// Interaction logic for TrialBarControl.xaml
/// </summary>
public partial class TrialBarControl : UserControl
{
    // ============================================================================================
    // Properties
    // ============================================================================================
    #region Properties

    public bool HasExpired
    {
        get { return (bool)GetValue(HasExpiredProperty); }
        set { SetValue(HasExpiredProperty, value);       }
    }

    /// <summary>
    /// The default is false, so the bar starts in its days-left state until the value changes.
    /// </summary>
    public static readonly DependencyProperty HasExpiredProperty = DependencyProperty.Register(
        nameof(HasExpired),
        typeof(bool),
        typeof(TrialBarControl),
        new PropertyMetadata(false, OnHasExpiredPropertyChanged));

    /// <summary>
    /// The static callback forwards to the instance so the update can reach its named XAML
    /// elements.
    /// </summary>
    private static void OnHasExpiredPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((TrialBarControl)d).OnHasExpiredPropertyChanged(e);
    }

    private void OnHasExpiredPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        // Runs on any change of value and does not read the new value.
        SetTrialIsExpired();
    }

    #endregion

    // ============================================================================================
    // Fields
    // ============================================================================================
    #region Fields

    public Action? LaunchRegWizardCallback;

    #endregion

    // ============================================================================================
    // Methods
    // ============================================================================================
    #region Methods

    private void SetTrialIsExpired()
    {
        // Shows the expired text from the resources.
        Notification.Text = string.Format(Properties.Resources.TrialBarControl_Notification_Expired);
        // Hides the register element; clicking the bar still invokes LaunchRegWizardCallback.
        RegisterNow.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Sets only the notification text and leaves the register element's visibility unchanged.
    /// </summary>
    public void SetDaysLeft(int daysLeft)
    {
        // Exactly 1 uses the singular resource. Every other value, including 0 or a negative
        // number, is formatted into the plural text, for example "5" for 5 days.
        if (daysLeft == 1)
            Notification.Text = Properties.Resources.TrialBarControl_Notification_1Day;
        else
            Notification.Text = string.Format(Properties.Resources.TrialBarControl_Notification_nDays, daysLeft);
    }

    #endregion

    // ============================================================================================
    // Event handling
    // ============================================================================================
    #region Event handling

    private void TrialBarControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // If no callback has been assigned, the click does nothing.
        LaunchRegWizardCallback?.Invoke();
    }

    #endregion

    // ============================================================================================
    // Constructors
    // ============================================================================================
    #region Constructors

    public TrialBarControl()
    {
        // The named elements Notification and RegisterNow exist only after this call, so
        // SetDaysLeft and a HasExpired change must come after construction.
        InitializeComponent();
    }

    #endregion
}

#endregion
