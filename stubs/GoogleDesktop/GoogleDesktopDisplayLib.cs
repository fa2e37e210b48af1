// Stand-in for the Google Desktop host's display interop library (GoogleDesktopDisplayLib). The real
// library hands the calls to the sidebar; this one keeps what the plug-in sets in memory, so that a
// host (the example sidebar or a test) can read it back.
using System;
using System.Collections.Generic;

namespace GoogleDesktopDisplayLib
{
	public enum GoogleDesktopDisplayTarget
	{
	}

	[Flags]
	public enum GoogleDesktopDisplayDetailsViewFlags
	{
		GOOGLE_DESKTOP_DISPLAY_DETAILS_VIEW_NONE = 0,
		GOOGLE_DESKTOP_DISPLAY_DETAILS_VIEW_TOOLBAR_OPEN = 1
	}

	public enum GoogleDesktopDisplayContentItemLayout
	{
		GoogleDesktopContentItemLayoutDefault = 0,
		GOOGLE_DESKTOP_DISPLAY_CONTENT_ITEM_LAYOUT_NEWS = 1
	}

	[Flags]
	public enum GoogleDesktopDisplayPluginFlags
	{
		GoogleDesktopDisplayPluginFlagsNone = 0,
		GoogleDesktopDisplayPluginFlagsHasDestinationSelector = 1
	}

	[Flags]
	public enum GoogleDesktopDisplayContentFlags
	{
		GoogleDesktopDisplayContentFlagsShowTitle = 1,
		GoogleDesktopDisplayContentFlagsTile = 2,
		GoogleDesktopDisplayContentFlagsThinkBar = 4
	}

	[Flags]
	public enum GoogleDesktopContentItemDisplayOptions
	{
		GoogleDesktopContentItemDisplayOptionsGlowOnMouseOver = 1
	}

	[Flags]
	public enum GoogleDesktopDisplayContentItemFlags
	{
		GoogleDesktopDisplayContentItemFlagsIsEnabled = 1,
		GoogleDesktopDisplayContentItemFlagsHasIcon = 2,
		GoogleDesktopDisplayContentItemFlagsTextOnLeft = 4,
		GoogleDesktopDisplayContentItemFlagsStatic = 8,
		GoogleDesktopDisplayContentItemFlagsHoverHighlight = 16
	}

	public enum GoogleDesktopDisplayTileDisplayState
	{
		GoogleDesktopDisplayTileDisplayState2Thin = 1,
		GoogleDesktopDisplayTileDisplayState1Wide = 2,
		GoogleDesktopDisplayTileDisplayStatePoppedOut = 3,
		GoogleDesktopDisplayTileDisplayStateResized = 4
	}

	public enum GoogleDesktopDisplayPluginCommand
	{
		GoogleDesktopDisplayPluginCommandPull = 1,
		GoogleDesktopDisplayPluginCommandNext = 2,
		GoogleDesktopDisplayPluginCommandPrev = 3
	}

	public struct tagRECT
	{
		public int left;
		public int top;
		public int right;
		public int bottom;
	}

	public interface IGoogleDesktopDisplaySite
	{
		GoogleDesktopDisplayTileDisplayState display_state { get; }
	}

	public interface IGoogleDesktopDisplayPluginHandler
	{
		void OnCommand(GoogleDesktopDisplayPluginCommand command);
		void OnDisplayStateChange(GoogleDesktopDisplayTileDisplayState displayState);
	}

	public interface IGoogleDesktopDisplayPluginHelper
	{
		void AddContentItem(object item, GoogleDesktopContentItemDisplayOptions options);
	}

	public class GoogleDesktopDisplayPluginHelperClass : IGoogleDesktopDisplayPluginHelper
	{
		private List<object> items = new List<object>();

		public string title { get; set; }
		public string about_text { get; set; }
		public int max_content_items { get; set; }
		/// <summary>The panel size, set by the host.</summary>
		public int window_width { get; set; }
		public int window_height { get; set; }
		public stdole.IPicture small_icon { get; private set; }
		public stdole.IPicture large_icon { get; private set; }
		public GoogleDesktopDisplayPluginFlags plugin_flags { get; private set; }
		public GoogleDesktopDisplayContentFlags content_flags { get; private set; }

