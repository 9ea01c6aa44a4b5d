// Stand-in for the settings-manager mod: while open, each GUI pass draws every loaded plugin's
// setting as "Section/Key = value", and for a setting whose description tags hold an object with a
// CustomDrawer field (looked up by name) it calls that drawer to draw the setting's controls.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace ConfigurationManager
{
    public sealed class ConfigurationManagerWindow : MonoBehaviour
    {
        static ConfigurationManagerWindow open;

        /// <summary><c>config</c> opens the window, <c>config close</c> closes it.</summary>
        internal static void Command(bool close)
        {
            if (close)
            {
                if (open != null) Destroy(open.gameObject);
                open = null;
                Console.WriteLine("settings manager closed");
                return;
            }
            if (open == null) open = new GameObject("ConfigurationManager").AddComponent<ConfigurationManagerWindow>();
            Console.WriteLine("settings manager open");
        }

        static Action<ConfigEntryBase> Drawer(ConfigEntryBase entry) =>
            entry.Description.Tags.Select(t => t?.GetType().GetField("CustomDrawer")?.GetValue(t)).OfType<Action<ConfigEntryBase>>().FirstOrDefault();

        void OnGUI()
        {
            foreach (var plugin in Chainloader.PluginInfos.Values.Where(p => p.Instance != null))
            {
                ConfigFile config = plugin.Instance.Config;
                foreach (ConfigDefinition key in config.Keys.OrderBy(k => k.Section, StringComparer.Ordinal).ThenBy(k => k.Key, StringComparer.Ordinal))
                {
                    ConfigEntryBase entry = config[key];
                    GUILayout.BeginHorizontal();
                    GUILayout.Label($"{key.Section}/{key.Key} = {entry.GetSerializedValue()}", GUI.skin.label);
                    Drawer(entry)?.Invoke(entry);
                    GUILayout.EndHorizontal();
                }
            }
        }
    }
}
