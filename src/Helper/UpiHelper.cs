using System;
using System.IO;

using Microsoft.Win32;

namespace BRARENEX.Service.AutoUpdate.Helper
{
    /// <summary>Helper Class</summary>
    public class UpiHelper
	{
		/// <summary>
		/// Get Key From BRARENEX Config registry
		/// </summary>
		public static RegistryKey GetRegistryKey()
		{
			// Tries the native registry view first so a 64-bit install is found on a 64-bit OS.
			RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
			RegistryKey subKey = key.OpenSubKey(@"SOFTWARE\Hosting Controller\");

			//If BRARENEX Is Installed as 32bit On 64 bit Server.
			if (subKey == null)
			{
				// Falls back to the 32-bit view when the key is missing in the 64-bit view.
				key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
				subKey = key.OpenSubKey(@"SOFTWARE\Hosting Controller\");
			}
			// May be null when neither view has the key; callers must check for it.
			return subKey;

		}
		public string GetRegistryValue(string key)
		{
			// Missing keys and missing values both produce an empty string, never null.
			string val = "";
			RegistryKey subKey = GetRegistryKey();
			if (subKey != null)
			{
				object value = subKey.GetValue(key);
				if (value != null)
				{
					val = value.ToString();
				}
				subKey.Dispose();
			}

			return val;
		}
		public bool DeleteKey(string key)
		{
			try
			{
				RegistryKey regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
				// Opened writable, since DeleteValue needs write access.
				RegistryKey subKey = regKey.OpenSubKey(@"SOFTWARE\Hosting Controller\", true);
				if (subKey == null)
				{
					regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
					subKey = regKey.OpenSubKey(@"SOFTWARE\Hosting Controller\", true);
				}
				// A missing value is not an error; every other failure, including a null subKey, is
				// swallowed, so the result is always true.
				subKey.DeleteValue(key, false);
				subKey.Dispose();
			}
			catch (Exception)
			{

			}
			return true;
		}
		public void LogErrorMsg(string szError)
		{
			try
			{
				string installedPath = GetRegistryValue(Constants.InstallPath);
				// InstallPath must end with a backslash for this path to be well formed.
				string logPath = installedPath + @"Logs\" + "UpdateInstaller.txt";
				if (File.Exists(logPath))
				{
					File.Delete(logPath);
				}
				File.AppendAllText(logPath, szError);
			}
			catch
			{

			}
		}
	}
}
