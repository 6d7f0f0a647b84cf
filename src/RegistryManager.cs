using System;

namespace GalbeNor
{
    /// <summary>
    /// Manages application-specific registry settings for CyriVel.
    /// </summary>
    public class RegistryManager
    {
        /// <summary>
        /// Fixed at construction, so every read and write through this instance uses the same hive
        /// even if elevation changes later.
        /// </summary>
        private readonly bool _isAdminMode;

        public RegistryManager()
        {
            _isAdminMode = AppHelper.IsAdmin();
            AppHelper.LogInfo($"RegistryManager initialized. Admin Mode: {_isAdminMode}");
        }

        /// <summary>
        /// Saves the paths for converter and executable files to the registry.
        /// </summary>
        /// <param name="converterPath">Path to the converter file.</param>
        /// <param name="executablePath">Path to the executable file.</param>
        public void SavePaths(string converterPath, string executablePath)
        {
            // RegistryHelper catches its own exceptions, so this catch rarely fires. A failed save
            // is only logged, which means this success message is written even when neither value
            // was stored.
            try
            {
                // The two saves are independent: the first can succeed while the second fails,
                // leaving one path updated.
                RegistryHelper.SaveString("ConverterPath", converterPath, _isAdminMode);
                RegistryHelper.SaveString("ExecutablePath", executablePath, _isAdminMode);
                AppHelper.LogInfo($"Paths successfully saved to registry: ConverterPath={converterPath}, ExecutablePath={executablePath}");
            }
            catch (Exception ex)
            {
                AppHelper.LogError(ex, "Failed to save paths to registry.");
            }
        }

        /// <summary>
        /// Loads the converter file path from the registry.
        /// </summary>
        /// <returns>The converter path or null if not found or failed to load.</returns>
        public string GetConverterPath()
        {
            try
            {
                // Null here covers both a never-saved value and a registry failure; callers cannot
                // tell them apart.
                string converterPath = RegistryHelper.LoadString("ConverterPath", _isAdminMode);
                AppHelper.LogInfo($"Loaded ConverterPath from registry: {converterPath}");
                return converterPath;
            }
            catch (Exception ex)
            {
                AppHelper.LogError(ex, "Failed to load ConverterPath from registry.");
                return null;
            }
        }

        /// <summary>
        /// Loads the executable file path from the registry.
        /// </summary>
        /// <returns>The executable path or null if not found or failed to load.</returns>
        public string GetExecutablePath()
        {
            try
            {
                // Null here covers both a never-saved value and a registry failure; callers cannot
                // tell them apart.
                string executablePath = RegistryHelper.LoadString("ExecutablePath", _isAdminMode);
                AppHelper.LogInfo($"Loaded ExecutablePath from registry: {executablePath}");
                return executablePath;
            }
            catch (Exception ex)
            {
                AppHelper.LogError(ex, "Failed to load ExecutablePath from registry.");
                return null;
            }
        }

        public void SaveLastUpdateCheck(DateTime dateTime)
        {
            try
            {
                // Stored as a round-trip "o" string so LoadLastUpdateCheck can parse it back.
                RegistryHelper.SaveDateTime("LastUpdateCheck", dateTime, _isAdminMode);
                AppHelper.LogInfo($"LastUpdateCheck successfully saved to registry: {dateTime}");
            }
            catch (Exception ex)
            {
                AppHelper.LogError(ex, "Failed to save LastUpdateCheck to registry.");
            }
        }

        public DateTime LoadLastUpdateCheck()
        {
            try
            {
                DateTime lastUpdateCheck = RegistryHelper.LoadDateTime("LastUpdateCheck", _isAdminMode);
                // MinValue also results from an unreadable or unparsable value, not only from a
                // first run. A saved MinValue itself is indistinguishable from "no record".
                if (lastUpdateCheck == DateTime.MinValue)
                {
                    AppHelper.LogWarn("No previous LastUpdateCheck found. This is likely the first run. Returning DateTime.MinValue.");
                    return DateTime.MinValue;
                }
                AppHelper.LogInfo($"Loaded LastUpdateCheck from registry: {lastUpdateCheck}");
                return lastUpdateCheck;
            }
            catch (Exception ex)
            {
                AppHelper.LogError(ex, "Failed to load LastUpdateCheck from registry. Returning DateTime.MinValue.");
                // Callers comparing elapsed time against this value will see a very large gap and
                // treat a check as due.
                return DateTime.MinValue;
            }
        }
    }
}