		/// <summary>The content items in the order they were added.</summary>
		public IList<object> content_items {
			get { return items.AsReadOnly(); }
		}

		public void SetIcons(stdole.IPicture smallIcon, stdole.IPicture largeIcon)
		{
			small_icon = smallIcon;
			large_icon = largeIcon;
		}

		public void SetFlags(GoogleDesktopDisplayPluginFlags pluginFlags, GoogleDesktopDisplayContentFlags contentFlags)
		{
			plugin_flags = pluginFlags;
			content_flags = contentFlags;
		}

		/// <summary>
		/// The display options are ignored and the item is only appended to what content_items
		/// returns; the sidebar's own helper applies them to how the item is shown.
		/// </summary>
		public void AddContentItem(object item, GoogleDesktopContentItemDisplayOptions options)
		{
			items.Add(item);
		}

		public void RemoveAllContentItems()
		{
			items.Clear();
		}
	}

	public interface IGoogleDesktopDisplayContentItemHelper
	{
		string heading { get; set; }
		string tooltip { get; set; }
		string source { get; set; }
		string snippet { get; set; }
		DateTime time_created { get; set; }
		GoogleDesktopDisplayContentItemFlags flags { get; set; }
		GoogleDesktopDisplayContentItemLayout layout { get; set; }
		stdole.IPicture image { get; set; }
		object open_command { get; set; }
		void SetRect(int x, int y, int width, int height);
	}

	public class GoogleDesktopDisplayContentItemHelperClass : IGoogleDesktopDisplayContentItemHelper
	{
		public string heading { get; set; }
		public string tooltip { get; set; }
		public string source { get; set; }
		public string snippet { get; set; }
		public DateTime time_created { get; set; }
		public GoogleDesktopDisplayContentItemFlags flags { get; set; }
		public GoogleDesktopDisplayContentItemLayout layout { get; set; }
		public stdole.IPicture image { get; set; }
		public object open_command { get; set; }
		/// <summary>Where the host places the item, as SetRect gave it.</summary>
		public tagRECT rect { get; private set; }

		public void SetRect(int x, int y, int width, int height)
		{
			tagRECT r = new tagRECT();
			r.left = x;
			r.top = y;
			r.right = x + width;
			r.bottom = y + height;
			rect = r;
		}
	}

	public interface IGoogleDesktopDisplayContentItemHandler
	{
		void OpenItem();
		bool OnDetailsView(out string title, out GoogleDesktopDisplayDetailsViewFlags flags, out object detailsControl);
		bool OnRemoveItem();
		void GetIsTooltipRequired(GoogleDesktopDisplayTarget target, int dc, ref tagRECT bounds, out bool isRequired);
		void DrawItem(GoogleDesktopDisplayTarget target, int dc, ref tagRECT bounds);
		int GetHeight(GoogleDesktopDisplayTarget displayTarget, int dc, int width);
		void ProcessDetailsViewFeedback(GoogleDesktopDisplayDetailsViewFlags flags);
		void ToggleItemPinnedState();
	}

	public interface GoogleDesktopDisplayDetailsViewHelper
	{
		void SetContent(string source, DateTime time_created, string text, bool time_relative, GoogleDesktopDisplayContentItemLayout layout);
	}

	public class GoogleDesktopDisplayDetailsViewHelperClass : GoogleDesktopDisplayDetailsViewHelper
	{
		public string source { get; private set; }
		public DateTime time_created { get; private set; }
		public string text { get; private set; }
		public bool time_relative { get; private set; }
		public GoogleDesktopDisplayContentItemLayout layout { get; private set; }

		public void SetContent(string source, DateTime time_created, string text, bool time_relative, GoogleDesktopDisplayContentItemLayout layout)
		{
			this.source = source;
			this.time_created = time_created;
			this.text = text;
			this.time_relative = time_relative;
			this.layout = layout;
		}
	}
}
