// Stand-in for the Google Desktop host's registration interop library (GoogleDesktopAPILib). The real
// registrar tells the installed sidebar about a component; this one records the registered display
// plug-in under HKLM\SOFTWARE\Google\Google Desktop\Components\<GUID> and removes it again.
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace GoogleDesktopAPILib
{
	public interface IGoogleDesktopRegisterDisplayPlugin
	{
		void RegisterPlugin(string pluginClassId, bool option);
	}

	public class GoogleDesktopRegistrarClass : IGoogleDesktopRegisterDisplayPlugin
	{
		public const string ComponentsKey = "SOFTWARE\\Google\\Google Desktop\\Components";

		private string componentGuid;
		private Dictionary<string, string> description = new Dictionary<string, string>();
		private string pluginGuid;

		/// <summary>
		/// componentDescription holds name and value pairs, such as "Title", "Quick Launch".
		/// </summary>
		public void StartComponentRegistration(string componentGuidOrProgId, object componentDescription)
		{
			object[] pairs = (object[]) componentDescription;
			componentGuid = componentGuidOrProgId;
			description.Clear();
			for (int i = 0; i + 1 < pairs.Length; i += 2) {
				description[pairs[i].ToString()] = pairs[i + 1].ToString();
			}
		}

		public object GetRegistrationInterface(string extensionName)
		{
			if (componentGuid == null || extensionName != "GoogleDesktop.DisplayPluginRegistration") {
				throw new ArgumentException("No registration interface " + extensionName);
			}
			return this;
		}

		public void RegisterPlugin(string pluginClassId, bool option)
		{
			pluginGuid = pluginClassId;
		}

		public void FinishComponentRegistration()
		{
			if (pluginGuid == null) {
				throw new InvalidOperationException("Nothing was registered for " + componentGuid);
			}
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ComponentsKey + "\\" + componentGuid)) {
				foreach (KeyValuePair<string, string> pair in description) {
					key.SetValue(pair.Key, pair.Value);
				}
				key.SetValue("DisplayPlugin", pluginGuid);
			}
			componentGuid = null;
			pluginGuid = null;
		}

		public void UnregisterComponent(string componentGuidOrProgId)
		{
			Registry.LocalMachine.DeleteSubKeyTree(ComponentsKey + "\\" + componentGuidOrProgId);
		}
	}
}
