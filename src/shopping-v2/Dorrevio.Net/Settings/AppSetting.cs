/*
 * Reads the appSetting section of the loaded YAML, keyed by the enum member's name.
 */
using Dorrevio.Net.Managers;

namespace Dorrevio.Net.Settings
{
    public enum WEBSITE_SETTING
    {
        WEBSITE_Service_User_Admin,
        WEBSITE_Service_Password_Admin,
        WEBSITE_Identity_Url,
        WEBSITE_Identity_User_Admin,
        WEBSITE_Identity_Password_Admin,
        WEBSITE_Connection_String
    }

    public static class AppSetting
    {
        public static Dictionary<String, String> Settings => YamlConfManager._mConfig["appSetting"];

        /// <summary>
        /// Throws KeyNotFoundException when the key is absent, or when no YAML has been loaded.
        /// </summary>
        internal static String Get(WEBSITE_SETTING key) => Settings[key.ToString()];
    }
}
