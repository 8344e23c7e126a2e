/*
 * Base node of a tree of computers, drive groups, volumes, folders and files, linked upward
 * through Parent. Each node has two classifications: AbstractType for the backend it came from and
 * AbstractObjectType for its role in the tree. Paths, the root volume and the remote root are
 * recomputed on every read by walking Parent, with nothing cached.
 */
namespace MelsaRa.Shared.FileSystem
{
  public abstract class AbstractObject
  {
	public AbstractObject Parent { get; set; } = null;
	public bool IsVirtual => AbstractType == AbstractType.Virtual;
	public bool IsImageDriveOrContainer => AbstractType == AbstractType.ImageDrive || AbstractType == AbstractType.ImageContainer;
	public bool IsBackupDriveOrContainer => AbstractType == AbstractType.BackupDrive || AbstractType == AbstractType.BackupContainer;
	public bool IsDiskImageContainer => AbstractType == AbstractType.ImageContainer || AbstractType == AbstractType.BackupContainer;
	public bool IsArchive => AbstractType == AbstractType.Archive;
	public bool IsRemote => AbstractType == AbstractType.Remote;
	public string ParentPath => Parent?.FullPath;
	/// <summary>
	/// Children of a root or sub-root use their bare Name. Remote nodes join paths with
	/// RemoteConnection.CombinePath and all others with Path.Combine. Example: a parent FullPath of
	/// "C:\Data" and a Name of "a.txt" give "C:\Data\a.txt".
	/// </summary>
	public string FullPath => Parent == null || Parent.IsSubRoot || Parent.IsRoot ? Name : IsRemote ? RemoteConnection.CombinePath(Parent.FullPath, Name) : System.IO.Path.Combine(Parent.FullPath, Name);
	/// <summary>
	/// For local nodes the root comes from Path.GetPathRoot, so "C:\Data\a.txt" gives "C:\"; remote
	/// nodes use their connection's FullPath.
	/// </summary>
	public string RootPath => IsRemote ? RemoteRoot?.FullPath : FullPath == null ? null : System.IO.Path.GetPathRoot(FullPath);
	public string LogicalDiskVolume => RootPath == null ? null : Lib.Base.FileEx.FileOps.RemoveLastDirectorySeparator(RootPath);
	/// <summary>
	/// Stops at the nearest node typed Volume. The cast yields null if that node is not an
	/// AbstractVolume, and the result is also null when no ancestor is a volume.
	/// </summary>
	public AbstractVolume RootVolume => (this.IsVolume ? this : Parent?.RootVolume) as AbstractVolume;
	/// <summary>
	/// The recursion ends at a RemoteConnection instance, or yields null at the first ancestor that
	/// is not remote.
	/// </summary>
	public RemoteConnection RemoteRoot => !IsRemote ? null : (this as RemoteConnection ?? Parent?.RemoteRoot);
	public bool IsRoot => AbstractObjectType == AbstractObjectType.Root;
	public bool IsFolder => AbstractObjectType == AbstractObjectType.Folder;
	public bool IsFile => AbstractObjectType == AbstractObjectType.File;
	public bool IsVolume => AbstractObjectType == AbstractObjectType.Volume;
	public bool IsComputer => AbstractObjectType == AbstractObjectType.Computer;
	public bool IsLocalDrives => AbstractObjectType == AbstractObjectType.LocalDrives;
	public bool IsNetworkDrives => AbstractObjectType == AbstractObjectType.NetworkDrives;
	public bool IsCloudRootFolder => AbstractObjectType == AbstractObjectType.CloudRootFolder;
	public bool IsLoadedDrives => AbstractObjectType == AbstractObjectType.LoadedAnalyses;
	public bool IsLoadedImages => AbstractObjectType == AbstractObjectType.LoadedImages;
	public bool IsRemoteStorages => AbstractObjectType == AbstractObjectType.RemoteStorages;
	public bool IsRemoteConnection => AbstractObjectType == AbstractObjectType.RemoteConnection;
	/// <summary>
	/// These grouping nodes make each child's FullPath just the child's Name.
	/// </summary>
	public bool IsSubRoot => (IsComputer || IsLocalDrives || IsNetworkDrives || IsLoadedDrives || IsRemoteStorages);


	public string Name { get; set; } = string.Empty;
	public AbstractType AbstractType { get; set; } = AbstractType.Native;
	public AbstractObjectType AbstractObjectType { get; set; } = AbstractObjectType.None;
	/// <summary>
	/// Stays -1 unless a source supplies an ID.
	/// </summary>
	public long ObjectID { get; set; } = -1;

	public AbstractObject(AbstractObjectType abstractObjectType, AbstractObject parent)
	{
	  AbstractObjectType = abstractObjectType;
	  Parent = parent;
	}
  }
}
