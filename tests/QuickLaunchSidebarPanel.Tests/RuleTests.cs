/*
 * Pins down the smaller rules beneath the panel's jobs, using the same Host helpers as the job
 * tests. Paging is checked against the folder's real enumeration order, including the page
 * position carried in the MORE and LESS sources. Other tests cover odd inputs: no site, a bad page
 * marker, foreign or damaged saved data. Pasting is checked after mixed cut and copy, and helpers
 * for extensions, sizes and shell shortcuts are tested directly. The shortcut check writes its own
 * .lnk bytes with Link and reads them back through ShellShortcut.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using GoogleDesktopDisplayLib;
using Sidebar;
using Utility.IO.ShellLink;
using Xunit;

namespace QuickLaunchSidebarPanel.Tests {
	/// <summary>The rules the jobs rest on.</summary>
	public class RuleTests {
		[Fact]
		public void PagesCountOnlyVisibleEntries(){
			// Many hidden entries, so that some stand before each page's start in any order.
			string dir = Host.Folder(Enumerable.Range(0, 40).Select(i => ".h" + i).Concat("abcdefghijk".Select(c => c.ToString())).ToArray());
			// order is the folder's own enumeration order, hidden names included; visible holds
			// the positions of names not starting with ".", and page(from, count) gives the sorted
			// names of count visible entries starting at the from-th.
			FileSystemInfo[] order = new DirectoryInfo(dir).GetFileSystemInfos();
			int[] visible = Enumerable.Range(0, order.Length).Where(i => !order[i].Name.StartsWith(".")).ToArray();
			Func<int, int, string[]> page = (from, count) => visible.Skip(from).Take(count).Select(i => order[i].Name).OrderBy(n => n).ToArray();
			// A list 100 high shows four entries a page.
			QuickLaunchPlugin plugin = Host.Start(dir, 200, 100);
			// Verb 4 is List on the panel menu.
			Host.Invoke(plugin, 4);
			Assert.Equal(page(0, 4), Host.Names(plugin));
			// MORE's source ends with the position in the full listing, hidden entries counted,
			// where the next page starts: if the order began .h0, a, .h1, b, c, d, e, visible
			// would be 1, 3, 4, 5, 6 and the suffix "?6".
			Assert.EndsWith("?" + visible[4], Host.Item(plugin, "MORE").source);
			Host.Details(Host.Item(plugin, "MORE"));
			Assert.Equal(page(4, 4), Host.Names(plugin));
			Host.Details(Host.Item(plugin, "MORE"));
			Assert.Equal(page(8, 4), Host.Names(plugin));
			// On the last page, which holds the ninth to eleventh visible entries, MORE is still
			// shown but flagged static.
			Assert.True((Host.Item(plugin, "MORE").flags & GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsStatic) != 0);
			// A click on LESS goes one page back, opening it goes to the first.
			Assert.EndsWith("?" + visible[4], Host.Item(plugin, "LESS").source);
			// From the third page, LESS points at visible[4], the start of the second page.
			Host.Details(Host.Item(plugin, "LESS"));
			Assert.Equal(page(4, 4), Host.Names(plugin));
			Host.Item(plugin, "LESS").OpenItem();
			Assert.Equal(page(0, 4), Host.Names(plugin));
		}

		[Fact]
		public void MoreWithABadSuffixStaysOnThePage(){
			QuickLaunchPlugin plugin = Host.Start(Host.Folder("1", "2", "3", "4", "5", "6"), 200, 100);
			Host.Invoke(plugin, 4);
			// The source keeps its part before "?", and the page position becomes "?next", which
			// is not a number.
			QuickLaunchContentItem more = Host.Item(plugin, "MORE");
			var shown = Host.Items(plugin);
			more.source = more.source.Split('?')[0] + "?next";
			more.OpenItem();
			// The items must be the same as before the click, and the source keeps the altered
			// suffix.
			Assert.Equal(shown, Host.Items(plugin));
			Assert.EndsWith("?next", more.source);
		}

		[Fact]
		public void AFolderThatCantBeListedShowsTheErrorRow(){
			// Before the host gives a site, the panel can't be laid out.
			QuickLaunchPlugin plugin = new QuickLaunchPlugin();
			plugin.InitNew();
			plugin.put_rootDirs(new object[] { Host.Folder("1") });
			// Without a site, setting the roots leaves one row carrying the language's error
			// heading and tooltip and the PARENT snippet.
			QuickLaunchContentItem row = Host.Items(plugin).Single();
			Assert.Equal(new[] { plugin.lang.plugin_error, plugin.lang.plugin_errortooltip, "PARENT" }, new[] { row.heading, row.tooltip, row.snippet });
		}

		[Fact]
		public void LoadKeepsTheCurrentRootAndFallsBackToDefaults(){
			string first = Host.Folder("1"), second = Host.Folder("2");
			QuickLaunchPlugin plugin = Host.Start(first);
			plugin.put_rootDirs(new object[] { first, second });
			plugin.OnCommand(GoogleDesktopDisplayPluginCommand.GoogleDesktopDisplayPluginCommandNext);
			// Verb 7 is Tiles, set on the second root, which is the current one at save time.
			Host.Invoke(plugin, 7);
			MemoryStream stored = new MemoryStream();
			plugin.Save(new FileStreamAdapter(stored), true);
			QuickLaunchPlugin loaded = new QuickLaunchPlugin();
			loaded.Load(new FileStreamAdapter(new MemoryStream(stored.ToArray())));
			loaded.window_width = 200;
			loaded.window_height = 200;
			loaded.SetSite(new Host());
			// The loaded plugin reopens on the root that was current when saved, with that root's
			// style, and Next still wraps to the first root.
			Assert.Equal(new[] { "2" }, Host.Names(loaded));
			Assert.Equal(QuickLaunchPlugin.displayTiles, loaded.get_displayStyle());
			loaded.OnCommand(GoogleDesktopDisplayPluginCommand.GoogleDesktopDisplayPluginCommandNext);
			Assert.Equal(new[] { "1" }, Host.Names(loaded));

			// One copy differs only in its first byte; the other keeps the first four bytes and
			// then has eight 0xFF bytes. Both must load as the defaults checked below, with a
			// single root.
			byte[] otherVersion = stored.ToArray();
			otherVersion[0] = 4;
			byte[] damaged = stored.ToArray().Take(4).Concat(Enumerable.Repeat((byte) 0xFF, 8)).ToArray();
			foreach (byte[] data in new[] { otherVersion, damaged }){
				QuickLaunchPlugin defaults = new QuickLaunchPlugin();
				defaults.Load(new FileStreamAdapter(new MemoryStream(data)));
				Assert.Equal(QuickLaunchPlugin.displayList, defaults.get_displayStyle());
				Assert.Equal(".log;.txt;.cfg", defaults.get_textExtensions());
				Assert.True(defaults.get_previewKnownFiles() && defaults.get_contextMenu());
				Assert.Single(defaults.get_rootDirs());
			}
		}

		[Fact]
		public void PasteMovesACutItemAndCopiesACopiedOne(){
			string root = Host.Folder("a/", "a/f.txt", "a/d/", "a/d/g.txt", "b/", "b/t.txt");
			QuickLaunchPlugin plugin = Host.Start(root);
			plugin.put_contextMenu(true);
			Host.Details(Host.Item(plugin, "a"));
			// Verb 3 is Copy and 2 is Cut: f.txt is copied, then d is cut, and the later cut
			// replaces the copy, so Paste (verb 4) on an item in b moves only d, with its
			// contents, into b.
			Host.Invoke(Host.Item(plugin, "f.txt"), 3);
			Host.Invoke(Host.Item(plugin, "d"), 2);
			Host.Item(plugin, "PARENT").OpenItem();
			Host.Details(Host.Item(plugin, "b"));
			Host.Invoke(Host.Item(plugin, "t.txt"), 4);
			Assert.Equal(new[] { "d", "t.txt" }, Host.Names(plugin));
			Assert.Equal("a/d/g.txt", File.ReadAllText(Path.Combine(root, "b", "d", "g.txt")));
			Assert.False(Directory.Exists(Path.Combine(root, "a", "d")));
			// Once a cut item has been pasted, nothing is left to paste.
			Assert.Null(plugin.contextGetObject());

			Host.Item(plugin, "PARENT").OpenItem();
			Host.Details(Host.Item(plugin, "a"));
			Host.Invoke(Host.Item(plugin, "f.txt"), 3);
			// Copy, Cut, then Copy on the same file: the last one decides, so the paste copies and
			// f.txt stays in a.
			Host.Invoke(Host.Item(plugin, "f.txt"), 2);
			Host.Invoke(Host.Item(plugin, "f.txt"), 3);
			Host.Item(plugin, "PARENT").OpenItem();
			Host.Details(Host.Item(plugin, "b"));
			Host.Invoke(Host.Item(plugin, "t.txt"), 4);
			Assert.True(File.Exists(Path.Combine(root, "a", "f.txt")));
			Assert.Equal(new[] { "d", "f.txt", "t.txt" }, Host.Names(plugin));

			// A cut file replaces one of its name, as a copied one does.
			File.WriteAllText(Path.Combine(root, "a", "f.txt"), "moved");
			Host.Item(plugin, "PARENT").OpenItem();
			Host.Details(Host.Item(plugin, "a"));
			Host.Invoke(Host.Item(plugin, "f.txt"), 2);
			Host.Item(plugin, "PARENT").OpenItem();
			Host.Details(Host.Item(plugin, "b"));
			Host.Invoke(Host.Item(plugin, "t.txt"), 4);
			// The b/f.txt left by the earlier copy is overwritten with the moved content, and
			// a/f.txt is gone.
			Assert.False(File.Exists(Path.Combine(root, "a", "f.txt")));
			Assert.Equal("moved", File.ReadAllText(Path.Combine(root, "b", "f.txt")));
		}

		[Fact]
		public void KnowsImageAndTextFilesByExtension(){
			// The plugin has had neither InitNew nor Load; the extension checks are expected to
			// ignore case.
			QuickLaunchPlugin plugin = new QuickLaunchPlugin();
			Assert.True(plugin.knownGraphicsFile(".JPG"));
			Assert.False(plugin.knownGraphicsFile(".txt"));
			Assert.True(plugin.knownTextFile(".TXT"));
			Assert.True(plugin.knownTextFile(".tx"));
			Assert.False(plugin.knownTextFile(".md"));
		}

		[Fact]
		public void FormatsSizesInTheLargestFittingUnit(){
			// The invariant culture makes "." the decimal mark, as in "1.5 KB".
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			// Units step by 1024: 1023 stays in bytes, 1536 is 1.5 KB, 5 << 20 is 5 MB, and 2 <<
			// 40 stays 2048 GB because GB is the largest unit.
			Assert.Equal("1023 Bytes", Win32.formatSize(1023));
			Assert.Equal("1.5 KB", Win32.formatSize(1536));
			Assert.Equal("5 MB", Win32.formatSize(5L << 20));
			Assert.Equal("2048 GB", Win32.formatSize(2L << 40));
		}

		[Fact]
		public void ShortcutNamesItsIconOrElseItsTarget(){
			string dir = Host.Folder();
			// Without an icon location the icon path is the target, base path joined with suffix;
			// with one, the icon location is returned.
			Assert.Equal("/apps/editor.exe", IconPath(Link(dir, "/apps/", "editor.exe", null)));
			Assert.Equal("/icons/edit.ico", IconPath(Link(dir, "/apps/", "editor.exe", "/icons/edit.ico")));
		}

		private static string IconPath(string link){
			using (ShellShortcut shortcut = new ShellShortcut(link)){
				return shortcut.IconPath;
			}
		}

		/// <summary>A shell link with an ID list, the target's local path and, if given, an icon location.</summary>
		private static string Link(string dir, string basePath, string suffix, string icon){
			MemoryStream data = new MemoryStream();
			BinaryWriter w = new BinaryWriter(data);
			w.Write(0x4C);
			w.Write(new byte[16]);
			w.Write(0x01 | 0x02 | 0x04 | 0x80 | (icon != null ? 0x40 : 0));
			// Zeros fill the rest of the header after its size, the 16-byte class ID and the
			// flags: 0x4C - 24 = 52 bytes.
			w.Write(new byte[0x4C - 24]);
			// An ID list of four zero bytes, after its two-byte size.
			w.Write((ushort) 4);
			w.Write(0);
			byte[] path = Encoding.ASCII.GetBytes(basePath + "\0"), rest = Encoding.ASCII.GetBytes(suffix + "\0");
			// Link info: total size, a 28-byte header, flag 1 for a local base path, the base path
			// just after the header and the suffix after that; "/apps/" and "editor.exe" give 28 +
			// 7 + 11 = 46 bytes, with the suffix at 35.
			w.Write(28 + path.Length + rest.Length);
			w.Write(28);
			w.Write(1);
			w.Write(0);
			w.Write(28);
			w.Write(0);
			w.Write(28 + path.Length);
			w.Write(path);
			w.Write(rest);
			// String data follows, each a 16-bit character count and then UTF-16 text: the name
			// first, then the icon location if one is given.
			foreach (string text in new[] { "a name", icon }.Where(t => t != null)){
				w.Write((ushort) text.Length);
				w.Write(Encoding.Unicode.GetBytes(text));
			}
			string link = Path.Combine(dir, Guid.NewGuid() + ".lnk");
			File.WriteAllBytes(link, data.ToArray());
			return link;
		}
	}
}
