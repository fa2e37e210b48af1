using System.Drawing;
using System.Windows.Forms;

namespace QuickLaunchSidebarPanel {
	/// <summary>
	/// Converts between Images and the OLE pictures the host takes for icons. AxHost's protected
	/// helpers do the conversion, so the class derives from AxHost only to reach them.
	/// </summary>
	public class ImageConverter : AxHost {
		private ImageConverter() : base("00000000-0000-0000-0000-000000000000"){
		}

		public static stdole.IPicture ImageToIpicture(Image image){
			return (stdole.IPicture) GetIPictureDispFromPicture(image);
		}

		public static Image IpictureToImage(stdole.IPicture picture){
			return GetPictureFromIPicture(picture);
		}
	}
}
