/*
 * Lists the files and folders of a chosen root directory as Google Desktop sidebar content items,
 * one page at a time, and lets the user switch roots and views, paste a cut or copied item, or
 * drop files into the shown folder. The host creates the object, calls InitNew or Load (both end
 * in Initialize), then SetSite. SetSite starts the refreshDir, ClearAndAddFreshItems, ChangeItems
 * chain, which reads a directory listing and places items through getDisplayRect. These steps
 * share currentDir, curDir, elements, folderStartIndex and displayStyle. xPos, yPos and
 * currentItem form a layout cursor that ChangeItems resets before placing items. Save and Load
 * keep the settings in a versioned binary record.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GoogleDesktopDisplayLib;
using GoogleDesktopAPILib;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace QuickLaunchSidebarPanel{
/// <summary>
/// The COM class id here and the braced string in controlGuid are written separately, but
/// registration and unregistration pass controlGuid to the Google Desktop registrar, so the two
/// must stay the same id.
/// </summary>
[GuidAttribute("602E62D5-B500-485f-9E36-32AFA78E26B0")] 
public class QuickLaunchPlugin :
													 GoogleDesktopDisplayPluginHelperClass, 
													 IGoogleDesktopDisplayPluginHandler, 
													 ISpecifyPropertyPages, 
													 IObjectWithSite, 
													 IPersistStreamInit,
													 IOleDropTarget, 
													 IContextMenu

{

	#region Variablen
		
			/// <summary>
			/// Braced form of the class id, handed to the Google Desktop registrar by
			/// RegisterFunction and UnregisterFunction.
			/// </summary>
			private static string controlGuid = "{602E62D5-B500-485f-9E36-32AFA78E26B0}";
			private static string pluginName = "Quick Launch";
			private static string pluginDescription = "Quick Access to often used Applications";
			private static string pluginVersion = "2.6";

			/// <summary>
			/// Written first by Save; Load falls back to LoadDefaultData when the stored number
			/// differs, so any change to the field order in Save needs a new value here.
			/// </summary>
			private const int dataVersion = 5;
	
			/// <summary>
			/// Operation codes for contextSetObject: opPaste carries out the pending operation, any
			/// other code is stored with its object until a paste; opOpen is the idle state left
			/// after a cut has been pasted.
			/// </summary>
			public const int opOpen = 0;
			public const int opNewRoot = 1;

			public const int opCut = 2;
			public const int opCopy = 3;
			public const int opPaste = 4;
			public const int opRecycle = 5;
			public const int opDelete = 6;
			public const int opRename = 7;
			public const int opProperty = 8;

			/// <summary>
			/// Display styles, stored per root in dirViews. ChangeItems picks a cell size for each,
			/// getDisplayRect lays out list, tiles and thumb as full-width rows, and context menu
			/// verbs 3 to 7 switch between them.
			/// </summary>
			public const int displayList = 0;
			public const int displayIcons = 1;
			public const int displaySymbols = 2;
			public const int displayTiles = 3;
			public const int displayThumb = 4;

			/// <summary>
			/// The standard COM interface id of IDataObject, used with Marshal.QueryInterface in
			/// OleDragEnter and OleDrop.
			/// </summary>
			private const string guidForIDataObject = "0000010E-0000-0000-C000-000000000046";

			private string aboutStr;
			private string rootDir;
			private string currentDir;

			/// <summary>
			/// Semicolon-separated extensions; knownTextFile searches this text as a plain
			/// substring.
			/// </summary>
			private string knownTextExtensions;
			/// <summary>
			/// Pending clipboard operation and the content item it applies to, set by
			/// contextSetObject and consumed by a later paste.
			/// </summary>
			private int contextOperation;
			private object contextObject;

			private int displayStyle = displayList;
			/// <summary>
			/// Raw index into elements where the shown page starts; it counts hidden and system
			/// entries too, so it is not a count of visible items.
			/// </summary>
			private int folderStartIndex = 0;
			/// <summary>
			/// currentItem, xPos and yPos are the layout cursor advanced by getDisplayRect;
			/// ChangeItems sets them back before each rebuild.
			/// </summary>
			private int currentItem = 0;
			/// <summary>
			/// itemsInRow, maxRows and maxItems are derived in ChangeItems from the window size and
			/// displayStyle.
			/// </summary>
			private int itemsInRow = 0;
			private int maxRows = 0;
			private int maxItems = 0;
			private int xPos = 0;
			private int yPos = 0;
			private int iconWidth = 20;
			private int iconHeight = 20;


			private	GoogleDesktopDisplayContentItemLayout contentLayout;
			public QuickLaunchLanguage lang;

			/// <summary>
			/// Snapshot of the current directory and its listing, taken by refreshDir and read by
			/// ChangeItems; a rebuild shows this snapshot, not a fresh listing.
			/// </summary>
			private System.IO.DirectoryInfo curDir = null;
			private System.IO.FileSystemInfo[] elements;
			/// <summary>
			/// Root paths as objects whose ToString is the path; dirViews holds the display style
			/// of each root at the same index, and rootIdx selects the active pair. Save writes one
			/// count for both, so their lengths must stay equal.
			/// </summary>
			private object [] rootDirs;
			private int [] dirViews;
			private int rootIdx = 0;
			/// <summary>
			/// Set whenever the root or directory changes, reported by IsDirty, and cleared only by
			/// Save when clearDirty is true.
			/// </summary>
			private bool isDirty;
			private bool rootAfterLaunch;
			private bool singleClickLaunch;
			private bool previewKnownFiles;
			private bool iconOnLeft;
			private bool useContextMenu;

			private IGoogleDesktopDisplaySite displaySite;
			public stdole.IPicture iconParent;
			public stdole.IPicture iconFolderSmall;
			public stdole.IPicture iconFolderLarge;
			public stdole.IPicture iconForward;
			public stdole.IPicture iconForwardDisabled;
			public stdole.IPicture iconBackward;
			public stdole.IPicture iconBackwardDisabled;

			/// <summary>
			/// Data object captured in OleDragEnter and used again in OleDrop; the drop resets both
			/// fields afterwards.
			/// </summary>
			private System.Windows.Forms.DataObject dataObject;
			private IntPtr dataObjectPtr;

			/// <summary>
			/// Decided once in OleDragEnter from the dragged data; OleDragOver only sets an effect
			/// while it is true.
			/// </summary>
			private bool acceptDrop = false;

#endregion

		public QuickLaunchPlugin() : base()
		{
			// Sets in-memory defaults: one root, the Programs folder, in icon view.
			// LoadDefaultData or Load replace them when the host restores the plugin, so these
			// values matter mainly for InitNew.
			Log.newLog();
			Log.Debug("Called Constructor");
			try{
				rootDir = Environment.GetFolderPath(Environment.SpecialFolder.Programs) ;
				currentDir = Environment.GetFolderPath(Environment.SpecialFolder.Programs) ;
				rootAfterLaunch = true;
				singleClickLaunch = true;
				iconOnLeft = true;
				useContextMenu = false;
				rootDirs = new object[1];
				rootDirs[0] = rootDir;
				dirViews = new int[1];
				dirViews[0] = displayIcons;
				displayStyle = displayIcons;
				contextObject = null;
				contextOperation = opOpen;
				knownTextExtensions = ".txt;.log;.cfg;";
				// Inherited limit on the number of content items, raised to 250.
				max_content_items = 250;
				lang = new  QuickLaunchLanguage();
				// The about text is only assembled here; Initialize hands it to the host through
				// about_text.
				aboutStr = pluginName+ " " + pluginVersion + "\r\n" + pluginDescription + "\r\n\r\n";
				aboutStr += "© 2005-2006 Sample Studio\r\n";
				aboutStr += "Created by Alex Sample\r\n\r\n";
				aboutStr += "Updates and Information available on \r\n";
				aboutStr += "http://www.sample-studio.example/quicklaunchpanel/\r\n\r\n";
				aboutStr += "Translations \r\nGerman by Alex Sample\r\n" ;
				aboutStr += "English by Alex Sample\r\n";
				aboutStr += "French by Chris Doe\r\n";
				aboutStr += "Russian by Sam Roe\r\n";
				aboutStr += "Finnish by Kim Poe\r\n";
				aboutStr += "Polish by Lee Moe\r\n";
				aboutStr += "Dutch by Pat Loe\r\n" ;
				aboutStr += "Hungarian by Dana Hoe\r\n" ;
				aboutStr += "Norwegian by Robin Toe\r\n" ;
                aboutStr += "Portuguese by Jo Voe\r\n";
                aboutStr += "Japanese by Kai Zoe\r\n";
                aboutStr += "Italian by Max Boe\r\n\r\n";
				aboutStr += "Thank you very much for your contribution";

			}catch(Exception e){
				Log.Error(e.Message);
			}

			Log.Debug("Executed Constructor");
		}

		
		///EINE FUNKTION WIE CONSTRUCTOR; ALS ERSATZ FÜR INOITNEW
		private void Initialize()
		{
			Log.Debug("Called Initialize()");
			// The layout assigned to every item that ChangeItems creates.
			contentLayout = GoogleDesktopDisplayContentItemLayout.GoogleDesktopContentItemLayoutDefault;

		

			isDirty = false;

			Bitmap iconS = null;
			Bitmap iconL = null;

			// Panel and navigation icons come from embedded resources at 16 or 32 pixels. If one
			// load throws, the icons after it in this block stay null and only the message is
			// logged.
			try{
				iconS = new Bitmap(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuickLaunchSidebarPanel.iconSmall.gif"));
				iconL = new Bitmap(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuickLaunchSidebarPanel.iconLarge.gif"));
				iconParent = ImageConverter.ImageToIpicture(new System.Drawing.Icon(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuickLaunchSidebarPanel.GoUp.ico"),16,16).ToBitmap());
				iconFolderSmall = ImageConverter.ImageToIpicture(new System.Drawing.Icon(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuickLaunchSidebarPanel.folderIcon.ico"),16,16).ToBitmap());
				iconFolderLarge = ImageConverter.ImageToIpicture(new System.Drawing.Icon(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuickLaunchSidebarPanel.folderIcon.ico"),32,32).ToBitmap());
				iconBackward = ImageConverter.ImageToIpicture(new System.Drawing.Icon(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuickLaunchSidebarPanel.GoBack.ico"),16,16).ToBitmap());
				iconBackwardDisabled = ImageConverter.ImageToIpicture(new System.Drawing.Icon(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuickLaunchSidebarPanel.GoBackDisabled.ico"),16,16).ToBitmap());
				iconForward = ImageConverter.ImageToIpicture(new System.Drawing.Icon(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuickLaunchSidebarPanel.GoForward.ico"),16,16).ToBitmap());
				iconForwardDisabled = ImageConverter.ImageToIpicture(new System.Drawing.Icon(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuickLaunchSidebarPanel.GoForwardDisabled.ico"),16,16).ToBitmap());
			}catch(Exception e){
				Log.Error(e.Message);
			}

			// The two bitmaps are converted for SetIcons and then disposed. An exception anywhere
			// in this block is logged and skips the rest of it, including UpdateTitle.
			try{
				this.about_text = aboutStr;
				SetIcons(ImageConverter.ImageToIpicture(iconS),ImageConverter.ImageToIpicture(iconL));
				iconS.Dispose();
				iconL.Dispose();
				UpdateTitle();
			}catch(Exception e){
				Log.Error(e.Message);
			}
			Log.Debug("Executed Initialize()");
		}

		/// <summary>
		/// Both branches set title to pluginName, so the shown title does not depend on currentDir.
		/// </summary>
		private void UpdateTitle(){
			Log.Debug("Called UpdateTitle");
			try{
				DirectoryInfo dir = new DirectoryInfo(currentDir);
				title = pluginName;
			}catch{
				title = pluginName;
			}
			Log.Debug("Executed UpdateTitle()");
		}


		// NACH RefreshDir, SetItems : ÄNDERT EINTRÄGE DER KATEGORIE
		//ALIAS CLEANUP
		private void ClearAndAddFreshItems()
		{
			Log.Debug("Called ClearAndAddFreshItems");
			try{
				// With more than one root the destination selector flag is set, which lets the
				// host send Next and Prev commands; OnCommand answers them by cycling rootDirs.
				if (rootDirs.Length > 1){
					SetFlags(GoogleDesktopDisplayPluginFlags.GoogleDesktopDisplayPluginFlagsHasDestinationSelector,
												GoogleDesktopDisplayContentFlags.GoogleDesktopDisplayContentFlagsShowTitle |
												GoogleDesktopDisplayContentFlags.GoogleDesktopDisplayContentFlagsTile    |
												GoogleDesktopDisplayContentFlags.GoogleDesktopDisplayContentFlagsThinkBar);
				}else{
					SetFlags(GoogleDesktopDisplayPluginFlags.GoogleDesktopDisplayPluginFlagsNone,
												GoogleDesktopDisplayContentFlags.GoogleDesktopDisplayContentFlagsShowTitle |
												GoogleDesktopDisplayContentFlags.GoogleDesktopDisplayContentFlagsTile    |
												GoogleDesktopDisplayContentFlags.GoogleDesktopDisplayContentFlagsThinkBar);
				}
				// Every item is removed before ChangeItems adds the new ones, so items from two
				// listings never appear together.
				RemoveAllContentItems();
				ChangeItems();
			}catch(Exception e){
				Log.Error("Crash in ClearAndAddFreshItems with reason: "+e.Message);
			}
			Log.Debug("Executed ClearAndAddFreshItems()");
		}

		private void StartShowingContent()
		{
			Log.Debug("Called StartShowingContent");
			// Lists currentDir from its first entry and rebuilds the items.
			refreshDir();
			Log.Debug("Executed StartShowingContent()");
		}

		
		//  HIDE  
		private void StopShowingContent()
		{
			Log.Debug("Called StopShowingContent");
			// Clears the panel when the host withdraws the site; the listing fields are left as
			// they are.
			RemoveAllContentItems();
		}
		

#region PluginImplementation

				#region Public
					public string getPluginName(){
							return pluginName;
					}


					/// <summary>
					/// For any op other than paste, o and op are stored as the pending operation.
					/// On paste, o is the target item: the destination is the target's parent
					/// folder plus the pending item's name. Example: pending C:\A\x.txt, target
					/// C:\B\y.lnk, gives C:\B\x.txt. A null target returns without any change.
					/// </summary>
					public void contextSetObject(object o, int op){
						if (op == opPaste){
							if (o == null){
								return;
							}
							// The pending source may be a folder or a file: a DirectoryInfo is
							// tried first, and a FileInfo is used when no folder of that name
							// exists.
							System.IO.FileSystemInfo sOrig = new DirectoryInfo((contextObject as QuickLaunchContentItem).source);
							if (!sOrig.Exists){
								sOrig = new FileInfo((contextObject as QuickLaunchContentItem).source);
							}

							System.IO.DirectoryInfo sNeu = new DirectoryInfo((o as QuickLaunchContentItem).source);
							string quelle = sOrig.FullName;
							string dest = sNeu.Parent.FullName + System.IO.Path.DirectorySeparatorChar + sOrig.Name;

							// A copy overwrites an existing destination and leaves the pending
							// operation set, so the same item can be pasted again.
							if (contextOperation == opCopy){
								if (sOrig is System.IO.DirectoryInfo){
									Utility.IO.Filesystem.CopyDirectory(quelle,dest,true);
								}else if (sOrig is System.IO.FileInfo){
									System.IO.File.Copy(quelle,dest,true);
								}
							}else if (contextOperation == opCut){
								// Cutting an item onto its own path shows an error and copies
								// nothing, but the pending operation is still cleared below.
								if (quelle.Equals(dest)){
									MessageBox.Show(lang.plugin_movedir,this.getPluginName(),MessageBoxButtons.OK,MessageBoxIcon.Error);
								}else if (sOrig is System.IO.DirectoryInfo){
									Utility.IO.Filesystem.CopyDirectory(quelle,dest,true);
									((System.IO.DirectoryInfo) sOrig).Delete(true);
								}else if (sOrig is System.IO.FileInfo){
									// Like a copy, a moved file replaces one of its name.
									System.IO.File.Copy(quelle,dest,true);
									sOrig.Delete();
								}
								// A cut is pasted only once; the pending state goes back to idle
								// after it.
								contextObject = null;
								contextOperation = opOpen;
							}
							//:NAVIGIEREN ZU FOLDER or RE-RENDER
							refreshDir(currentDir);
						}else{
							contextObject = o;
							contextOperation = op;
						}
					}

					public object contextGetObject(){
						return contextObject;
					}

					/// <summary>
					/// Grows rootDirs and dirViews by one, copying the old entries. The new root
					/// gets icon view and becomes current. Example: with two roots, both arrays
					/// become length 3 and rootIdx becomes 2.
					/// </summary>
					public void addRootDir(string dir){
						object [] r = new object[rootDirs.Length+1];
						for (int i = 0; i < rootDirs.Length; i++){
							r[i]=rootDirs[i];
						}
						rootIdx = r.Length -1;
						r[rootIdx] = dir;
						rootDirs=r;
						int [] views = new int[r.Length];
						// Copies up to the shorter length; a slot with no old view keeps 0, which
						// is displayList.
						for (int i = 0; i < dirViews.Length && i < views.Length; i++){
							views[i]=dirViews[i];
						}
						views[rootIdx] = displayIcons;
						dirViews=views;
						put_rootDir(rootIdx);
					}


					/// <summary>
					/// Replaces all roots, resets every view to icons and selects the first root.
					/// An empty array makes put_rootDir throw on index 0.
					/// </summary>
					public void put_rootDirs(object[] val){
						rootDirs = val;
						dirViews = new int[rootDirs.Length];
						for (int i = 0; i < dirViews.Length; i++){
							dirViews[i] = displayIcons;
						}
						rootIdx = 0;
						put_rootDir(rootIdx);
						// put_rootDir has already rebuilt the items through refreshDir; this call
						// rebuilds them once more from the same listing.
						ClearAndAddFreshItems();
					}

					/// <summary>
					/// Sets the root without touching rootIdx or displayStyle. The trailing
					/// backslash is the same form put_rootDir(int) and Load give rootDir, and
					/// ChangeItems compares rootDir with curDir.FullName to decide whether a parent
					/// item is shown.
					/// </summary>
					public void put_rootDir(string val){
						rootDir = val;
						if (!rootDir.EndsWith("\\")){
							rootDir += "\\";
						}
						currentDir = rootDir;
						isDirty = true;
						this.refreshDir();
					}

					/// <summary>
					/// Selects a root by index and restores the view saved for it; an index outside
					/// rootDirs throws.
					/// </summary>
					public void put_rootDir(int val)
					{
						rootIdx = val;
						rootDir = rootDirs[val].ToString();
						if (!rootDir.EndsWith("\\")){
							rootDir += "\\";
						}
						displayStyle = dirViews[rootIdx];
						currentDir = rootDir;
						isDirty = true;
						refreshDir();
					}

					public void refreshDir(){
						refreshDir(currentDir, 0);
					}

					public void refreshDir(string dir){
						refreshDir(dir, 0);
					}

					/// <summary>
					/// Fields are updated before the listing is read. If GetFileSystemInfos throws,
					/// for a missing or denied folder, the exception reaches the caller and the old
					/// items stay on screen.
					/// </summary>
					public void refreshDir(string dir, int startIdx){
						Log.Debug("Called RefreshDir");
						currentDir = dir;
						isDirty = true;
						UpdateTitle();
						
							// Callers pass a start taken from the "path?index" source of a LESS or
							// MORE item, or 0 for a new directory.
							folderStartIndex = startIdx;
						curDir = new DirectoryInfo(currentDir);
						elements = curDir.GetFileSystemInfos();
						ClearAndAddFreshItems();
						Log.Debug("Executed RefreshDir");
					}

					public object[] get_rootDirs()
					{
						return rootDirs;
					}

					public string get_rootDir()
					{
						return rootDir;
					}

					public void put_rootAfterLaunch(bool val)
					{
						rootAfterLaunch=val;
					}
					public bool get_rootAfterLaunch()
					{
						return rootAfterLaunch;
					}

					public void put_singleClickLaunch(bool val)
					{
						singleClickLaunch=val;
					}
					public bool get_singleClickLaunch()
					{
						return singleClickLaunch;
					}

					public void put_previewKnownFiles(bool val)
					{
						previewKnownFiles=val;
					}
					public bool get_previewKnownFiles()
					{
						return previewKnownFiles;
					}

					public void put_textExtensions(string val){
						knownTextExtensions = val;
					}
					public string get_textExtensions()
					{
						return knownTextExtensions;
					}

					public void put_iconOnLeft(bool val)
					{
						iconOnLeft=val;
					}

					public bool get_iconOnLeft()
					{
						return iconOnLeft;
					}

					public int get_displayStyle()
					{
						return displayStyle;
					}

					public void put_contextMenu(bool val){
						useContextMenu = val;
					}

					public bool get_contextMenu(){
						return useContextMenu;
					}
				#endregion

				#region Private

					/// <summary>
					/// Compares the lowercased extension with a fixed set; the leading dot is
					/// required, so "gif" returns false.
					/// </summary>
					public bool knownGraphicsFile(string ext){
						switch(ext.ToLower())
						{
							case ".gif": return true;
							case ".jpg": return true;
							case ".jpeg": return true;
							case ".bmp": return true;
							case ".png": return true;
							case ".emf": return true;
							case ".wmf": return true;
							case ".tif": return true;
							case ".ico": return true;
						}
						return false;
					}

					public bool knownTextFile(string ext){
						// A substring test on the lowercased list: ".tx" matches ".txt", and an
						// empty extension returns true because IndexOf of "" is 0.
						return knownTextExtensions.ToLower().IndexOf(ext.ToLower())>-1;
					}


			
		private void ChangeItems()
        {   
			int totalNumberOfItems = 0;
			int numberDisplayable = 0;
			int numberDisplayed = 0;
						
			// Restarts the layout cursor; xPos and yPos are reset after the size switch below.
			currentItem = 0;

			// No listing yet, for example before the first refreshDir, means nothing is added.
			if (curDir == null){
				return;
			}

			// Items are added through the helper interface that this object implements.
			IGoogleDesktopDisplayPluginHelper specialInterface = this;

			Log.Debug("DisplayStyle is "+displayStyle);
			GoogleDesktopContentItemDisplayOptions options;
			QuickLaunchContentItem item;
			GoogleDesktopDisplayContentItemFlags itemFlags;
			IGoogleDesktopDisplayContentItemHelper helper = null;

			options = GoogleDesktopContentItemDisplayOptions.GoogleDesktopContentItemDisplayOptionsGlowOnMouseOver;

			DateTime now = DateTime.UtcNow;

			try{
			totalNumberOfItems += elements.Length - folderStartIndex;
			for (int i = folderStartIndex; i < elements.Length; i++){
				// OR-ing in a flag leaves Attributes unchanged only when that flag is already set,
				// so this test is true for hidden or system entries.
				if ((elements[i].Attributes | System.IO.FileAttributes.Hidden) == elements[i].Attributes || (elements[i].Attributes | System.IO.FileAttributes.System) == elements[i].Attributes){
					totalNumberOfItems--;
				}
			}
			// folderStartIndex is a raw index into elements, which also holds hidden entries, so
			// only the visible entries from it on are counted. For example, 30 entries with 2
			// hidden before a start of 10 leave 20.


			int maxHeight = 200;
						
			// When popped out, the item area may be as tall as the primary screen; otherwise it is
			// the panel window height.
			if (displaySite.display_state ==
				GoogleDesktopDisplayTileDisplayState.GoogleDesktopDisplayTileDisplayStatePoppedOut){
				maxHeight = Screen.PrimaryScreen.Bounds.Height;
			}else{
				maxHeight = window_height;
			}

			// A navigation row is needed when the view is below the root, is paged, or holds more
			// entries than fit at 20 pixels each. It takes the top 20 pixels. Example: height 200
			// fits 10 rows, so 12 visible entries reserve the row and leave 180.
			if (!rootDir.Equals(curDir.FullName) || folderStartIndex>0 || totalNumberOfItems > maxHeight/20){
				maxHeight -= 20;
				numberDisplayable++;
			}


			// Each style derives a cell size, the cells per row and rows, and their product as the
			// page size, never below 1. Example for icons: width 150 / 22 = 6 per row, 180 / 22 =
			// 8 rows, 48 items.
			switch(displayStyle){	
				case displaySymbols:
					iconHeight = 38;
					iconWidth = 38;
					itemsInRow = window_width / iconWidth;
					maxRows = maxHeight / iconHeight;
					maxItems = maxRows * itemsInRow;
					maxItems = maxItems > 0 ? maxItems : 1;
					numberDisplayable = maxItems;
					xPos = 0;
					yPos = 0;
					break;
				case displayIcons:
					iconHeight = 22;
					iconWidth = 22;
					itemsInRow = window_width / iconWidth;
					maxRows = maxHeight / iconHeight;
					maxItems = maxRows * itemsInRow;
					maxItems = maxItems > 0 ? maxItems : 1;
					numberDisplayable = maxItems;
					xPos = 0;
					yPos = 0;
					break;
				case displayTiles:
					itemsInRow = 1;
					iconHeight = 42;
					iconWidth = window_width;
					maxRows = maxHeight / iconHeight;
					maxItems = maxRows * itemsInRow;
					maxItems = maxItems > 0 ? maxItems : 1;
					numberDisplayable = maxItems;
					xPos = 0;
					yPos = 0;
					break;
				case displayList:
					itemsInRow = 1;
					iconHeight = 20;
					iconWidth = window_width;
					maxRows = maxHeight / iconHeight;
					maxItems = maxRows * itemsInRow;
					maxItems = maxItems > 0 ? maxItems : 1;
					numberDisplayable = maxItems;
					xPos = 0;
					yPos = 0;
					break;
				case displayThumb:
					itemsInRow = 1;
					// Thumb rows keep a 4:3 shape: a width of 150 gives a height of 112, so 180
					// pixels fit one row.
					iconHeight = (int) (window_width / 1.33333333333);
					iconWidth = window_width;
					maxRows = maxHeight / iconHeight;
					maxItems = maxRows * itemsInRow;
					maxItems = maxItems > 0 ? maxItems : 1;
					numberDisplayable = maxItems;
					xPos = 0;
					yPos = 0;
					break;
			}

			// VERWENDET ZUR IDENTIZIERUNG VON FOLDERSTARTINDEX IN MORE
			int lastIndex = 0;
			// Walks the visible entries and stops at the first one past the page, so lastIndex
			// ends as the start of the next page. Example: page size 8 with entries 0 to 9 visible
			// breaks at i = 8, giving lastIndex 8.
			for (int i = folderStartIndex; i < elements.Length;i++)
			{
				if ( (elements[i].Attributes | FileAttributes.Hidden) != elements[i].Attributes && (elements[i].Attributes | FileAttributes.System) != elements[i].Attributes)
				{
					lastIndex = i; 
					if (numberDisplayed >= numberDisplayable){
						break;
					}
					numberDisplayed++;
				}
			}
						
			//AB HIER = RENDER
			numberDisplayed = 0;

			Log.Debug("TotalItems for display is: " + totalNumberOfItems + " while displayable are: " + numberDisplayable);
			// The navigation row holds three items on row 0: the parent cell from the left edge to
			// 40 pixels before the right, then LESS and MORE, each 20 pixels wide, at the right
			// edge.
			if (!curDir.FullName.Equals(rootDir) || folderStartIndex>0 || totalNumberOfItems > numberDisplayable){ 
				//  XXX 5 AN DIRECTORY STEIGEN  ----------------------
				if (!curDir.FullName.Equals(rootDir)){
					// Below the root, an enabled item leads to the parent folder through the
					// "\..\" suffix on its source.
					itemFlags = GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsIsEnabled
									| GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsHasIcon;

					if (iconOnLeft){
						itemFlags = itemFlags|GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsTextOnLeft;
					}

					item = new QuickLaunchContentItem();
					helper = item;

					// Each of the three special items resets yPos to 0 so that they share one row.
					// Each getDisplayRect(true) call adds itemsInRow to currentItem, which keeps
					// it a multiple of itemsInRow, so grid wrapping below starts at column 0 under
					// the row.
					yPos = 0;
					Rectangle position = getDisplayRect(true);
					item.SetRect(position.X, position.Y, position.Width - 40, position.Height);
					specialInterface.AddContentItem (item, options);
					helper.heading = lang.plugin_parent;
					helper.tooltip = lang.plugin_parent;
					helper.source = curDir.FullName + "\\..\\";
					helper.time_created = now;
					helper.snippet = "PARENT";
					helper.flags = itemFlags;
					helper.layout = contentLayout;
					helper.image = iconParent;
					helper.open_command = this;
				} else{
					// At the root, a static, empty cell only holds the place of the parent item.
					itemFlags = GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsIsEnabled
									| GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsHasIcon
									| GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsStatic;

					if (iconOnLeft){
						itemFlags = itemFlags|GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsTextOnLeft;
					}

					item = new QuickLaunchContentItem();
					helper = item;

					yPos = 0;
					Rectangle position = getDisplayRect(true);
					item.SetRect(position.X, position.Y, position.Width - 40, position.Height);
					specialInterface.AddContentItem (item, options);
					helper.heading = "";
					helper.tooltip = "";
					helper.time_created = now;
					helper.snippet = "PARENT";
					helper.flags = itemFlags;
					helper.layout = contentLayout;
					helper.image = null;
					helper.open_command = this;
				}

				// XXX 7.0 BACK ICON ---------------------
				if (folderStartIndex>0){
					// LESS is enabled only when the page does not start at the first entry.
					itemFlags = GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsIsEnabled
									| GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsHasIcon
									| GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsHoverHighlight;

					if (iconOnLeft){
						itemFlags = itemFlags|GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsTextOnLeft;
					}

					item = new QuickLaunchContentItem();
					helper = item;

					yPos = 0;
					Rectangle position = getDisplayRect(true);
					item.SetRect(position.Width -40 , position.Y, 20, position.Height);
					specialInterface.AddContentItem (item, options);
					// füllt von hinten nach vorn
					int tempCnt = 0;
					int tempIdx = 0;
					// Walks back from the current start, which is counted too, and stops once one
					// more visible entry than a page has been seen. tempIdx is then the start of
					// the previous page, or the first visible entry if fewer exist. Example: page
					// size 8, start 16, all visible: the count reaches 9 at index 8, so tempIdx is
					// 8.
					for (int i = folderStartIndex; i >= 0;i--)
					{
						if ( (elements[i].Attributes | FileAttributes.Hidden) != elements[i].Attributes && (elements[i].Attributes | FileAttributes.System) != elements[i].Attributes)
						{
							tempCnt++;
							tempIdx = i;
							if (tempCnt > numberDisplayable)
							{
								break;
							}
						}
					}
					helper.heading = "";
					helper.tooltip = lang.plugin_backtooltip;
					// The source is "path?index", the directory together with the raw start index
					// of the page to show.
					helper.source = curDir.FullName +"?"+tempIdx;
					helper.time_created = now;
					helper.snippet = "LESS";
					helper.flags = itemFlags;
					helper.layout = contentLayout;
					helper.image = iconBackward;
					helper.open_command = this;
				} else{
					// Disabled LESS: static, with an empty source and the greyed icon.
					itemFlags = GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsIsEnabled
									| GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsHasIcon
									| GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsHoverHighlight
									| GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsStatic;

					if (iconOnLeft){
						itemFlags = itemFlags|GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsTextOnLeft;
					}

					item = new QuickLaunchContentItem();
					helper = item;

					yPos = 0;
					Rectangle position = getDisplayRect(true);
					item.SetRect(position.Width -40, position.Y, 20, position.Height);
					specialInterface.AddContentItem (item, options);
					helper.heading = "";
					helper.tooltip = "";
					helper.source = "";
					helper.time_created = now;
					helper.snippet = "LESS";
					helper.flags = itemFlags;
					helper.layout = contentLayout;
					helper.image = iconBackwardDisabled;
					helper.open_command = this;
				}


				// XXX 7.1 MORE ICON
				if (totalNumberOfItems > numberDisplayable){
					// MORE is enabled when the visible entries from the start exceed one page; its
					// source encodes lastIndex, where the next page begins.
					itemFlags = GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsIsEnabled
									| GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsHasIcon
									| GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsHoverHighlight;

					if (iconOnLeft){
						itemFlags = itemFlags|GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsTextOnLeft;
					}

					item = new QuickLaunchContentItem();
					helper = item;

					yPos = 0;
					Rectangle position = getDisplayRect(true);
					item.SetRect(position.Width -20, position.Y, 20, position.Height);
					specialInterface.AddContentItem (item, options);
					helper.heading = "";
					helper.tooltip = lang.plugin_moretip;
					helper.source = curDir.FullName +"?"+lastIndex;
					helper.time_created = now;
					helper.snippet = "MORE";
					helper.flags = itemFlags;
					helper.layout = contentLayout;
					helper.image = iconForward;
					helper.open_command = this;
				} else{
					// Disabled MORE: static, with an empty source and the greyed icon.
					itemFlags = GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsIsEnabled
									| GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsHasIcon
									| GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsHoverHighlight
									| GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsStatic;

					if (iconOnLeft){
						itemFlags = itemFlags|GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsTextOnLeft;
					}

					item = new QuickLaunchContentItem();
					helper = item;

					yPos = 0;
					Rectangle position = getDisplayRect(true);
					item.SetRect(position.Width -20, position.Y, 20, position.Height);
					specialInterface.AddContentItem (item, options);
					helper.heading = "";
					helper.tooltip = "";
					helper.source = "";
					helper.time_created = now;
					helper.snippet = "MORE";
					helper.flags = itemFlags;
					helper.layout = contentLayout;
					helper.image = iconForwardDisabled;
					helper.open_command = this;
				}

			}


			// Adds the visible entries from folderStartIndex until one page is filled.
			for (int i = folderStartIndex; i < elements.Length;i++)
			{
				// XXX 2 : NUR FILES & ORDNER RENDERN ALSO NICHT SYSTEM + HIDDEN !  ---------------------------
				if ( (elements[i].Attributes | FileAttributes.Hidden) != elements[i].Attributes && (elements[i].Attributes | FileAttributes.System) != elements[i].Attributes)
				{
					// XXX 3 TESTEN ALSO OB MAX ITEMS ERREICHT: NICHT DARÜBER HINAUS
					if (numberDisplayed >= numberDisplayable){
						break;
					}
					// XXX 4.1 : FRAME ITEM RENDERN ---------------
					itemFlags = GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsIsEnabled
									| GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsHasIcon;

					if (iconOnLeft){
						itemFlags = itemFlags|GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsTextOnLeft;
					}
					item = new QuickLaunchContentItem();
					helper = item;
					// Uses a normal cell: a full row for list, tiles and thumb, a grid cell for
					// icons and symbols.
					Rectangle position = getDisplayRect();

					item.SetRect(position.X, position.Y, position.Width, position.Height);
					specialInterface.AddContentItem (item, options);
					helper.source = elements[i].FullName;
					helper.time_created = now;
					helper.snippet = elements[i].FullName;
					helper.flags = itemFlags;
					// XXX 4.2 ICONS: BILD ---------------------------
					if ( elements[i] is DirectoryInfo){
						helper.heading = elements[i].Name;
						helper.tooltip = elements[i].Name;
						helper.image = null;
					}

					if ( elements[i] is FileInfo){
						// Names starting with a dot keep their full name. Otherwise Replace
						// removes every occurrence of the extension text, not only the trailing
						// one: "notes.txt" becomes "notes", and "a.txt.txt" becomes "a".
						if (elements[i].Name.StartsWith(".")){
							helper.heading = elements[i].Name;
						}else if (elements[i].Extension.Length > 0)	{
							helper.heading = elements[i].Name.Replace(elements[i].Extension,"");
						}else{
							helper.heading = elements[i].Name;
						}
						helper.tooltip = elements[i].Name;
						helper.image = null;
					}
					helper.layout = contentLayout;

					// XXX 5 HANDLER--------------------------------
					helper.open_command = this;

							
					// XXX '4.3 Numer Displayed neu zählen!
					numberDisplayed++;
				}
			}

		}catch(Exception e){
			// A denied folder is shown as one item leading to its parent. It is placed at the
			// cursor, after any items already added before the exception.
			if (e is UnauthorizedAccessException){
				itemFlags = GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsIsEnabled
									| GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsHasIcon
									| GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsHoverHighlight;

				if (iconOnLeft){
					itemFlags = itemFlags|GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsTextOnLeft;
				}

				item = new QuickLaunchContentItem();
				helper = item;

				Rectangle position = getDisplayRect(true);
				item.SetRect(position.X, position.Y, position.Width, position.Height);
				specialInterface.AddContentItem (item, options);
				helper.heading = lang.plugin_denied;
				helper.tooltip = lang.plugin_deniedtooltip;
				helper.source = curDir.FullName +"\\..\\";
				helper.time_created = now;
				helper.snippet = "PARENT";
				helper.flags = itemFlags;
				helper.layout = contentLayout;
				helper.image = iconParent;
				helper.open_command = this;
			} else{

				// Any other exception gives the same item with the error text, so the user can
				// always step up a level.
				itemFlags = GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsIsEnabled
									| GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsHasIcon
									| GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsHoverHighlight;

				if (iconOnLeft){
					itemFlags = itemFlags|GoogleDesktopDisplayContentItemFlags.GoogleDesktopDisplayContentItemFlagsTextOnLeft;
				}

				item = new QuickLaunchContentItem();
				helper = item;

				Rectangle position = getDisplayRect(true);
				item.SetRect(position.X, position.Y, position.Width, position.Height);
				specialInterface.AddContentItem (item, options);
				helper.heading = lang.plugin_error;
				helper.tooltip = lang.plugin_errortooltip;
				helper.source = curDir.FullName +"\\..\\";
				helper.time_created = now;
				helper.snippet = "PARENT";
				helper.flags = itemFlags;
				helper.layout = contentLayout;
				helper.image = iconParent;
				helper.open_command = this;
			}
			Log.Error("on ChangeItems: "+e.Message );
		}

		// In the thin state the title is set again once the items are rebuilt.
		if (displaySite != null)
			if (displaySite.display_state == GoogleDesktopDisplayTileDisplayState.GoogleDesktopDisplayTileDisplayState2Thin) {
				UpdateTitle();
			}
	}




				private Rectangle getDisplayRect(){
					return getDisplayRect(false);
				}

				/// <summary>
				/// Returns the next cell and advances the cursor. Special items always take a
				/// 20-pixel full row. List, tiles and thumb take a full row of iconHeight. Grid
				/// styles advance by iconWidth and wrap after itemsInRow cells; an itemsInRow of 0
				/// throws on the modulo.
				/// </summary>
				private Rectangle getDisplayRect(bool specialItem)
				{
					bool FULL_ROW_ONLY = false;
					switch(displayStyle)
					{
						case displayList:
							FULL_ROW_ONLY = true;
							break;
						case displayTiles:
							FULL_ROW_ONLY = true;
							break;
						case displayThumb:
							FULL_ROW_ONLY = true;
							break;
					}
					
					if (specialItem){
						FULL_ROW_ONLY = true;
					}

					Rectangle returnValue;
					if (FULL_ROW_ONLY){
						// A full row counts as itemsInRow cells, so a grid placed after it starts
						// at column 0.
						currentItem += itemsInRow;

						if (specialItem){
							returnValue = new Rectangle(xPos,yPos,window_width,20);  
							yPos += 20;
						}else{
							returnValue = new Rectangle(xPos,yPos,window_width,iconHeight);  
							yPos += iconHeight;
						}
						xPos = 0;
						return returnValue;
					}else{
					
						currentItem++;
						returnValue = new Rectangle(xPos,yPos,iconWidth,iconHeight);
						// The wrap happens after the last cell of a row is returned. Example: with
						// 6 per row, the sixth cell is at x 110 and the cursor then moves to x 0
						// of the next row.
						if (currentItem % itemsInRow == 0)
						{
							yPos += iconHeight;
							xPos = 0;
						}else{
							xPos += iconWidth;
						}
						return returnValue;
					}
				}

			
				/// <summary>
				/// Large folder icon for symbols, tiles and thumb; small for icons, list and any
				/// other value.
				/// </summary>
				public stdole.IPicture getDirIcon(){
					switch (displayStyle){
						case displayIcons:
							return iconFolderSmall;
						case displaySymbols:
							return iconFolderLarge;
						case displayTiles:
							return iconFolderLarge;
						case displayList:
							return iconFolderSmall;
						case displayThumb:
							return iconFolderLarge;
					}
					return iconFolderSmall;
				}

			   
				/// <summary>
				/// Fetches the shell icon as a bitmap, converts it to an IPicture for the host and
				/// disposes the bitmap.
				/// </summary>
				public void getShellIcon(string location, ref stdole.IPicture result){
					Bitmap temp = null;
					getShellIconAsImage(location, out temp, false);
					result = ImageConverter.ImageToIpicture(temp);
					temp.Dispose();
				}

				
				/// <summary>
				/// Asks the shell for the icon of a path. 0x100 requests an icon handle; icon view
				/// and forceSmall add 5 and the other views 4. The bitmap is made from the handle
				/// before the handles are destroyed.
				/// </summary>
				public void getShellIconAsImage(string location, out System.Drawing.Bitmap result, bool forceSmall)
				{
					SHFILEINFO shfi = new SHFILEINFO();
					uint flag =0;
					switch (displayStyle)
					{	
						case displayIcons:
							flag = 5;
							break;
					
						case displayTiles:
							flag = 4;
							break;
						case displaySymbols:
							flag = 4;
							break;
						case displayList:
							flag = 4;
							break;
						case displayThumb:
							flag = 4;
							break;
					}
					if (forceSmall){
						flag = 5;
					}
					IntPtr iList = Win32.SHGetFileInfo(location,0,ref shfi,(uint)Marshal.SizeOf(shfi),0x100|flag);
					result = System.Drawing.Bitmap.FromHicon(shfi.hIcon);
					Win32.DestroyIcon(shfi.hIcon);
					Win32.DestroyIcon(shfi.iIcon);
					Win32.DestroyIcon(iList);

					//SIMPLE BUGFIX
					flag = 0;
					// Every fully transparent black pixel becomes white, so transparent areas show
					// as white. This is one GetPixel call per pixel: 1024 for a 32 by 32 icon.
					for (int x = 0; x < result.Width; x++){
						for (int y = 0; y < result.Height; y++){
							Color value = result.GetPixel(x,y);
							if (value == Color.FromArgb(0,0,0,0)){
								result.SetPixel(x,y,Color.White);
							}
						}
					}
				}

				#endregion


				#region Registration
							/// <summary>
							/// Runs at COM registration. It adds the Control, MiscStatus and
							/// Description entries under the class key, then registers with Google
							/// Desktop in a fixed order: start, get the display plugin interface,
							/// register, finish.
							/// </summary>
							[ComRegisterFunction()]
							static void RegisterFunction(Type t)
							{
								try
								{
									const string CLSID = @"CLSID\";
									Log.Debug("Register: Creating Registry Keys");
									// OpenSubKey returns null when the class key does not exist;
									// the next call then throws and the catch reports that
									// registration failed.
									using(RegistryKey regcls = Registry.ClassesRoot.OpenSubKey(CLSID + t.GUID.ToString("B"), true))
									{
										regcls.CreateSubKey("Control").Close();
										using(RegistryKey misc = regcls.CreateSubKey("MiscStatus"))
										{
											misc.SetValue("", "131457");
										}
										regcls.SetValue("", pluginName);
										using(RegistryKey regDescription = regcls.CreateSubKey("Description"))
										{
											regDescription.SetValue("", pluginDescription);
										}
									}

									Log.Debug("Register: Creating Google Desktop Registrar Class");
									GoogleDesktopRegistrarClass registrar = new GoogleDesktopRegistrarClass();
									Log.Debug("Register: Starting Component Registration");
									object[] @params = new object[]{"Title", pluginName,
																	"Description", pluginDescription,
																	"Icon", ""};
									registrar.StartComponentRegistration(controlGuid, @params);
									Log.Debug("Register: Receiving RegistrationInterface");
									IGoogleDesktopRegisterDisplayPlugin displayPluginRegistration = (IGoogleDesktopRegisterDisplayPlugin)registrar.GetRegistrationInterface("GoogleDesktop.DisplayPluginRegistration");
									Log.Debug("Register: Calling RegisterPlugin");
									displayPluginRegistration.RegisterPlugin(controlGuid, false);
									Log.Debug("Register: Finishing Registration");
									registrar.FinishComponentRegistration();
									Log.Debug("Register: Successfully Completed");
								}
								catch(Exception ex)
								{
									Log.Error("Exception thrown during registration. Description=" + ex.Message);
									MessageBox.Show("The Plugin could not be registered. Please try uninstalling the Plugin and reinstalling it. If that doesn't work contact the author for support");
								}
							}

							/// <summary>
							/// Removes the component from Google Desktop; failures are only logged.
							/// </summary>
							[ComUnregisterFunction()]
							static void UnregisterFunction(Type t)
							{
								try
								{
									GoogleDesktopRegistrarClass registrar = new GoogleDesktopRegistrarClass();
									registrar.UnregisterComponent(controlGuid);
								}
								catch(Exception e)
								{
									Log.Error("Exception thrown during unregistering. Description=" + e.Message);
								}
							}
				#endregion


#endregion



#region IGoogleDesktopDisplayPluginHandler

			public void OnCommand(GoogleDesktopDisplayPluginCommand command)
			{
				if (command == GoogleDesktopDisplayPluginCommand.GoogleDesktopDisplayPluginCommandPull){
					// A pull command is answered with E_NOTIMPL.
					throw new COMException("Not implemented", unchecked((int)0x80004001));
				}else if (command == GoogleDesktopDisplayPluginCommand.GoogleDesktopDisplayPluginCommandNext){
					// Next and Prev wrap around the list of roots: with three roots, Next from
					// index 2 gives 0 and Prev from 0 gives 2.
					rootIdx++;
					if (rootIdx >= rootDirs.Length){
						rootIdx = 0;
					}
					put_rootDir(rootIdx);
				}else if (command == GoogleDesktopDisplayPluginCommand.GoogleDesktopDisplayPluginCommandPrev){
					rootIdx--;
					if (rootIdx < 0){
						rootIdx = rootDirs.Length - 1;
					}
					put_rootDir(rootIdx);
				}
			}

			public void OnDisplayStateChange(GoogleDesktopDisplayTileDisplayState displayState)
			{
				if ((displayState == GoogleDesktopDisplayTileDisplayState.GoogleDesktopDisplayTileDisplayState2Thin) ||
					(displayState == GoogleDesktopDisplayTileDisplayState.GoogleDesktopDisplayTileDisplayState1Wide)){
					UpdateTitle();
				}
				// Cell counts depend on the window size, so a resize rebuilds every item.
				if (displayState == GoogleDesktopDisplayTileDisplayState.GoogleDesktopDisplayTileDisplayStateResized){
					ClearAndAddFreshItems();
				}
			}

#endregion

#region IContextMenu

			int IContextMenu.QueryContextMenu( uint hMenu,
												uint iMenu,
												int idCmdFirst,
												int idCmdLast,
												uint uFlags)
			{
				// Command ids are pre-incremented from 1, so the entries get 2 to 8 in the order
				// added; the separator uses a position but no id. The five view entries are
				// checked when they match displayStyle. InvokeCommand acts on verbs 1 to 7 in the
				// same order.
				int lastItem = 1;
				uint itemIdx = 0;
				MenuHelper.AddMenuItem(hMenu,lang.context_refresh,++lastItem,itemIdx++,true);
				MenuHelper.AddMenuItem(hMenu,lang.context_info,++lastItem,itemIdx++,true);
				MenuHelper.AddSeparator(hMenu,itemIdx++);
				MenuHelper.AddMenuItem(hMenu,lang.context_displaythumb,++lastItem,itemIdx++,true,false,(displayStyle == displayThumb));
				MenuHelper.AddMenuItem(hMenu,lang.context_displaylist,++lastItem,itemIdx++,true,false,(displayStyle == displayList));
				MenuHelper.AddMenuItem(hMenu,lang.context_displayicons,++lastItem,itemIdx++,true,false,(displayStyle == displayIcons));
				MenuHelper.AddMenuItem(hMenu,lang.context_displaysymbols,++lastItem,itemIdx++,true,false,(displayStyle == displaySymbols));
				MenuHelper.AddMenuItem(hMenu,lang.context_displaytiles,++lastItem,itemIdx++,true,false,(displayStyle == displayTiles));

				return lastItem;
			}

			void IContextMenu.InvokeCommand(IntPtr pici)
			{
				// The structure behind the pointer is read through a type looked up by name.
				Type t = Type.GetType("ShellExt.INVOKECOMMANDINFO");
				ShellExt.INVOKECOMMANDINFO ci = (ShellExt.INVOKECOMMANDINFO) Marshal.PtrToStructure(pici,t);


				if (ci.verb == 1){
					// Refresh lists the directory again but keeps the current page start.
					refreshDir(currentDir,folderStartIndex);
				}
				if (ci.verb == 2){
					System.Diagnostics.Process.Start("http://www.sample-studio.example/quicklaunchpanel");
				}
				if (ci.verb == 3){
					displayStyle = displayThumb; 
					// Each view change is stored in dirViews for the active root, so it returns
					// with that root and is saved with it.
					dirViews[rootIdx] = displayThumb;
					ClearAndAddFreshItems();
				}
				if (ci.verb == 4){
					displayStyle = displayList; 
					dirViews[rootIdx] = displayList;
					ClearAndAddFreshItems();
				}
				if (ci.verb == 5){
					displayStyle = displayIcons; 
					dirViews[rootIdx] = displayStyle;
					ClearAndAddFreshItems();
				}
				if (ci.verb == 6){
					displayStyle = displaySymbols; 
					dirViews[rootIdx] = displaySymbols;
					ClearAndAddFreshItems();
				}
				if (ci.verb == 7){
					displayStyle = displayTiles; 
					dirViews[rootIdx] = displayTiles;
					ClearAndAddFreshItems();
				}
			}

			void IContextMenu.GetCommandString( int idCmd,
												uint uFlags,
												int pwReserved,
												System.Text.StringBuilder commandString,
												int cchMax)
			{
				// null because we won't support help text for our entries
			}

#endregion

#region IOleDropTarget

			int IOleDropTarget.OleDragEnter(IntPtr pDataObject, int grfKeyState, long pt, ref int pdwEffect)
			{
				try
				{
					// Key states 5 (left button with Shift) and 9 (left button with Ctrl) map to
					// effect 2, move, and effect 1, copy; any other state copies.
					if(grfKeyState == 5)
						pdwEffect = 2;
					else if(grfKeyState == 9)
						pdwEffect = 1;
					else 
						pdwEffect = 1;

					// The data object is kept for OleDrop; a second wrapper is used for the check
					// here.
					dataObject = new System.Windows.Forms.DataObject( Marshal.GetObjectForIUnknown( pDataObject ) );

					System.Windows.Forms.DataObject drg = new System.Windows.Forms.DataObject( Marshal.GetObjectForIUnknown( pDataObject ) );

					IntPtr dataObjPointer = Marshal.GetIUnknownForObject(dataObject);
					Guid guid = new Guid( guidForIDataObject );
					Marshal.QueryInterface(dataObjPointer, ref guid, out dataObjectPtr);
					Marshal.Release(dataObjectPtr);
					Marshal.Release(dataObjPointer);

					acceptDrop = true;
					// XXX 1: DRAG &  DROP: AUFFANGEN NUR VON FILE UND FOLDER
					Object toCheck = drg.GetData(DataFormats.FileDrop);
					if (toCheck is string[]){
						foreach (string s in (string []) toCheck){
							if ( !File.Exists(s) && !Directory.Exists(s) ){
								pdwEffect = 0;
								acceptDrop = false;
								break;
							}
						}
					}else{
						pdwEffect = 0;
						acceptDrop = false;
						Log.Debug("DraggedObject is not String[]");
					}

					Log.Debug("Inside DropTargetImpl.DragEnter(): pdwEffect = "+pdwEffect.ToString());
				}
				catch(Exception ex)
				{
					pdwEffect = (int)DragDropEffects.None;
					acceptDrop = false;
					Log.Error("DragEnter: "+ex.Message);
				}
				return -1;
			}

			int IOleDropTarget.OleDragOver(int grfKeyState, long pt, ref int pdwEffect)
			{
				// While the drag is rejected, pdwEffect is left as the host passed it.
				if (acceptDrop){
					if(grfKeyState == 5)
						pdwEffect = 2;
					else if(grfKeyState == 9)
						pdwEffect = 1;
					else 
						pdwEffect = 1;
				}
				return -1;
			}

			int IOleDropTarget.OleDragLeave()
			{
				Log.Debug("Inside DropTargetImpl.DragLeave");
				return -1;
			}

			int IOleDropTarget.OleDrop(IntPtr pDataObject, int grfKeyState, long pt, ref int pdwEffect)
			{	
				Log.Debug("Inside DropTargetImpl.Drop");

				// At the drop the mouse button is already up, so Shift alone (4) moves and Ctrl
				// alone (8) copies; any other state copies.
				if(grfKeyState == 4)
					pdwEffect = 2;
				else if(grfKeyState == 8)
					pdwEffect = 1;
				else 
					pdwEffect = 1;

				System.Windows.Forms.DataObject drg = new System.Windows.Forms.DataObject( Marshal.GetObjectForIUnknown( pDataObject ) );

				IntPtr dataObjPointer = Marshal.GetIUnknownForObject(dataObject);
				Guid guid = new Guid( guidForIDataObject );
				Marshal.QueryInterface(dataObjPointer, ref guid, out dataObjectPtr);
				Marshal.Release(dataObjectPtr);
				Marshal.Release(dataObjPointer);

				string [] strArray = (string []) drg.GetData(DataFormats.FileDrop);
				Log.Debug("Received: "+strArray.Length+" Items");

				string dest = "";
				foreach (string s in strArray){
					Log.Debug("Received Item: "+s );
					// Files land in the current folder under their own name. An existing target
					// asks first, and any answer except No goes on.
					if (File.Exists(s)){
						FileInfo fi = new FileInfo(s);
						dest = curDir.FullName +"\\"+fi.Name;
						if (!(File.Exists (dest) ) || MessageBox.Show(string.Format(lang.item_fileexists,fi.Name),this.getPluginName(),MessageBoxButtons.YesNo) != DialogResult.No){
							// An effect of 1 copies and 2 moves. Any key state other than the two
							// tested ones copies. A move copies and deletes, so that it overwrites
							// the target as a copy does.
							if (pdwEffect == 1){
								File.Copy(s,dest,true);
							}
							if (pdwEffect == 2){
								File.Copy(s,dest,true);
								File.Delete(s);
							}
						}
					}else{
						// Entries that are not existing files are handled as folders: a copy is
						// recursive and overwrites, a move uses Directory.Move.
						DirectoryInfo di = new DirectoryInfo(s);
						dest = curDir.FullName  + "\\"+di.Name;
						if (!(Directory.Exists (dest) ) || MessageBox.Show(string.Format(lang.item_direxists,di.Name),this.getPluginName(),MessageBoxButtons.YesNo) != DialogResult.No){
							if (pdwEffect == 1){
								Utility.IO.Filesystem.CopyDirectory(s,dest,true);
							}
							if (pdwEffect == 2){
								Directory.Move(s,dest);
							}
						}
					}
				}

				//REFRESH QL AFTER DROP
				refreshDir();

				// Drag state is cleared so that the next drag starts fresh in OleDragEnter.
				dataObject = null;
				dataObjectPtr = IntPtr.Zero;
				Log.Debug("Through Drop");
				return -1;
			}
#endregion

#region IPP Implementation

			public void GetPages(ref CAUUID pPages)
			{
				// Offers QuickLaunchPropertyPage as the only settings page.
				pPages.SetPages(new Guid[] { typeof(QuickLaunchPropertyPage).GUID });
			}

#endregion

#region IPSI Implementation

			public void GetClassID(out System.Guid classId)
			{
				classId = new Guid();
			}

			public ulong GetSizeMax()
			{
				return 0;
			}

			public uint IsDirty()
			{
				//return S_OK (0) when changed since the last save, else S_FALSE (1)
				if(isDirty)
					return 0;
				else
					return 1;
			}

			public void InitNew()
			{
				// A fresh instance with no saved data keeps the constructor defaults and only runs
				// Initialize.
				Initialize();
			}


			/// <summary>
			/// Used when no valid record exists. It differs from the constructor in list view,
			/// previewKnownFiles, and the context menu turned on. It does not call Initialize; Load
			/// does that afterwards.
			/// </summary>
			private void LoadDefaultData(){
				//DEFAULT HANDLING
				rootDir = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
				rootAfterLaunch = true;
				singleClickLaunch = true;
				previewKnownFiles = true;
				knownTextExtensions = ".log;.txt;.cfg";
				iconOnLeft = true;
				useContextMenu = true;
				rootDirs = new object[1];
				rootDirs[0] = rootDir;
				dirViews = new int[1];
				dirViews[0] = displayList;
				rootIdx = 0;
				displayStyle = displayList;
				if (!rootDir.EndsWith("\\")){
					rootDir += "\\";
				}
				currentDir = rootDir;
			}


			/// <summary>
			/// Reads the record into a 1000-byte buffer in the order Save writes it: version,
			/// rootDir, three flags, text extensions, two flags, root count, the root paths, then
			/// one view per root. A longer record makes a read run past the buffer and throw, and
			/// the defaults are loaded instead.
			/// </summary>
			public void Load(UCOMIStream stm)
			{
				Log.Debug("Called Load Function");
				// XXX MAX 1000 MUSS DER STREAM KLEINER SEIN
				try{
				byte[] array = new byte[1000];
				stm.Read(array,array.Length,IntPtr.Zero); 
				System.IO.MemoryStream ms = new System.IO.MemoryStream(array);
				BinaryReader reader = new System.IO.BinaryReader(ms);

				//lesen mit binary lesen code 
				int version = reader.ReadInt32();
				if(version != dataVersion){
					LoadDefaultData();
				}else{
					//NACH VERSION: AUSLESEN
					try{
						rootDir = reader.ReadString();
						// A missing root folder is replaced by the Programs folder; the same holds
						// for each listed root below.
						if (!Directory.Exists(rootDir)){
							Log.Debug("Root dir doesn't exist");
							rootDir = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
						}
						rootAfterLaunch = reader.ReadBoolean();
						singleClickLaunch = reader.ReadBoolean();
						previewKnownFiles = reader.ReadBoolean();
						knownTextExtensions = reader.ReadString();
						iconOnLeft = reader.ReadBoolean();
						useContextMenu = reader.ReadBoolean();
						int counter = reader.ReadInt32();
						rootDirs = new object[counter];
						dirViews = new int[counter];
						string dir = "";
						for (int i = 0; i < counter; i++){
							dir = reader.ReadString();
							// A blank stored entry leaves its slot in rootDirs null.
							if (dir.Trim().Length > 0){
								if(!Directory.Exists(dir)){
									dir = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
								}
								rootDirs[i] = dir;
								// rootDir was saved with its trailing backslash, the entries as given.
								// The last matching entry wins; if none matches, rootIdx keeps its
								// earlier value.
								if (rootDirs[i].ToString().Equals(rootDir) || (rootDirs[i] + "\\").Equals(rootDir)){
									rootIdx = i;
								}
							}
						}
						for (int i = 0; i < counter; i++){
							dirViews[i] = reader.ReadInt32();
						}

						if (!rootDir.EndsWith("\\")){
							rootDir += "\\";
						}
						currentDir = rootDir;
						// The view of the selected root becomes the active style.
						displayStyle = dirViews[rootIdx];
					}catch(Exception ex){
						LoadDefaultData();
						Log.Error("Error Loading Plugin Data from Stream: "+ex.Message);
					}
				}
				}catch (Exception io){
					Log.Error ("Crashed while loading Data "+io.Message+". Using Default Data"); 
					LoadDefaultData();
				}
				Log.Debug("Before initialize ...");
				// Initialize runs on every path, whether the data was read or the defaults were
				// used.
				Initialize();
				Log.Debug("Executed Load Function");
			}

			/// <summary>
			/// Builds the whole record in memory before writing, so an exception before stm.Write
			/// writes nothing. Only rootDirs.Length is stored as the count, and Load reads that
			/// many views, so dirViews must have the same length.
			/// </summary>
			public void Save(UCOMIStream stm, bool clearDirty)
			{
				try{
					System.IO.MemoryStream byteStream = new System.IO.MemoryStream(); 
					System.IO.BinaryWriter binWriter = new System.IO.BinaryWriter(byteStream);

					//VERSIONIRUNG DER DATEN DAMIT DATEN ALT LESBAR BLEIBEN
					binWriter.Write(dataVersion);
					binWriter.Write(rootDir);
					binWriter.Write(rootAfterLaunch);
					binWriter.Write(singleClickLaunch);
					binWriter.Write(previewKnownFiles);
					binWriter.Write(knownTextExtensions);
					binWriter.Write(iconOnLeft);
					binWriter.Write(useContextMenu);

					binWriter.Write(rootDirs.Length);
					for (int i = 0; i < rootDirs.Length; i++){
						binWriter.Write(rootDirs[i].ToString());
					}
					for (int i = 0; i < dirViews.Length; i++){
						binWriter.Write(dirViews[i]);
					}

					binWriter.Flush();
					byte[] array = byteStream.ToArray(); 
					stm.Write(array,array.Length,IntPtr.Zero); 
					
					if(clearDirty)
						isDirty = false;
				}catch(Exception ex){
					Log.Error("Error while saving data: "+ex.Message);
				}
			}

#endregion



#region IObjectWithSite Implementation

			public void SetSite(object site)
			{
				// A non-null site starts listing currentDir; a null site removes all items.
				displaySite = (IGoogleDesktopDisplaySite) site;
				if (displaySite != null)
				{
					StartShowingContent();
				}
				else
				{
					StopShowingContent();
				}
			}

			public void GetPageContainer(out object site)
			{
				// Returns the site last given to SetSite.
				site = displaySite;
			}

#endregion
	}
}
