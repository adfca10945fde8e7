/*
 * Holds the YAML as sections of string key/value maps, replaced whole by each load. GetScalarValue
 * gives null for a missing key but throws for a missing section.
 */
using YamlDotNet.Serialization;

namespace Dorrevio.Net.Managers
{
    public static class YamlConfManager
    {
        internal static Dictionary<String, Dictionary<String, String>> _mConfig;

        public static void LoadYamlConfiguration(String path)
        {
            _mConfig = new Deserializer().Deserialize<Dictionary<String, Dictionary<String, String>>>(File.ReadAllText(path));
        }

        public static String GetScalarValue(String section, String key)
        {
            return _mConfig[section].GetValueOrDefault(key);
        }
    }
}
