// Stand-in for the game's GlobalSettingsHandler service, written from the plug-in's calls: settings by key.
using System.Collections.Generic;
using UnityEngine;

namespace Landfall.TABS
{
    public partial class GlobalSettingsHandler : MonoBehaviour
    {
        /// <summary>One setting: its key and its current value (for a yes/no setting, Yes = 1).</summary>
        public class SettingsInstance
        {
            public string key;

            public int currentValue { get; set; }
        }

        private readonly List<SettingsInstance> m_settings = new List<SettingsInstance>();

        /// <summary>Adds a setting (the game loads these from its settings list).</summary>
        public void AddSetting(string key, int value)
        {
            m_settings.Add(new SettingsInstance { key = key, currentValue = value });
        }

        public void RemoveSetting(SettingsInstance setting)
        {
            m_settings.Remove(setting);
        }

        /// <summary>The setting with this key, or null when the game has no such setting.</summary>
        public SettingsInstance GetSettingsInstance(string key)
        {
            return m_settings.Find(s => s.key == key);
        }
    }
}
