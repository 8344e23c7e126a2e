/*
 * An observable collection of extension entries, built empty or from an existing sequence.
 */
using CCSWE.Collections.ObjectModel;
using System.Collections.Generic;

namespace MelsaRa.DiskStat.WinApp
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
