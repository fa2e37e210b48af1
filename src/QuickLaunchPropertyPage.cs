/*
 * Edits the plug-in's settings on a 360 by 330 page: a list of root folders with Add and Remove,
 * five check boxes, a text of extensions and a count from 1 to 500. SetObjects fills the controls
 * from the plug-in and its language texts. Activate places the page inside the host's window, and
 * Deactivate takes it out again. Edits stay in the controls until Apply writes them back, so a
 * host that skips Apply leaves the plug-in unchanged.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using GoogleDesktopDisplayLib;

namespace QuickLaunchSidebarPanel {
	/// <summary>
	/// The settings page that QuickLaunchPlugin.GetPages names. The host creates it, hands it the
	/// plug-in with SetObjects, shows it in its frame with Activate and calls Apply to write the
	/// values back through the plug-in's put_ methods.
	/// </summary>
	[GuidAttribute("A5CE3920-B052-47FA-8A9E-2B362EF829F6")]
	public class QuickLaunchPropertyPage : UserControl, IPropertyPage {
		/// <summary>
		/// Null until SetObjects receives a QuickLaunchPlugin.
		/// </summary>
		private QuickLaunchPlugin plugin;

		private Label dirLabel = new Label();
		private ListBox rootList = new ListBox();
		private Button addButton = new Button();
		private Button removeButton = new Button();
		private CheckBox revertBox = new CheckBox();
		private CheckBox singleBox = new CheckBox();
		private CheckBox previewBox = new CheckBox();
		private CheckBox iconsBox = new CheckBox();
		private CheckBox filesystemBox = new CheckBox();
		private Label extensionsLabel = new Label();
		private TextBox extensionsText = new TextBox();
		private Label maxLabel = new Label();
		private NumericUpDown maxItems = new NumericUpDown();

		public QuickLaunchPropertyPage(){
			Size = new Size(360, 330);
			dirLabel.SetBounds(8, 8, 344, 16);
			rootList.SetBounds(8, 26, 262, 82);
			addButton.SetBounds(276, 26, 76, 23);
			addButton.Text = "Add...";
			addButton.Click += new EventHandler(addButton_Click);
			removeButton.SetBounds(276, 55, 76, 23);
			removeButton.Text = "Remove";
			removeButton.Click += new EventHandler(removeButton_Click);
			// The five boxes stack 24 pixels apart from y 116. The last spans 212 to 234, just
			// above the extensions label at 238.
			CheckBox[] boxes = { revertBox, singleBox, previewBox, iconsBox, filesystemBox };
			for (int i = 0; i < boxes.Length; i++){
				boxes[i].SetBounds(8, 116 + i * 24, 344, 22);
			}
			extensionsLabel.SetBounds(8, 238, 344, 16);
			extensionsText.SetBounds(8, 256, 344, 20);
			maxLabel.SetBounds(8, 284, 270, 32);
			maxItems.SetBounds(284, 284, 68, 20);
			// This range also bounds what Apply can write to max_content_items.
			maxItems.Minimum = 1;
			maxItems.Maximum = 500;
			Controls.AddRange(new Control[] { dirLabel, rootList, addButton, removeButton, revertBox, singleBox, previewBox,
											  iconsBox, filesystemBox, extensionsLabel, extensionsText, maxLabel, maxItems });
		}

		/// <summary>
		/// Takes the first object, the plug-in, and shows its settings in its language.
		/// </summary>
		public void SetObjects(uint cObjects, object[] ppUnk){
			// With no objects, or anything but a QuickLaunchPlugin in the first slot, plugin stays
			// null and the controls keep their old values.
			plugin = cObjects > 0 ? ppUnk[0] as QuickLaunchPlugin : null;
			if (plugin == null){
				return;
			}
			QuickLaunchLanguage lang = plugin.lang;
			Text = lang.property_title;
			dirLabel.Text = lang.property_dirlabel;
			revertBox.Text = lang.property_revert;
			singleBox.Text = lang.property_single;
			previewBox.Text = lang.property_preview;
			iconsBox.Text = lang.property_icons;
			filesystemBox.Text = lang.property_filesystem;
			extensionsLabel.Text = lang.property_extensions;
			maxLabel.Text = lang.property_max;

			// The list is cleared first, so calling SetObjects a second time doesn't duplicate
			// roots.
			rootList.Items.Clear();
			rootList.Items.AddRange(plugin.get_rootDirs());
			revertBox.Checked = plugin.get_rootAfterLaunch();
			singleBox.Checked = plugin.get_singleClickLaunch();
			previewBox.Checked = plugin.get_previewKnownFiles();
			iconsBox.Checked = plugin.get_iconOnLeft();
			filesystemBox.Checked = plugin.get_contextMenu();
			extensionsText.Text = plugin.get_textExtensions();
			// Clamped because setting Value outside Minimum and Maximum throws. A stored 0 shows
			// as 1 and 800 shows as 500.
			maxItems.Value = Math.Max(maxItems.Minimum, Math.Min(maxItems.Maximum, plugin.max_content_items));
		}

		public void Activate(IntPtr hWndParent, ref tagRECT pRect, bool bModal){
			// The rectangle is in the parent's client coordinates. FromHandle finds only Windows
			// Forms controls, so the parent handle has to belong to one.
			Bounds = Rectangle.FromLTRB(pRect.left, pRect.top, pRect.right, pRect.bottom);
			Control.FromHandle(hWndParent).Controls.Add(this);
		}

		public void Deactivate(){
			// Clearing Parent takes the page out of the frame without disposing it.
			Parent = null;
		}

		/// <summary>
		/// Writes every value back. The roots go last: put_rootDirs lists the panel again with
		/// the new settings.
		/// </summary>
		public void Apply(){
			plugin.put_rootAfterLaunch(revertBox.Checked);
			plugin.put_singleClickLaunch(singleBox.Checked);
			plugin.put_previewKnownFiles(previewBox.Checked);
			plugin.put_iconOnLeft(iconsBox.Checked);
			plugin.put_contextMenu(filesystemBox.Checked);
			plugin.put_textExtensions(extensionsText.Text);
			plugin.max_content_items = (int) maxItems.Value;
			// The roots are copied in the order the list shows them.
			object[] dirs = new object[rootList.Items.Count];
			rootList.Items.CopyTo(dirs, 0);
			plugin.put_rootDirs(dirs);
		}

		private void addButton_Click(object sender, EventArgs e){
			using (FolderBrowserDialog dialog = new FolderBrowserDialog()){
				// The dialog's description text comes from the plug-in's language.
				dialog.Description = plugin.lang.property_folderdialog;
				if (dialog.ShowDialog(this) == DialogResult.OK){
					rootList.Items.Add(dialog.SelectedPath);
				}
			}
		}

		private void removeButton_Click(object sender, EventArgs e){
			// Removal needs a selected root, at least two roots (so the last one can't be removed)
			// and a Yes to the confirmation. The confirmation text is formatted with the folder as
			// its first argument.
			if (rootList.SelectedItem != null && rootList.Items.Count > 1 &&
				MessageBox.Show(String.Format(plugin.lang.property_delete, rootList.SelectedItem), plugin.lang.property_title, MessageBoxButtons.YesNo) == DialogResult.Yes){
				rootList.Items.Remove(rootList.SelectedItem);
			}
		}
	}
}
