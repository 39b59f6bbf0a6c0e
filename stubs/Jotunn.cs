// Stand-in for the Jotunn library, which can't be had here: PrefabManager holds the prefabs that
// the host registers and raises the "vanilla prefabs available" event for it, and
// BindConfigInOrder binds a setting. Only the members that the plugin, the example and the tests
// call are here.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);

        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Registers a prefab under its name, in place of one already there.</summary>
        public void AddPrefab(GameObject prefab) => m_prefabs[prefab.name] = prefab;

        public void RemovePrefab(string prefabName) => m_prefabs.Remove(prefabName);

        public GameObject GetPrefab(string name) => m_prefabs.TryGetValue(name, out var prefab) ? prefab : null;

        /// <summary>The host's call once the vanilla prefabs are loaded.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        /// <summary>The order that Jotunn gives the settings window has no use here.</summary>
        public static ConfigEntry<T> BindConfigInOrder<T>(this ConfigFile config, string section, string key, T defaultValue, string description)
        {
            return config.Bind(section, key, defaultValue, description);
        }
    }
}
