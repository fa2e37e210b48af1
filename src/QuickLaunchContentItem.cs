/*
 * Represents one entry in a quick-launch sidebar panel: a file, a folder, or one of the navigation
 * markers PARENT, LESS and MORE, which are told apart by `snippet`. The entry's owner is
 * `open_command`, cast to QuickLaunchPlugin, which supplies settings, language strings and
 * directory refreshes; when that cast fails, most actions do nothing. `source` holds the path and
 * may end in "?index", which OpenItem and OnDetailsView cut off in place before using the path.
 * DrawItem and GetHeight follow the plugin's display style, and the context-menu methods build and
 * run per-item file operations.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using GoogleDesktopDisplayLib;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Text;
using System.Runtime.InteropServices;

namespace QuickLaunchSidebarPanel
{
	/// <summary>
	/// The item acts both as display content, through the base class and the handler interface, and
	/// as a shell context menu, so one object answers drawing, opening and menu calls for the same
	/// `source`.
	/// </summary>
	public class QuickLaunchContentItem : GoogleDesktopDisplayContentItemHelperClass, IGoogleDesktopDisplayContentItemHandler, IContextMenu
	{
		/// <summary>
		/// Standard output of the last .bat or .cmd run by execFile. It is reset to empty only when
		/// such a script starts, so launches of other file types leave the previous value in place,
		/// and OnDetailsView shows output only while it is non-empty.
		/// </summary>
		private string processOutput = "";

		#region GoogleDesktopDisplayContentItem Methods
		/// <summary>
		/// The marker items come first so that they never reach execFile: PARENT returns to the
		/// root folder, LESS reloads the folder from index 0, and MORE reloads it from the index
		/// after "?". Any other item is launched, and the panel may then jump back to its root
		/// folder.
		/// </summary>
		public void OpenItem()
		{
			if (snippet.Equals("PARENT"))
			{
                QuickLaunchPlugin dsp = open_command as QuickLaunchPlugin;
                if(dsp!=null){
                    dsp.refreshDir(dsp.get_rootDir());
                }
				return;
			}

			// `source` is rewritten without its "?index" suffix, so for example "C:\Tools?40"
			// becomes "C:\Tools" before the folder is reloaded from the first entry.
			if (snippet.Equals("LESS"))
			{
                QuickLaunchPlugin dsp = open_command as QuickLaunchPlugin;
                if (dsp != null)
				{
					source = source.Substring(0,source.IndexOf("?"));
					dsp.refreshDir(source,0);
				}
				return;
			}

			// A MORE item carries the next start position after "?". For "C:\Tools?40", idx
			// becomes 40 and the folder is reloaded from entry 40. A suffix that is not a number
			// is logged through the catch, and nothing is refreshed.
			if(snippet.Equals("MORE"))
			{
				int idx = 0;
                if(source.IndexOf("?")>0){
                    try
                    {
                        idx = Convert.ToInt32(source.Substring(source.IndexOf("?") + 1));
                        source = source.Substring(0, source.IndexOf("?"));

                        QuickLaunchPlugin dsp = open_command as QuickLaunchPlugin;
                        if (dsp != null)
                        {
                            dsp.refreshDir(source, idx);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex.Message);
                    }
                }
				return;
			}

			// Every item that is not a marker gets here, whether it is a file or a folder, and the
			// path is passed to execFile unchanged.
			execFile(this.source);
            QuickLaunchPlugin dsp1 = open_command as QuickLaunchPlugin;
            if (dsp1 != null)
            {
                // The return to the root folder happens only after the launch call has returned,
                // which for scripts means after they have finished running.
                if(dsp1.get_rootAfterLaunch()){
                    dsp1.refreshDir(dsp1.get_rootDir());
                }
            }
		}

		/// <summary>
		/// Returns true only on the path that calls refreshDir to move the panel to another folder.
		/// It returns false with a details control for previewable files or captured script output,
		/// and false with no control otherwise. A "?index" suffix on `source` gives the start
		/// position for that refresh and is cut off `source` for good.
		/// </summary>
		public bool OnDetailsView(out string title, out GoogleDesktopDisplayDetailsViewFlags flags, out object detailsControl)
		{
            Log.Debug("Details View loading ...");
			QuickLaunchPlugin dsp;
			int idx = 0;

			// If the suffix does not parse, idx stays 0 and `source` keeps its suffix, so the
			// lookups below treat the whole string as the path.
			if(source.IndexOf("?")>0){
				try{
					idx = Convert.ToInt32(source.Substring(source.IndexOf("?") + 1));
					source = source.Substring(0, source.IndexOf("?"));
				}catch(Exception ex){
					Log.Error(ex.Message);
				}
			}

			// A folder navigates to itself, and a file navigates to the folder that holds it. For
			// example, "C:\Tools" gives "C:\Tools", and "C:\Tools\a.txt" gives "C:\Tools".
			FileInfo fi = new FileInfo(source);
			String new_dir = "";
			if(Directory.Exists(fi.FullName)){
				new_dir = fi.FullName;
			}else{
				new_dir= fi.DirectoryName;
			}
            Log.Debug("New Directory is " + new_dir);

            dsp = open_command as QuickLaunchPlugin;
            if (dsp != null)
            {
                if (fi.Exists)
                {
                    Log.Debug("Is a file ...");
                    // Previews are tried only for existing files, and only when the plugin enables
                    // them. Graphics are checked before text, so an extension known as both is
                    // shown as an image.
                    if (dsp.get_previewKnownFiles())
                    {
                        if (dsp.knownGraphicsFile(fi.Extension))
                        {
                            Log.Debug("Known graphics file ...");
                            // The panel starts with an empty PictureBox as its first child.
                            // pic_Resize loads and scales the image whenever the panel's size
                            // changes, and it finds the box at Controls[0].
                            Panel pic = new Panel();
                            pic.BackColor = System.Drawing.Color.White;
                            pic.Resize += new EventHandler(this.pic_Resize);
                            
                            pic.Controls.Add(new System.Windows.Forms.PictureBox());
                            detailsControl = pic;
                            title = fi.Name;
                            flags = GoogleDesktopDisplayDetailsViewFlags.GOOGLE_DESKTOP_DISPLAY_DETAILS_VIEW_TOOLBAR_OPEN;
                            return false;
                        }

                        if (dsp.knownTextFile(fi.Extension))
                        {
                            Log.Debug("Known text file ...");
                            String file_content = "";

                            try
                            {
                                // The file is read line by line and each line is joined with "\n",
                                // so "\r\n" endings come out as "\n" in the preview. If the read
                                // fails, the preview shows the localized error text and the
                                // exception message in its place.
                                using (StreamReader sr = new StreamReader(fi.FullName))
                                {
                                    String line;

                                    while ((line = sr.ReadLine()) != null)
                                        file_content = file_content + line + "\n";
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex.Message);
                                file_content = dsp.lang.snippet_error + "\r\n\r\n" + ex.Message;
                            }

                            GoogleDesktopDisplayDetailsViewHelper qds = new GoogleDesktopDisplayDetailsViewHelperClass();
                            qds.SetContent(fi.Name, fi.CreationTimeUtc, file_content, false, GoogleDesktopDisplayContentItemLayout.GOOGLE_DESKTOP_DISPLAY_CONTENT_ITEM_LAYOUT_NEWS);
                            detailsControl = qds;
                            title = this.heading;
                            flags = GoogleDesktopDisplayDetailsViewFlags.GOOGLE_DESKTOP_DISPLAY_DETAILS_VIEW_TOOLBAR_OPEN;
                            return false;
                        }
                    }

                    // With single-click launch, selecting a file runs it. Afterwards the panel
                    // moves to the root folder or to the file's own folder, unless a script
                    // produced output to show.
                    if (dsp.get_singleClickLaunch())
                    {
                        Log.Debug("Executing file ...");
                        execFile(fi.FullName);

                        if (dsp.get_rootAfterLaunch())
                        {
                            new_dir = dsp.get_rootDir();
                        }else{
                            new_dir = fi.DirectoryName;
                        }

                        // processOutput holds text only after a .bat or .cmd run, so output from a
                        // script run is shown here in place of a folder change.
                        if (this.processOutput.Length > 0)
                        {
                            GoogleDesktopDisplayDetailsViewHelper qds = new GoogleDesktopDisplayDetailsViewHelperClass();
                            qds.SetContent(fi.Name, fi.CreationTimeUtc, this.processOutput, false, GoogleDesktopDisplayContentItemLayout.GOOGLE_DESKTOP_DISPLAY_CONTENT_ITEM_LAYOUT_NEWS);
                            detailsControl = qds;
                            title = this.heading;
                            flags = GoogleDesktopDisplayDetailsViewFlags.GOOGLE_DESKTOP_DISPLAY_DETAILS_VIEW_TOOLBAR_OPEN;
                            return false;
                        }
                    }
                    else
                    {
                        // Without single-click launch, selecting a file only moves the panel to
                        // the folder that holds it.
                        new_dir = fi.DirectoryName;
                    }
                }

                // DirectoryName is null for a root path such as a drive that is neither a folder
                // nor a file (no media), and then the panel stays where it is.
                if (!String.IsNullOrEmpty(new_dir))
                {
                    Log.Debug("Changing directory ...");
                    dsp.refreshDir(new_dir, idx);
                    detailsControl = null;

                    title = heading;
                    flags = GoogleDesktopDisplayDetailsViewFlags.GOOGLE_DESKTOP_DISPLAY_DETAILS_VIEW_NONE;
                    return true;
                }
            }

            // This is reached when the plugin is missing or no folder could be worked out: no
            // control is shown, and false is returned.
            detailsControl = null;
            title = heading;
            flags = GoogleDesktopDisplayDetailsViewFlags.GOOGLE_DESKTOP_DISPLAY_DETAILS_VIEW_NONE;
            return false;
		}

		/// <summary>
		/// Runs a file either as a hidden script with captured output or through the shell's
		/// default handler. Only the lowercase extensions ".bat" and ".cmd" are matched, so
		/// "RUN.BAT" takes the shell path and its output is not captured.
		/// </summary>
		private void execFile(string filename)
		{
			FileInfo fi = new FileInfo(filename);

			if(fi.Extension.Equals(".bat") || fi.Extension.Equals(".cmd"))
			{
				this.processOutput = "";
				Process p = new Process();
				p.StartInfo.FileName = filename;
				p.StartInfo.Arguments = "";
				// Output can be redirected only when UseShellExecute is false, which also runs the
				// script without a console window.
				p.StartInfo.UseShellExecute = false;
				p.StartInfo.CreateNoWindow = true;
				p.StartInfo.RedirectStandardOutput = true;
				p.Start();
				// ReadToEnd blocks until the script closes its output, so the calling UI thread
				// waits for the whole run. WaitForExit then waits for the process itself to end.
				this.processOutput = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				p.Dispose();
			}else{
				// Process.Start can return null when the shell hands the file to a process that is
				// already running, so the result is disposed only when present.
				Process launched = Process.Start(filename);
				if (launched != null)
					launched.Dispose();
			}
		}

		/// <summary>
		/// Returns false whenever the host asks to remove the item.
		/// </summary>
		public bool OnRemoveItem()
		{
			return false;
		}

		// IGoogleDesktopDisplayContentItemHandler Methods
		public void GetIsTooltipRequired(GoogleDesktopDisplayTarget target, int dc, ref tagRECT bounds, out bool isRequired)
		{
			// A tooltip is requested for every item, whatever its bounds or target.
			isRequired = true;
		}

		/// <summary>
		/// Paints the item into the host's device context. Marker items get their image and
		/// heading. Other items are drawn by the plugin's display style: list, icons, symbols,
		/// tiles or thumbnails. The Graphics object, font and icon created here are released after
		/// the switch.
		/// </summary>
		public void DrawItem(GoogleDesktopDisplayTarget target, int dc, ref tagRECT bounds)
		{
			// A zero handle means there is nothing to draw into, so the method returns before
			// creating a Graphics.
			if (new IntPtr(dc) == System.IntPtr.Zero) 
			{
				return;
			}


            // The cast result is used without a null check in the switch below, so ordinary items
            // are drawn only when the owner is a QuickLaunchPlugin.
            QuickLaunchPlugin dsp = open_command as QuickLaunchPlugin;
            Graphics drawing = Graphics.FromHdc(new IntPtr(dc));

			bool isSpecial = false;

			if (snippet.Equals("PARENT")) {isSpecial = true;}
			if (snippet.Equals("LESS")) {isSpecial = true;}
			if (snippet.Equals("MORE")) {isSpecial = true;}

            Font font = null;
            Brush brush = null;
            Bitmap icon = null;

			// Marker rows reserve a 16-pixel column for the image and put the heading to its
			// right.
			if (isSpecial)
			{
				int x_offset = bounds.left;

				if (image!=null)
				{
					drawing.DrawImage(ImageConverter.IpictureToImage(image), x_offset, bounds.top);
				}

				if(heading.Length>0){
					RectangleF Rect = new RectangleF(bounds.left+16, bounds.top+1, bounds.right-bounds.left-16, bounds.bottom-bounds.top-1);
					font = new Font(FontFamily.GenericSansSerif, 8);
					brush = Brushes.Black;
					drawing.DrawString(heading, font, brush, Rect);
					font.Dispose();
				}
			}else{
                int x_offset = 0;
                RectangleF Rect;

                switch (dsp.get_displayStyle())
                {
                    default:
                        break;
                    case QuickLaunchPlugin.displayList:
                        //Icons
                        x_offset = dsp.get_iconOnLeft() ? bounds.left : bounds.right - 16;
                        // When the icon is on the right, the text starts at the left edge. Either
                        // way, the text rectangle is 16 pixels narrower than the row, which leaves
                        // room for the icon.
                        int text_offset = dsp.get_iconOnLeft() ? bounds.left + 16 : bounds.left;

                        try
                        {
                            // A shortcut shows the icon named inside it rather than the icon of
                            // the .lnk file itself. The extension check ignores case because the
                            // path is lowercased first.
                            if (source.ToLower().EndsWith(".lnk"))
                            {
                                Utility.IO.ShellLink.ShellShortcut myShortcut = new Utility.IO.ShellLink.ShellShortcut(source);
                                dsp.getShellIconAsImage(myShortcut.IconPath, out icon, false);
                                myShortcut.Dispose();
                            }
                            else
                            {
                                dsp.getShellIconAsImage(source, out icon, false);
                            }

                            // Each file icon is drawn scaled into a 16 by 16 square at the row's
                            // top. Any failure while resolving the shortcut or the icon is logged,
                            // and the text is still drawn.
                            drawing.DrawImage(icon, x_offset, bounds.top, 16, 16);
                        }
                        catch (System.Exception ex)
                        {
                            Log.Error(ex.Message);
                        }

                        x_offset = dsp.get_iconOnLeft() ? bounds.left + 16 : 1;

                        Rect = new RectangleF(text_offset, bounds.top + 1, bounds.right - bounds.left - 16, bounds.bottom - bounds.top - 1);
                        font = new Font("Tahoma", 8);
                        brush = Brushes.Black;
                        drawing.DrawString(heading, font, brush, Rect);
                        break;
                    case QuickLaunchPlugin.displayIcons:
                        //Big Icons
                        if (image != null)
                        {
                            // Big-icon mode draws the item's own image when there is one.
                            // Otherwise it draws the shell icon at its own size, and icon failures
                            // draw nothing.
                            drawing.DrawImage(ImageConverter.IpictureToImage(image), bounds.left, bounds.top + 1);
                        }else{
                            try{
                                if (source.ToLower().EndsWith(".lnk"))
                                {
                                    Utility.IO.ShellLink.ShellShortcut myShortcut = new Utility.IO.ShellLink.ShellShortcut(source);
                                    dsp.getShellIconAsImage(myShortcut.IconPath, out icon, false);
                                    myShortcut.Dispose();
                                }
                                else
                                {
                                    dsp.getShellIconAsImage(source, out icon, false);
                                }
                                drawing.DrawImage(icon, bounds.left, bounds.top + 1);
                                icon.Dispose();
                            }catch (System.Exception){
                                /*ignore exception*/
                            }
                        }
                        break;
                    case QuickLaunchPlugin.displaySymbols:
                        //Larger Icon Mode
                        if (image != null)
                        {
                            // Symbol mode is drawn like big-icon mode but without the 1-pixel top
                            // offset. Its rows are 38 pixels high, as GetHeight sets.
                            drawing.DrawImage(ImageConverter.IpictureToImage(image), bounds.left, bounds.top);
                        }
                        else
                        {
                            try
                            {
                                if (source.ToLower().EndsWith(".lnk"))
                                {
                                    Utility.IO.ShellLink.ShellShortcut myShortcut = new Utility.IO.ShellLink.ShellShortcut(source);
                                    dsp.getShellIconAsImage(myShortcut.IconPath, out icon, false);
                                    myShortcut.Dispose();
                                }
                                else
                                {
                                    dsp.getShellIconAsImage(source, out icon, false);
                                }
                                drawing.DrawImage(icon, bounds.left, bounds.top);
                            }
                            catch (System.Exception)
                            {
                                /*ignore exception*/
                            }
                        }
                        break;
                    case QuickLaunchPlugin.displayTiles:
                        //Detailed Tiles View
                        x_offset = dsp.get_iconOnLeft() ? bounds.left : bounds.right - 32;
                        // Tiles use a 32-pixel icon column on the left or the right, and the icon
                        // is drawn 2 pixels down from the top.
                        if (image != null)
                        {
                            drawing.DrawImage(ImageConverter.IpictureToImage(image), x_offset, bounds.top + 2);
                        }
                        else
                        {
                            if (source.ToLower().EndsWith(".lnk"))
                            {
                                Utility.IO.ShellLink.ShellShortcut myShortcut = new Utility.IO.ShellLink.ShellShortcut(source);
                                dsp.getShellIconAsImage(myShortcut.IconPath, out icon, false);
                                myShortcut.Dispose();
                            }
                            else
                            {
                                dsp.getShellIconAsImage(source, out icon, false);
                            }
                            drawing.DrawImage(icon, x_offset, bounds.top + 2);
                        }
                        // The detail text starts 34 pixels in when the icon is on the left. Its
                        // rectangle is always 34 pixels narrower than the row.
                        x_offset = dsp.get_iconOnLeft() ? bounds.left+34 : 0;

                        Rect = new RectangleF(x_offset, bounds.top, bounds.right - bounds.left - 34, bounds.bottom - bounds.top);
                        font = new Font("Tahoma", 8);
                        brush = Brushes.Black;
                        string detail = heading;

                        try
                        {

                            // Each tile gets up to three lines. The first is the heading. A folder
                            // then adds its entry count through the localized format. A file adds
                            // its type description and then its formatted size.
                            if (System.IO.Directory.Exists(source))
                            {
                                detail += "\n";
                                detail += String.Format(dsp.lang.plugin_folderitems, System.IO.Directory.GetFileSystemEntries(source).Length);
                            }
                            if (System.IO.File.Exists(source))
                            {
                                FileInfo fi = new FileInfo(source);

                                detail += "\n";
                                // The type description is found in two steps. The extension key's
                                // default value names a second key under the classes root, and
                                // that key's default value is the text shown. If either key is
                                // missing, the exception is logged, and the text built up to that
                                // point is drawn.
                                using (RegistryKey extensionKey = Registry.ClassesRoot.OpenSubKey(fi.Extension))
                                using (RegistryKey fileKey = Registry.ClassesRoot.OpenSubKey(extensionKey.GetValue("").ToString()))
                                {
                                    detail += fileKey.GetValue("").ToString();
                                }

                                detail += "\n";
                                detail += Win32.formatSize(fi.Length);

                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Error Getting FileSystem Information for Tiles View: " + ex.Message);
                        }
                        drawing.DrawString(detail, font, brush, Rect);
                        font.Dispose();

                        break;
                    case QuickLaunchPlugin.displayThumb:
                        //Thumbnail View
                        if (dsp.knownGraphicsFile((new FileInfo(source)).Extension))
                        {
                            // Image files get a light grey frame with the picture fitted inside.
                            // The file's small shell icon is then laid over the picture near the
                            // top right.
                            drawing.DrawRectangle(Pens.LightGray, bounds.left + 1, bounds.top, (bounds.right - bounds.left) - 2, (bounds.bottom - bounds.top));

                            try
                            {
                            Bitmap iconImage = new Bitmap(source);
                            // The cell has a width-to-height ratio of 4 to 3, matching GetHeight.
                            // Images wider than that are fitted to the cell's width, and all other
                            // images are fitted to its height, each with a 4-pixel margin.
                            double targetAR = 1.3333333333333333;
                            double sourceAR = 1.0*iconImage.Width/iconImage.Height;
                            double scale = 1.0;
                            if (sourceAR > targetAR)
                            {
                                scale = (1.0 * (bounds.right - bounds.left) - 4) / iconImage.Width;
                            }
                            else
                            {
                                scale = (1.0 * (bounds.bottom - bounds.top) - 4) / iconImage.Height;
                            }

                            // Worked example for a 160 by 120 cell and an 800 by 400 image.
                            // sourceAR is 2, so scale = 156 / 800 = 0.195. That gives w1 = 156 and
                            // h1 = 78, then x1 = 78 - 78 = 0 and y1 = 58 - 39 = 19. The image is
                            // drawn at (left + 2, top + 21).
                            int w1 = (int)(.5 + iconImage.Width * scale);
                            int h1 = (int)(.5 + iconImage.Height * scale);

                            int x1 = ((bounds.right - bounds.left) - 4) / 2 - w1 / 2;
                            int y1 = ((bounds.bottom - bounds.top) - 4) / 2 - h1 / 2;

                            Rect = new RectangleF(bounds.left + x1+2, bounds.top + y1+2, w1,h1);
                            drawing.DrawImage(iconImage, Rect);
                            iconImage.Dispose();
                            }
                            catch (Exception ex)
                            {
                                // A file that can't be read as an image leaves the thumbnail empty.
                                Log.Error(ex.Message);
                            }

                            // This rectangle is assigned but not used by the drawing calls that
                            // follow. The overlay icon is placed from the cell width instead: 18
                            // pixels in from the right, measured from bounds.left.
                            Rect = new RectangleF(bounds.left + 3, bounds.top + 3, bounds.right - bounds.left - 3, bounds.bottom - bounds.top - 3);

                            Bitmap icon2 = null;
                            if (source.ToLower().EndsWith(".lnk"))
                            {
                                Utility.IO.ShellLink.ShellShortcut myShortcut = new Utility.IO.ShellLink.ShellShortcut(source);
                                dsp.getShellIconAsImage(myShortcut.IconPath, out icon2, true);
                                myShortcut.Dispose();
                            }
                            else
                            {
                                dsp.getShellIconAsImage(source, out icon2, true);
                            }
                            // White pixels in the overlay icon are made transparent so that the
                            // picture shows through around the icon.
                            icon2.MakeTransparent(System.Drawing.Color.White);
                            drawing.DrawImage(icon2, bounds.right - bounds.left - 18, bounds.top + 5);
                            icon2.Dispose();
                        }
                        else
                        {
                            // Files that are not images get a framed cell with a centred icon. The
                            // icon sits 16 pixels left of the middle and 24 pixels above it, and
                            // the heading is placed 8 pixels below the middle.
                            drawing.DrawRectangle(Pens.LightGray, bounds.left + 1, bounds.top + 1, (bounds.right - bounds.left) - 2, (bounds.bottom - bounds.top) - 2);

                            if (image != null)
                            {
                                drawing.DrawImage(ImageConverter.IpictureToImage(image), bounds.left + (bounds.right - bounds.left) / 2 - 16, bounds.top + (bounds.bottom - bounds.top) / 2 - 24);
                            }
                            else
                            {
                                if (source.ToLower().EndsWith(".lnk"))
                                {
                                    Utility.IO.ShellLink.ShellShortcut myShortcut = new Utility.IO.ShellLink.ShellShortcut(source);
                                    dsp.getShellIconAsImage(myShortcut.IconPath, out icon, false);
                                    myShortcut.Dispose();
                                }
                                else
                                {
                                    dsp.getShellIconAsImage(source, out icon, false);
                                }
                                drawing.DrawImage(icon, bounds.left + (bounds.right - bounds.left) / 2 - 16, bounds.top + (bounds.bottom - bounds.top) / 2 - 24);
                            }

                            Rect = new RectangleF(bounds.left + 5, bounds.top + (bounds.bottom - bounds.top) / 2 + 8, bounds.right - bounds.left - 5, bounds.bottom - bounds.top - 5);
                            font = new Font("Tahoma", 8);
                            brush = Brushes.Black;
                            drawing.DrawString(heading, font, brush, Rect);
                            font.Dispose();
                        }
                        break;
                }
			}

			dsp = null;
			// The device context is handed back before the Graphics is disposed. The font and icon
			// left from the chosen branch are disposed here as well.
			drawing.ReleaseHdc(new IntPtr(dc));
            if (icon != null)
                icon.Dispose();
            if (font != null)
                font.Dispose();
            drawing.Dispose();
		}	

		/// <summary>
		/// Row height in pixels for the current display style. List, icon and unknown styles, and
		/// the case with no plugin, all use 20. Symbols use 38 and tiles use 42.
		/// </summary>
		public int GetHeight(GoogleDesktopDisplayTarget displayTarget, int dc, int width)
		{
            QuickLaunchPlugin dsp = open_command as QuickLaunchPlugin;
            if (dsp != null)
            {
                switch (dsp.get_displayStyle())
                {
                    case QuickLaunchPlugin.displayList:
                        return 20;
                    case QuickLaunchPlugin.displayIcons:
                        return 20;
                    case QuickLaunchPlugin.displaySymbols:
                        return 38;
                    case QuickLaunchPlugin.displayTiles:
                        return 42;
                    case QuickLaunchPlugin.displayThumb:
                        // The thumbnail height is the panel width divided by 4/3, so a
                        // 160-pixel-wide panel gives 160 / 1.33333333 ≈ 120.0000003, which
                        // truncates to 120.
                        return (int)(dsp.window_width / 1.33333333);
                    default:
                        return 20;
                }
            }
            return 20;
		}

		public void onGetIsTooltipRequired(GoogleDesktopDisplayTarget target, int dc, ref tagRECT bounds, out bool isRequired)
		{
			isRequired = true;
		}
		#endregion

		#region IContextMenu Metrhods
		/// <summary>
		/// Adds nine commands in four groups split by three separators, and returns the number of
		/// commands added, 9. Marker items, a missing plugin, or a disabled context menu add
		/// nothing and return 0.
		/// </summary>
		int IContextMenu.QueryContextMenu(uint hMenu, uint iMenu, int idCmdFirst, int idCmdLast, uint uFlags) 
		{
			uint uID_first = 0;
			int item_index = 0;

			if (snippet.Equals("PARENT")) {return 0;}
			if (snippet.Equals("MORE")) {return 0;}
			if (snippet.Equals("LESS")) {return 0;}

            QuickLaunchPlugin dsp = open_command as QuickLaunchPlugin;
			if (dsp == null){return 0;}

			if (dsp.get_contextMenu())
			{
				MenuHelper.AddMenuItem(hMenu, dsp.lang.context_open, ++item_index, uID_first++, true, true);

                Boolean roots_enabled = false;
				// "Set as root" is enabled only for an existing folder that is not already the
				// plugin's root folder. Files always get it greyed out.
				DirectoryInfo d = new DirectoryInfo(source);
				if (d.Exists && !d.FullName.Equals(dsp.get_rootDir()))
				{
                    roots_enabled = true;
				}	
				MenuHelper.AddMenuItem(hMenu, dsp.lang.context_root, ++item_index, uID_first++, roots_enabled);

				MenuHelper.AddSeparator(hMenu, uID_first++);
                MenuHelper.AddMenuItem(hMenu, dsp.lang.context_cut, ++item_index, uID_first++, true);
                MenuHelper.AddMenuItem(hMenu, dsp.lang.context_copy, ++item_index, uID_first++, true);

                // Paste is enabled only while the plugin's contextGetObject returns an object.
                if (dsp.contextGetObject() != null)
                {
                    MenuHelper.AddMenuItem(hMenu, dsp.lang.context_paste, ++item_index, uID_first++, true);
                }
                else
                {
                    MenuHelper.AddMenuItem(hMenu, dsp.lang.context_paste, ++item_index, uID_first++, false);
                }
                
                MenuHelper.AddSeparator(hMenu, uID_first++);
                MenuHelper.AddMenuItem(hMenu, dsp.lang.context_recycle, ++item_index, uID_first++, true);
                MenuHelper.AddMenuItem(hMenu, dsp.lang.context_delete, ++item_index, uID_first++, true);
                MenuHelper.AddMenuItem(hMenu, dsp.lang.context_rename, ++item_index, uID_first++, true);
				
                MenuHelper.AddSeparator(hMenu, uID_first++);
                MenuHelper.AddMenuItem(hMenu, dsp.lang.context_properties, ++item_index, uID_first++, true);

				return item_index;
			}
			
			return 0;
        }

		/// <summary>
		/// The native pointer is marshalled into an INVOKECOMMANDINFO structure. Its verb field is
		/// then matched against the plugin's operation constants, and verbs that match no constant
		/// do nothing.
		/// </summary>
		void IContextMenu.InvokeCommand(System.IntPtr pici) 
		{                                       
			Type t = System.Type.GetType("ShellExt.INVOKECOMMANDINFO");            
			ShellExt.INVOKECOMMANDINFO ici = (ShellExt.INVOKECOMMANDINFO) Marshal.PtrToStructure(pici, t);
            QuickLaunchPlugin dsp = open_command as QuickLaunchPlugin;
            switch (ici.verb)
            {
                case QuickLaunchPlugin.opOpen:	OpenItem();
					break;
                // Adds the item's path to the plugin's root folders. The path is passed as it is,
                // whether it names a file or a folder.
                case QuickLaunchPlugin.opNewRoot: if(dsp!=null){
                            dsp.addRootDir(source);
                        }
					break;
                case QuickLaunchPlugin.opCut: if (dsp != null)
                {
                    // The verb is passed on to contextSetObject, so the plugin can tell which
                    // operation is pending.
                    dsp.contextSetObject(this, QuickLaunchPlugin.opCut);
                }
					break;
                case QuickLaunchPlugin.opCopy: if (dsp != null)
                {
                    dsp.contextSetObject(this, QuickLaunchPlugin.opCopy);
                }
					break;
                case QuickLaunchPlugin.opPaste: if (dsp != null)
                {
                    dsp.contextSetObject(this, QuickLaunchPlugin.opPaste);
                }
					break;
                // The recycle and delete branches ask first, with a Yes/No/Cancel box. Only Yes
                // acts, and No and Cancel leave the file alone.
                case QuickLaunchPlugin.opRecycle: { DialogResult doit = MessageBox.Show(String.Format(dsp.lang.item_recycle, source), dsp.getPluginName(), MessageBoxButtons.YesNoCancel);
                          if (doit == DialogResult.Yes)
                          {
                              Win32.SHFILEOPSTRUCT lpFileOp = new Win32.SHFILEOPSTRUCT();
                              lpFileOp.hwnd = System.IntPtr.Zero;
                              lpFileOp.wFunc = Win32.FO_DELETE;
                              // SHFileOperation reads pFrom as a list of paths that ends with an
                              // empty string, so the single path is followed by two nulls.
                              lpFileOp.pFrom = source + "\0\0";
                              lpFileOp.pTo = "\0\0";
                              // allow undo, no confirmation, silent
                              lpFileOp.fFlags = 0x0040 | 0x0010 | 0x0004;
                              lpFileOp.hNameMappings = IntPtr.Zero;

                              // The result of the shell operation is not checked. The folder is
                              // refreshed in every case where the user chose Yes.
                              Win32.SHFileOperation(ref lpFileOp);
                              dsp.refreshDir();
                          }
                        }
                    break;
                case QuickLaunchPlugin.opDelete: { DialogResult doit = MessageBox.Show(String.Format(dsp.lang.item_delete, source), dsp.getPluginName(), MessageBoxButtons.YesNoCancel);
						  DirectoryInfo d = new DirectoryInfo(source);
						  if (doit == DialogResult.Yes)
						  {
						  // Folders are deleted recursively with all their contents, without using
						  // the recycle bin. Otherwise an existing file is deleted, and a path
						  // that exists as neither is skipped before the refresh.
						  if (d.Exists){
						  d.Delete(true);
						  }else{
						  FileInfo f = new FileInfo(source);
                          if (f.Exists){
						  f.Delete();
						  }
						  }						  
                          dsp.refreshDir();
						  }
						} 
					break;
                case QuickLaunchPlugin.opRename: { String name = "";

						  FileSystemInfo fi = new DirectoryInfo(source);
						  if (fi.Exists)
						  {
						  name = fi.Name;
						  }else{
						  fi = new FileInfo(source);
						  name = fi.Name;
						  name = name.Substring(0, name.Length - fi.Extension.Length);
						  }
						  
						  InputBox ibox = new InputBox(dsp.getPluginName(), "Rename to:", name);
						  DialogResult yesno = ibox.ShowDialog();

						  if (yesno == DialogResult.OK) 
						  {
						  if (fi is DirectoryInfo)
						  {
						  ((DirectoryInfo)fi).MoveTo(((DirectoryInfo)fi).Parent.FullName + "\\" + ibox.Input);
						  }else if (fi is FileInfo) {
						  ((FileInfo)fi).MoveTo(((FileInfo)fi).DirectoryName + "\\" + ibox.Input + fi.Extension);
						  }
						  }

						  // The dialog is disposed and the folder is refreshed whether the rename
						  // was confirmed or cancelled.
						  ibox.Dispose();
                          dsp.refreshDir();
						} 
					break;
                // This opens the shell's properties dialog for the path. cbSize must hold the
                // marshalled size of the structure for ShellExecuteEx to accept it.
                case QuickLaunchPlugin.opProperty: {
                            Win32.SHELLEXECUTEINFO sei = new Win32.SHELLEXECUTEINFO();
                            sei.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Win32.SHELLEXECUTEINFO));
                            sei.lpFile = source;
                            sei.lpVerb = "properties";
                            // SEE_MASK_INVOKEIDLIST
                            sei.fMask = 0x0000000C;
                            Win32.ShellExecuteEx(ref sei);
                        }
					break;
            }

		}
		
		/// <summary>
		/// This method writes nothing into commandString, so the menu commands give no help text or
		/// verb strings.
		/// </summary>
		void IContextMenu.GetCommandString(int idCmd, uint uFlags, int pwReserved, StringBuilder commandString, int cchMax) 
		{
		}
		#endregion

        #region Event Handler
        /// <summary>
        /// Refits the image to the preview panel each time the panel resizes. The file is reloaded
        /// from `source` on every call, and the scaled copy replaces the box's old image, which is
        /// disposed first.
        /// </summary>
        private void pic_Resize(Object sender, EventArgs e){
            Panel panel = ((Panel)sender);
            PictureBox pic = (System.Windows.Forms.PictureBox)panel.Controls[0];

            Bitmap iconImage = new Bitmap(source);
            double window_AR = 1.0*panel.Width / panel.Height;
            double image_AR = 1.0*iconImage.Width / iconImage.Height;
            double scale = 1.0;

            // Images wider than the panel's ratio are fitted to its width, and the rest to its
            // height. For a 400 by 300 panel and a 1000 by 500 image, scale = 0.4, which gives 400
            // by 200.
            if (image_AR > window_AR)
            {
                scale = 1.0 * panel.Width / iconImage.Width;
            }
            else
            {
                scale = 1.0 * panel.Height / iconImage.Height;
            }

            int newW = (int)(.5 + iconImage.Width * scale);
            int newH = (int)(.5 + iconImage.Height * scale);

            // GetThumbnailImage supplies a bitmap of the target size, and the full source image is
            // then drawn over it at that size. The result is a resized copy built from the
            // original pixels.
            Image imgNew = iconImage.GetThumbnailImage(newW, newH, null, IntPtr.Zero);
            Graphics g = Graphics.FromImage(imgNew);
            g.DrawImage(iconImage, 0,0, newW, newH);
            iconImage.Dispose();
            g.Dispose();

            pic.Height = panel.Height;
            pic.Width = panel.Width;
            if (pic.Image != null)
                pic.Image.Dispose();
            pic.Image = imgNew;
            // The box fills the panel and centres the image, so the free space in the fitted
            // direction is split evenly on both sides.
            pic.SizeMode = PictureBoxSizeMode.CenterImage;
        }
        #endregion

        #region Misc
        /// <summary>
        /// These handlers have empty bodies, so details-view feedback and pin toggles change
        /// nothing on the item.
        /// </summary>
        public void ProcessDetailsViewFeedback(GoogleDesktopDisplayDetailsViewFlags flags)
        {
        }

        public void onToggleItemPinnedState()
        {
        }

        public void ToggleItemPinnedState()
        {
        }
        #endregion
	}
}
