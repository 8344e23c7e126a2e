/*
 * Locates WPF tree view item containers, scrolls a virtualized list to an index, and finds the
 * first visual descendant of a given type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelsaRa.DiskCommander.WinApp
{
	public class TreeViewHelper
	{
		public static TreeViewItem? ContainerFromItem(TreeView treeView, object item)
		{
			TreeViewItem? container = (TreeViewItem?)treeView.ItemContainerGenerator.ContainerFromItem(item);
			if (container == null)
			{
				// The container may not be generated yet; a forced layout pass lets the generator
				// create it before the second lookup.
				treeView.UpdateLayout();
				container = (TreeViewItem?)treeView.ItemContainerGenerator.ContainerFromItem(item);
			}
			if (container != null)
			{
				return container;
			}

			TreeViewItem? containerSub = ContainerFromItem(treeView.ItemContainerGenerator, treeView.Items, item);
			if (containerSub != null)
			{
				return containerSub;
			}

			return null;
		}

		/// <summary>
		/// Searches depth-first through containers that already exist; items under nodes whose
		/// children have no generated container, such as virtualized ones, are not found and give
		/// null.
		/// </summary>
		private static TreeViewItem? ContainerFromItem(ItemContainerGenerator parentItemContainerGenerator, ItemCollection itemCollection, object item)
		{
			foreach (object lvi in itemCollection)
			{
				var tvi = (TreeViewItem?)parentItemContainerGenerator.ContainerFromItem(lvi);
				if (tvi != null)
				{
					TreeViewItem? child = (TreeViewItem?)tvi.ItemContainerGenerator.ContainerFromItem(item);
					if (child != null)
					{
						return child;
					}
					TreeViewItem? containerSub = ContainerFromItem(tvi.ItemContainerGenerator, tvi.Items, item);
					if (containerSub != null)
					{
						return containerSub;
					}
				}
			}
			return null;
		}

		public static void ScrollToIndex(DependencyObject listBox, int index)
		{
			VirtualizingPanel? virtualizingPanel = FindVisualChild<VirtualizingPanel>(listBox);
			// Does nothing when no virtualizing panel exists in the visual tree.
			virtualizingPanel?.BringIndexIntoViewPublic(index);
		}

		public static T? FindVisualChild<T>(DependencyObject o) where T : class
		{
			// The object itself is checked first, then its children in a depth-first preorder
			// walk, so the first match in that order wins.
			T? item = o as T;
			if (item != null)
			{
				return item;
			}
			int childCount = VisualTreeHelper.GetChildrenCount(o);
			for (int i = 0; i < childCount; i++)
			{
				item = FindVisualChild<T>(VisualTreeHelper.GetChild(o, i));
				if (item != null)
				{
					return item;
				}
			}
			return default;
		}
	}
}
