/*
 * Trial notice bar: SetDaysLeft writes the countdown text, a change to HasExpired switches to the
 * expired message and hides the register link, and any left click runs a callback supplied by the
 * host.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.DiskStat.WinApp.Properties;

namespace MelsaRa.DiskStat.WinApp.UI.Controls
{
    /// <summary>
    /// Interaction logic for TrialBarControl.xaml
    /// </summary>
    public partial class TrialBarControl : UserControl
    {
        /// <summary>
        /// The change callback fires whenever the value changes and applies the expired state
        /// without looking at the new value.
        /// </summary>
        public static readonly DependencyProperty HasExpiredProperty =
            DependencyProperty.Register(nameof(HasExpired), typeof(bool), typeof(TrialBarControl),
                new(false, OnHasExpiredPropertyChanged));

        public TrialBarControl()
        {
            InitializeComponent();
        }

        public bool HasExpired
        {
            get => (bool)GetValue(HasExpiredProperty);
            set => SetValue(HasExpiredProperty, value);
        }

        private static void OnHasExpiredPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Static callback that forwards to the instance whose value changed.
            var control = (TrialBarControl)d;
            control.OnHasExpiredPropertyChanged(e);
        }

        private void OnHasExpiredPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            SetTrialIsExpired();
        }

        private void SetTrialIsExpired()
        {
            Notification.Text = string.Format(MelsaRa.DiskStat.WinApp.Properties.Resources.TrialBarControl_Notification_Expired);
            RegisterNow.Visibility = Visibility.Collapsed;
        }

        public void SetDaysLeft(int daysLeft)
        {
            // Only 1 takes the singular text; any other value, e.g. 5 or 0, is formatted into the
            // plural template.
            Notification.Text = daysLeft == 1
                ? MelsaRa.DiskStat.WinApp.Properties.Resources.TrialBarControl_Notification_1Day
                : string.Format(MelsaRa.DiskStat.WinApp.Properties.Resources.TrialBarControl_Notification_nDays, daysLeft);
        }

        /// <summary>
        /// Supplied by the host; while it is null, clicks do nothing.
        /// </summary>
        public Action LaunchRegWizardCallback = null;

        private void TrialBarControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            LaunchRegWizardCallback?.Invoke();
        }
    }
}
