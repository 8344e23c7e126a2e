/*
 * Looks up tree and list item containers through WPF's generators and visual tree.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelsaRa.DiskStat.WinApp
{
	public class TreeViewHelper
	{
		/// <summary>
		/// Tries the top level first and forces one layout pass if that container is not yet built.
		/// If it still isn't found, the nested levels are searched.
		/// </summary>
		public static TreeViewItem ContainerFromItem(TreeView treeView, object item)
		{
			TreeViewItem treeViewItem = (TreeViewItem)treeView.ItemContainerGenerator.ContainerFromItem(item);
			if (treeViewItem == null)
			{
				treeView.UpdateLayout();
				treeViewItem = (TreeViewItem)treeView.ItemContainerGenerator.ContainerFromItem(item);
			}
			if (treeViewItem != null)
			{
				return treeViewItem;
			}
			return ContainerFromItem(treeView.ItemContainerGenerator, treeView.Items, item);
		}

		/// <summary>
		/// Recurses only through containers that already exist, so an item under an unbuilt parent
		/// is not found and null comes back.
		/// </summary>
		private static TreeViewItem ContainerFromItem(ItemContainerGenerator parentItemContainerGenerator, ItemCollection itemCollection, object item)
		{
			foreach (object item2 in itemCollection)
			{
				TreeViewItem treeViewItem = (TreeViewItem)parentItemContainerGenerator.ContainerFromItem(item2);
				if (treeViewItem == null)
				{
					continue;
				}
				TreeViewItem treeViewItem2 = (TreeViewItem)treeViewItem.ItemContainerGenerator.ContainerFromItem(item);
				if (treeViewItem2 != null)
				{
					return treeViewItem2;
				}
				treeViewItem2 = ContainerFromItem(treeViewItem.ItemContainerGenerator, treeViewItem.Items, item);
				if (treeViewItem2 != null)
				{
					return treeViewItem2;
				}
			}
			return null;
		}

		/// <summary>
		/// Acts on the first VirtualizingPanel found below listBox; if there is none, nothing
		/// happens.
		/// </summary>
		public static void ScrollToIndex(DependencyObject listBox, int index)
		{
			VirtualizingPanel virtualizingPanel = FindVisualChild<VirtualizingPanel>(listBox);
			virtualizingPanel?.BringIndexIntoViewPublic(index);
		}

		/// <summary>
		/// Depth-first, so o itself is checked first and then each child's subtree in order.
		/// </summary>
		private static T FindVisualChild<T>(DependencyObject o) where T : class
		{
			if (o is T result)
			{
				return result;
			}
			int childrenCount = VisualTreeHelper.GetChildrenCount(o);
			for (int i = 0; i < childrenCount; i++)
			{
				result = FindVisualChild<T>(VisualTreeHelper.GetChild(o, i));
				if (result != null)
				{
					return result;
				}
			}
			return null;
		}
	}
}
