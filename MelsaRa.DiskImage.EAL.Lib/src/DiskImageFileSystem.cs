/*
 * Base for a native file-system handle read from an image. It frees the handle, walks the engine's
 * first-child and sibling links into a FileTree, and extracts objects by id through the subclass's
 * ExtractFile. ProcessChildren and ProcessSibling call each other, so one call on a node fills its
 * whole subtree. The walk reads through the fileSystem handle, which must be set before it runs.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.DiskImage.EAL.Lib
{
    public abstract class DiskImageFileSystem
    {
        public IntPtr fileSystem = IntPtr.Zero;
        public char driveLetter = '\0';

        protected const uint ErrorInvalidHandle = 6;

        protected DiskImageFileSystem()
        { }

        public abstract uint ExtractFile(long objectId, string destination);

        protected void FreeFileSystem()
        {
            // Exchange swaps the handle to zero atomically, so only one caller gets the nonzero
            // value and the handle is freed at most once.
            var fileSystemPtr = Interlocked.Exchange(ref fileSystem, IntPtr.Zero);
            if (fileSystemPtr != IntPtr.Zero)
            {
                lock (BaseInformation.EALLock)
                {
                    DiskImageEAL.FreeEalPointer(fileSystemPtr);
                }
            }
        }

        internal void ProcessSibling(long objectID, ref FileTree fileTree)
        {
            var currentObjectId = objectID;
            while (true)
            {
                // Walks the chain iteratively: each entry found becomes the start for the next
                // GetSibling call, and a zero pointer ends the walk.
                var itemPtr = DiskImageEAL.GetSibling(fileSystem, currentObjectId);
                if (itemPtr == IntPtr.Zero)
                    return;

                var item = Marshal.PtrToStructure<DiskImageEAL.FILESYSTEM_ENTRY>(itemPtr);
                var gpsPtr = new nint(itemPtr.ToInt64() + item.ulNameOffset);
                string name = Marshal.PtrToStringUni(gpsPtr, item.usNameLength /2);

                // The struct and name were copied out first, so the native entry can be freed
                // before the node is built.
                DiskImageEAL.FreeEntry( itemPtr );

                var node = new FileTree
                {
                    Name = name,
                    Parent = fileTree,
                    Entry = item
                };

                ProcessChildren(item.llObjectID, ref node);

                fileTree.Children.Add(node);
                currentObjectId = item.llObjectID;
            }
        }

        internal void ProcessChildren(long objectID, ref FileTree fileTree)
        {
            if (DiskImageEAL.HasChildren(fileSystem, objectID))
            {
                var childPtr = DiskImageEAL.GetFirstChild(fileSystem, objectID);
                var child = Marshal.PtrToStructure<DiskImageEAL.FILESYSTEM_ENTRY>(childPtr);
                var gpsPtr = new nint(childPtr.ToInt64() + child.ulNameOffset);
                string name = Marshal.PtrToStringUni(gpsPtr, child.usNameLength / 2);

                DiskImageEAL.FreeEntry( childPtr );

                var node = new FileTree
                {
                    Name = name,
                    Parent = fileTree,
                    Entry = child,
                };

                // The first child is added before ProcessSibling appends its siblings, which keeps
                // the engine's order; then the first child's own subtree is filled.
                fileTree.Children.Add(node);

                ProcessSibling(child.llObjectID, ref fileTree);
                ProcessChildren(child.llObjectID, ref node);
            }
        }

        public bool ExtractFiles(IEnumerable<long> objectIds, string destination)
        {
            uint numberOfObjects = 0;
            foreach (var objectId in objectIds)
            {
                numberOfObjects = ExtractFile(objectId, destination);
                if (numberOfObjects != 0)
                { break; }
            }
            return (numberOfObjects == 0);
        }
    }
}
