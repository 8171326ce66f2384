using System.Reflection;
using Microsoft.Win32;

namespace Commons.Utils
{
    public static class RegistryHelper
    {
        public static string AppName { get; set; } = Assembly.GetEntryAssembly().GetName().Name;

        /// <summary>
        /// Writes under HKCU\SOFTWARE\AppName; any failure is swallowed, so a caller cannot tell
        /// whether the value was saved.
        /// </summary>
        public static void SaveSetting(string name, object value)
        {
            try
            {
                using var rKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\" + AppName, true);
                // Booleans are stored as 1 or 0 rather than passed to SetValue as they are.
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
