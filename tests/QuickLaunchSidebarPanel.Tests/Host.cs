using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using GoogleDesktopDisplayLib;
using QuickLaunchSidebarPanel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuickLaunchSidebarPanel.Tests {
	/// <summary>
	/// Does the sidebar's part for the tests, as the example host does: a site, the window size,
	/// menus made with the user32 stand-in, INVOKECOMMANDINFO, and answers to the plug-in's dialogs.
	/// </summary>
	public class Host : IGoogleDesktopDisplaySite {
		public GoogleDesktopDisplayTileDisplayState display_state { get; set; } = GoogleDesktopDisplayTileDisplayState.GoogleDesktopDisplayTileDisplayState1Wide;

		[DllImport("user32.dll")]
		private static extern IntPtr CreatePopupMenu();
		[DllImport("user32.dll")]
		private static extern bool DestroyMenu(IntPtr hMenu);
		[DllImport("user32.dll")]
		private static extern int GetMenuItemCount(IntPtr hMenu);
		[DllImport("user32.dll")]
		private static extern uint GetMenuState(IntPtr hMenu, uint uId, uint uFlags);
		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		private static extern int GetMenuString(IntPtr hMenu, uint uIDItem, StringBuilder lpString, int nMaxCount, uint uFlag);

		/// <summary>A new folder holding the given files; names ending in / are folders.</summary>
		public static string Folder(params string[] entries){
			string dir = Path.Combine(Path.GetTempPath(), "ql-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			foreach (string entry in entries){
				if (entry.EndsWith("/")){
					Directory.CreateDirectory(Path.Combine(dir, entry));
				}else{
					File.WriteAllText(Path.Combine(dir, entry), entry);
				}
			}
			return dir;
		}

		/// <summary>Started the way the example host starts it: InitNew, the root, the window, the site.</summary>
		public static QuickLaunchPlugin Start(string root, int width = 200, int height = 200){
			QuickLaunchPlugin plugin = new QuickLaunchPlugin();
			plugin.InitNew();
			plugin.window_width = width;
			plugin.window_height = height;
			plugin.put_rootDirs(new object[] { root });
			plugin.SetSite(new Host());
			return plugin;
		}

		public static List<QuickLaunchContentItem> Items(QuickLaunchPlugin plugin){
			return plugin.content_items.Cast<QuickLaunchContentItem>().ToList();
		}

		/// <summary>The items that stand for files and folders, not the navigation row.</summary>
		public static List<string> Names(QuickLaunchPlugin plugin){
			return Items(plugin).Where(i => i.snippet != "PARENT" && i.snippet != "LESS" && i.snippet != "MORE")
				.Select(i => i.tooltip).OrderBy(n => n).ToList();
		}

		public static QuickLaunchContentItem Item(QuickLaunchPlugin plugin, string nameOrSnippet){
			return Items(plugin).First(i => i.tooltip == nameOrSnippet || i.snippet == nameOrSnippet);
		}

		/// <summary>The menu's entries as "text" or "text (grayed)", "text (checked)"; "-" for a separator.</summary>
		public static List<string> Menu(IContextMenu handler){
			IntPtr hMenu = CreatePopupMenu();
			try{
				handler.QueryContextMenu((uint) hMenu.ToInt64(), 0, 1, 0x7FFF, 0);
				List<string> entries = new List<string>();
				for (uint i = 0; i < GetMenuItemCount(hMenu); i++){
					uint state = GetMenuState(hMenu, i, 0x400);
					StringBuilder text = new StringBuilder(256);
					GetMenuString(hMenu, i, text, 256, 0x400);
					entries.Add((state & 0x800) != 0 ? "-" : text + ((state & 1) != 0 ? " (grayed)" : "") + ((state & 8) != 0 ? " (checked)" : ""));
				}
				return entries;
			}finally{
				DestroyMenu(hMenu);
			}
		}

		/// <summary>What a click on the item shows: OnDetailsView's control, or null.</summary>
		public static object Details(QuickLaunchContentItem item){
			string title;
			GoogleDesktopDisplayDetailsViewFlags flags;
			object details;
			item.OnDetailsView(out title, out flags, out details);
			return details;
		}

		/// <summary>An executable shell script.</summary>
		public static void Script(string path, string body){
			File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
			System.Diagnostics.Process.Start("chmod", "+x " + path).WaitForExit();
		}

		public static void Invoke(IContextMenu handler, int verb){
			ShellExt.INVOKECOMMANDINFO info = new ShellExt.INVOKECOMMANDINFO();
			info.cbSize = Marshal.SizeOf(info);
			info.verb = verb;
			IntPtr pici = Marshal.AllocHGlobal(info.cbSize);
			try{
				Marshal.StructureToPtr(info, pici, false);
				handler.InvokeCommand(pici);
			}finally{
				Marshal.FreeHGlobal(pici);
			}
		}

		/// <summary>Runs action; each dialog that it opens is handed to answer, as a user would answer it.</summary>
		public static void Answering(Action<Form> answer, Action action){
			Timer timer = new Timer();
			timer.Interval = 100;
			timer.Tick += delegate {
				foreach (Form form in Application.OpenForms.Cast<Form>().ToList()){
					if (form.Modal){
						answer(form);
					}
				}
			};
			timer.Start();
			try{
				action();
			}finally{
				timer.Dispose();
			}
		}
	}
}
