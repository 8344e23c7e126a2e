using System.ComponentModel;
using System.Globalization;
using System.Windows;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;

/// <summary>
/// Commands of the <see cref="RemoteConnection"/> nodes in the tree: adding, editing, removing and releasing
/// a storage's session.
/// </summary>
internal static class RemoteStorageCommands
{
    /// <summary>
    /// Defines a remote storage and (if saved) adds it as a root of the tree.
    /// </summary>
    public static void Add()
    {
        // Blocked in the free edition: nothing is added.
        if (RemoteStorageAccess.BlockedInFreeEdition())
        {
            return;
        }

        RemoteConnectionDialog dialog = new(null, null);
        if (!dialog.ShowDialog().GetValueOrDefault())
        {
            return;
        }

        RemoteStorageConnection connection = dialog.Connection;
        // Added to the settings before saving; a cancelled dialog leaves the settings untouched.
        SharedConfig.UserSettings.RemoteStorages.Add(connection);
        // The secret goes to the credential store, never into the settings file.
        StoreSecret(connection, dialog.NewSecret);
        // Saved after the secret so the storage and its secret are both in place before the tree
        // is updated.
        SharedConfig.UserSettings.Save(true);

        MainWindow.Instance?.UpdateRemoteStorages();
        // The node exists only after UpdateRemoteStorages has rebuilt the roots.
        FileObject? node = FileObject.FindRemoteConnectionNode(connection.Id);
        if (node is not null)
        {
            MainWindow.Instance?.DiskCommanderContent.OpenLocation(node);
        }
    }

    /// <summary>
    /// Replaces a storage's settings and, if a new secret was entered, its secret.
    /// </summary>
    public static void Edit(FileObject node)
    {
        RemoteStorageConnection? original = node.RemoteStorageConnection;
        if (original is null)
        {
            return;
        }

        // Passes null when no secret is known, so the dialog can tell it apart from an empty one.
        string? secret = RemoteStorageAccess.TryGetCurrentSecret(original, out string current) ? current : null;
        RemoteConnectionDialog dialog = new(original, secret);
        if (!dialog.ShowDialog().GetValueOrDefault())
        {
            return;
        }

        RemoteStorageConnections storages = SharedConfig.UserSettings.RemoteStorages;
        int index = storages.IndexOf(original);
        // The storage was removed while the dialog was open; the edit is dropped.
        if (index < 0)
        {
            return;
        }
        storages[index] = dialog.Connection;
        StoreSecret(dialog.Connection, dialog.NewSecret);
        SharedConfig.UserSettings.Save(true);

        MainWindow.Instance?.UpdateRemoteStorages();
    }

    /// <summary>
    /// Drops a storage's session — the connection to the storage and its session secret — without
    /// removing the storage from the settings; the node is then reloaded.
    /// </summary>
    public static void Disconnect(FileObject node)
    {
        if (node.AbstractObject is not RemoteConnection connection)
        {
            return;
        }

        FileObject? selected = MainWindow.Instance?.SelectedFolder;
        if (selected is not null && selected.IsSameOrChildOf(node) && selected != node)
        {
            // Move the selection from a node below the storage to the storage node itself.
            MainWindow.Instance!.DiskCommanderContent.OpenLocation(node);
        }

        // The running load is cancelled before the connection is reset so it cannot use the
        // dropped provider.
        node.CancelRemoteLoad();
        connection.Reset();
        // Without this the reloaded node would reuse the session secret and reconnect silently.
        RemoteStorageAccess.ForgetForSession(connection.Id);
        node.ReloadRemoteAsync();
    }

    public static void Remove(FileObject node)
    {
        RemoteStorageConnection? connection = node.RemoteStorageConnection;
        if (connection is null)
        {
            return;
        }

        if (MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Resources.RemoteStoragesControl_Remove_Msg,
                    connection.Name), Resources.RemoteStoragesControl_Remove_Title, MessageBoxButton.YesNo,
                MessageBoxImage.Question, false) != MessageBoxResult.Yes)
        {
            return;
        }

        // Saving happens before the secret is deleted, so a failed delete only leaves an orphaned
        // credential entry.
        SharedConfig.UserSettings.RemoteStorages.Remove(connection);
        SharedConfig.UserSettings.Save(true);
        RemoteStorageAccess.ForgetForSession(connection.Id);
        try
        {
            RemoteStorageAccess.DeleteSecret(connection.Id);
        }
        catch (Exception exception) when (exception is Win32Exception or ArgumentException)
        {
            Internals.Log?.Warning("Removing the stored secret of {0} failed: {1}", connection.Name, exception.Message);
        }

        MainWindow.Instance?.UpdateRemoteStorages();
    }

    /// <remarks>
    /// A failed save must not lose the typed secret merely because the store is unavailable for a moment.
    /// Therefore it is kept for the session instead.
    /// </remarks>
    private static void StoreSecret(RemoteStorageConnection connection, string? secret)
    {
        // Null means the secret was not changed; the existing one stays.
        if (secret is null)
        {
            return;
        }
        try
        {
            RemoteStorageAccess.SaveSecret(connection, secret);
            // Once saved, a stale session secret must go, since it would otherwise win over the
            // stored one.
            RemoteStorageAccess.ForgetForSession(connection.Id);
        }
        catch (Exception exception) when (exception is Win32Exception or ArgumentException)
        {
            Internals.Log?.Warning("Storing the secret of {0} failed: {1}", connection.Name, exception.Message);
            RemoteStorageAccess.RememberForSession(connection.Id, secret);
        }
    }
}
