/*
 * Loads an event log file in the background and shows it page by page, filtered by source and date
 * range. LoadFile starts a worker that loads all events, shows a quick first page and fills the
 * source list on the UI thread. When the worker completes, the grid is enabled again and
 * ApplyFilter runs. Each filter change resets to page 0 and calls ApplyFilter, which gets the
 * page, counter text and entries from EventLog.GetPage. Selecting a row shows that event's message
 * and its property values.
 */
using EventViewerNET.Engine;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace EventViewerNET {
    public partial class EventViewControl : UserControl {
        /// <summary>
        /// Page size, used both for the quick first page and for every GetPage call.
        /// </summary>
        private int maxEventsInPage = 100;
        /// <summary>
        /// Zero-based page number.
        /// </summary>
        private int currentPage = 0;
        private EventLog EventLog;
        private BackgroundWorker loadEventsWorker;

        public EventViewControl() {
            this.InitializeComponent();

        }

        public void LoadFile(string filename) {
            // EventLog must be assigned before the worker starts, because DoWork and ApplyFilter
            // both read it.
            this.EventLog = new EventLog(filename);
            this.loadEventsWorker = new BackgroundWorker() { };
            this.loadEventsWorker.DoWork += LoadEventsWorker_DoWork;
            this.loadEventsWorker.RunWorkerCompleted += LoadEventsWorker_RunWorkerCompleted;
            this.loadEventsWorker.RunWorkerAsync(filename);

            this.loadProgress.Visibility = Visibility.Visible;
            this.loadProgress.IsIndeterminate = true;
            // The grid stays disabled until RunWorkerCompleted enables it again.
            this.EventList.dg.IsEnabled = false;
        }

        private void LoadEventsWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            this.loadProgress.IsIndeterminate = false;
            this.loadProgress.Visibility = Visibility.Collapsed;
            this.EventList.dg.IsEnabled = true;

            // This handler runs on the UI thread, so it can use the controls directly. ApplyFilter
            // replaces the unfiltered first page shown by DoWork, and it also runs after a load
            // error.
            this.ApplyFilter();
        }

        private void LoadEventsWorker_DoWork(object sender, DoWorkEventArgs e) {
            try {
                this.EventLog.LoadEvents();
                // The controls may only be touched on the dispatcher thread. Invoke blocks the
                // worker until this block finishes.
                this.Dispatcher.Invoke(() => {
                    try {
                        // Min keeps GetRange within the list: 250 events give entries 0 to 99,
                        // while 30 events give entries 0 to 29.
                        this.EventList.eventLogEntries = new System.Collections.ObjectModel.ObservableCollection<EventLogEntry>(this.EventLog.CompleteEvents.GetRange(0, Math.Min(this.maxEventsInPage, this.EventLog.CompleteEvents.Count)));
                        this.EventList.dg.ItemsSource = this.EventList.eventLogEntries;
                        this.SourceCombo.ItemsSource = this.EventLog.Providers;
                    } catch {

                    }
                });
            } catch (Exception ex) {
                // The load error is shown from the worker thread. The completion handler still
                // runs afterwards.
                MessageBox.Show(ex.ToString());
            }
        }


        private void ApplyFilter() {
            // Index 0 means no source filter (null). Any other selection filters by that string.
            var source = this.SourceCombo.SelectedIndex > 0 ? this.SourceCombo.SelectedItem as string : null;
            var page = this.EventLog.GetPage(this.StartDate.SelectedDate, this.EndDate.SelectedDate, source, this.currentPage, this.maxEventsInPage);
            // The page number returned by GetPage is kept, so Next and Prev step from the page
            // actually shown.
            this.currentPage = page.Page;
            this.Entries.Text = page.Counter;
            this.EventList.dg.ItemsSource = page.Entries;
        }

        private void SourceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            this.currentPage = 0;
            this.ApplyFilter();
        }

        private void Date_SelectedDateChanged(object sender, SelectionChangedEventArgs e) {
            this.currentPage = 0;
            this.ApplyFilter();
        }

        private void EventList_OnSelect(object sender, EventArgs e) {
            var args = e as RoutedEventArgs;
            if (args == null) {
                return;
            }
            var dataGrid = args.OriginalSource as DataGrid;
            if (dataGrid == null) {
                return;
            }
            // The entry shown is CurrentItem, not SelectedItem.
            var logEntry = dataGrid.CurrentItem as EventLogEntry;
            if (logEntry == null) {
                return;
            }
            this.EventDescription.Text = logEntry.Content;
            // Each property value goes on its own line. Byte arrays are decoded as text in the
            // system default code page, and null values give empty lines.
            this.EventDescriptionDetail.Text = string.Join(Environment.NewLine, logEntry.Record.Properties.Select(i => {
                if (i.Value is byte[]) {
                    return Encoding.Default.GetString(i.Value as byte[]);
                } else {
                    return i.Value?.ToString();
                }
            }).ToArray());
            // If the formatted message is empty or only whitespace, the property list is shown in
            // its place.
            if (string.IsNullOrWhiteSpace(this.EventDescription.Text.Trim())) {
                this.EventDescription.Text = this.EventDescriptionDetail.Text;
            }
        }

        private void NextPage_Click(object sender, RoutedEventArgs e) {
            // No upper bound here. ApplyFilter shows the last page when the page runs past the end.
            this.currentPage++;
            this.ApplyFilter();
        }

        private void PrevPage_Click(object sender, RoutedEventArgs e) {
            // Page 0 is the lower bound.
            if (this.currentPage == 0) {
                return;
            }
            this.currentPage--;
            this.ApplyFilter();
        }

        private void StartDateDropDownOpened(object sender, EventArgs e) {
            // Opening the combo toggles the calendar popup and closes the combo's own list, so the
            // combo only displays the chosen date.
            this.StartDate.IsDropDownOpen = !this.StartDate.IsDropDownOpen;
            (sender as ComboBox).IsDropDownOpen = false;
        }

        private void EndDateDropDownOpened(object sender, EventArgs e) {
            this.EndDate.IsDropDownOpen = !this.EndDate.IsDropDownOpen;
            (sender as ComboBox).IsDropDownOpen = false;
        }

        private void StartDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e) {
            if (this.StartDate.SelectedDate.HasValue) {
                // The date is added in the culture's short date pattern and selected, and paging
                // restarts at page 0.
                this.StartDateCombo.Items.Add(this.StartDate.SelectedDate.Value.ToString("d"));
                this.StartDateCombo.SelectedItem = this.StartDate.SelectedDate.Value.ToString("d");
                this.currentPage = 0;
                this.ApplyFilter();
            }
        }

        private void EndDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e) {
            if (this.EndDate.SelectedDate.HasValue) {
                // Same as the start date: show the short date in the combo, reset to page 0 and
                // filter again.
                this.EndDateCombo.Items.Add(this.EndDate.SelectedDate.Value.ToString("d"));
                this.EndDateCombo.SelectedItem = this.EndDate.SelectedDate.Value.ToString("d");
                this.currentPage = 0;
                this.ApplyFilter();
            }
        }
    }
}
