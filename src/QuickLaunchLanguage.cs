/*
 * Supplies the panel's user-interface texts as public string fields, loaded once when the object
 * is built. The constructor reads the install path and the active resource DLL name from the
 * registry, takes a language code from that DLL file name and builds the path to a matching ini
 * file. If that file exists, initialize fills each field through readLng, which reads the
 * "language" section with the Win32 GetPrivateProfileString. If the file is missing, or any step
 * throws, backupLng fills the same fields with built-in English text instead.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;

using Microsoft.Win32;

namespace QuickLaunchSidebarPanel {
    public class QuickLaunchLanguage {
	    /// <summary>
	    /// Several English defaults contain a {0} format placeholder; a value read from the ini
	    /// file replaces the default as it stands, with no check that the placeholder is still
	    /// there.
	    /// </summary>
	    public string plugin_movedir;
	    public string plugin_moreitems;
	    public string plugin_moretip;
        public string plugin_back;
        public string plugin_backtooltip;
        public string plugin_denied;
        public string plugin_deniedtooltip;
        public string plugin_error;
        public string plugin_errortooltip;
        public string plugin_folderitems;
        public string plugin_parent;
	    public string context_refresh;
        public string context_info;
        public string context_displaylist;
        public string context_displayicons;
        public string context_displaysymbols;
        public string context_displaytiles;
        public string context_displaythumb;
        public string context_open;
        public string context_root;
	    public string context_cut;
        public string context_copy;
        public string context_paste;
        public string context_recycle;
        public string context_delete;
        public string context_rename;
        public string context_properties;
	    public string item_recycle;
        public string item_delete;
        public string item_fileexists;
        public string item_direxists;
	    public string snippet_error;
	    public string property_folderdialog;
	    public string property_delete;
	    public string property_dirlabel;
	    public string property_revert;
	    public string property_single;
	    public string property_preview;
	    public string property_extensions;
	    public string property_icons;
	    public string property_max;
	    public string property_filesystem;
	    public string property_title;
 

        /// <summary>
        /// Full path of the ini file, set in the constructor; readLng depends on it, so initialize
        /// may run only after it is assigned.
        /// </summary>
        private string lngfile;
        
        
        /// <summary>
        /// ANSI form of the Win32 call: it copies the value of keyName in sectionName into
        /// returnbuffer, at most bufferSize characters including the terminator, and uses
        /// defaultValue when the key or section is absent.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileStringA", CharSet = CharSet.Ansi)]
        private static extern int GetPrivateProfileString(
            string sectionName,
            string keyName,
            string defaultValue,
            StringBuilder returnbuffer,
            int bufferSize,
            string fileName);
        
	    /// <summary>
	    /// Stays "en" when the fallback texts are used and becomes the derived code only when its
	    /// ini file exists.
	    /// </summary>
	    private string language = "en";
	    
        public QuickLaunchLanguage() {
            Log.Debug("Called QuickLaunchLanguage Constructor");
            try {
                // get the installation dir
                RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\DalriVio\\QuickLaunch Panel");
                string installDir = key.GetValue("InstallPath").ToString();
                key.Close();

                //get the language from the resource dll filename
                key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Google\\Google Desktop");
                string resinfo = key.GetValue("ResourceDLL").ToString();
                key.Close();
                // Keeps the part after the last underscore, then drops the extension: for
                // "lang_de.dll" this gives "de.dll" and then "de". With no underscore, LastIndexOf
                // returns -1, the start index becomes 0 and the whole name is kept.
                resinfo = resinfo.Substring(resinfo.LastIndexOf("_") + 1);
                // A name without a dot makes LastIndexOf return -1, so Substring throws
                // ArgumentOutOfRangeException and the catch block falls back to English.
                resinfo = resinfo.Substring(0, resinfo.LastIndexOf("."));

                // set full language file
                lngfile = installDir + "\\Language\\" + resinfo + ".ini";

                // check if language file exists
                FileInfo file = new FileInfo(lngfile);
                // Only an existing file switches the language; otherwise the English defaults
                // apply and language stays "en".
                if (file.Exists) {
                    Log.Debug("Using language file " + file + " for language " + resinfo);
                    language = resinfo;
                    initialize();
                } else {
                    backupLng();
                }
            } catch (Exception e) {
                Log.Error("Language Error:" + e.Message);
                backupLng();
            }

            Log.Debug("Executed QuickLaunchLanguage Constructor");
        }

        /// <summary>
        /// Reads one key from the "language" section of lngfile. A key or section missing from the
        /// file yields the literal "untranslated" rather than the English default, so a partial
        /// translation shows that word for every key it lacks.
        /// </summary>
        private string readLng(string keyName) {
            // Values longer than 255 characters are cut off, since the buffer size passed below
            // also holds the terminating null.
            StringBuilder returnbuffer = new StringBuilder(256);
            string defaultValue = "untranslated";
            string sectionName = "language";
            // The returned character count is not used; the text is taken from the buffer alone.
            GetPrivateProfileString(sectionName, keyName, defaultValue, returnbuffer, 256, lngfile);
            return returnbuffer.ToString();
        }

        /// <summary>
        /// Reads each field from the ini key of the same name, so renaming a field also means
        /// renaming its key in every language file.
        /// </summary>
        private void initialize() {
            Log.Debug("Called Initialize on QuickLaunchLanguage");
            plugin_movedir = readLng("plugin_movedir");
            plugin_moreitems = readLng("plugin_moreitems");
            plugin_moretip = readLng("plugin_moretip");
            plugin_back = readLng("plugin_back");
            plugin_backtooltip = readLng("plugin_backtooltip");
            plugin_denied = readLng("plugin_denied");
            plugin_deniedtooltip = readLng("plugin_deniedtooltip");
            plugin_error = readLng("plugin_error");
            plugin_errortooltip = readLng("plugin_errortooltip");
            plugin_folderitems = readLng("plugin_folderitems");
            plugin_parent = readLng("plugin_parent");
            context_refresh = readLng("context_refresh");
            context_info = readLng("context_info");
            context_displaylist = readLng("context_displaylist");
            context_displayicons = readLng("context_displayicons");
            context_displaysymbols = readLng("context_displaysymbols");
            context_displaytiles = readLng("context_displaytiles");
            context_displaythumb = readLng("context_displaythumb");
            context_open = readLng("context_open");
            context_root = readLng("context_root");
            context_cut = readLng("context_cut");
            context_copy = readLng("context_copy");
            context_paste = readLng("context_paste");
            context_recycle = readLng("context_recycle");
            context_delete = readLng("context_delete");
            context_rename = readLng("context_rename");
            context_properties = readLng("context_properties");
            item_recycle = readLng("item_recycle");
            item_delete = readLng("item_delete");
            item_fileexists = readLng("item_fileexists");
            item_direxists = readLng("item_direxists");
            snippet_error = readLng("snippet_error");
            property_folderdialog = readLng("property_folderdialog");
            property_delete = readLng("property_delete");
            property_dirlabel = readLng("property_dirlabel");
            property_revert = readLng("property_revert");
            property_single = readLng("property_single");
            property_preview = readLng("property_preview");
            property_extensions = readLng("property_extensions");
            property_icons = readLng("property_icons");
            property_single = readLng("property_single");
            property_max = readLng("property_max");
            property_filesystem = readLng("property_filesystem");
            property_title = readLng("property_title");
        }

        /// <summary>
        /// Fallback used when no language file matches or setup fails; it assigns the same fields
        /// as initialize, so callers get usable text either way.
        /// </summary>
        private void backupLng() {
            Log.Debug("Called backupLng on QuickLaunchLanguage");

            plugin_movedir = "Unable to Move Directory. Source and Destination are the same!";
            plugin_moreitems = "{0} more items in folder ...";
            plugin_moretip = "There are more Elements in this folder than can be displayed here.";
            plugin_back = "show previous items";
            plugin_backtooltip = "Jump back to the first Element in this folder.";
            plugin_denied = "Unauthorized Access";
            plugin_deniedtooltip = "Access to this Directory has been denied by the operating system.";
            plugin_error = "Error! Directory can not be listed.";
            plugin_errortooltip = "An error occured while loading this directory.";
            plugin_folderitems = "{0} Elements";
            plugin_parent = "Parent";

            context_refresh = "Refresh View";
            context_info = "Help and more Information";
            context_displaylist = "List";
            context_displayicons = "Small Icons";
            context_displaysymbols = "Large Icons";
            context_displaytiles = "Tiles";
            context_displaythumb = "Thumbnails";
            context_open = "Open";
            context_root = "Add to root folders";
            context_cut = "Cut";
            context_copy = "Copy";
            context_paste = "Paste";
            context_recycle = "Delete to Recycle Bin";
            context_delete = "Delete permanently";
            context_rename = "Rename...";
            context_properties = "Properties";

            item_recycle = "Move {0} to Recycle Bin ?";
            item_delete = "Permanently delete {0} ?";
            item_fileexists = "The file {0} already exists. Do you want to overwrite the file?";
            item_direxists = "The folder {0} already exists. Do you want to overwrite the folder?";
            snippet_error = "This file could not be read!";

            property_folderdialog = "Select your custom QuickLaunch Folder:";
            property_delete = "Remove directory {0} ?";
            property_dirlabel = "Select the base Directory for QuickLaunch panel:";
            property_revert = "Revert to root folder after launch";
            property_single = "Launch files with single click";
            property_preview = "Preview Images and Text files";
            property_extensions = "Show these files as Text files :";
            property_icons = "Display Icons on the left side";
            property_max = "Show this many Elements on a page (max 500):";
            property_filesystem = "Enable Filesystem Contextmenu";
            property_title = "QuickLaunch Settings";
        }
    }
}
