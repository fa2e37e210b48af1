/*
 * Runs the Quick Launch panel end to end the way the sidebar drives it. Each test builds throwaway
 * folders with Host.Folder and starts a plugin through Host.Start: InitNew, window size, root
 * list, then site. It then acts through content items, the panel and item menus by verb number,
 * host commands and the persistence calls. Results are read back from the content items, the files
 * on disk, the registry or a reloaded copy. Dialogs the plugin opens are answered only inside
 * Host.Answering. Some tests change machine-wide state (HKLM and HKCR keys, XDG_DATA_HOME), and
 * the assembly runs its tests one at a time.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GoogleDesktopAPILib;
using GoogleDesktopDisplayLib;
using Microsoft.Win32;
using Sidebar;
using Xunit;

namespace QuickLaunchSidebarPanel.Tests {
	/// <summary>One test for each of the panel's jobs, driven the way the sidebar drives it.</summary>
	public class JobTests {
		/// <summary>
		/// Panel menu verbs follow the panel menu entries listed in
		/// PanelMenuRefreshesAndSwitchesStylesPerRoot, counted from 1 with separators skipped, so
		/// Thumbnails, the entry after the first separator, is 3.
		/// </summary>
		private const int verbRefresh = 1, verbInfo = 2, verbThumb = 3, verbList = 4, verbIcons = 5, verbSymbols = 6, verbTiles = 7;
		/// <summary>
		/// Item menu verbs follow the entries listed in ItemMenuListsItsEntries, counted from 0
		/// with separators skipped: Open is 0, Cut is 2 and Properties is 8.
		/// </summary>
		private const int verbOpen = 0, verbRoot = 1, verbCut = 2, verbCopy = 3, verbPaste = 4, verbRecycle = 5, verbDelete = 6, verbRename = 7, verbProperties = 8;

		[Fact]
		public void RegistersWithTheHostAndUnregisters(){
			Type t = typeof(QuickLaunchPlugin);
			// The class key named after the class's GUID attribute, written in registry form with
			// braces.
			string clsid = "CLSID\\" + t.GUID.ToString("B");
			string component = GoogleDesktopRegistrarClass.ComponentsKey + "\\{602E62D5-B500-485f-9E36-32AFA78E26B0}";
			// regasm makes the class key before it calls the register function.
			Registry.ClassesRoot.CreateSubKey(clsid).Close();
			// RegisterFunction is a non-public static, so it is reached through reflection; any
			// modal dialog it shows is accepted with OK so that the call can return.
			Host.Answering(d => d.DialogResult = DialogResult.OK, () =>
				t.GetMethod("RegisterFunction", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { t }));
			// The component key is written by the registrar stub's FinishComponentRegistration, so
			// its values are the description pairs given to StartComponentRegistration.
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(component)){
				Assert.Equal("Quick Launch", key.GetValue("Title"));
				Assert.Equal("Quick Access to often used Applications", key.GetValue("Description"));
			}
			using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(clsid)){
				Assert.Equal("Quick Launch", key.GetValue(""));
				Assert.NotNull(key.OpenSubKey("Control"));
			}
			t.GetMethod("UnregisterFunction", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { t });
			Assert.Null(Registry.LocalMachine.OpenSubKey(component));
			// Unregistering must already have removed the component key; the test deletes the
			// class key itself so that a later run starts without it.
			Registry.ClassesRoot.DeleteSubKeyTree(clsid);
		}

		[Fact]
		public void StartsListingTheRoot(){
			// Host.Folder marks folders with a trailing slash, so the listing shows "docs" without
			// it; Names sorts by tooltip, so the order is alphabetical whatever the file system
			// returns.
			QuickLaunchPlugin plugin = Host.Start(Host.Folder("app.sh", "docs/"));
			Assert.Equal("Quick Launch", plugin.title);
			Assert.StartsWith("Quick Launch 2.6\r\nQuick Access to often used Applications", plugin.about_text);
			Assert.Equal(new[] { "app.sh", "docs" }, Host.Names(plugin));
		}

		[Fact]
		public void LaysOutEachDisplayStyleSkippingHiddenEntries(){
			// At 400 high every entry fits on one page; opening "sub" through its details view
			// enters that folder before the styles are switched.
			QuickLaunchPlugin plugin = Host.Start(Host.Folder("sub/", "sub/a.txt", "sub/b.txt", "sub/.hidden"), 200, 400);
			Host.Details(Host.Item(plugin, "sub"));
			// Each row holds a panel menu verb and the width and height expected for the first
			// entry in that style; Large Icons (verbSymbols), for example, gives 38 by 38.
			int[][] sizes = { new[] { verbThumb, 200, 150 }, new[] { verbList, 200, 20 }, new[] { verbIcons, 22, 22 },
							  new[] { verbSymbols, 38, 38 }, new[] { verbTiles, 200, 42 } };
			foreach (int[] size in sizes){
				Host.Invoke(plugin, size[0]);
				var items = Host.Items(plugin);
				Assert.Equal(new[] { "PARENT", "LESS", "MORE" }, items.Take(3).Select(i => i.snippet));
				Assert.Equal("Parent", items[0].heading);
				// The navigation row sits on top: Parent at x 0, LESS and MORE at 160 and 180 in
				// the 200-wide panel.
				Assert.Equal(new[] { 0, 160, 180 }, items.Take(3).Select(i => i.rect.left));
				Assert.True(items.Skip(1).Take(2).All(i => (i.flags & GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsStatic) != 0));
				// ".hidden" is left out, so only the two visible files follow the navigation row.
				Assert.Equal(new[] { "a.txt", "b.txt" }, Host.Names(plugin));
				tagRECT first = items[3].rect, second = items[4].rect;
				// The first entry starts below the 20-high navigation row at (0, 20), sized as in
				// the table; the second then goes to (0, 62) for Tiles but to (22, 20) for Small
				// Icons.
				Assert.Equal(new[] { 0, 20, size[1], size[2] }, new[] { first.left, first.top, first.right - first.left, first.bottom - first.top });
				// Full-row styles put the next item below, grid styles beside.
				Assert.Equal(size[1] == 200 ? new[] { 0, 20 + size[2] } : new[] { size[1], 20 }, new[] { second.left, second.top });
			}
		}

		[Fact]
		public void EntersFoldersGoesBackAndPages(){
			string root = Host.Folder("sub/", "sub/inner.txt", "top.txt");
			QuickLaunchPlugin plugin = Host.Start(root);
			string title;
			GoogleDesktopDisplayDetailsViewFlags flags;
			object details;
			// OnDetailsView on a folder returns true and replaces the listing with the folder's
			// contents; OpenItem on PARENT then goes back to the root listing.
			Assert.True(Host.Item(plugin, "sub").OnDetailsView(out title, out flags, out details));
			Assert.Equal(new[] { "inner.txt" }, Host.Names(plugin));
			Host.Item(plugin, "PARENT").OpenItem();
			Assert.Equal(new[] { "sub", "top.txt" }, Host.Names(plugin));

			// A list 100 high holds the navigation row and four entries.
			plugin = Host.Start(Host.Folder("1", "2", "3", "4", "5", "6", "7", "8", "9", "10"), 200, 100);
			// In List style entries are 20 high, so the 80 below the navigation row hold four of
			// them.
			Host.Invoke(plugin, verbList);
			var first = Host.Names(plugin);
			// Each OpenItem on MORE moves one page on, so ten files give pages of 4, 4 and 2.
			Host.Item(plugin, "MORE").OpenItem();
			var second = Host.Names(plugin);
			Host.Item(plugin, "MORE").OpenItem();
			Assert.Equal(4, first.Count);
			Assert.Equal(4, second.Count);
			// The union has all ten names only if the three pages together leave none out.
			Assert.Equal(10, first.Union(second).Union(Host.Names(plugin)).Count());
			// From the third page, opening LESS goes straight to the first page, not to the
			// second.
			Host.Item(plugin, "LESS").OpenItem();
			Assert.Equal(first, Host.Names(plugin));
		}

		[Fact]
		public void LaunchesAndShowsBatchOutput(){
			// The scripts sit in a subfolder, so the panel has to enter it before launching; the
			// marker goes into a separate temporary folder.
			string root = Host.Folder("sub/");
			string marker = Path.Combine(Host.Folder(), "launched");
			Host.Script(Path.Combine(root, "sub", "app.sh"), "touch " + marker);
			Host.Script(Path.Combine(root, "sub", "build.cmd"), "echo built");
			QuickLaunchPlugin plugin = Host.Start(root);
			Host.Details(Host.Item(plugin, "sub"));
			Host.Item(plugin, "app.sh").OpenItem();
			// Nothing here waits for the started process, so the test polls for the marker up to
			// 50 times 100 ms, five seconds in all.
			for (int i = 0; i < 50 && !File.Exists(marker); i++){
				Thread.Sleep(100);
			}
			Assert.True(File.Exists(marker));
			// After a launch the panel is back at the root listing, which holds only "sub".
			Assert.Equal(new[] { "sub" }, Host.Names(plugin));

			Host.Details(Host.Item(plugin, "sub"));
			// The details view of a .cmd item is expected to be the details helper, with the
			// script's standard output as its text.
			var output = (GoogleDesktopDisplayDetailsViewHelperClass) Host.Details(Host.Item(plugin, "build.cmd"));
			Assert.Equal("built\n", output.text);
		}

		[Fact]
		public void PreviewsImagesTextAndReadErrors(){
			string root = Host.Folder("notes.txt", "locked.log");
			// The bitmap is 40 by 20; Host.Folder filled notes.txt and locked.log with their own
			// names, and notes.txt is then rewritten with a CRLF line break.
			new Bitmap(40, 20).Save(Path.Combine(root, "pic.png"));
			File.WriteAllText(Path.Combine(root, "notes.txt"), "one\r\ntwo");
			QuickLaunchPlugin plugin = Host.Start(root);
			// Previews are switched on here; a plugin from Host.Start has them off, as the
			// settings page test shows.
			plugin.put_previewKnownFiles(true);

			Panel panel = (Panel) Host.Details(Host.Item(plugin, "pic.png"));
			panel.Size = new Size(100, 100);
			// With the panel at 100 by 100, the 2:1 picture is expected at 100 by 50: scaled to
			// the width and kept in proportion.
			Assert.Equal(new Size(100, 50), ((PictureBox) panel.Controls[0]).Image.Size);

			// The CRLF text comes back with every line ended by a plain "\n", the last one
			// included.
			Assert.Equal("one\ntwo\n", ((GoogleDesktopDisplayDetailsViewHelperClass) Host.Details(Host.Item(plugin, "notes.txt"))).text);
			// Holding the file open with FileShare.None makes the plugin's read fail, so the
			// details text must start with the language's error snippet and a blank line.
			using (new FileStream(Path.Combine(root, "locked.log"), FileMode.Open, FileAccess.ReadWrite, FileShare.None)){
				var error = (GoogleDesktopDisplayDetailsViewHelperClass) Host.Details(Host.Item(plugin, "locked.log"));
				Assert.StartsWith(plugin.lang.snippet_error + "\r\n\r\n", error.text);
			}
		}

		[Fact]
		public void ItemMenuListsItsEntries(){
			QuickLaunchPlugin plugin = Host.Start(Host.Folder("a.txt", "dir/"));
			// The item menu stays empty until put_contextMenu(true) turns it on.
			Assert.Empty(Host.Menu(Host.Item(plugin, "a.txt")));
			plugin.put_contextMenu(true);
			Assert.Equal(new[] { "Open", "Add to root folders (grayed)", "-", "Cut", "Copy", "Paste (grayed)", "-",
								 "Delete to Recycle Bin", "Delete permanently", "Rename...", "-", "Properties" }, Host.Menu(Host.Item(plugin, "a.txt")));
			// For a folder, "Add to root folders" is enabled, unlike for the file above.
			Assert.Equal("Add to root folders", Host.Menu(Host.Item(plugin, "dir"))[1]);
			Assert.Empty(Host.Menu(Host.Item(plugin, "PARENT")));
			// Copying one item enables Paste, as seen on a different item's menu.
			Host.Invoke(Host.Item(plugin, "a.txt"), verbCopy);
			Assert.Equal("Paste", Host.Menu(Host.Item(plugin, "dir"))[5]);
		}

		[Fact]
		public void ItemMenuRunsItsCommands(){
			string root = Host.Folder("dir/", "dir/x.txt", "gone.txt", "trash.txt", "old.txt", "plain");
			// XDG_DATA_HOME is the base of the freedesktop trash, so recycled files are expected
			// under this folder's Trash/files; the variable is set for the whole process and never
			// restored.
			string trash = Host.Folder();
			Host.Script(Path.Combine(root, "run.cmd"), "echo ran > " + Path.Combine(root, "ran.txt"));
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", trash);
			QuickLaunchPlugin plugin = Host.Start(root);

			// Open runs run.cmd, and ran.txt must already exist when the call returns.
			Host.Invoke(Host.Item(plugin, "run.cmd"), verbOpen);
			Assert.True(File.Exists(Path.Combine(root, "ran.txt")));
			// Properties has no assertion; the call only has to return without throwing.
			Host.Invoke(Host.Item(plugin, "old.txt"), verbProperties);
			// Both deletions are confirmed by answering Yes to every dialog they open.
			Host.Answering(d => d.DialogResult = DialogResult.Yes, () => {
				Host.Invoke(Host.Item(plugin, "trash.txt"), verbRecycle);
				Host.Invoke(Host.Item(plugin, "gone.txt"), verbDelete);
			});
			Assert.True(File.Exists(Path.Combine(trash, "Trash", "files", "trash.txt")));
			Assert.False(File.Exists(Path.Combine(root, "trash.txt")));
			Assert.False(File.Exists(Path.Combine(root, "gone.txt")));
			// The rename dialog has exactly one text box; typing "new" for old.txt gives new.txt,
			// so the extension is kept when only the base name is entered.
			Host.Answering(d => { d.Controls.OfType<TextBox>().Single().Text = "new"; d.DialogResult = DialogResult.OK; },
				() => Host.Invoke(Host.Item(plugin, "old.txt"), verbRename));
			// A name with no extension is offered whole.
			Host.Answering(d => { d.Controls.OfType<TextBox>().Single().Text += "2"; d.DialogResult = DialogResult.OK; },
				() => Host.Invoke(Host.Item(plugin, "plain"), verbRename));
			// ran.txt is the file run.cmd wrote above; the renamed files appear under their new
			// names and the deleted ones not at all.
			Assert.Equal(new[] { "dir", "new.txt", "plain2", "ran.txt", "run.cmd" }, Host.Names(plugin));

			// "Add to root folders" on "dir" appends it to the root list and moves the panel
			// there, so only x.txt is listed.
			Host.Invoke(Host.Item(plugin, "dir"), verbRoot);
			Assert.Equal(new object[] { root, Path.Combine(root, "dir") }, plugin.get_rootDirs());
			Assert.Equal(new[] { "x.txt" }, Host.Names(plugin));
		}

		[Fact]
		public void PanelMenuRefreshesAndSwitchesStylesPerRoot(){
			string root = Host.Folder("a");
			QuickLaunchPlugin plugin = Host.Start(root);
			// Small Icons is the checked style of a freshly started panel.
			Assert.Equal(new[] { "Refresh View", "Help and more Information", "-", "Thumbnails", "List",
								 "Small Icons (checked)", "Large Icons", "Tiles" }, Host.Menu(plugin));
			File.WriteAllText(Path.Combine(root, "b"), "");
			Host.Invoke(plugin, verbRefresh);
			Assert.Equal(new[] { "a", "b" }, Host.Names(plugin));
			// There is no web browser here: the shell's refusal shows the page was handed to it.
			Assert.IsType<Win32Exception>(Record.Exception(() => Host.Invoke(plugin, verbInfo)));

			// Tiles is set on the first of two roots; after Next the second root shows
			// displayIcons, not Tiles, so the style is kept per root.
			plugin.put_rootDirs(new object[] { root, Host.Folder() });
			Host.Invoke(plugin, verbTiles);
			plugin.OnCommand(GoogleDesktopDisplayPluginCommand.GoogleDesktopDisplayPluginCommandNext);
			Assert.Equal(QuickLaunchPlugin.displayIcons, plugin.get_displayStyle());
			Host.Invoke(plugin, verbThumb);
			// Thumbnails was set on the second root; Next wraps round to the first, which still
			// has Tiles, and the menu check follows it.
			plugin.OnCommand(GoogleDesktopDisplayPluginCommand.GoogleDesktopDisplayPluginCommandNext);
			Assert.Equal(QuickLaunchPlugin.displayTiles, plugin.get_displayStyle());
			Assert.Equal("Tiles (checked)", Host.Menu(plugin)[7]);
		}

		[Fact]
		public void SwitchesBetweenRoots(){
			string first = Host.Folder("1"), second = Host.Folder("2"), third = Host.Folder("3");
			QuickLaunchPlugin plugin = Host.Start(first);
			// With one root the destination selector flag is off, and setting three roots turns it
			// on.
			Assert.Equal(GoogleDesktopDisplayPluginFlags.GoogleDesktopDisplayPluginFlagsNone, plugin.plugin_flags);
			plugin.put_rootDirs(new object[] { first, second, third });
			Assert.Equal(GoogleDesktopDisplayPluginFlags.GoogleDesktopDisplayPluginFlagsHasDestinationSelector, plugin.plugin_flags);
			// Prev from the first root wraps to the last; two Nexts from there go to the first and
			// then to the second.
			plugin.OnCommand(GoogleDesktopDisplayPluginCommand.GoogleDesktopDisplayPluginCommandPrev);
			Assert.Equal(new[] { "3" }, Host.Names(plugin));
			plugin.OnCommand(GoogleDesktopDisplayPluginCommand.GoogleDesktopDisplayPluginCommandNext);
			plugin.OnCommand(GoogleDesktopDisplayPluginCommand.GoogleDesktopDisplayPluginCommandNext);
			Assert.Equal(new[] { "2" }, Host.Names(plugin));
		}

		[Fact]
		public void KeepsItsSettings(){
			string first = Host.Folder("1"), second = Host.Folder("2");
			QuickLaunchPlugin plugin = Host.Start(first);
			plugin.put_rootDirs(new object[] { first, second });
			Host.Invoke(plugin, verbTiles);
			plugin.put_textExtensions(".md;");
			plugin.put_iconOnLeft(false);
			MemoryStream stored = new MemoryStream();
			// IsDirty follows the COM convention: 0 (S_OK) while there are unsaved changes, 1
			// (S_FALSE) once Save with true has cleared them.
			Assert.Equal(0u, plugin.IsDirty());
			plugin.Save(new FileStreamAdapter(stored), true);
			Assert.Equal(1u, plugin.IsDirty());

			QuickLaunchPlugin loaded = new QuickLaunchPlugin();
			// Save leaves the stream at its end, so it has to be rewound before Load reads it.
			stored.Position = 0;
			loaded.Load(new FileStreamAdapter(stored));
			Assert.Equal(new object[] { first, second }, loaded.get_rootDirs());
			Assert.Equal(".md;", loaded.get_textExtensions());
			Assert.False(loaded.get_iconOnLeft());
			Assert.Equal(QuickLaunchPlugin.displayTiles, loaded.get_displayStyle());
			// Load takes the place of InitNew here, since the persistence convention calls one or
			// the other; the loaded plugin lists its first root once it has a site.
			loaded.SetSite(new Host());
			Assert.Equal(new[] { "1" }, Host.Names(loaded));
		}

		[Fact]
		public void SettingsPageShowsAndAppliesTheSettings(){
			string root = Host.Folder("1"), other = Host.Folder("2");
			QuickLaunchPlugin plugin = Host.Start(root);
			QuickLaunchPropertyPage page = new QuickLaunchPropertyPage();
			IPropertyPage contract = page;
			// The page is bound to the plugin through its IPropertyPage side, as a property frame
			// would do, and activated inside a plain form with a 360 by 330 rectangle.
			contract.SetObjects(1, new object[] { plugin });
			using (Form frame = new Form()){
				tagRECT rect = new tagRECT();
				rect.right = 360;
				rect.bottom = 330;
				contract.Activate(frame.Handle, ref rect, true);
				// Activation makes the page a child of the form whose handle was passed in.
				Assert.Same(frame, page.Parent);
				Assert.Equal("QuickLaunch Settings", page.Text);
				ListBox roots = page.Controls.OfType<ListBox>().Single();
				CheckBox preview = page.Controls.OfType<CheckBox>().Single(c => c.Text == plugin.lang.property_preview);
				Assert.Equal(new object[] { root }, roots.Items.Cast<object>());
				Assert.False(preview.Checked);
				// The page shows the started plugin's settings; the preview box is found by the
				// language's caption.
				Assert.Equal(".txt;.log;.cfg;", page.Controls.OfType<TextBox>().Single().Text);
				Assert.Equal(250, page.Controls.OfType<NumericUpDown>().Single().Value);

				preview.Checked = true;
				roots.Items[0] = other;
				// Changes reach the plugin only through Apply; afterwards it lists the new root.
				contract.Apply();
				contract.Deactivate();
			}
			Assert.True(plugin.get_previewKnownFiles());
			Assert.Equal(new object[] { other }, plugin.get_rootDirs());
			Assert.Equal(new[] { "2" }, Host.Names(plugin));
		}

		[Fact]
		public void ReadsTheLanguageFileTheRegistryNames(){
			string install = Host.Folder("Language/");
			// context_cut appears only in another section, and the language section has spaces
			// around "=" and a quoted value: only [language] keys count, spaces are trimmed,
			// quotes stripped, and a key found nowhere else reads "untranslated".
			File.WriteAllText(Path.Combine(install, "Language", "xx.ini"), "[other]\ncontext_cut=no\n[language]\nplugin_parent = Elternordner\ncontext_open=\"Oeffnen\"\n");
			RegistryKey panel = Registry.LocalMachine.CreateSubKey("Software\\DalriVio\\QuickLaunch Panel");
			RegistryKey desktop = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Google\\Google Desktop");
			// The current values are kept so that the finally block can restore them; a value that
			// was absent is written back as an empty string.
			object installPath = panel.GetValue("InstallPath"), resourceDll = desktop.GetValue("ResourceDLL");
			try{
				panel.SetValue("InstallPath", install);
				// The language code is expected to come from the ResourceDLL name, here picking
				// Language\xx.ini under InstallPath.
				desktop.SetValue("ResourceDLL", "GoogleDesktopResources_xx.dll");
				QuickLaunchLanguage lang = new QuickLaunchLanguage();
				Assert.Equal("Elternordner", lang.plugin_parent);
				Assert.Equal("Oeffnen", lang.context_open);
				Assert.Equal("untranslated", lang.context_cut);
			}finally{
				panel.SetValue("InstallPath", installPath ?? "");
				desktop.SetValue("ResourceDLL", resourceDll ?? "");
			}
		}

		[Fact]
		public void ResizingLaysTheItemsOutAgain(){
			QuickLaunchPlugin plugin = Host.Start(Host.Folder("1", "2", "3", "4", "5", "6", "7", "8", "9", "10"), 200, 100);
			Host.Invoke(plugin, verbList);
			Assert.Equal(4, Host.Names(plugin).Count);
			// At 300 high, 280 is left below the navigation row, room for 14 list entries, so all
			// ten show once the resize is reported.
			plugin.window_height = 300;
			plugin.OnDisplayStateChange(GoogleDesktopDisplayTileDisplayState.GoogleDesktopDisplayTileDisplayStateResized);
			Assert.Equal(10, Host.Names(plugin).Count);

			// The item is fetched once, before the styles change; GetHeight is expected to follow
			// whichever style is current, for example 150 for Thumbnails and 42 for Tiles.
			QuickLaunchContentItem item = Host.Item(plugin, "1");
			int[] heights = { verbList, 20, verbIcons, 20, verbSymbols, 38, verbTiles, 42, verbThumb, 150 };
			for (int i = 0; i < heights.Length; i += 2){
				Host.Invoke(plugin, heights[i]);
				Assert.Equal(heights[i + 1], item.GetHeight(default(GoogleDesktopDisplayTarget), 0, 200));
			}
		}
	}
}
