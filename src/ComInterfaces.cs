using System;
using System.Runtime.InteropServices;
using System.Text;
using GoogleDesktopDisplayLib;

namespace QuickLaunchSidebarPanel {
	[ComImport, Guid("000214E4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IContextMenu {
		[PreserveSig]
		int QueryContextMenu(uint hMenu, uint iMenu, int idCmdFirst, int idCmdLast, uint uFlags);
		void InvokeCommand(IntPtr pici);
		void GetCommandString(int idCmd, uint uFlags, int pwReserved, StringBuilder commandString, int cchMax);
	}

	[ComImport, Guid("00000122-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IOleDropTarget {
		[PreserveSig]
		int OleDragEnter(IntPtr pDataObject, int grfKeyState, long pt, ref int pdwEffect);
		[PreserveSig]
		int OleDragOver(int grfKeyState, long pt, ref int pdwEffect);
		[PreserveSig]
		int OleDragLeave();
		[PreserveSig]
		int OleDrop(IntPtr pDataObject, int grfKeyState, long pt, ref int pdwEffect);
	}

	[ComImport, Guid("B196B28B-BAB4-101A-B69C-00AA00341D07"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ISpecifyPropertyPages {
		void GetPages(ref CAUUID pPages);
	}

	[ComImport, Guid("FC4801A3-2BA9-11CF-A229-00AA003D7352"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IObjectWithSite {
		void SetSite([MarshalAs(UnmanagedType.IUnknown)] object site);
		void GetPageContainer([MarshalAs(UnmanagedType.IUnknown)] out object site);
	}

	[ComImport, Guid("7FD52380-4E07-101B-AE2D-08002B2EC713"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IPersistStreamInit {
		void GetClassID(out Guid classId);
		[PreserveSig]
		uint IsDirty();
		void Load(UCOMIStream stm);
		void Save(UCOMIStream stm, [MarshalAs(UnmanagedType.Bool)] bool clearDirty);
		ulong GetSizeMax();
		void InitNew();
	}

	/// <summary>
	/// A settings page: the host hands it the objects to edit, gives it a window to show itself
	/// in, and tells it to write the values back.
	/// </summary>
	[ComImport, Guid("B196B28D-BAB4-101A-B69C-00AA00341D07"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IPropertyPage {
		void Activate(IntPtr hWndParent, ref tagRECT pRect, [MarshalAs(UnmanagedType.Bool)] bool bModal);
		void Deactivate();
		void SetObjects(uint cObjects, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.IUnknown, SizeParamIndex = 0)] object[] ppUnk);
		void Apply();
	}

	/// <summary>
	/// A counted array of GUIDs in task memory, which the host reads and frees.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct CAUUID {
		public int cElems;
		public IntPtr pElems;

		public void SetPages(Guid[] pages){
			int size = Marshal.SizeOf(typeof(Guid));
			cElems = pages.Length;
			pElems = Marshal.AllocCoTaskMem(size * pages.Length);
			for (int i = 0; i < pages.Length; i++){
				Marshal.StructureToPtr(pages[i], new IntPtr(pElems.ToInt64() + i * size), false);
			}
		}
	}
}

namespace ShellExt {
	/// <summary>
	/// The head of the shell's CMINVOKECOMMANDINFO. verb stands in lpVerb's place and holds the
	/// chosen entry's offset from idCmdFirst.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct INVOKECOMMANDINFO {
		public int cbSize;
		public int fMask;
		public IntPtr hwnd;
		public int verb;
	}
}
