/*
 * Contract for the list of backup destinations: read, add, update, remove, choose the primary,
 * shift priority, plus a separate SaveChanges call.
 */
using System.Collections.Generic;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

public interface IBackupDestinationService
{
    List<BackupDestination> GetAll();
    void Add(BackupDestination destination);
    void Update(BackupDestination destination);
    void Remove(string id);
    void SetPrimary(string id);
    void MovePriority(string id, int direction);
    void SaveChanges();
}
