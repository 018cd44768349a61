using System;
using Microsoft.Win32;

namespace AuthenticationClient.Utils
{
    /// <summary>
    /// Reads the program's settings from the registry.
    /// </summary>
    public static class RegistryUtils
    {
        public static string GetLocalMachineValue(string subKey, string valueName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
            {
                return key?.GetValue(valueName)?.ToString();
            }
        }

        public static bool GetLocalMachineValueAsBoolean(string subKey, string valueName, bool defaultValue)
        {
            return ToBoolean(GetLocalMachineValue(subKey, valueName), defaultValue);
        }

        /// <summary>
        /// The names of the named configurations: the subkeys of the local configuration key.
        /// </summary>
        public static string[] GetLocalConfigurationNames()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Common.Models.Constants.LocalConfigurationSubKey))
            {
                return key?.GetSubKeyNames();
            }
        }

        public static string GetCurrentUserValue(string subKey, string valueName)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey))
            {
                return key?.GetValue(valueName)?.ToString();
            }
        }

        public static void SetCurrentUserValue(string subKey, string valueName, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subKey))
            {
                key.SetValue(valueName, value);
            }
        }

        /// <summary>
        /// A DWORD 1 or the text "true" is true, 0 or "false" is false, anything else the default.
        /// </summary>
        public static bool ToBoolean(string value, bool defaultValue)
        {
            if (value == "1" || string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase))
                return true;
            if (value == "0" || string.Equals(value, bool.FalseString, StringComparison.OrdinalIgnoreCase))
                return false;
            return defaultValue;
        }
    }
}
