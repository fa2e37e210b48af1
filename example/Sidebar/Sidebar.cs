// The start: a short sidebar host that does the Google Desktop host's part for the plug-in. It
// creates QuickLaunchPlugin, keeps its settings in a file, lists its content items and hands
// clicks, menus, commands and the settings page to it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using GoogleDesktopDisplayLib;
using Microsoft.Win32;
using QuickLaunchSidebarPanel;

namespace Sidebar {
	/// <summary>
	/// Answers the plug-in's question about its tile state with the one-wide state. Start hands a
	/// new instance to the plug-in through SetSite.
	/// </summary>
	public class Site : IGoogleDesktopDisplaySite {
		public GoogleDesktopDisplayTileDisplayState display_state {
			get { return GoogleDesktopDisplayTileDisplayState.GoogleDesktopDisplayTileDisplayState1Wide; }
		}
	}

	/// <summary>
	/// A COM stream over a file, for the plug-in's Load and Save.
	/// </summary>
	public class FileStreamAdapter : UCOMIStream {
		/// <summary>
		/// The file stream the adapter reads and writes. The using blocks in SaveSettings and Main
		/// close it, not the adapter.
		/// </summary>
		private Stream stream;

		public FileStreamAdapter(Stream stream){
			this.stream = stream;
		}

		/// <summary>
		/// Reads up to cb bytes into the start of pv and reports the count actually read, which is
		/// less than cb near the end of the file and 0 at the end. A zero pcbRead skips the report.
		/// </summary>
		public void Read(byte[] pv, int cb, IntPtr pcbRead){
			int read = stream.Read(pv, 0, cb);
			if (pcbRead != IntPtr.Zero){
				Marshal.WriteInt32(pcbRead, read);
			}
		}

		/// <summary>
		/// Writes all cb bytes from the start of pv and reports cb as written. A zero pointer skips
		/// the report.
		/// </summary>
		public void Write(byte[] pv, int cb, IntPtr pcbWritten){
			stream.Write(pv, 0, cb);
			if (pcbWritten != IntPtr.Zero){
				Marshal.WriteInt32(pcbWritten, cb);
			}
		}

