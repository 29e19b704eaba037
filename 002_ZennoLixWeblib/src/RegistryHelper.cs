using Microsoft.Win32;

namespace ZennoLix.Weblib
{
	/// <summary>
	/// Named values under a subkey of a registry root.
	/// </summary>
	internal static class RegistryHelper
	{
		/// <summary>
		/// The value, or T's default when the subkey or value is missing.
		/// </summary>
		internal static T GetRegValue<T>(RegistryKey root, string subKey, string name)
		{
			using (RegistryKey key = root.OpenSubKey(subKey))
			{
				object value = key == null ? null : key.GetValue(name);
				return value is T ? (T)value : default(T);
			}
		}

		internal static void SetRegValue(RegistryKey root, string subKey, string name, object value, RegistryValueKind kind)
		{
			using (RegistryKey key = root.CreateSubKey(subKey))
			{
				key.SetValue(name, value, kind);
			}
		}

		internal static void DelRegValue(RegistryKey root, string subKey, string name)
		{
			using (RegistryKey key = root.OpenSubKey(subKey, true))
			{
				if (key != null) { key.DeleteValue(name, false); }
			}
		}
	}
}
