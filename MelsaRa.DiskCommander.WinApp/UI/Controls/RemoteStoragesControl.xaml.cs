using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace MelsaRa.DiskCommander.WinApp.UI.Controls
{
	/// <summary>
	/// List of the configured remote storages (WebDAV and S3 object storage services) with
	/// add/edit/remove. Secret changes are not written right away: they are collected here and
	/// applied when the settings are saved.
	/// </summary>
	public partial class RemoteStoragesControl : UserControl
	{
		#region variables

		public UserSettings UserSettings { get; set; }

		/// <summary>
		/// Connections or their secrets were changed.
		/// </summary>
		public bool HasChanges { get; private set; } = false;

		private RemoteStorageConnections Connections => UserSettings.RemoteStorages;

		/// <summary>
		/// New secrets of edited connections, applied when the settings are saved.
		/// </summary>
		private readonly Dictionary<System.Guid, string> PendingSecrets = [];

		/// <summary>
		/// Deleted secrets, removed when the settings are saved.
		/// </summary>
		private readonly HashSet<System.Guid> PendingDeletes = [];

		#endregion variables

		#region constructors

		public RemoteStoragesControl()
		{
			InitializeComponent();
		}

		#endregion constructors

		#region methods

		public new void Update()
		{
			// The selection is remembered by Id because the rows are recreated below and the old
			// Row instances are no longer in the list.
			System.Guid? selected = (DataGrid.SelectedItem as Row)?.Connection.Id;

			List<Row> rows = [.. Connections.Select(c => new Row(c, c.Name, c.IsS3 ? Properties.Resources.RemoteConnectionDialog_KindS3 : Properties.Resources.RemoteConnectionDialog_KindWebDav,
				RemoteStorageAccess.RootPath(c)))];
			DataGrid.ItemsSource = rows;
			// A selection whose connection was removed falls back to null, which disables Edit and
			// Remove.
			DataGrid.SelectedItem = rows.FirstOrDefault(r => r.Connection.Id == selected);
			EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
			UpdateButtons();
		}

		private void UpdateButtons()
		{
			bool hasSelection = DataGrid.SelectedItem is Row;
			EditButton.IsEnabled = hasSelection;
			RemoveButton.IsEnabled = hasSelection;
		}

		/// <summary>
		/// Applies the collected secret changes: removes the secrets of deleted connections and
		/// stores the new ones. Connections whose secret could not be stored are reported.
		/// </summary>
		public void ApplyCredentialChanges()
		{
			List<string> failedConnections = [];
			// Deletes run before saves; a Guid is never in both sets at once because Remove drops
			// its pending secret.
			foreach (System.Guid secretId in PendingDeletes)
			{
				try
				{
					RemoteStorageAccess.DeleteSecret(secretId);
				}
				catch (System.Exception ex) when (ex is Win32Exception or System.ArgumentException)
				{
					Logging.Internals.Log?.Warning("Removing a stored secret failed: {0}", ex.Message);
				}
			}
			foreach ((System.Guid secretId, string secret) in PendingSecrets)
			{
				// Secrets of connections no longer in the list are skipped and discarded by the
				// clear below.
				RemoteStorageConnection? connection = Connections.Find(secretId);
				if (connection == null)
				{
					continue;
				}

				try
				{
					RemoteStorageAccess.SaveSecret(connection, secret);
				}
				catch (System.Exception ex) when (ex is Win32Exception or System.ArgumentException)
				{
					Logging.Internals.Log?.Error("Storing the secret of {0} failed: {1}", connection.Name, ex.Message);
					failedConnections.Add(connection.Name);
				}
			}

			// Both queues are cleared even when some secrets failed, so a failed secret is not
			// retried on the next save.
			PendingDeletes.Clear();
			PendingSecrets.Clear();

			if (failedConnections.Count > 0)
			{
				MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Properties.Resources.RemoteStoragesControl_SecretNotStored, string.Join(", ", failedConnections)),
					Properties.Resources.Settings_Tab_RemoteStorages, MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		/// <summary>
		/// The secret of a connection: a just entered, not yet stored secret wins over the stored one.
		/// </summary>
		private string? KnownSecret(RemoteStorageConnection connection)
		{
			if (PendingSecrets.TryGetValue(connection.Id, out string? pending))
			{
				return pending;
			}

			return RemoteStorageAccess.TryGetSecret(connection, out string? secret) ? secret : null;
		}

		private void Add_Click(object sender, RoutedEventArgs e)
		{
			if (RemoteStorageAccess.BlockedInFreeEdition())
			{
				return;
			}

			RemoteConnectionDialog dialog = new();
			// A cancelled or closed dialog (false or null) leaves the list and pending changes
			// untouched.
			if (!(dialog.ShowDialog() ?? false))
			{
				return;
			}

			Connections.Add(dialog.Connection);
			Remember(dialog);
			Update();
			// The selection is made after Update, whose own restore looks for the previous
			// selection and would not find the new row.
			DataGrid.SelectedItem = DataGrid.Items.Cast<Row>().FirstOrDefault(r => r.Connection.Id == dialog.Connection.Id);
		}

		private void Edit_Click(object sender, RoutedEventArgs e)
		{
			EditSelected();
		}

		private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			EditSelected();
		}

		private void EditSelected()
		{
			if (DataGrid.SelectedItem is not Row row)
			{
				return;
			}

			RemoteConnectionDialog dialog = new(row.Connection, KnownSecret(row.Connection));
			if (!(dialog.ShowDialog() ?? false))
			{
				return;
			}

			// Replaced at the same index so the connection keeps its position in the list.
			int index = Connections.IndexOf(row.Connection);
			// A failed secret save shows a warning naming the connections, but HasChanges stays
			// set.
			Connections[index] = dialog.Connection;
			Remember(dialog);
			Update();
		}

		private void Remember(RemoteConnectionDialog dialog)
		{
			// A change made in the dialog gets applied last: the edited secret wins over one
			// entered earlier.
			if (dialog.NewSecret != null)
			{
				PendingSecrets[dialog.Connection.Id] = dialog.NewSecret;
			}
			HasChanges = true;
		}

		private void Remove_Click(object sender, RoutedEventArgs e)
		{
			if (DataGrid.SelectedItem is not Row row)
			{
				return;
			}

			if (MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Properties.Resources.RemoteStoragesControl_Remove_Msg, row.Name),
				Properties.Resources.RemoteStoragesControl_Remove_Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
			{
				return;
			}

			Connections.Remove(row.Connection);
			// A still pending secret belongs to no connection any more.
			PendingSecrets.Remove(row.Connection.Id);
			// The stored secret is only queued for deletion here; it stays in place until
			// ApplyCredentialChanges runs.
			PendingDeletes.Add(row.Connection.Id);
			HasChanges = true;
			Update();
		}

		private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			UpdateButtons();
		}

		#endregion methods

		/// <summary>
		/// One row of the list.
		/// </summary>
		private sealed record Row(RemoteStorageConnection Connection, string Name, string Kind, string Address);
	}
}
