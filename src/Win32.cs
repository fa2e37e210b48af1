/*
 * Gathers the shell32 and user32 declarations for file information and icons, shell file
 * operations and shell execution. formatSize is plain managed code that turns a byte count into a
 * short text.
 */
using System;
using System.Runtime.InteropServices;

namespace QuickLaunchSidebarPanel {
	/// <summary>
	/// The field order and the fixed lengths 260 and 80 must match the native SHFILEINFO, because
	/// the struct's size is passed to SHGetFileInfo.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	public struct SHFILEINFO {
		public IntPtr hIcon;
		public IntPtr iIcon;
		public uint dwAttributes;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string szDisplayName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
		public string szTypeName;
	}

	/// <summary>
	/// The Windows shell calls the panel makes, and the size text of the tiles view.
	/// </summary>
	public class Win32 {
		/// <summary>
		/// The wFunc value that asks SHFileOperation to delete.
		/// </summary>
		public const uint FO_DELETE = 0x0003;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct SHFILEOPSTRUCT {
			public IntPtr hwnd;
			public uint wFunc;
			public string pFrom;
			public string pTo;
			/// <summary>
			/// A 16-bit field, as in the native struct, so the fields after it stay at their native
			/// offsets.
			/// </summary>
			public ushort fFlags;
			public bool fAnyOperationsAborted;
			public IntPtr hNameMappings;
			public string lpszProgressTitle;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct SHELLEXECUTEINFO {
			/// <summary>
			/// Must hold the struct's marshalled size before ShellExecuteEx is called.
			/// </summary>
			public int cbSize;
			public uint fMask;
			public IntPtr hwnd;
			public string lpVerb;
			public string lpFile;
			public string lpParameters;
			public string lpDirectory;
			public int nShow;
			public IntPtr hInstApp;
			public IntPtr lpIDList;
			public string lpClass;
			public IntPtr hkeyClass;
			public uint dwHotKey;
			public IntPtr hIcon;
			public IntPtr hProcess;
		}

		[DllImport("shell32.dll", CharSet = CharSet.Auto)]
		public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

		[DllImport("user32.dll")]
		public static extern bool DestroyIcon(IntPtr hIcon);

		[DllImport("shell32.dll", CharSet = CharSet.Auto)]
		public static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

		[DllImport("shell32.dll", CharSet = CharSet.Auto)]
		public static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO lpExecInfo);

		/// <summary>
		/// A file size in the largest unit that leaves at least 1: 512 gives "512 Bytes", 1536
		/// gives "1.5 KB".
		/// </summary>
		public static string formatSize(long size){
			string[] units = { "KB", "MB", "GB" };
			// Below 1024 the count is shown unchanged: 1023 gives "1023 Bytes".
			if (size < 1024){
				return size + " Bytes";
			}
			double value = size / 1024.0;
			int unit = 0;
			// Stops at GB, so 5 TB (5,497,558,138,880 bytes) reads "5120 GB".
			while (value >= 1024 && unit < units.Length - 1){
				value /= 1024;
				unit++;
			}
			// "0.#" keeps at most one decimal, drops a trailing zero and uses the current
			// culture's decimal mark. For example, 2048 gives "2 KB", and 1,100,000 gives about
			// 1.049 MB, shown as "1 MB".
			return value.ToString("0.#") + " " + units[unit];
		}
	}
}
