using System;
using System.IO;
using System.Text;

namespace Utility.IO.ShellLink {
	/// <summary>
	/// Reads a shell link (.lnk) file in the shell link binary format: a 76-byte header, the
	/// optional target ID list, the optional link info with the target's local path, then the
	/// counted strings (name, relative path, working folder, arguments, icon location).
	/// </summary>
	public class ShellShortcut : IDisposable {
		private const int HasLinkTargetIDList = 0x01;
		private const int HasLinkInfo = 0x02;
		private const int HasIconLocation = 0x40;
		private const int IsUnicode = 0x80;
		private const int headerSize = 0x4C;

		private FileStream stream;

		public ShellShortcut(string linkPath){
			stream = new FileStream(linkPath, FileMode.Open, FileAccess.Read);
		}

		/// <summary>
		/// The icon location the link names, or else its target's path.
		/// </summary>
		public string IconPath {
			get {
				stream.Position = 0;
				BinaryReader reader = new BinaryReader(stream);
				if (reader.ReadInt32() != headerSize){
					throw new InvalidDataException("Not a shell link: " + stream.Name);
				}
				stream.Position = 0x14;
				int flags = reader.ReadInt32();
				stream.Position = headerSize;
				if ((flags & HasLinkTargetIDList) != 0){
					int idListSize = reader.ReadUInt16();
					stream.Position += idListSize;
				}
				string target = "";
				if ((flags & HasLinkInfo) != 0){
					long start = stream.Position;
					int size = reader.ReadInt32();
					reader.ReadInt32();
					int infoFlags = reader.ReadInt32();
					reader.ReadInt32();
					int basePathOffset = reader.ReadInt32();
					reader.ReadInt32();
					int suffixOffset = reader.ReadInt32();
					// Bit 1: the target is on a local volume and the base path is given.
					if ((infoFlags & 1) != 0){
						target = readAnsi(reader, start + basePathOffset) + readAnsi(reader, start + suffixOffset);
					}
					stream.Position = start + size;
				}
				// The counted strings come in a fixed order, each only when its flag (0x04 to
				// 0x40) is set; the icon location is the last of them.
				bool unicode = (flags & IsUnicode) != 0;
				string icon = "";
				for (int flag = 0x04; flag <= HasIconLocation; flag <<= 1){
					if ((flags & flag) != 0){
						int count = reader.ReadUInt16();
						byte[] chars = reader.ReadBytes(unicode ? count * 2 : count);
						icon = unicode ? Encoding.Unicode.GetString(chars) : Encoding.Default.GetString(chars);
					}
				}
				return (flags & HasIconLocation) != 0 && icon.Length > 0 ? icon : target;
			}
		}

		private static string readAnsi(BinaryReader reader, long position){
			reader.BaseStream.Position = position;
			MemoryStream text = new MemoryStream();
			for (byte b = reader.ReadByte(); b != 0; b = reader.ReadByte()){
				text.WriteByte(b);
			}
			return Encoding.Default.GetString(text.ToArray());
		}

		public void Dispose(){
			stream.Close();
		}
	}
}
