using System;
using System.IO;

namespace QuickLaunchSidebarPanel {
	/// <summary>
	/// Writes the plug-in's debug and error lines, each with a time stamp, to QuickLaunchPanel.log
	/// in the temp folder. newLog empties the file when a plug-in is created.
	/// </summary>
	public class Log {
		private static string logFile = Path.Combine(Path.GetTempPath(), "QuickLaunchPanel.log");

		public static void newLog(){
			try{
				File.WriteAllText(logFile, "");
			}catch(IOException){
			}
		}

		public static void Debug(string message){
			write("DEBUG " + message);
		}

		public static void Error(string message){
			write("ERROR " + message);
		}

		private static void write(string message){
			try{
				File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
			}catch(IOException){
				// A log that can't be written must not stop the panel.
			}
		}
	}
}
