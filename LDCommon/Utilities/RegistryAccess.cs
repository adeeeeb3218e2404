using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

namespace BrireTo.SelmeVex.LDCommon.Utilities
{
    /// <summary>
    /// Typed access to the program's settings under HKEY_CURRENT_USER\KeyBasePath. A subkey of
    /// null or "" means the program's key itself; any other subkey is taken relative to it. Values
    /// are kept as DWORD for int, QWORD for long and as invariant-culture strings for everything
    /// else, and are read back into the type of the default value.
    /// </summary>
    public static class RegistryAccess
    {
        /// <summary>
        /// Path of the program's key under HKEY_CURRENT_USER. It ends with a backslash, so the
        /// migration can cut the last folder with Replace("G4\\", "").
        /// </summary>
        public static string KeyBasePath { get; } = @"Software\PCB Lornetro\G4\";

        private static string FullPath(string subKey)
        {
            if (string.IsNullOrEmpty(subKey))
                return KeyBasePath;
            // A caller may hand in a path that already starts at the program's key.
            if (subKey.StartsWith(KeyBasePath, StringComparison.OrdinalIgnoreCase))
                return subKey;
            return KeyBasePath + subKey.TrimStart('\\');
        }

        /// <summary>
        /// Returns the stored value converted to T, or defaultValue when the key or value is
        /// missing or cannot be converted.
        /// </summary>
        public static T Get<T>(string subKey, string valueName, T defaultValue)
        {
            try
            {
                object raw = ReadValue(subKey, valueName);
                if (raw == null)
                    return defaultValue;
                return ConvertTo<T>(raw);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// True when the value exists; value then holds its text, otherwise an empty string.
        /// </summary>
        public static bool TryGet(string subKey, string valueName, out string value)
        {
            value = string.Empty;
            try
            {
                object raw = ReadValue(subKey, valueName);
                if (raw == null)
                    return false;
                value = Convert.ToString(raw, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The stored value, or null when the key or value is missing.</summary>
        private static object ReadValue(string subKey, string valueName)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(FullPath(subKey), false))
            {
                return key?.GetValue(valueName);
            }
        }

        /// <summary>
        /// Writes the value, creating the key when needed. A null value deletes it.
        /// </summary>
        public static void Set<T>(string subKey, string valueName, T value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(FullPath(subKey)))
            {
                if (key == null)
                    return;

                object boxed = value;
                switch (boxed)
                {
                    case null:
                        key.DeleteValue(valueName, false);
                        break;
                    case int i:
                        key.SetValue(valueName, i, RegistryValueKind.DWord);
                        break;
                    case long l:
                        key.SetValue(valueName, l, RegistryValueKind.QWord);
                        break;
                    case IFormattable f:
                        key.SetValue(valueName, f.ToString(null, CultureInfo.InvariantCulture), RegistryValueKind.String);
                        break;
                    default:
                        key.SetValue(valueName, boxed.ToString(), RegistryValueKind.String);
                        break;
                }
            }
        }

        /// <summary>
        /// Names of the entries under the subkey: its value names followed by its subkey names.
        /// Empty when the subkey does not exist.
        /// </summary>
        public static IEnumerable<string> GetListOfKeys(string subKey)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(FullPath(subKey), false))
            {
                if (key == null)
                    return new List<string>();
                return key.GetValueNames().Where(n => !string.IsNullOrEmpty(n))
                          .Concat(key.GetSubKeyNames())
                          .ToList();
            }
        }

        /// <summary>
        /// Empties basePath\keyName: every subkey tree and every value under it is deleted, the key
        /// itself stays. An empty basePath means the program's key.
        /// </summary>
        public static void DeleteAllSubkeys(string keyName, string basePath)
        {
            string root = string.IsNullOrEmpty(basePath) ? KeyBasePath : basePath;
            if (!root.EndsWith("\\"))
                root += "\\";

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(root + keyName, true))
            {
                if (key == null)
                    return;
                foreach (string name in key.GetSubKeyNames())
                    key.DeleteSubKeyTree(name, false);
                foreach (string name in key.GetValueNames())
                    key.DeleteValue(name, false);
            }
        }

        /// <summary>
        /// Deletes one value of the subkey; a missing key or value is not an error.
        /// </summary>
        public static void DeleteSubkeyValue(string subKey, string valueName)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(FullPath(subKey), true))
            {
                key?.DeleteValue(valueName, false);
            }
        }

        private static T ConvertTo<T>(object raw)
        {
            Type target = typeof(T);
            if (target == typeof(object))
                return (T)raw;
            if (raw is T typed)
                return typed;

            Type underlying = Nullable.GetUnderlyingType(target) ?? target;
            string text = Convert.ToString(raw, CultureInfo.InvariantCulture);

            if (underlying == typeof(string))
                return (T)(object)text;
            if (underlying.IsEnum)
                return (T)Enum.Parse(underlying, text, true);
            if (underlying == typeof(bool) && raw is int flag)
                return (T)(object)(flag != 0);

            TypeConverter converter = TypeDescriptor.GetConverter(underlying);
            if (converter.CanConvertFrom(typeof(string)))
                return (T)converter.ConvertFromString(null, CultureInfo.InvariantCulture, text);

            return (T)Convert.ChangeType(raw, underlying, CultureInfo.InvariantCulture);
        }
    }
}
