/*
 * Opens a window's system menu at a screen point and sends the chosen item back to that window.
 */
using MelsaRa.DiskCommander.LibEngine.Native;
using System;
using System.Windows;

namespace MelsaRa.DiskStat.WinApp
{
	public static class SystemMenuManager
	{
		public static void ShowMenu(Window targetWindow, Point menuLocation)
		{
			if (targetWindow == null)
			{
				throw new ArgumentNullException("TargetWindow is null.");
			}
			int? value;
			int? value2;
			try
			{
				// Rounds to the nearest integer; a coordinate outside the int range puts the menu
				// at 0,0.
				value = Convert.ToInt32(menuLocation.X);
				value2 = Convert.ToInt32(menuLocation.Y);
			}
			catch (OverflowException)
			{
				value = 0;
				value2 = 0;
			}
			uint msg = 274u;
			uint cmd = 0u;
			uint flags = 256u;
			IntPtr handle = new System.Windows.Interop.WindowInteropHelper(targetWindow).Handle;
			int num = NativeMethods.TrackPopupMenuEx(NativeMethods.GetSystemMenu(handle, bRevert: false), cmd | flags, value ?? 0, value2 ?? 0, handle, IntPtr.Zero);
			// A result of zero means no item was chosen, so nothing is posted.
			if (num != 0)
			{
				NativeMethods.PostMessage(handle, msg, new IntPtr(num), IntPtr.Zero);
			}
		}
	}
}
