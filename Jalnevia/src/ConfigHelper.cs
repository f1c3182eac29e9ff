using System;
using System.Configuration;

namespace Jalnevia {
    /// <summary>
    /// Reads the program's appSettings; a missing value, or one that does not convert, gives the
    /// caller's default.
    /// </summary>
    public static class ConfigHelper {
        public static string GetSetting(string key, string defaultValue) {
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }

        public static int GetSettingAsInt(string key, int defaultValue) {
            int value;
            return int.TryParse(GetSetting(key, null), out value) ? value : defaultValue;
        }

        public static bool GetSettingAsBoolean(string key, bool defaultValue) {
            bool value;
            return bool.TryParse(GetSetting(key, null), out value) ? value : defaultValue;
        }
    }

    public class ConfigException : Exception {
        public ConfigException(string message) : base(message) {
        }
    }
}
