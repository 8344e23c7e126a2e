/*
 * Shows a window's system menu at a given screen point and carries out the chosen command by
 * posting it back to the window as WM_SYSCOMMAND.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using MelsaRa.DiskCommander.LibEngine.Native;

namespace MelsaRa.DiskCommander.WinApp
{
	/// <summary>Holds the methods for controlling the system menu.</summary>
	public static class SystemMenuManager
	{
		/// <summary>
		/// Brings up the system menu at the specified location
		/// </summary>
		public static void ShowMenu(Window targetWindow, Point menuLocation)
		{
			if (targetWindow == null)
			{
				throw new ArgumentNullException("TargetWindow is null.");
			}

			int iScreenX;
			int iScreenY;

			try
			{
				// Convert.ToInt32 rounds to the nearest integer; a coordinate outside the int
				// range falls back to the origin.
				iScreenX = Convert.ToInt32(menuLocation.X);
				iScreenY = Convert.ToInt32(menuLocation.Y);
			}
			catch (OverflowException)
			{
				iScreenX = 0;
				iScreenY = 0;
			}

			uint uiCommand =
				Constants.WM_SYSCOMMAND;

			uint fuFlags =
				0;

			// TPM_RETURNCMD makes TrackPopupMenuEx return the chosen command ID instead of
			// notifying the window, so the selection can be posted below.
			uint fuReturn =
				Constants.TPM_LEFTALIGN |
				Constants.TPM_RETURNCMD;

			var targetWindowHandle = new WindowInteropHelper(targetWindow).Handle;

			var sysMenuHandle = NativeMethods.GetSystemMenu(targetWindowHandle, bRevert: false);
			int iSelection = NativeMethods.TrackPopupMenuEx(
				sysMenuHandle,
				fuFlags | fuReturn,
				iScreenX,
				iScreenY,
				targetWindowHandle,
				IntPtr.Zero);



			// Zero means the menu was dismissed without a choice.
			if (iSelection != 0)
			{
				NativeMethods.PostMessage(
					targetWindowHandle,
					uiCommand,
					new IntPtr(iSelection),
					IntPtr.Zero);
			}
		}

	}
}
