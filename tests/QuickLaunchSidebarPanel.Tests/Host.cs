using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GoogleDesktopDisplayLib;
using QuickLaunchSidebarPanel;
using Sidebar;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuickLaunchSidebarPanel.Tests {
	/// <summary>
	/// Does the sidebar's part for the tests, through the example host where it has the code: a site,
	/// the window size, the menus, and answers to the plug-in's dialogs.
	/// </summary>
	public class Host : IGoogleDesktopDisplaySite {
		public GoogleDesktopDisplayTileDisplayState display_state { get; set; } = GoogleDesktopDisplayTileDisplayState.GoogleDesktopDisplayTileDisplayState1Wide;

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

		/// <summary>The menu's entries as the example host reads them: "text", "text (grayed)", "text (checked)" or "-".</summary>
		public static List<string> Menu(IContextMenu handler){
			return SidebarForm.QueryMenu(handler).Select(e => e.Text + (e.Enabled ? "" : " (grayed)") + (e.Checked ? " (checked)" : "")).ToList();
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
			SidebarForm.InvokeCommand(handler, verb);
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
