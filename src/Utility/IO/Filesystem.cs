using System;
using System.IO;

namespace Utility.IO {
	public class Filesystem {
		/// <summary>
		/// Copies a folder with all its files and subfolders to dest, which is created where
		/// missing. Files that exist in dest are replaced only when overwrite is set.
		/// </summary>
		public static void CopyDirectory(string source, string dest, bool overwrite){
			DirectoryInfo dir = new DirectoryInfo(source);
			Directory.CreateDirectory(dest);
			foreach (FileInfo file in dir.GetFiles()){
				file.CopyTo(Path.Combine(dest, file.Name), overwrite);
			}
			foreach (DirectoryInfo sub in dir.GetDirectories()){
				CopyDirectory(sub.FullName, Path.Combine(dest, sub.Name), overwrite);
			}
		}
	}
}
