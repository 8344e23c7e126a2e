using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;

namespace MelsaRa.SafeErase.Function.Browser.Configuration
{
	/// <summary>
	/// One row of the drive list: a disk, a partition of it, or an area no partition covers. A
	/// disk's check state follows its selectable partitions and sets them all.
	/// </summary>
	public sealed class DiskPartition : INotifyPropertyChanged
	{
		private readonly List<DiskPartition> _children = new List<DiskPartition>();
		private bool _selected;
		private bool _isSelectable = true;

		/// <summary>A disk row.</summary>
		public DiskPartition(DiskTarget disk)
		{
			IsDrive = true;
			Item = disk;
			Name = disk.DisplayName;
			Size = (ulong)Math.Max(disk.Size, 0);
		}

		/// <summary>A partition row below its disk.</summary>
		public DiskPartition(PartitionTarget partition, DiskPartition? parentDisk, ulong? free)
		{
			Item = partition;
			Name = partition.DisplayName;
			Size = (ulong)Math.Max(partition.Size, 0);
			Free = free;
			Attach(parentDisk);
		}

		/// <summary>An unpartitioned area of a disk; it has no erase target.</summary>
		public DiskPartition(string name, ulong size, DiskPartition parentDisk)
		{
			Name = name;
			Size = size;
			Attach(parentDisk);
		}

		public event PropertyChangedEventHandler? PropertyChanged;

		/// <summary>True for a disk row.</summary>
		public bool IsDrive { get; }

		/// <summary>The erase target of the row; null for an unpartitioned area.</summary>
		public EraseTarget? Item { get; }

		public string Name { get; }

		public ulong Size { get; }

		/// <summary>Free bytes of the volume; null when not read or not known.</summary>
		public ulong? Free { get; }

		/// <summary>The disk a partition or area belongs to.</summary>
		public DiskPartition? ParentDisk { get; private set; }

		public IReadOnlyList<DiskPartition> Children => _children;

		/// <summary>The drive letter as "C:" for a partition that has one.</summary>
		public string? VolumeLetter => (Item as PartitionTarget)?.VolumeLetter;

		/// <summary>False for rows the user may not tick; an unselectable row is never selected.</summary>
		public bool IsSelectable
		{
			get => _isSelectable && Item is not null;
			set
			{
				_isSelectable = value;
				if (!IsSelectable)
				{
					SetOwn(false);
				}

				OnPropertyChanged();
			}
		}

		/// <summary>
		/// A partition: ticked or not. A disk with partitions: true when all its selectable
		/// partitions are ticked, false when none is, null in between; setting true or false
		/// ticks or clears them all.
		/// </summary>
		public bool? Selected
		{
			get
			{
				List<DiskPartition> selectable = _children.FindAll(child => child.IsSelectable);
				if (!IsDrive || selectable.Count == 0)
				{
					return _selected;
				}

				int ticked = selectable.Count(child => child._selected);
				return ticked == selectable.Count ? true : ticked == 0 ? false : null;
			}
			set
			{
				if (value is not { } ticked)
				{
					return;
				}

				_selected = ticked && IsSelectable;
				if (IsDrive)
				{
					foreach (DiskPartition child in _children)
					{
						child.SetOwn(ticked && child.IsSelectable);
					}
				}

				OnPropertyChanged();
				OnPropertyChanged(nameof(IsDiskSelected));
				ParentDisk?.ChildChanged();
			}
		}

		/// <summary>True when the row is a disk chosen as a whole.</summary>
		public bool IsDiskSelected => IsDrive && IsSelectable && Selected == true;

		public override string ToString() => Name;

		private void Attach(DiskPartition? parentDisk)
		{
			ParentDisk = parentDisk;
			parentDisk?._children.Add(this);
		}

		private void SetOwn(bool selected)
		{
			_selected = selected;
			OnPropertyChanged(nameof(Selected));
		}

		private void ChildChanged()
		{
			OnPropertyChanged(nameof(Selected));
			OnPropertyChanged(nameof(IsDiskSelected));
		}

		private void OnPropertyChanged([CallerMemberName] string? name = null) =>
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}

	/// <summary>The rows of the drive list, disks each followed by their partitions.</summary>
	public sealed class DiskImagePartitionCollection : ObservableCollection<DiskPartition>
	{
		/// <summary>
		/// Takes the rows of a fresh enumeration. Without <paramref name="allowSystemDrives"/> the
		/// volume of the running Windows, the partitions it needs, and their disks cannot be ticked.
		/// </summary>
		public void Init(IEnumerable<DiskPartition> partitions, bool allowSystemDrives)
		{
			Clear();
			foreach (DiskPartition partition in partitions)
			{
				if (!allowSystemDrives && IsNeededBySystem(partition))
				{
					partition.IsSelectable = false;
				}

				Add(partition);
			}
		}

		/// <summary>True when any row is ticked, a disk partly or fully.</summary>
		public bool AnySelected => this.Any(partition => partition.Selected != false);

		/// <summary>Ticks or clears every row; reads true only when all selectable rows are ticked.</summary>
		public bool? Selected
		{
			get
			{
				var selectable = this.Where(partition => partition.IsSelectable).ToList();
				return selectable.All(partition => partition.Selected == true) ? true
					: selectable.All(partition => partition.Selected == false) ? false : null;
			}
			set
			{
				foreach (DiskPartition partition in this)
				{
					partition.Selected = value;
				}
			}
		}

		private static bool IsNeededBySystem(DiskPartition partition) => partition.Item switch
		{
			PartitionTarget target => target.IsSystemDrive || target.IsOnlyDestructableOffline,
			DiskTarget disk => disk.IsOnlyDestructableOffline,
			_ => false,
		};
	}
}
