/*
 * Wraps a DataGrid and turns its selection changes into a bubbling routed Select event, which
 * parents subscribe to through OnSelect. It also scrolls its ScrollViewer itself on mouse wheel
 * input.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EventViewerNET.Engine;
using System.Collections.ObjectModel;

namespace EventViewerNET {
    public partial class EventList : UserControl {
        /// <summary>
        /// The owner may replace this collection. The grid shows a collection only once it is
        /// assigned as the ItemsSource.
        /// </summary>
        public ObservableCollection<EventLogEntry> eventLogEntries;
        public EventList() {
            this.eventLogEntries = new ObservableCollection<EventLogEntry>();
            this.InitializeComponent();
        }

        private void drivegrid_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // The grid passed as sender becomes OriginalSource, which the handler in
            // EventViewControl reads back as a DataGrid.
            RoutedEventArgs newEventArgs = new RoutedEventArgs(EventList.SelectEvent, sender);
            RaiseEvent(newEventArgs);
        }
        public event EventHandler<EventArgs> OnSelect {
            add {
                this.AddHandler(EventList.SelectEvent, value);
            }
            remove {
                this.RemoveHandler(EventList.SelectEvent, value);
            }
        }

        public static RoutedEvent SelectEvent { get; private set; } =
          EventManager.RegisterRoutedEvent("Select", RoutingStrategy.Bubble,
            typeof(EventHandler<EventArgs>), typeof(EventList));

        private void MainContent_PreviewMouseWheel(object sender, MouseWheelEventArgs e) {
            ScrollViewer scv = (ScrollViewer)sender;
            // A positive Delta means the wheel turned up, so +120 lowers the offset by 120.
            // Marking the event handled keeps the elements below from scrolling a second time.
            scv.ScrollToVerticalOffset(scv.VerticalOffset - e.Delta);
            e.Handled = true;
        }
    }
}
