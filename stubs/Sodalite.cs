// Stand-in for the Sodalite mod's settings panel (Sodalite.ModPanel): it keeps the last ConfigFile each
// plugin registered, where the host's settings panel finds it. Plain own code; nothing is drawn.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace Sodalite.ModPanel
{
    public static class UniversalModPanel
    {
        private static readonly Dictionary<string, ConfigFile> SettingsByPlugin = new();

        public static void RegisterPluginSettings(PluginInfo pluginInfo, ConfigFile configFile) =>
            SettingsByPlugin[pluginInfo.Metadata.GUID] = configFile;

        /// <summary>For the host's settings panel.</summary>
        public static ConfigFile GetPluginSettings(string guid) => SettingsByPlugin.GetValueOrDefault(guid);
    }
}
