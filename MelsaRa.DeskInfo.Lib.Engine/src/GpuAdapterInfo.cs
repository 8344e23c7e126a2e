namespace MelsaRa.DeskInfo.Lib.Engine
{
    public sealed class GpuAdapterInfo : ObservableObject
    {
        /// <summary>
        /// 512 * 1024 * 1024 = 536,870,912 bytes.
        /// </summary>
        public const ulong DedicatedMemoryThresholdBytes = 512UL * 1024UL * 1024UL; // 512 MB in Bytes

        /// <summary>
        /// Creates a new uninitialized instance.
        /// </summary>
        public GpuAdapterInfo()
        {
            
        }

        /// <summary>
        /// Creates a new initialized instance.
        /// </summary>
        /// <param name="index">Absolute index from all GPUs.</param>
        /// <param name="name">Name of the GPU.</param>
        public GpuAdapterInfo(int index, string name, ulong dedicatedMemoryBytes, ulong sharedMemoryBytes)
        {
            // Assigning through the properties raises PropertyChanged for each value, though no
            // listener can be attached yet.
            this.Index = index;
            this.Name = name;
            this.DedicatedMemoryBytes = dedicatedMemoryBytes;
            this.SharedMemoryBytes = sharedMemoryBytes;
        }

        private int _index;
        /// <summary>
        /// Gets the absolute index from all GPUs.
        /// </summary>
        public int Index
        {
            get { return _index; }
            set
            {
                if (value != _index)
                {
                    _index = value;
                    RaisePropertyChanged(nameof(Index));
                }
            }
        }

        private string _name = string.Empty;
        /// <summary>
        /// Gets the name of the GPU as reported by the operating system.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                // Comparison uses the incoming value, so assigning null when the name is already
                // empty still raises a change notification.
                if (value != _name)
                {
                    // Null is stored as an empty string, so Name is never null.
                    _name = value ?? string.Empty;
                    RaisePropertyChanged(nameof(Name));
                }
            }
        }

        private ulong _dedicatedMemoryBytes;
        /// <summary>
        /// Gets a value indicating the exclusively dedicated VRam (video memory) in bytes of the adapter.
        /// </summary>
        public ulong DedicatedMemoryBytes
        {
            get { return _dedicatedMemoryBytes; }
            set
            {
                if (value != _dedicatedMemoryBytes)
                {
                    _dedicatedMemoryBytes = value;
                    RaisePropertyChanged(nameof(DedicatedMemoryBytes));
                }
            }
        }

        private ulong _sharedMemoryBytes;
        /// <summary>
        /// Gets a value indicating the shared system memory in bytes of this adapter.
        /// </summary>
        public ulong SharedMemoryBytes
        {
            get { return _sharedMemoryBytes; }
            set
            {
                if (value != _sharedMemoryBytes)
                {
                    _sharedMemoryBytes = value;
                    RaisePropertyChanged(nameof(SharedMemoryBytes));
                }
            }
        }
    }
}
