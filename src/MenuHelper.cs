/*
 * Inserts text entries and separators into a native menu that arrives as a 32-bit handle. Each
 * entry can be greyed, checked or made the menu's default. Every insertion is by position, and an
 * insertion at a position already taken pushes the entry there one place down.
 */
using System;
using System.Runtime.InteropServices;

namespace QuickLaunchSidebarPanel {
	/// <summary>
	/// Adds entries to a Win32 menu that the host hands to QueryContextMenu. Positions count every
	/// entry, separators included; ids are what the host reports back to InvokeCommand.
	/// </summary>
	public class MenuHelper {
		private const uint MF_STRING = 0x0000;
		private const uint MF_GRAYED = 0x0001;
		private const uint MF_CHECKED = 0x0008;
		private const uint MF_BYPOSITION = 0x0400;
		private const uint MF_SEPARATOR = 0x0800;

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		private static extern bool InsertMenu(IntPtr hMenu, uint uPosition, uint uFlags, IntPtr uIDNewItem, string lpNewItem);

		[DllImport("user32.dll")]
		private static extern bool SetMenuDefaultItem(IntPtr hMenu, uint uItem, uint fByPos);

		/// <summary>
		/// Shorter forms that pass false for isDefault and isChecked.
		/// </summary>
		public static void AddMenuItem(uint hMenu, string text, int id, uint position, bool enabled){
			AddMenuItem(hMenu, text, id, position, enabled, false, false);
		}

		public static void AddMenuItem(uint hMenu, string text, int id, uint position, bool enabled, bool isDefault){
			AddMenuItem(hMenu, text, id, position, enabled, isDefault, false);
		}

		public static void AddMenuItem(uint hMenu, string text, int id, uint position, bool enabled, bool isDefault, bool isChecked){
			// MF_STRING is 0, so this only marks the call as by-position; grey and check bits are
			// added below.
			uint flags = MF_BYPOSITION | MF_STRING;
			if (!enabled){
				flags |= MF_GRAYED;
			}
			if (isChecked){
				flags |= MF_CHECKED;
			}
			InsertMenu(new IntPtr(hMenu), position, flags, new IntPtr(id), text);
			if (isDefault){
				// The default is chosen by the same position (fByPos 1), which is the slot just
				// filled.
				SetMenuDefaultItem(new IntPtr(hMenu), position, 1);
			}
		}

		public static void AddSeparator(uint hMenu, uint position){
			// Separators get id 0 and no text.
			InsertMenu(new IntPtr(hMenu), position, MF_BYPOSITION | MF_SEPARATOR, IntPtr.Zero, null);
		}
	}
}
