/*
 * A synchronized observable collection of file-type rows, built empty or filled from an existing
 * sequence.
 */
using CCSWE.Collections.ObjectModel;
using System.Collections.Generic;

namespace MelsaRa.DiskCommander.WinApp
{
	public class FileObjectTypeCollection : SynchronizedObservableCollection<FileObjectType>
	{
		public FileObjectTypeCollection()
		{
		}

		public FileObjectTypeCollection(IEnumerable<FileObjectType> collection)
			: base(collection)
		{
		}
	}
}
