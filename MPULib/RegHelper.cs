using Microsoft.Win32;

namespace MPULib
{
	/// <summary>
	/// Reads the service settings, the values under HKLM\SOFTWARE\DORTALIA\MPU.
	/// </summary>
	public static class RegHelper
	{
		const string KeyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\DORTALIA\MPU";

		/// <summary>
		/// Returns the string value of a setting, or null when it is absent.
		/// </summary>
		public static string GetSettingString(string settingName)
		{
			return Registry.GetValue(KeyName, settingName, null) as string;
		}

		/// <summary>
		/// Returns the lines of a multi-string setting, or null when it is absent.
		/// </summary>
		public static string[] GetSettingMultiLine(string settingName)
		{
			return Registry.GetValue(KeyName, settingName, null) as string[];
		}

		/// <summary>
		/// Returns the DWORD value of a setting, or defaultValue when it is absent.
		/// </summary>
		public static int GetSettingInt(string settingName, int defaultValue = 0)
		{
			object setting = Registry.GetValue(KeyName, settingName, null);
			return setting is int ? (int)setting : defaultValue;
		}
	}
}
