using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using MagicStaffTweaker;
using MagicStaffTweaker.Core;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MagicStaffTweaker.Tests
{
    /// <summary>Plays the host's part for one test: the config folder, the prefabs and the log.</summary>
    internal sealed class Host : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        public readonly StringWriter Log = new StringWriter();
        public readonly string ConfigDir;

        public Host(string configText = null, string configDir = null)
        {
            ConfigDir = configDir ?? Directory.CreateTempSubdirectory().FullName;
            if (configText != null) File.WriteAllText(ConfigPath, configText);
            Paths.ConfigPath = ConfigDir;
            foreach (var staff in VanillaStaffs.All) PrefabManager.Instance.RemovePrefab(staff.Prefab);
            Console.SetOut(Log);
        }

        public Plugin Plugin { get; private set; }
        public string ConfigPath => Path.Combine(ConfigDir, Plugin.Guid + ".cfg");

        public Plugin Load() => Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        /// <summary>Loads the plugin, registers the staffs and raises the prefab event.</summary>
        public void Start(params GameObject[] staffs)
        {
            Load();
            foreach (var staff in staffs) PrefabManager.Instance.AddPrefab(staff);
            PrefabManager.RaiseVanillaPrefabsAvailable();
        }

        /// <summary>The bound setting (binding again gives the plugin's entry).</summary>
        public ConfigEntry<T> Setting<T>(string section, string key) => Plugin.Config.Bind(section, key, default(T), string.Empty);

        public void Dispose()
        {
            if (Plugin != null) UnityEngine.Object.Destroy(Plugin);
            Player.m_localPlayer = null;
            Console.SetOut(_console);
        }

        /// <summary>A staff prefab: eitr 10, cooldown 2, two projectiles; carries fills its projectile.</summary>
        public static GameObject Staff(string prefab, Action<GameObject> carries = null)
        {
            var staff = new GameObject(prefab);
            var attack = staff.AddComponent<Attack>();
            (attack.m_attackEitr, attack.m_attackCooldown, attack.m_projectiles) = (10, 2, 2);
            attack.m_attackProjectile = new GameObject(prefab + "_projectile");
            carries?.Invoke(attack.m_attackProjectile);
            var item = staff.AddComponent<ItemDrop>().m_itemData;
            (item.m_dropPrefab, item.m_shared.m_attack) = (staff, attack);
            return staff;
        }

        /// <summary>A spawn ability (limit 5 active, 3 max spawns) whose prefabs are the creatures.</summary>
        public static SpawnAbility Summons(GameObject projectile, params GameObject[] creatures)
        {
            var spawnAbility = projectile.AddComponent<SpawnAbility>();
            (spawnAbility.m_maxSpawned, spawnAbility.m_maxSpawns, spawnAbility.m_spawnPrefab) = (5, 3, creatures);
            return spawnAbility;
        }

        /// <summary>A registered creature prefab: health 100, an attack with cooldown 2.</summary>
        public static GameObject Creature(string name)
        {
            var creature = new GameObject(name);
            creature.AddComponent<Humanoid>().m_health = 100;
            creature.AddComponent<Attack>().m_attackCooldown = 2;
            PrefabManager.Instance.AddPrefab(creature);
            return creature;
        }

        public static Attack AttackOf(GameObject staff) => staff.GetComponent<Attack>();

        public static T Carried<T>(GameObject staff) => AttackOf(staff).m_attackProjectile.GetComponent<T>();

        /// <summary>Makes a local player and has it hold the staff's attack.</summary>
        public static Player CastBy(GameObject staff)
        {
            Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
            (AttackOf(staff).m_character, AttackOf(staff).m_weapon) = (Player.m_localPlayer, staff.GetComponent<ItemDrop>().m_itemData);
            return Player.m_localPlayer;
        }

        /// <summary>The settings window's Browsable flag of a setting.</summary>
        public static bool Browsable(ConfigEntryBase setting)
        {
            object tag = setting.Description.Tags[0];
            return (bool)tag.GetType().GetProperty("Browsable").GetValue(tag);
        }
    }
}
