/*
 * Stores and reads per-user settings under HKEY_CURRENT_USER\SOFTWARE\<AppName>, where AppName
 * defaults to the entry assembly's name. Booleans are stored as the integers 1 or 0, so both
 * methods agree on their form. Both methods swallow every error.
 */
using System.Reflection;
using Microsoft.Win32;

namespace Commons.Utils
{
    public static class RegistryHelper
    {
        /// <summary>
        /// Both methods build the key path from this value on each call, so a new value must be set
        /// before any settings are saved or read, or they end up under different keys.
        /// </summary>
        public static string AppName { get; set; } = Assembly.GetEntryAssembly().GetName().Name;

        /// <summary>
        /// Reads a value saved by SaveSetting, or the default when it is missing or unreadable.
        /// </summary>
        public static T GetSetting<T>(string name, T defaultValue)
        {
            try
            {
                using var rKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\" + AppName);
                object value = rKey?.GetValue(name);
                if (value == null)
                    return defaultValue;
                if (typeof(T) == typeof(bool))
                    return (T)(object)(Convert.ToInt32(value) != 0);
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch
            {
                return defaultValue;
            }
        }

        public static void SaveSetting(string name, object value)
        {
            try
            {
                // CreateSubKey opens the key or creates it when absent, so the first save needs no
                // setup.
                using var rKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\" + AppName, true);
                if (value is bool boolValue)
                {
                    rKey.SetValue(name, boolValue ? 1 : 0);
                    return;
                }

                rKey.SetValue(name, value);
            }
            catch
            {
            }
        }
    }
}
