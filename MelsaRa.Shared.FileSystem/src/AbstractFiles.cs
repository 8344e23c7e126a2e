/*
 * Produces AbstractFile entries for the children of one parent object, picking a backend from the
 * parent's kind on each Find. The order is remote, then archive, then disk image, then backup, and
 * native otherwise. Each backend is created on first use and cached in its field, so repeated Find
 * calls reach the same instance and whatever state it keeps. A null from a backend comes back as
 * null. Dispose releases cached backends, and FindOneFile offers a one-off lookup without an
 * instance.
 */
using System;
using System.IO;
using System.Threading;

using static MelsaRa.Shared.Lib.Base.FileEx.FileOps;

namespace MelsaRa.Shared.FileSystem
{
  public class AbstractFiles : IDisposable
  {
	protected AbstractObject Parent { get; set; }
	/// <summary>
	/// Init-only and read only when the remote backend is first created, so it has to be set in the
	/// object initializer to take effect.
	/// </summary>
	public CancellationToken CancellationToken { get; init; }
	/// <summary>
	/// Null until a remote Find has created the remote backend; errors from the other backends are
	/// not surfaced here.
	/// </summary>
	public Exception Error => RemoteFiles?.Error;


	/// <summary>
	/// Passed only to the native backend.
	/// </summary>
	bool UseGetFileInformationByHandleEx = false;
	protected bool ReadAhead = false;


	public AbstractFiles(AbstractObject parent, bool useGetFileInformationByHandleEx = false, bool readAhead = false)
	{
	  Parent = parent;
	  UseGetFileInformationByHandleEx = useGetFileInformationByHandleEx;
	  ReadAhead = readAhead;
	}


	NativeFiles NativeFiles = null;
	DiskImageFiles DiskImageFiles = null;
	DiskBackupFiles DiskBackupFiles = null;
	ArchiveFiles ArchiveFiles = null;
	RemoteFiles RemoteFiles = null;


	protected bool Disposed = false;
	~AbstractFiles()
	{
	  Dispose(false);
	}

	/// <summary>
	/// The checks run in order and the first match wins, so a parent that is remote goes remote
	/// even if other flags hold. The archive branch also fires when ArchiveFiles.IsArchiveAnchor
	/// accepts the parent. The null-conditional checks treat a null Parent as not remote, image or
	/// backup.
	/// </summary>
	public virtual AbstractFile Find()
	{
	  if (Parent?.IsRemote ?? false)
	  {
		return FindRemote();
	  }
	  else if ((Parent?.IsArchive ?? false) || ArchiveFiles.IsArchiveAnchor(Parent))
	  {
		return FindArchive();
	  }
	  else if (Parent?.RootVolume?.IsImageDriveOrContainer ?? false)
	  {
		return FindDiskImage();
	  }
	  else if (Parent?.RootVolume?.IsBackupDriveOrContainer ?? false)
	  {
		return FindDiskBackup();
	  }
	  return FindNative();
	}

	AbstractFile FindNative()
	{
	  if (NativeFiles == null)
	  {
		NativeFiles = new NativeFiles(Parent?.FullPath, UseGetFileInformationByHandleEx);
	  }
	  var nativeFile = NativeFiles.Find();
	  if (nativeFile == null)
	  {
		return null;
	  }
	  // Folder versus File comes from the source entry's own IsDirectory flag.
	  var abstractfile = new AbstractFile(nativeFile.IsDirectory ? AbstractObjectType.Folder : AbstractObjectType.File, Parent, nativeFile);
	  return abstractfile;
	}
	AbstractFile FindDiskImage()
	{
	  if (DiskImageFiles == null)
	  {
		DiskImageFiles = new DiskImageFiles(Parent);
	  }
	  var nativeFile = DiskImageFiles.Find();
	  if (nativeFile == null)
	  {
		return null;
	  }
	  var abstractfile = new AbstractFile(nativeFile.IsDirectory ? AbstractObjectType.Folder : AbstractObjectType.File, Parent, nativeFile);
	  return abstractfile;
	}
	AbstractFile FindDiskBackup()
	{
	  if (DiskBackupFiles == null)
	  {
		DiskBackupFiles = new DiskBackupFiles(Parent);
	  }
	  var nativeFile = DiskBackupFiles.Find();
	  if (nativeFile == null)
	  {
		return null;
	  }
	  var abstractfile = new AbstractFile(nativeFile.IsDirectory ? AbstractObjectType.Folder : AbstractObjectType.File, Parent, nativeFile);
	  return abstractfile;
	}
	AbstractFile FindArchive()
	{
	  if (ArchiveFiles == null)
	  {
		ArchiveFiles = new ArchiveFiles(Parent);
	  }
	  var archiveFile = ArchiveFiles.Find();
	  if (archiveFile == null)
	  {
		return null;
	  }
	  var abstractfile = new AbstractFile(archiveFile.IsDirectory ? AbstractObjectType.Folder : AbstractObjectType.File, Parent, archiveFile);
	  return abstractfile;
	}
	AbstractFile FindRemote()
	{
	  // The remote backend returns AbstractFile itself, so no wrapping happens here.
	  if (RemoteFiles == null) RemoteFiles = new RemoteFiles(Parent, CancellationToken);
	  return RemoteFiles.Find();
	}

	public static AbstractFile FindOneFile(string fullPath, AbstractObject parent, bool useGetFileInformationByHandleEx)
	{
	  if (parent?.IsRemote ?? false)
	  {
		// A default CancellationToken cannot be cancelled. Any non-remote parent, archive or image
		// included, goes to the native lookup below.
		return RemoteFiles.FindOneFile(fullPath, parent, default);
	  }
	  var nativeFile = NativeFiles.FindOneFile(fullPath, useGetFileInformationByHandleEx);
	  if (nativeFile == null)
	  {
		return null;
	  }
	  var abstractfile = new AbstractFile(nativeFile.IsDirectory ? AbstractObjectType.Folder : AbstractObjectType.File, parent, nativeFile);
	  return abstractfile;
	}

	#region IDisposable

	public void Dispose()
	{
	  Dispose(disposing: true);
	  GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing)
	{
	  // Guards against repeats, so a second Dispose, or the finalizer after Dispose, does nothing
	  // more.
	  if (Disposed) return;
	  // Only an explicit Dispose releases backends; the finalizer path just marks the object
	  // disposed.
	  if (disposing)
	  {
		NativeFiles?.Dispose();
		ArchiveFiles?.Dispose();
		RemoteFiles?.Dispose();
	  }
	  Disposed = true;
	}
	#endregion IDisposable
  }
}
