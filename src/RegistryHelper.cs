using System;
using Microsoft.Win32;

namespace GalbeNor
{
    /// <summary>
    /// Helper class for accessing Windows Registry. Ensures compatibility with both Admin and User modes.
    /// </summary>
    public static class RegistryHelper
    {
        /// <summary>
        /// Both modes use the same subkey path; only the hive differs, so admin values land under
        /// HKLM and user values under HKCU.
        /// </summary>
        private const string RegistryPathAllUsers = @"SOFTWARE\CyriVel\Excel";
        private const string RegistryPathCurrentUser = @"SOFTWARE\CyriVel\Excel";

        /// <summary>
        /// Gets the appropriate registry key based on the mode (Admin or User).
        /// </summary>
        /// <param name="isAdminMode">Specifies whether the application is running in admin mode.</param>
        /// <param name="writable">Specifies whether the key should be writable.</param>
        /// <returns>RegistryKey object or null if access fails.</returns>
        public static RegistryKey GetRegistryKey(bool isAdminMode, bool writable = false)
        {
            try
            {
                // CreateSubKey opens the key or creates it if absent, so even a read-only request
                // can create the path. Under HKLM this needs write access and throws without
                // elevation, which the catch turns into null.
                RegistryKey key = isAdminMode
                    ? Registry.LocalMachine.CreateSubKey(RegistryPathAllUsers, writable)
                    : Registry.CurrentUser.CreateSubKey(RegistryPathCurrentUser, writable);

                AppHelper.LogInfo($"Registry key accessed successfully. Path: {(isAdminMode ? RegistryPathAllUsers : RegistryPathCurrentUser)}, Writable: {writable}");
                return key;
            }
            catch (Exception ex)
            {
                AppHelper.LogError(ex, "Failed to access registry key.");
                return null;
            }
        }

        /// <summary>
        /// Saves a string value to the registry.
        /// </summary>
        /// <param name="keyName">Name of the registry key/value.</param>
        /// <param name="value">String value to save.</param>
        /// <param name="isAdminMode">Specifies whether the application is running in admin mode.</param>
        public static void SaveString(string keyName, string value, bool isAdminMode)
        {
            try
            {
                // The key is disposed at the end of this block, so every save opens and closes its
                // own handle.
                using (RegistryKey key = GetRegistryKey(isAdminMode, writable: true))
                {
                    // A null key means GetRegistryKey already logged the exception; this only adds
                    // a warning naming the value.
                    if (key != null)
                    {
                        key.SetValue(keyName, value);
                        AppHelper.LogInfo($"Successfully saved string to registry. Key: {keyName}, Value: {value}");
                    }
                    else
                    {
                        AppHelper.LogWarn($"Failed to obtain registry key for saving string. Key: {keyName}");
                    }
                }
            }
            catch (Exception ex)
            {
                AppHelper.LogError(ex, $"Failed to save string to registry. Key: {keyName}");
            }
        }

        /// <summary>
        /// Loads a string value from the registry.
        /// </summary>
        /// <param name="keyName">Name of the registry key/value.</param>
        /// <param name="isAdminMode">Specifies whether the application is running in admin mode.</param>
        /// <returns>The string value or null if not found or failed to load.</returns>
        public static string LoadString(string keyName, bool isAdminMode)
        {
            try
            {
                using (RegistryKey key = GetRegistryKey(isAdminMode, writable: false))
                {
                    if (key != null)
                    {
                        // A value stored with another registry type (for example DWORD) yields
                        // null here rather than throwing.
                        string value = key.GetValue(keyName) as string;
                        AppHelper.LogInfo($"Successfully loaded string from registry. Key: {keyName}, Value: {value}");
                        return value;
                    }
                    else
                    {
                        AppHelper.LogWarn($"Failed to obtain registry key for reading string. Key: {keyName}");
                    }
                }
            }
            catch (Exception ex)
            {
                AppHelper.LogError(ex, $"Failed to load string from registry. Key: {keyName}");
            }
            // Reached when the key could not be opened or an exception was caught; a missing value
            // returns null from the branch above instead.
            return null;
        }

        /// <summary>
        /// Saves a DateTime value to the registry in ISO 8601 format.
        /// </summary>
        /// <param name="keyName">Name of the registry key/value.</param>
        /// <param name="dateTime">DateTime value to save.</param>
        /// <param name="isAdminMode">Specifies whether the application is running in admin mode.</param>
        public static void SaveDateTime(string keyName, DateTime dateTime, bool isAdminMode)
        {
            // Using ISO 8601 format for consistency and parsing ease
            SaveString(keyName, dateTime.ToString("o"), isAdminMode);
        }

        /// <summary>
        /// Loads a DateTime value from the registry.
        /// </summary>
        /// <param name="keyName">Name of the registry key/value.</param>
        /// <param name="isAdminMode">Specifies whether the application is running in admin mode.</param>
        /// <returns>The DateTime value or DateTime.MinValue if not found or failed to parse.</returns>
        public static DateTime LoadDateTime(string keyName, bool isAdminMode)
        {
            string dateTimeString = LoadString(keyName, isAdminMode);
            // TryParse uses the current culture and fails on null, so a missing value and an
            // unreadable one both end at MinValue. A round-trip "o" string such as
            // 2024-03-05T14:30:00.0000000+01:00 is converted to local time.
            if (DateTime.TryParse(dateTimeString, out DateTime dateTime))
            {
                AppHelper.LogInfo($"Successfully loaded DateTime from registry. Key: {keyName}, Value: {dateTime}");
                return dateTime;
            }
            AppHelper.LogWarn($"Failed to parse DateTime from registry. Key: {keyName}, Value: {dateTimeString}");
            // MinValue is the sentinel that callers test for "never saved or unreadable".
            return DateTime.MinValue;
        }
    }
}