		/// <summary>
		/// Only sequential Read and Write are offered; each of the other stream calls throws
		/// NotSupportedException.
		/// </summary>
		public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition){ throw new NotSupportedException(); }
		public void SetSize(long libNewSize){ throw new NotSupportedException(); }
		public void Commit(int grfCommitFlags){ throw new NotSupportedException(); }
		public void CopyTo(UCOMIStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten){ throw new NotSupportedException(); }
		public void Revert(){ throw new NotSupportedException(); }
		public void LockRegion(long libOffset, long cb, int dwLockType){ throw new NotSupportedException(); }
		public void UnlockRegion(long libOffset, long cb, int dwLockType){ throw new NotSupportedException(); }
		public void Stat(out STATSTG pstatstg, int grfStatFlag){ throw new NotSupportedException(); }
		public void Clone(out UCOMIStream ppstm){ throw new NotSupportedException(); }
	}

	/// <summary>
	/// The main window has a top bar with the title, Prev, Next and Options, the item rows in the
	/// middle and a details area at the bottom. Every call into the plug-in goes through Call, so
	/// the rows are rebuilt after each one.
	/// </summary>
	public class SidebarForm : Form {
		/// <summary>
		/// Win32 menu state bits that QueryMenu uses to read each entry back by position.
		/// </summary>
		private const uint MF_GRAYED = 0x0001, MF_CHECKED = 0x0008, MF_BYPOSITION = 0x0400, MF_SEPARATOR = 0x0800, MFS_DEFAULT = 0x1000;

		[DllImport("user32.dll")]
		private static extern IntPtr CreatePopupMenu();
		[DllImport("user32.dll")]
		private static extern bool DestroyMenu(IntPtr hMenu);
		[DllImport("user32.dll")]
		private static extern int GetMenuItemCount(IntPtr hMenu);
		[DllImport("user32.dll")]
		private static extern uint GetMenuItemID(IntPtr hMenu, int nPos);
		[DllImport("user32.dll")]
		private static extern uint GetMenuState(IntPtr hMenu, uint uId, uint uFlags);
		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		private static extern int GetMenuString(IntPtr hMenu, uint uIDItem, StringBuilder lpString, int nMaxCount, uint uFlag);

		private QuickLaunchPlugin plugin;
		private string settingsFile;
		private Label titleLabel = new Label();
		private Button prevButton = new Button();
		private Button nextButton = new Button();
		private Panel itemsPanel = new Panel();
		private Label detailsTitle = new Label();
		private Panel detailsPanel = new Panel();
		private ToolTip toolTip = new ToolTip();
		/// <summary>
		/// Delays a single click by the system double-click time. clickedItem keeps the row's item
		/// until the tick.
		/// </summary>
		private Timer clickTimer = new Timer();
		private QuickLaunchContentItem clickedItem;

		/// <summary>
		/// Builds the layout and stores the plug-in but calls nothing on it. Start, run on Load,
		/// makes the first calls.
		/// </summary>
		public SidebarForm(QuickLaunchPlugin plugin, string settingsFile){
			this.plugin = plugin;
			this.settingsFile = settingsFile;
			Text = "Sidebar";
			ClientSize = new Size(260, 560);

			Panel top = new Panel();
			top.Dock = DockStyle.Top;
			top.Height = 28;
			titleLabel.SetBounds(4, 6, 120, 18);
			titleLabel.Font = new Font(Font, FontStyle.Bold);
			// A right click on the title opens the plug-in's own menu, which needs the plug-in to
			// implement IContextMenu.
			titleLabel.MouseUp += delegate(object sender, MouseEventArgs e){
				if (e.Button == MouseButtons.Right){
					ShowMenu((IContextMenu) plugin, titleLabel, e.Location);
				}
			};
			prevButton.Text = "<";
			prevButton.SetBounds(124, 2, 24, 24);
			// Prev and Next send the destination-selector commands. ShowItems shows these buttons
			// only when the plug-in's flags report a selector.
			prevButton.Click += delegate { Call(delegate { plugin.OnCommand(GoogleDesktopDisplayPluginCommand.GoogleDesktopDisplayPluginCommandPrev); }); };
			nextButton.Text = ">";
			nextButton.SetBounds(150, 2, 24, 24);
			nextButton.Click += delegate { Call(delegate { plugin.OnCommand(GoogleDesktopDisplayPluginCommand.GoogleDesktopDisplayPluginCommandNext); }); };
			Button options = new Button();
			options.Text = "Options";
			options.SetBounds(180, 2, 76, 24);
			// Options goes through Call too, so an exception from the settings page shows in the
			// details area instead of escaping the click handler.
			options.Click += delegate { Call(ShowOptions); };
			top.Controls.AddRange(new Control[] { titleLabel, prevButton, nextButton, options });

			itemsPanel.Dock = DockStyle.Fill;
			itemsPanel.AutoScroll = true;
			itemsPanel.BackColor = Color.White;

			Panel details = new Panel();
			details.Dock = DockStyle.Bottom;
			details.Height = 220;
			detailsTitle.Dock = DockStyle.Top;
			detailsTitle.Font = new Font(Font, FontStyle.Bold);
			detailsPanel.Dock = DockStyle.Fill;
			details.Controls.Add(detailsPanel);
			details.Controls.Add(detailsTitle);

			// The add order matters for docking: the control added last docks first. Top and
			// details claim their edges, and itemsPanel fills what is left.
			Controls.Add(itemsPanel);
			Controls.Add(details);
			Controls.Add(top);

			// A click waits for the double-click time, so that a double click only opens the item.
			clickTimer.Interval = SystemInformation.DoubleClickTime;
			// The timer is stopped so it fires once. The details are for the item of the most
			// recent single click.
			clickTimer.Tick += delegate {
				clickTimer.Stop();
				Call(delegate { ShowDetails(clickedItem); });
			};
			// Settings are saved when the window closes, and only if the plug-in reports a change.
			FormClosing += delegate { SaveSettings(); };
		}

		/// <summary>
		/// Gives the plug-in its site and window size, as the sidebar does when it shows the panel.
		/// </summary>
		public void Start(){
			// SetSite goes first so the plug-in has its site. Call then lists the items for the
			// first time.
			Call(delegate { plugin.SetSite(new Site()); });
			// From here on, each resize of the items area is reported to the plug-in, and Call
			// sets the new size just before that report.
			itemsPanel.Resize += delegate {
				Call(delegate { plugin.OnDisplayStateChange(GoogleDesktopDisplayTileDisplayState.GoogleDesktopDisplayTileDisplayStateResized); });
			};
		}

		/// <summary>
		/// Copies the items area's client size into the plug-in before every call made through
		/// Call. This keeps the plug-in working with the current size of the area where the rows
		/// are drawn.
		/// </summary>
		private void SetWindowSize(){
			plugin.window_width = itemsPanel.ClientSize.Width;
			plugin.window_height = itemsPanel.ClientSize.Height;
		}

		/// <summary>
		/// Runs one call into the plug-in. A failure is shown the way the host reports a failed
		/// call; either way the items are listed again.
		/// </summary>
		private void Call(MethodInvoker call){
			try{
				SetWindowSize();
				call();
			}catch(Exception e){
				// Only the exception's type name and message are shown, in the details area; the
				// exception isn't rethrown.
				ShowText("Error", e.GetType().Name + ": " + e.Message);
			}
			// Runs after a failure too, so the rows always show the plug-in's state after the
			// call.
			ShowItems();
		}

		/// <summary>
		/// Rebuilds all rows from content_items. The old rows are dropped, and each new one is
		/// placed at the rectangle its item carries, in the items area's coordinates.
		/// </summary>
		private void ShowItems(){
			titleLabel.Text = plugin.title;
			bool selector = (plugin.plugin_flags & GoogleDesktopDisplayPluginFlags.GoogleDesktopDisplayPluginFlagsHasDestinationSelector) != 0;
			prevButton.Visible = selector;
			nextButton.Visible = selector;
			itemsPanel.SuspendLayout();
			itemsPanel.Controls.Clear();
			int shown = 0;
			foreach (object o in plugin.content_items){
				// The counter is tested before it is raised. With max_content_items at 3, items 0
				// to 2 are shown and the fourth ends the loop; a limit of 0 or less shows none.
				if (shown++ >= plugin.max_content_items){
					break;
				}
				QuickLaunchContentItem item = (QuickLaunchContentItem) o;
				Label row = new Label();
				// An empty heading falls back to the tooltip text.
				row.Text = item.heading.Length > 0 ? item.heading : item.tooltip;
				row.Bounds = Rectangle.FromLTRB(item.rect.left, item.rect.top, item.rect.right, item.rect.bottom);
				row.BorderStyle = BorderStyle.FixedSingle;
				row.TextAlign = ContentAlignment.MiddleLeft;
				// Static items are disabled, which also keeps the right-click handler below from
				// opening their menu.
				row.Enabled = (item.flags & GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsStatic) == 0;
				toolTip.SetToolTip(row, item.tooltip);
				// A left click only starts the timer. If a double click follows in time, its
				// handler stops the timer and the details never appear.
				row.MouseClick += delegate(object sender, MouseEventArgs e){
					if (e.Button == MouseButtons.Left){
						clickedItem = item;
						clickTimer.Start();
					}
				};
				row.MouseDoubleClick += delegate(object sender, MouseEventArgs e){
					if (e.Button == MouseButtons.Left){
						clickTimer.Stop();
						// Opening goes through Call, so the rows are rebuilt after the item acts.
						Call(item.OpenItem);
					}
				};
				row.MouseUp += delegate(object sender, MouseEventArgs e){
					if (e.Button == MouseButtons.Right && row.Enabled){
						ShowMenu(item, row, e.Location);
					}
				};
				itemsPanel.Controls.Add(row);
			}
			itemsPanel.ResumeLayout();
		}

		/// <summary>
		/// When OnDetailsView returns true, nothing changes here. Otherwise a details helper is
		/// shown as text and a Control is shown as it is; any other object is ignored.
		/// </summary>
		private void ShowDetails(QuickLaunchContentItem item){
			string title;
			GoogleDesktopDisplayDetailsViewFlags flags;
			object details;
			if (item.OnDetailsView(out title, out flags, out details)){
				return;
			}
			GoogleDesktopDisplayDetailsViewHelperClass content = details as GoogleDesktopDisplayDetailsViewHelperClass;
			if (content != null){
				ShowText(title, content.text);
			}else if (details is Control){
				ShowControl(title, (Control) details);
			}
		}

		private void ShowText(string title, string text){
			TextBox box = new TextBox();
			box.Multiline = true;
			box.ReadOnly = true;
			box.ScrollBars = ScrollBars.Both;
			// Line ends are first folded to LF, then every LF becomes CRLF. A text with LF, CRLF
			// or a mix of both ends up with CRLF throughout, which a multiline TextBox needs to
			// break lines.
			box.Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
			ShowControl(title, box);
		}

		private void ShowControl(string title, Control control){
			detailsTitle.Text = title;
			detailsPanel.Controls.Clear();
			control.Dock = DockStyle.Fill;
			detailsPanel.Controls.Add(control);
		}

		/// <summary>
		/// Asks for the entries of a menu made with user32 and reads them back; each entry's Tag is
		/// its verb, its id less idCmdFirst. A separator reads "-".
		/// </summary>
		public static List<MenuItem> QueryMenu(IContextMenu handler){
			// Command ids start at 1, so id 1 maps to verb 0 and id 4 to verb 3. 0x7FFF is the
			// highest id the handler may use.
			const int idCmdFirst = 1;
			List<MenuItem> entries = new List<MenuItem>();
			IntPtr hMenu = CreatePopupMenu();
			try{
				// The menu handle is passed as a 32-bit value, as the interface declares it.
				handler.QueryContextMenu((uint) hMenu.ToInt64(), 0, idCmdFirst, 0x7FFF, 0);
				for (int i = 0; i < GetMenuItemCount(hMenu); i++){
					uint state = GetMenuState(hMenu, (uint) i, MF_BYPOSITION);
					StringBuilder text = new StringBuilder(256);
					// Up to 256 characters of text are read. A separator's text is replaced by
					// "-", which a MenuItem shows as a separator line.
					GetMenuString(hMenu, (uint) i, text, text.Capacity, MF_BYPOSITION);
					MenuItem entry = new MenuItem((state & MF_SEPARATOR) != 0 ? "-" : text.ToString());
					entry.Enabled = (state & MF_GRAYED) == 0;
					entry.Checked = (state & MF_CHECKED) != 0;
					entry.DefaultItem = (state & MFS_DEFAULT) != 0;
					// Separators added by MenuHelper have id 0 and so get a Tag of -1. They can't
					// be clicked, so that value is never sent.
					entry.Tag = (int) GetMenuItemID(hMenu, i) - idCmdFirst;
					entries.Add(entry);
				}
			}finally{
				// Destroyed in finally, so the native menu is freed even when the handler throws.
				// The MenuItems keep only its text and state.
				DestroyMenu(hMenu);
			}
			return entries;
		}

		/// <summary>
		/// The menu is built anew from the handler each time it opens, so it reflects the current
		/// state. A menu with no entries isn't shown.
		/// </summary>
		private void ShowMenu(IContextMenu handler, Control control, Point at){
			ContextMenu menu = new ContextMenu();
			foreach (MenuItem entry in QueryMenu(handler)){
				// Read into a local per entry so that each click delegate keeps its own verb.
				int verb = (int) entry.Tag;
				entry.Click += delegate { Call(delegate { InvokeCommand(handler, verb); }); };
				menu.MenuItems.Add(entry);
			}
			if (menu.MenuItems.Count > 0){
				menu.Show(control, at);
			}
		}

		/// <summary>
		/// Hands the chosen entry to the handler as an INVOKECOMMANDINFO.
		/// </summary>
		public static void InvokeCommand(IContextMenu handler, int verb){
			ShellExt.INVOKECOMMANDINFO info = new ShellExt.INVOKECOMMANDINFO();
			info.cbSize = Marshal.SizeOf(info);
			info.verb = verb;
			IntPtr pici = Marshal.AllocHGlobal(info.cbSize);
			try{
				Marshal.StructureToPtr(info, pici, false);
				handler.InvokeCommand(pici);
			}finally{
				// Freed in finally whether or not the handler throws.
				Marshal.FreeHGlobal(pici);
			}
		}

		/// <summary>
		/// Shows the settings page that GetPages names in a frame with OK and Cancel.
		/// </summary>
		private void ShowOptions(){
			CAUUID pages = new CAUUID();
			// Only the first page GetPages returns is used. Its GUID array is task memory, freed
			// here once the first GUID has been read.
			plugin.GetPages(ref pages);
			Guid pageGuid = (Guid) Marshal.PtrToStructure(pages.pElems, typeof(Guid));
			Marshal.FreeCoTaskMem(pages.pElems);
			// The page class is found by matching its Guid among the plug-in assembly's types, so
			// no COM registration is needed. With no match, pageType is null, CreateInstance
			// throws, and Call reports the error.
			Type pageType = Array.Find(typeof(QuickLaunchPlugin).Assembly.GetTypes(), delegate(Type t) { return t.GUID == pageGuid; });
			IPropertyPage page = (IPropertyPage) Activator.CreateInstance(pageType);
			// SetObjects runs before Activate, because that is where the page fills its controls
			// from the plug-in.
			page.SetObjects(1, new object[] { plugin });
			using (Form frame = new Form()){
				frame.ClientSize = new Size(370, 372);
				frame.FormBorderStyle = FormBorderStyle.FixedDialog;
				Button ok = new Button();
				ok.Text = "OK";
				ok.DialogResult = DialogResult.OK;
				ok.SetBounds(206, 342, 75, 24);
				Button cancel = new Button();
				cancel.Text = "Cancel";
				cancel.DialogResult = DialogResult.Cancel;
				cancel.SetBounds(288, 342, 75, 24);
				frame.Controls.AddRange(new Control[] { ok, cancel });
				frame.AcceptButton = ok;
				frame.CancelButton = cancel;
				// The page gets the frame's area above the buttons, 360 by 330, which is its own
				// size.
				tagRECT rect = new tagRECT();
				rect.left = 5;
				rect.top = 5;
				rect.right = 365;
				rect.bottom = 335;
				page.Activate(frame.Handle, ref rect, true);
				// The caption is the page's Text, which SetObjects set from the language.
				frame.Text = ((Control) page).Text;
				// Apply runs only on OK. Deactivate runs either way and takes the page out before
				// the frame is disposed.
				if (frame.ShowDialog(this) == DialogResult.OK){
					page.Apply();
				}
				page.Deactivate();
			}
		}

		private void SaveSettings(){
			// S_OK (0): changed since the last save.
			if (plugin.IsDirty() == 0){
				// FileMode.Create replaces any earlier file, and true clears the plug-in's changed
				// state after the save.
				using (FileStream file = new FileStream(settingsFile, FileMode.Create)){
					plugin.Save(new FileStreamAdapter(file), true);
				}
			}
		}
	}

	public class Program {
		[STAThread]
		public static int Main(string[] args){
			// The settings file lives in the executable's folder.
			string home = AppDomain.CurrentDomain.BaseDirectory;
			string settingsFile = Path.Combine(home, "QuickLaunch.settings");
			// With no saved settings a root folder argument is required, and exit code 2 reports
			// that it is missing.
			if (args.Length == 0 && !File.Exists(settingsFile)){
				Console.Error.WriteLine("usage: Sidebar.exe [root folder]   (a root folder is needed until settings are saved)");
				return 2;
			}
			// What the installer and the sidebar record: the plug-in's folder and the sidebar's
			// resource DLL, whose name ends in the language of its texts.
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\DalriVio\\QuickLaunch Panel")){
				// The trailing separator is trimmed so the stored folder path doesn't end in a
				// backslash.
				key.SetValue("InstallPath", home.TrimEnd(Path.DirectorySeparatorChar));
			}
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Google\\Google Desktop")){
				// With an English UI culture the name becomes GoogleDesktopResources_en.dll.
				key.SetValue("ResourceDLL", "GoogleDesktopResources_" + CultureInfo.CurrentUICulture.TwoLetterISOLanguageName + ".dll");
			}

			QuickLaunchPlugin plugin = new QuickLaunchPlugin();
			// Saved settings are loaded when the file exists; otherwise the plug-in starts with
			// InitNew.
			if (File.Exists(settingsFile)){
				using (FileStream file = File.OpenRead(settingsFile)){
					plugin.Load(new FileStreamAdapter(file));
				}
			}else{
				plugin.InitNew();
			}
			// A root folder from the command line is made absolute and passed to the plug-in as
			// its root list, after any settings were loaded.
			if (args.Length > 0){
				plugin.put_rootDirs(new object[] { Path.GetFullPath(args[0]) });
			}

			Application.EnableVisualStyles();
			SidebarForm form = new SidebarForm(plugin, settingsFile);
			// Start waits for Load, so the form's handle and layout exist before the plug-in's
			// first call and before the first resize is reported.
			form.Load += delegate { form.Start(); };
			Application.Run(form);
			return 0;
		}
	}
}
