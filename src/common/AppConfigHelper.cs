/*
 * Each call opens the config file anew, so the next GetVal sees a value that SetVal wrote, with no
 * cache between them. SetVal adds a missing key and saves only the changed sections.
 */
using System.Configuration;

namespace RalviTia.common
{
    // 读写程序自己的 .config 文件中的 appSettings
    public class AppConfigHelper
    {
        public static string GetVal(string key, string defaultValue)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // A missing key gives defaultValue, but a key that is present with an empty value
            // returns the empty string.
            return config.AppSettings.Settings[key]?.Value ?? defaultValue;
        }

        public static void SetVal(string key, string value)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (config.AppSettings.Settings[key] == null)
            {
                config.AppSettings.Settings.Add(key, value);
            }
            else
            {
                config.AppSettings.Settings[key].Value = value;
            }
            config.Save(ConfigurationSaveMode.Modified);
        }
    }
}
