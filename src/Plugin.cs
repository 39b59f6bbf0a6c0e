/*
 * Tunes the game's magic staffs at runtime from BepInEx config entries. On load the plugin binds
 * one StaffConfig per entry of VanillaStaffs.All and installs its Harmony patches. Once Jotunn
 * reports vanilla prefabs available, it records each staff prefab's values into a StaffBaseline,
 * seeds config defaults from those values, and writes the tuned values onto the prefabs. These
 * values include the Attack fields and the numeric fields found by walking GameObjects linked from
 * the attack. Each prefab value is recomputed from the recorded baseline, so reapplying after a
 * config change never compounds. Effects that live on hits or spawns rather than on prefabs are
 * handled by patches that find the config by prefab name, and several of those patches act only
 * for the local player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using MagicStaffTweaker.Core;

namespace MagicStaffTweaker
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.jotunn.jotunn", "2.30.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf in OnDestroy removes only the patches
        /// registered under this id.
        /// </summary>
        public const string Guid = "com.magicstafftweaker.client";
        public const string Name = "Magic Staff Tweaker";
        public const string Version = "2.2.6";

        /// <summary>
        /// Gate for CaptureBaselines and ApplyAll: both return at once until the vanilla-prefab
        /// event has fired, because GetPrefab has nothing to return before then.
        /// </summary>
        private bool _vanillaPrefabsReady;
        /// <summary>
        /// Keyed by staff prefab name. The same key is looked up from an item's m_dropPrefab.name
        /// and from SummonScope results, so those names must match the Prefab values in
        /// VanillaStaffs.
        /// </summary>
        private readonly Dictionary<string, StaffConfig> _configs = new Dictionary<string, StaffConfig>();
        /// <summary>
        /// Filled once per staff in CaptureBaselines; a staff without an entry here is skipped by
        /// ApplyAll.
        /// </summary>
        private readonly Dictionary<string, StaffBaseline> _baselines = new Dictionary<string, StaffBaseline>();
        /// <summary>
        /// Keys found in the config file before any binding. TuneFloat and TuneInt check it to tell
        /// a value the user saved from one that BepInEx just created with a default.
        /// </summary>
        private HashSet<string> _savedSettingKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Diagnostic switch read only when prefabs become available; it triggers the
        /// DumpStaffGraphs log.
        /// </summary>
        private ConfigEntry<bool> _logStaffGraph;
        /// <summary>
        /// Hidden marker compared with 214 in CaptureBaselines, raised to 214 once and saved.
        /// </summary>
        private ConfigEntry<int> _uiDefaultsRevision;

        private Harmony _harmony;
        /// <summary>
        /// Set in Awake and cleared in OnDestroy. The static patch classes and the StaffConfig bind
        /// helpers reach the live plugin through it and must handle null.
        /// </summary>
        private static Plugin _instance;

        /// <summary>
        /// Order matters here: _instance and _savedSettingKeys must be ready before any StaffConfig
        /// is built, because its bind helpers read them. Handlers and patches come last, after
        /// every config exists.
        /// </summary>
        private void Awake()
        {
            // Assigned first so that TuneFloat and TuneInt, called from the StaffConfig
            // constructors below, can see _savedSettingKeys.
            _instance = this;

            // The raw file text is read before any Bind call. Binding creates entries with default
            // values, so afterwards a saved value could no longer be told apart from a fresh
            // default. A missing file gives an empty string.
            _savedSettingKeys = ConfigPersistence.ReadKeys(File.Exists(Config.ConfigFilePath) ? File.ReadAllText(Config.ConfigFilePath) : string.Empty);
            _logStaffGraph = Config.Bind("Diagnostics", "Log Staff Attack Graph", false, "Log the relevant component/field graph for each vanilla staff when prefabs become available.");
            var hiddenInternal = new StaffConfig.ConfigurationManagerAttributes { Browsable = false };
            // Hidden from configuration UIs by the Browsable=false tag. A new file starts at 0,
            // which is below the 214 checked in CaptureBaselines.
            _uiDefaultsRevision = Config.Bind("Internal", "UI Vanilla Defaults Revision", 0, new ConfigDescription("Internal migration marker for player-facing vanilla defaults.", null, hiddenInternal));

            foreach (var definition in VanillaStaffs.All)
            {
                // Each StaffConfig binds its own section, named after the staff's display name,
                // plus an "Internal / ..." section for the mode entries.
                var cfg = new StaffConfig(Config, definition);
                _configs[definition.Prefab] = cfg;
                // A change to any entry of any staff reapplies every staff, not just the one
                // changed; ApplyAll does nothing until prefabs are ready.
                cfg.Changed += ApplyAll;
            }

            // Baseline capture and the first apply wait for this event; prefab lookups made
            // earlier would find nothing.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;

            _harmony = new Harmony(Guid);
            // PatchAll registers every [HarmonyPatch] class in this assembly, including the nested
            // patch classes below.
            _harmony.PatchAll();
            Logger.LogInfo($"{Name} {Version} loaded. {VanillaStaffs.All.Count} vanilla staffs registered.");
        }

        /// <summary>
        /// Undoes Awake: clears the static instance so the patches fall back to vanilla behaviour,
        /// detaches the prefab event, removes the patches and unsubscribes ApplyAll from each
        /// config.
        /// </summary>
        private void OnDestroy()
        {
            _instance = null;
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            _harmony?.UnpatchSelf();
            foreach (var cfg in _configs.Values) cfg.Changed -= ApplyAll;
        }

        /// <summary>
        /// Runs the whole prefab pipeline in a fixed order: optional dump, then capture, then
        /// apply.
        /// </summary>
        private void OnVanillaPrefabsAvailable()
        {
            // Must be set before the two calls below, since both return early while it is false.
            _vanillaPrefabsReady = true;
            if (_logStaffGraph?.Value == true) DumpStaffGraphs();
            // Capture has to precede ApplyAll. Otherwise the recorded "vanilla" values would
            // already be modified ones, and disabling a staff would restore the wrong numbers.
            CaptureBaselines();
            ApplyAll();
        }


        /// <summary>
        /// Per-Aoe damage factor, boxed in a class so the ConditionalWeakTable can hold it and
        /// LocalAoeSetupPatch can update it in place.
        /// </summary>
        private sealed class LocalAoeFactor
        {
            public float Value = 1f;
        }

        /// <summary>
        /// Keyed by Aoe instance. The table does not keep its keys alive, so entries go away with
        /// their destroyed Aoe objects.
        /// </summary>
        private static readonly ConditionalWeakTable<Aoe, LocalAoeFactor> LocalAoeFactors = new ConditionalWeakTable<Aoe, LocalAoeFactor>();

        /// <summary>
        /// Debug logging only: lists the simple m_ fields of a fixed set of component types found
        /// anywhere under each staff prefab, inactive children included.
        /// </summary>
        private void DumpStaffGraphs()
        {
            foreach (var staff in VanillaStaffs.All)
            {
                var prefab = PrefabManager.Instance.GetPrefab(staff.Prefab);
                if (prefab == null)
                {
                    continue;
                }

                Logger.LogInfo($"[Graph] {staff.DisplayName} ({staff.Prefab})");
                foreach (var component in prefab.GetComponentsInChildren<Component>(true))
                {
                    if (component == null) continue;
                    string componentType = component.GetType().Name;
                    // Components are matched by their runtime type name, so subclasses with other
                    // names are skipped.
                    if (componentType != "ItemDrop" && componentType != "Attack" && componentType != "Projectile" && componentType != "Aoe" && componentType != "EffectArea" && componentType != "StatusEffect" && componentType != "SE_Shield")
                    {
                        continue;
                    }

                    foreach (var field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (!field.Name.StartsWith("m_", StringComparison.Ordinal))
                        {
                            continue;
                        }

                        object value = field.GetValue(component);
                        // Only nulls, strings, primitives and enums are printed; references to
                        // objects and arrays are left out to keep the log short.
                        if (value == null || value is string || value.GetType().IsPrimitive || value is Enum)
                        {
                            Logger.LogInfo($"  {componentType}.{field.Name} = {value}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a baseline for every staff whose prefab exists and then seeds that staff's config
        /// defaults from it.
        /// </summary>
        private void CaptureBaselines()
        {
            if (!_vanillaPrefabsReady)
            {
                return;
            }

            // Read before the loop, so the marker written at the end cannot affect this run's
            // decision. A missing entry counts as 0.
            bool shouldInitializeMissing = (_uiDefaultsRevision?.Value ?? 0) < 214;

            foreach (var staff in VanillaStaffs.All)
            {
                var prefab = PrefabManager.Instance.GetPrefab(staff.Prefab);
                if (prefab == null)
                {
                    // A missing prefab only logs a warning; that staff gets no baseline, so
                    // ApplyAll leaves it untouched.
                    Logger.LogWarning($"Could not find vanilla staff prefab '{staff.Prefab}'.");
                    continue;
                }

                // The baseline is stored before InitializeVanillaValues runs. Writes made during
                // init can raise Changed and so call ApplyAll, which skips every staff without a
                // baseline. That keeps staffs later in this loop unmodified until their own values
                // are recorded.
                _baselines[staff.Prefab] = StaffBaseline.Capture(prefab);
                // Adds summon health fields that the graph walk may not reach, so the Summon
                // Health setting has a vanilla value to start from.
                CaptureKnownSummonHealth(staff.Prefab, _baselines[staff.Prefab]);
                // forceReset is false: only settings that had no saved value in the file take the
                // vanilla number, so values the user saved are kept.
                _configs[staff.Prefab].InitializeVanillaValues(_baselines[staff.Prefab], false);
            }

            // Runs only on the first start below the marker, and only if the marker entry was
            // bound. Saving writes the seeded defaults to the file.
            if (shouldInitializeMissing && _uiDefaultsRevision != null)
            {
                _uiDefaultsRevision.Value = 214;
                Config.Save();
                Logger.LogInfo("Initialized missing configuration defaults while preserving saved values.");
            }
        }

        /// <summary>
        /// Reapplies every staff that has both a baseline and a prefab. It is safe to call
        /// repeatedly, because each write starts from recorded baseline values rather than from the
        /// current prefab state.
        /// </summary>
        private void ApplyAll()
        {
            if (!_vanillaPrefabsReady)
            {
                return;
            }

            foreach (var staff in VanillaStaffs.All)
            {
                if (!_baselines.TryGetValue(staff.Prefab, out var baseline))
                {
                    continue;
                }

                // The prefab is fetched again each time instead of being cached with the baseline.
                var prefab = PrefabManager.Instance.GetPrefab(staff.Prefab);
                if (prefab == null)
                {
                    continue;
                }

                // _configs is indexed directly, which relies on Awake having created a config for
                // every staff in VanillaStaffs.All.
                ApplyStaff(prefab, baseline, _configs[staff.Prefab]);
            }
        }


        /// <summary>
        /// Adds the m_health field of known summon creature prefabs to the primary attack's summon
        /// list. Entries already captured by the graph walk, for either attack, are not added
        /// again.
        /// </summary>
        private static void CaptureKnownSummonHealth(string staffPrefab, StaffBaseline baseline)
        {
            var graph = baseline.PrimaryAttack.SummonGraphFields;
            // Maps the staff prefab name to the creature prefab names it summons; any other staff
            // gets an empty array and nothing is added.
            string[] creatures = staffPrefab == "StaffSkeleton" ? new[] { "Skeleton_Friendly", "SkeletonArcher_Friendly" } :
                staffPrefab == "StaffRedTroll" ? new[] { "Troll_Summoned" } :
                staffPrefab == "StaffGreenRoots" ? new[] { "staff_greenroots_tentaroot" } :
                staffPrefab == "StaffSpiritCaller" ? new[] { "Boar_spiritcaller", "Wolf_spiritcaller", "Moose_spiritcaller", "Bjorn_spiritcaller" } : Array.Empty<string>();
            foreach (string name in creatures)
            {
                // Creature prefabs that are missing, or that lack a Character component, are
                // skipped.
                var creature = PrefabManager.Instance.GetPrefab(name)?.GetComponent<Character>();
                if (creature == null) continue;
                var health = FindField(creature, "m_health");
                // The cast to object makes Target == creature a reference comparison, and both
                // attack lists are checked. Without this, one creature's health could be listed
                // twice and tuned twice per apply.
                if (health != null && !graph.Exists(f => (object)f.Target == creature && f.FieldName == "m_health") && !baseline.SecondaryAttack.SummonGraphFields.Exists(f => (object)f.Target == creature && f.FieldName == "m_health")) graph.Add(new GraphFieldBaseline(creature, health, health.GetValue(creature)));
            }
        }

        /// <summary>
        /// Disabled staffs go back to their recorded values. Enabled staffs get the attack field
        /// tuning first, then the linked component fields, then the summon fields, for both the
        /// primary and the secondary attack.
        /// </summary>
        private void ApplyStaff(GameObject prefab, StaffBaseline baseline, StaffConfig cfg)
        {
            if (!cfg.Enabled.Value)
            {
                // Restore baseline when disabled.
                baseline.Restore(prefab);
                return;
            }

            var itemDrop = prefab.GetComponent<ItemDrop>();
            // Any missing link in ItemDrop, item data or shared data aborts this staff with a
            // warning; nothing on the prefab is changed.
            var shared = itemDrop?.m_itemData?.m_shared;
            if (shared == null)
            {
                Logger.LogWarning($"{cfg.DisplayName}: no ItemDrop/SharedData found.");
                return;
            }

            // Both attacks read the same StaffConfig, so one setting such as Cooldown tunes the
            // primary and the secondary attack alike, each from its own baseline.
            ApplyAttack(shared.m_attack, baseline.PrimaryAttack, cfg);
            ApplyAttack(shared.m_secondaryAttack, baseline.SecondaryAttack, cfg);
            ApplyKnownAttackFields(prefab, shared.m_attack, cfg);
            ApplyKnownAttackFields(prefab, shared.m_secondaryAttack, cfg);
            // Both calls may reach the same components, for example those on the staff prefab
            // itself, which both attack walks enqueue. Every write is computed from that field's
            // own captured value, so doing it twice gives the same result.
            ApplySpecialStaffGraph(prefab, shared.m_attack, baseline.PrimaryAttack, cfg);
            ApplySpecialStaffGraph(prefab, shared.m_secondaryAttack, baseline.SecondaryAttack, cfg);
            ApplySummonGraph(baseline.PrimaryAttack, cfg);
            ApplySummonGraph(baseline.SecondaryAttack, cfg);
        }

        /// <summary>
        /// Tunes the Attack's own fields from the captured AttackBaseline values. Settings not
        /// listed as visible for this staff return early, so their fields keep whatever they hold.
        /// </summary>
        private static void ApplyAttack(Attack attack, AttackBaseline baseline, StaffConfig cfg)
        {
            if (attack == null)
            {
                return;
            }

            // SetFloat skips fields the Attack type does not declare with a matching type, so a
            // field name with no match is ignored without error.
            SetFloat(attack, "m_attackEitr", baseline.AttackEitr, cfg.EitrCost);
            // Health cost percent goes through SetPercentFloat, which treats SetValue mode
            // differently from the other float settings.
            SetPercentFloat(attack, "m_attackHealthPercentage", baseline.AttackHealthPercentage, cfg.HealthCostPercent);
            SetFloat(attack, "m_attackCooldown", baseline.AttackCooldown, cfg.Cooldown);
            SetFloat(attack, "m_attackForce", baseline.AttackForce, cfg.AttackForce);
            SetFloat(attack, "m_attackForceForward", baseline.AttackForceForward, cfg.AttackForceForward);
            SetFloat(attack, "m_projectileVel", baseline.ProjectileVelocity, cfg.ProjectileSpeed);
            SetFloat(attack, "m_projectileAccuracyMin", baseline.ProjectileAccuracyMin, cfg.ProjectileAccuracyMin);
            // Integer fields go through SetInt, so the computed value stays an int and passes the
            // type check in SetField.
            SetInt(attack, "m_projectiles", baseline.Projectiles, cfg.ProjectileCount);
            SetFloat(attack, "m_attackDrawTime", baseline.AttackDrawTime, cfg.DrawTime);
            SetFloat(attack, "m_attackDrawPercentage", baseline.AttackDrawPercentage, cfg.DrawPercentage);
            SetFloat(attack, "m_attackStamina", baseline.AttackStamina, cfg.AttackStamina);
            SetFloat(attack, "m_attackStaminaModifier", baseline.AttackStaminaModifier, cfg.AttackStaminaModifier);
            SetFloat(attack, "m_attackStatusEffectChance", baseline.StatusEffectChance, cfg.StatusEffectChance);
            SetFloat(attack, "m_attackHealth", baseline.AttackHealth, cfg.HealthCost);
            SetFloat(attack, "m_attackHealthReturnHit", baseline.HealthReturnHit, cfg.HealthReturnHit);
            SetFloat(attack, "m_attackEitrAdd", baseline.AttackEitrAdd, cfg.EitrAdd);
            SetFloat(attack, "m_chainChance", baseline.ChainChance, cfg.ChainChance);
            SetFloat(attack, "m_chainChancePerTarget", baseline.ChainChancePerTarget, cfg.ChainChancePerTarget);
            SetInt(attack, "m_chainMaxTargets", baseline.ChainMaxTargets, cfg.ChainMaxTargets);
            SetFloat(attack, "m_chainDelay", baseline.ChainDelay, cfg.ChainDelay);
            SetFloat(attack, "m_chainStartChance", baseline.ChainStartChance, cfg.ChainStartChance);
            SetFloat(attack, "m_chainStartChanceFalloff", baseline.ChainStartChanceFalloff, cfg.ChainStartChanceFalloff);
            SetFloat(attack, "m_chainStartDelay", baseline.ChainStartDelay, cfg.ChainStartDelay);
            SetInt(attack, "m_chainMinTargets", baseline.ChainMinTargets, cfg.ChainMinTargets);
            SetFloat(attack, "m_chainAttackMaxTime", baseline.ChainAttackMaxTime, cfg.ChainAttackMaxTime);
            SetInt(attack, "m_attackChainLevels", baseline.AttackChainLevels, cfg.AttackChainLevels);
        }


        /// <summary>
        /// Tunes creature fields captured under the attack's summon graph. The name filters must
        /// match GraphFieldBaseline.ComponentTypeName, which reports every Character-derived
        /// m_health as "Character".
        /// </summary>
        private static void ApplySummonGraph(AttackBaseline baseline, StaffConfig cfg)
        {
            // Covers Humanoid health too, since ComponentTypeName maps any Character subclass's
            // m_health to "Character".
            ApplyGraphField(baseline.SummonGraphFields, new[] { "Character" }, "m_health", cfg.SummonHealth);
            ApplyGraphField(baseline.SummonGraphFields, new[] { "Humanoid" }, "m_walkSpeed", cfg.SummonWalkSpeed);
            ApplyGraphField(baseline.SummonGraphFields, new[] { "Humanoid" }, "m_runSpeed", cfg.SummonRunSpeed);
            ApplyGraphField(baseline.SummonGraphFields, new[] { "Attack" }, "m_damageMultiplier", cfg.SummonDamageMultiplier);
            ApplyGraphField(baseline.SummonGraphFields, new[] { "Attack" }, "m_attackCooldown", cfg.SummonAttackCooldown);
            ApplyGraphField(baseline.SummonGraphFields, new[] { "SpawnAbility" }, "m_maxSpawns", cfg.SummonMaxSpawns);
        }

        /// <summary>
        /// Tunes numeric fields on projectile, area, status-effect and shield components reached
        /// from the attack or the staff prefab.
        /// </summary>
        private static void ApplySpecialStaffGraph(GameObject staffPrefab, Attack attack, AttackBaseline baseline, StaffConfig cfg)
        {
            if (attack == null)
            {
                return;
            }

            ApplyGraphField(baseline.GraphFields, new[] { "Aoe", "EffectArea" }, "m_radius", cfg.ExplosionRadius);
            // Knockback drives both m_force and m_forceStagger from its single value, each
            // starting from its own captured vanilla number.
            ApplyGraphField(baseline.GraphFields, new[] { "Projectile", "Aoe", "EffectArea" }, "m_force", cfg.Knockback);
            ApplyGraphField(baseline.GraphFields, new[] { "Projectile", "Aoe", "EffectArea" }, "m_forceStagger", cfg.Knockback);
            // Status Effect Duration is applied to both the m_duration and the m_ttl of components
            // named StatusEffect.
            ApplyGraphField(baseline.GraphFields, new[] { "StatusEffect" }, "m_duration", cfg.StatusEffectDuration);
            ApplyGraphField(baseline.GraphFields, new[] { "StatusEffect" }, "m_ttl", cfg.StatusEffectDuration);
            ApplyGraphField(baseline.GraphFields, new[] { "SE_Shield" }, "m_absorbDamage", cfg.ShieldAbsorption);
            ApplyGraphField(baseline.GraphFields, new[] { "SE_Shield" }, "m_absorbDamagePerSkillLevel", cfg.ShieldAbsorptionPerBloodMagicLevel);
            ApplyGraphField(baseline.GraphFields, new[] { "ShieldDome" }, "m_wrapSphereRadius", cfg.VengeanceSphereRadius);
            ApplyGraphField(baseline.GraphFields, new[] { "ShieldDome" }, "m_reflectionHeight", cfg.VengeanceReflectionHeight);
            // Projectile Lifetime sets m_ttl and m_ttlMax from one setting.
            ApplyGraphField(baseline.GraphFields, new[] { "Projectile" }, "m_ttl", cfg.ProjectileLifetime);
            ApplyGraphField(baseline.GraphFields, new[] { "Projectile" }, "m_ttlMax", cfg.ProjectileLifetime);
            ApplyGraphField(baseline.GraphFields, new[] { "Projectile" }, "m_projectileVelocity", cfg.ProjectileVelocity);
            ApplyGraphField(baseline.GraphFields, new[] { "Projectile" }, "m_projectileVelocityMax", cfg.ProjectileVelocityMax);
            ApplyGraphField(baseline.GraphFields, new[] { "Projectile" }, "m_maxBounces", cfg.ProjectileMaxBounces);
            // Components are matched by exact type name: a field of the same name on any other
            // component type is not touched.
            ApplyGraphField(baseline.GraphFields, new[] { "Projectile", "Aoe", "EffectArea" }, "m_damage", cfg.Damage);
            ApplyGraphField(baseline.GraphFields, new[] { "Projectile", "Aoe", "EffectArea" }, "m_damagePerHit", cfg.DamagePerHit);
        }




        /// <summary>
        /// Succeeds only when the owner is the local player, the item has a drop prefab whose name
        /// has a config, and that config is enabled. Casts by other players and creatures get
        /// vanilla behaviour.
        /// </summary>
        private static bool TryGetLocalStaffConfig(Character owner, ItemDrop.ItemData item, out StaffConfig cfg)
        {
            cfg = null;
            var plugin = _instance;
            // The item?.m_dropPrefab check covers both a null item and an item with no drop
            // prefab; without it the name lookup below would throw.
            if (plugin == null || owner == null || Player.m_localPlayer == null || owner != Player.m_localPlayer || item?.m_dropPrefab == null)
            {
                return false;
            }
            // On failure cfg may still be set, because TryGetValue assigns it before Enabled is
            // checked; callers test only the return value.
            return plugin._configs.TryGetValue(item.m_dropPrefab.name, out cfg) && cfg.Enabled.Value;
        }

        /// <summary>
        /// Restricts spell-damage scaling to staffs whose section lists "Projectile Damage
        /// Multiplier"; for the others the setting is hidden and has no effect.
        /// </summary>
        private static bool TryGetLocalSpellConfig(Character owner, ItemDrop.ItemData item, out StaffConfig cfg)
        {
            return TryGetLocalStaffConfig(owner, item, out cfg) && cfg.DamageMultiplier.IntendedVisible;
        }

        /// <summary>
        /// Finds the staff a creature belongs to from its GameObject name; null when there is no
        /// character or SummonScope knows no staff for it.
        /// </summary>
        private static string GetSummonStaffPrefab(Character character)
        {
            if (character == null) return null;
            return SummonScope.StaffForCreature(character.gameObject.name);
        }

        private static bool IsDeadRaiserSummon(Character character) => GetSummonStaffPrefab(character) == "StaffSkeleton";

        /// <summary>
        /// Scales every damage type of one hit by the summon damage factor. The staff's enabled
        /// flag, an attacker and a visible non-Vanilla setting are all required; otherwise the hit
        /// is left untouched.
        /// </summary>
        private static void ApplyFinalSummonDamage(HitData hit, StaffConfig cfg)
        {
            if (hit == null || !cfg.Enabled.Value) return;
            if (hit.GetAttacker() == null) return;
            var damage = cfg.SummonFinalDamageMultiplier;
            // Vanilla mode leaves the hit as is, so the factor from DamageTuning is never applied
            // in that mode.
            if (!damage.IntendedVisible || damage.Mode.Value == ModifierMode.Vanilla) return;

            // The same factor multiplies each of the eleven damage fields below, so the mix of
            // damage types stays the same.
            float multiplier = DamageTuning.SpellFactor(damage.Mode.Value, damage.Value.Value);
            hit.m_damage.m_damage *= multiplier;
            hit.m_damage.m_blunt *= multiplier;
            hit.m_damage.m_slash *= multiplier;
            hit.m_damage.m_pierce *= multiplier;
            hit.m_damage.m_chop *= multiplier;
            hit.m_damage.m_pickaxe *= multiplier;
            hit.m_damage.m_fire *= multiplier;
            hit.m_damage.m_frost *= multiplier;
            hit.m_damage.m_lightning *= multiplier;
            hit.m_damage.m_poison *= multiplier;
            hit.m_damage.m_spirit *= multiplier;
        }


        /// <summary>
        /// Snapshot of a summon weapon's base and per-level damage, taken the first time that
        /// weapon's shared data is seen.
        /// </summary>
        private sealed class SummonWeaponDamageBaseline
        {
            public readonly HitData.DamageTypes Damages;
            public readonly HitData.DamageTypes DamagesPerLevel;

            public SummonWeaponDamageBaseline(ItemDrop.ItemData item)
            {
                Damages = item.m_shared.m_damages;
                DamagesPerLevel = item.m_shared.m_damagesPerLevel;
            }
        }

        /// <summary>
        /// Keyed by the SharedData instance. Every equip of a weapon sharing that object reuses one
        /// snapshot, so the scaling is always worked out from the first recorded values.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData.SharedData, SummonWeaponDamageBaseline> SummonWeaponBaselines = new ConditionalWeakTable<ItemDrop.ItemData.SharedData, SummonWeaponDamageBaseline>();

        /// <summary>
        /// Writes the tuned damage onto a Dead Raiser summon's weapon, or puts back the recorded
        /// damage when the staff is disabled.
        /// </summary>
        private static void ApplySummonWeaponDamage(ItemDrop.ItemData item, StaffConfig cfg)
        {
            if (item?.m_shared == null) return;

            // The snapshot is created on the first call for this shared data, before anything
            // below modifies it.
            var baseline = SummonWeaponBaselines.GetValue(item.m_shared, _ => new SummonWeaponDamageBaseline(item));
            // When disabled, both damage sets are reset to the snapshot and the multipliers are
            // skipped.
            if (!cfg.Enabled.Value)
            {
                item.m_shared.m_damages = baseline.Damages;
                item.m_shared.m_damagesPerLevel = baseline.DamagesPerLevel;
                return;
            }

            // Bows count as archer weapons and use the archer setting; every other item type uses
            // the melee setting.
            bool archer = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
            var combatSetting = archer ? cfg.SummonArcherDamageMultiplier : cfg.SummonMeleeDamageMultiplier;
            var damages = baseline.Damages;
            // The tuned value is built on a local taken from the snapshot and then assigned back,
            // so each equip starts from the recorded numbers.
            ApplyDamageTypes(ref damages, combatSetting);
            item.m_shared.m_damages = damages;

            var perLevel = baseline.DamagesPerLevel;
            ApplyDamageTypes(ref perLevel, cfg.SummonDamagePerLevelMultiplier);
            item.m_shared.m_damagesPerLevel = perLevel;
        }

        /// <summary>
        /// Runs Modifier.Apply with one mode and value over each of the eleven damage fields. An
        /// invisible setting leaves all of them as they are.
        /// </summary>
        private static void ApplyDamageTypes(ref HitData.DamageTypes damages, StaffConfig.TuningFloat setting)
        {
            if (!setting.IntendedVisible) return;
            damages.m_damage = Modifier.Apply(damages.m_damage, setting.Mode.Value, setting.Value.Value);
            damages.m_blunt = Modifier.Apply(damages.m_blunt, setting.Mode.Value, setting.Value.Value);
            damages.m_slash = Modifier.Apply(damages.m_slash, setting.Mode.Value, setting.Value.Value);
            damages.m_pierce = Modifier.Apply(damages.m_pierce, setting.Mode.Value, setting.Value.Value);
            damages.m_chop = Modifier.Apply(damages.m_chop, setting.Mode.Value, setting.Value.Value);
            damages.m_pickaxe = Modifier.Apply(damages.m_pickaxe, setting.Mode.Value, setting.Value.Value);
            damages.m_fire = Modifier.Apply(damages.m_fire, setting.Mode.Value, setting.Value.Value);
            damages.m_frost = Modifier.Apply(damages.m_frost, setting.Mode.Value, setting.Value.Value);
            damages.m_lightning = Modifier.Apply(damages.m_lightning, setting.Mode.Value, setting.Value.Value);
            damages.m_poison = Modifier.Apply(damages.m_poison, setting.Mode.Value, setting.Value.Value);
            damages.m_spirit = Modifier.Apply(damages.m_spirit, setting.Mode.Value, setting.Value.Value);
        }

        /// <summary>
        /// Wraps projectile bursts fired by the local player with a staff whose Summons Per Cast is
        /// visible. For the duration of the call the burst fires one projectile; the original count
        /// is put back afterwards.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "FireProjectileBurst", new Type[0])]
        private static class LocalSummonBurstPatch
        {
            /// <summary>
            /// __state carries the original count to the finalizer; null means this prefix changed
            /// nothing.
            /// </summary>
            private static void Prefix(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, out int? __state)
            {
                __state = null;
                if (!TryGetLocalStaffConfig(___m_character, ___m_weapon, out var cfg) || !cfg.SummonsPerCast.IntendedVisible) return;
                __state = __instance.m_projectiles;
                // The per-cast summon count is instead handed to SummonControls in
                // LocalSummonSetupPatch.
                __instance.m_projectiles = 1;
            }

            /// <summary>
            /// A Harmony finalizer also runs when the original throws, so m_projectiles is restored
            /// even after a failed burst.
            /// </summary>
            private static void Finalizer(Attack __instance, int? __state)
            {
                if (__state.HasValue) __instance.m_projectiles = __state.Value;
            }
        }

        /// <summary>
        /// Runs before each SpawnAbility.Setup for the local player's summon staffs and passes the
        /// configured Summons Per Cast to SummonControls for that instance.
        /// </summary>
        [HarmonyPatch(typeof(SpawnAbility), nameof(SpawnAbility.Setup), typeof(Character), typeof(Vector3), typeof(float), typeof(HitData), typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData))]
        private static class LocalSummonSetupPatch
        {
            private static void Prefix(SpawnAbility __instance, Character owner, ItemDrop.ItemData item)
            {
                if (!TryGetLocalStaffConfig(owner, item, out var cfg) || !cfg.SummonsPerCast.IntendedVisible) return;
                // The level-limit override is requested only when the setting is on and the
                // casting item is the StaffSkeleton prefab.
                bool overrideLimit = cfg.IgnoreDeadRaiserLevelLimit.Value.Value && item.m_dropPrefab.name == "StaffSkeleton";
                SummonControls.ApplyToInstance(__instance, cfg.SummonsPerCast.Value.Value, overrideLimit);
            }
        }

        /// <summary>
        /// Lets locally owned Dead Raiser skeletons that follow the local player skip the vanilla
        /// summon-count trimming when Ignore Dead Raiser Level Limit is on.
        /// </summary>
        [HarmonyPatch(typeof(Tameable), "UnsummonMaxInstances", typeof(int))]
        private static class LocalDeadRaiserLimitPatch
        {
            private static bool Prefix(Character ___m_character, MonsterAI ___m_monsterAI, ZNetView ___m_nview)
            {
                var plugin = _instance;
                // Any unmet condition returns true, which lets the original method run. The
                // conditions include a missing plugin or config, the feature being off, a non-Dead
                // Raiser creature, an invalid or non-owned ZNetView, and no MonsterAI.
                if (plugin == null || !plugin._configs.TryGetValue("StaffSkeleton", out var cfg) || !cfg.Enabled.Value || !cfg.IgnoreDeadRaiserLevelLimit.Value.Value || Player.m_localPlayer == null || ___m_character == null || !IsDeadRaiserSummon(___m_character) || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner() || ___m_monsterAI == null) return true;
                // Returning false skips the original. That happens only when the follow target
                // carries the local Player component; skeletons following anyone else, or no one,
                // are trimmed as usual.
                return ___m_monsterAI.GetFollowTarget()?.GetComponent<Player>() != Player.m_localPlayer;
            }
        }

        /// <summary>
        /// After vanilla ModifyDamage, scales the hit data once more by the staff's spell factor
        /// for the local player's staffs that pass TryGetLocalSpellConfig.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "ModifyDamage", typeof(HitData), typeof(float))]
        private static class LocalSpellDamagePatch
        {
            private static void Postfix(HitData hitData, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
            {
                if (hitData == null || !TryGetLocalSpellConfig(___m_character, ___m_weapon, out var cfg)) return;
                // Modify scales all of hitData.m_damage at once, unlike the per-field loop used
                // for summons.
                hitData.m_damage.Modify(DamageTuning.SpellFactor(cfg.DamageMultiplier.Mode.Value, cfg.DamageMultiplier.Value.Value));
            }
        }

        /// <summary>
        /// Decides the damage factor each Aoe instance will use in GetDamage. It is left at 1 for
        /// attack-driven Aoes, whose damage already went through LocalSpellDamagePatch, and set to
        /// the spell factor for the local player's other staff Aoes.
        /// </summary>
        [HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup), typeof(Character), typeof(Vector3), typeof(float), typeof(HitData), typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData))]
        private static class LocalAoeSetupPatch
        {
            private static void Postfix(Aoe __instance, Character owner, HitData hitData, ItemDrop.ItemData item)
            {
                // GetValue creates the entry on first sight of this Aoe, so LocalAoeDamagePatch
                // finds a factor for every Aoe that went through Setup.
                var factor = LocalAoeFactors.GetValue(__instance, _ => new LocalAoeFactor());
                // Reset before any early return, so a factor left by an earlier Setup on the same
                // instance is never reused.
                factor.Value = 1f;
                if (__instance.m_useAttackSettings && hitData != null)
                {
                    // Use the attacker/staff factor already modified by LocalSpellDamagePatch. Do not apply the same multiplier twice.
                    return;
                }
                // Casts from other players, and staffs without a visible spell multiplier, keep
                // the factor of 1.
                if (!TryGetLocalSpellConfig(owner, item, out var cfg))
                {
                    return;
                }
                factor.Value = DamageTuning.SpellFactor(cfg.DamageMultiplier.Mode.Value, cfg.DamageMultiplier.Value.Value);
            }
        }

        /// <summary>
        /// Applies the factor chosen in LocalAoeSetupPatch to every damage value this Aoe computes.
        /// </summary>
        [HarmonyPatch(typeof(Aoe), "GetDamage", typeof(int))]
        private static class LocalAoeDamagePatch
        {
            private static void Postfix(Aoe __instance, ref HitData.DamageTypes __result)
            {
                // An Aoe that never went through Setup has no entry and keeps its vanilla damage.
                if (LocalAoeFactors.TryGetValue(__instance, out var factor)) __result.Modify(factor.Value);
            }
        }

        /// <summary>
        /// Scales damage dealt by any creature that SummonScope ties to a configured staff, before
        /// Character.Damage handles the hit. The owner does not have to be the local player.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class SummonFinalDamagePatch
        {
            private static void Prefix(HitData hit)
            {
                var plugin = Plugin._instance;
                if (plugin == null || hit == null) return;
                var attacker = hit.GetAttacker();
                if (attacker == null) return;
                // A null result means the attacker is not a recognised summon; its hits pass
                // unchanged.
                string staff = GetSummonStaffPrefab(attacker);
                if (staff == null || !plugin._configs.TryGetValue(staff, out var cfg)) return;
                // Any exception is logged and swallowed, so the original Damage call still runs
                // with the hit as it stood.
                try { ApplyFinalSummonDamage(hit, cfg); }
                catch (Exception e) { UnityEngine.Debug.LogError($"[MagicStaffTweaker] Final summon damage patch failed: {e}"); }
            }
        }

        /// <summary>
        /// After a successful EquipItem on a Dead Raiser skeleton, sets that weapon's damage from
        /// the StaffSkeleton config.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static class SummonWeaponDamagePatch
        {
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
            {
                // A failed equip (__result false) leaves the item alone, as do creatures whose
                // names don't match the skeleton checks.
                if (!__result || item == null || __instance == null || !IsDeadRaiserCreature(__instance)) return;
                var plugin = Plugin._instance;
                if (plugin == null || !plugin._configs.TryGetValue("StaffSkeleton", out var cfg)) return;
                try { ApplySummonWeaponDamage(item, cfg); }
                catch (Exception e) { UnityEngine.Debug.LogError($"[MagicStaffTweaker] Summon weapon damage patch failed: {e}"); }
            }
            /// <summary>
            /// The match is by name substring, so instantiated copies whose names carry a suffix
            /// after the prefab name still match.
            /// </summary>
            private static bool IsDeadRaiserCreature(Humanoid humanoid)
            {
                string name = humanoid.gameObject.name;
                return name.Contains("Skeleton_Friendly", StringComparison.Ordinal) || name.Contains("SkeletonArcher_Friendly", StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Stores the staff's shared item fields and both attacks as first read, so that disabling
        /// a staff can write them all back.
        /// </summary>
        private sealed class StaffBaseline
        {
            public float MaxDurability;
            public float DurabilityPerLevel;
            public bool UseDurability;
            public float MovementModifier;
            public float BlockPower;
            public float BlockPowerPerLevel;
            public float DeflectionForce;
            public float DeflectionForcePerLevel;
            public float TimedBlockBonus;
            public float BlockStaminaUseFlatValue;
            public float BlockStaminaUseModifier;
            public AttackBaseline PrimaryAttack = new AttackBaseline();
            public AttackBaseline SecondaryAttack = new AttackBaseline();

            /// <summary>
            /// Fields the shared data type lacks read as 0 or false instead of throwing.
            /// </summary>
            public static StaffBaseline Capture(GameObject prefab)
            {
                var baseline = new StaffBaseline();
                var shared = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (shared == null)
                {
                    // Without ItemDrop shared data, the baseline keeps zero values and two empty
                    // attack baselines.
                    return baseline;
                }

                baseline.MaxDurability = GetFloat(shared, "m_maxDurability");
                baseline.DurabilityPerLevel = GetFloat(shared, "m_durabilityPerLevel");
                baseline.UseDurability = GetBool(shared, "m_useDurability");
                baseline.MovementModifier = GetFloat(shared, "m_movementModifier");
                baseline.BlockPower = GetFloat(shared, "m_blockPower");
                baseline.BlockPowerPerLevel = GetFloat(shared, "m_blockPowerPerLevel");
                baseline.DeflectionForce = GetFloat(shared, "m_deflectionForce");
                baseline.DeflectionForcePerLevel = GetFloat(shared, "m_deflectionForcePerLevel");
                baseline.TimedBlockBonus = GetFloat(shared, "m_timedBlockBonus");
                baseline.BlockStaminaUseFlatValue = GetFloat(shared, "m_blockStaminaUseFlatValue");
                baseline.BlockStaminaUseModifier = GetFloat(shared, "m_blockStaminaUseModifier");
                baseline.PrimaryAttack = AttackBaseline.Capture(shared.m_attack, prefab);
                baseline.SecondaryAttack = AttackBaseline.Capture(shared.m_secondaryAttack, prefab);
                return baseline;
            }

            /// <summary>
            /// Writes every stored value back through SetField, which skips fields that are missing
            /// or of an unassignable type, and then restores both attacks and their captured graph
            /// fields.
            /// </summary>
            public void Restore(GameObject prefab)
            {
                var shared = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (shared == null)
                {
                    return;
                }

                SetField(shared, "m_maxDurability", MaxDurability);
                SetField(shared, "m_durabilityPerLevel", DurabilityPerLevel);
                SetField(shared, "m_useDurability", UseDurability);
                SetField(shared, "m_movementModifier", MovementModifier);
                SetField(shared, "m_blockPower", BlockPower);
                SetField(shared, "m_blockPowerPerLevel", BlockPowerPerLevel);
                SetField(shared, "m_deflectionForce", DeflectionForce);
                SetField(shared, "m_deflectionForcePerLevel", DeflectionForcePerLevel);
                SetField(shared, "m_timedBlockBonus", TimedBlockBonus);
                SetField(shared, "m_blockStaminaUseFlatValue", BlockStaminaUseFlatValue);
                SetField(shared, "m_blockStaminaUseModifier", BlockStaminaUseModifier);
                PrimaryAttack.Restore(shared.m_attack);
                SecondaryAttack.Restore(shared.m_secondaryAttack);
            }

            /// <summary>
            /// Returns 0 when the field is missing or is not a float, so a mistyped field name
            /// quietly records 0.
            /// </summary>
            private static float GetFloat(object target, string name)
            {
                object value = GetField(target, name, 0f);
                return value is float number ? number : 0f;
            }

            /// <summary>
            /// False for a missing field or a non-bool value.
            /// </summary>
            private static bool GetBool(object target, string name)
            {
                var field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                object value = field?.GetValue(target);
                return value is bool enabled && enabled;
            }

            /// <summary>
            /// Private and public instance fields are both searched; a null field value is replaced
            /// by the fallback.
            /// </summary>
            private static object GetField(object target, string name, object fallback)
            {
                return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(target) ?? fallback;
            }
        }

        /// <summary>
        /// Captured Attack values plus two lists of linked component fields: GraphFields for spell
        /// objects and SummonGraphFields for summoned creatures.
        /// </summary>
        private sealed class AttackBaseline
        {
            public float AttackEitr;
            /// <summary>
            /// Filled by CaptureGraphFields; read by ApplySpecialStaffGraph and
            /// InitializeVanillaValues, and reset by Restore.
            /// </summary>
            public readonly List<GraphFieldBaseline> GraphFields = new List<GraphFieldBaseline>();
            /// <summary>
            /// Filled by CaptureSummonGraphFields and extended by CaptureKnownSummonHealth after
            /// capture.
            /// </summary>
            public readonly List<GraphFieldBaseline> SummonGraphFields = new List<GraphFieldBaseline>();
            public float AttackHealthPercentage;
            public float AttackCooldown;
            public float AttackForce;
            public float AttackForceForward;
            public float ProjectileAccuracyMin;
            public float ProjectileVelocity;
            public int Projectiles;
            public float AttackDrawTime;
            public float AttackDrawPercentage;
            public float AttackStamina;
            public float AttackStaminaModifier;
            public float StatusEffectChance;
            public float AttackHealth;
            public float HealthReturnHit;
            public float AttackEitrAdd;
            public float ChainChance;
            public float ChainChancePerTarget;
            public int ChainMaxTargets;
            public float ChainDelay;
            public float ChainStartChance;
            public float ChainStartChanceFalloff;
            public float ChainStartDelay;
            public int ChainMinTargets;
            public float ChainAttackMaxTime;
            public int AttackChainLevels;

            /// <summary>
            /// staffPrefab is optional. Without it the spell walk starts only from the attack's
            /// GameObject fields, and the summon walk skips any object holding characters.
            /// </summary>
            public static AttackBaseline Capture(Attack attack, GameObject staffPrefab = null)
            {
                var baseline = new AttackBaseline();
                if (attack == null)
                {
                    // A null attack gives a baseline with zero values and empty lists; Restore
                    // later ignores a null attack as well.
                    return baseline;
                }

                baseline.AttackEitr = GetFloat(attack, "m_attackEitr");
                baseline.AttackHealthPercentage = GetFloat(attack, "m_attackHealthPercentage");
                baseline.AttackCooldown = GetFloat(attack, "m_attackCooldown");
                baseline.AttackForce = GetFloat(attack, "m_attackForce");
                baseline.AttackForceForward = GetFloat(attack, "m_attackForceForward");
                baseline.ProjectileAccuracyMin = GetFloat(attack, "m_projectileAccuracyMin");
                baseline.ProjectileVelocity = GetFloat(attack, "m_projectileVel");
                // Integer fields are read through GetInt, so an int field stored as another type
                // reads as 0.
                baseline.Projectiles = GetInt(attack, "m_projectiles");
                baseline.AttackDrawTime = GetFloat(attack, "m_attackDrawTime");
                baseline.AttackDrawPercentage = GetFloat(attack, "m_attackDrawPercentage");
                baseline.AttackStamina = GetFloat(attack, "m_attackStamina");
                baseline.AttackStaminaModifier = GetFloat(attack, "m_attackStaminaModifier");
                baseline.StatusEffectChance = GetFloat(attack, "m_attackStatusEffectChance");
                baseline.AttackHealth = GetFloat(attack, "m_attackHealth");
                baseline.HealthReturnHit = GetFloat(attack, "m_attackHealthReturnHit");
                baseline.AttackEitrAdd = GetFloat(attack, "m_attackEitrAdd");
                baseline.ChainChance = GetFloat(attack, "m_chainChance");
                baseline.ChainChancePerTarget = GetFloat(attack, "m_chainChancePerTarget");
                baseline.ChainMaxTargets = GetInt(attack, "m_chainMaxTargets");
                baseline.ChainDelay = GetFloat(attack, "m_chainDelay");
                baseline.ChainStartChance = GetFloat(attack, "m_chainStartChance");
                baseline.ChainStartChanceFalloff = GetFloat(attack, "m_chainStartChanceFalloff");
                baseline.ChainStartDelay = GetFloat(attack, "m_chainStartDelay");
                baseline.ChainMinTargets = GetInt(attack, "m_chainMinTargets");
                baseline.ChainAttackMaxTime = GetFloat(attack, "m_chainAttackMaxTime");
                baseline.AttackChainLevels = GetInt(attack, "m_attackChainLevels");
                // The two walks are independent, so one component field may appear in both lists
                // when its type and field name fit both filters.
                baseline.GraphFields.AddRange(CaptureGraphFields(attack, staffPrefab));
                baseline.SummonGraphFields.AddRange(CaptureSummonGraphFields(attack, staffPrefab));
                return baseline;
            }

            /// <summary>
            /// Puts the Attack fields back from the stored values, then restores each captured
            /// graph field to its own recorded value.
            /// </summary>
            public void Restore(Attack attack)
            {
                if (attack == null)
                {
                    return;
                }

                SetField(attack, "m_attackEitr", AttackEitr);
                SetField(attack, "m_attackHealthPercentage", AttackHealthPercentage);
                SetField(attack, "m_attackCooldown", AttackCooldown);
                SetField(attack, "m_attackForce", AttackForce);
                SetField(attack, "m_attackForceForward", AttackForceForward);
                SetField(attack, "m_projectileAccuracyMin", ProjectileAccuracyMin);
                SetField(attack, "m_projectileVel", ProjectileVelocity);
                SetField(attack, "m_projectiles", Projectiles);
                SetField(attack, "m_attackDrawTime", AttackDrawTime);
                SetField(attack, "m_attackDrawPercentage", AttackDrawPercentage);
                SetField(attack, "m_attackStamina", AttackStamina);
                SetField(attack, "m_attackStaminaModifier", AttackStaminaModifier);
                SetField(attack, "m_attackStatusEffectChance", StatusEffectChance);
                SetField(attack, "m_attackHealth", AttackHealth);
                SetField(attack, "m_attackHealthReturnHit", HealthReturnHit);
                SetField(attack, "m_attackEitrAdd", AttackEitrAdd);
                SetField(attack, "m_chainChance", ChainChance);
                SetField(attack, "m_chainChancePerTarget", ChainChancePerTarget);
                SetField(attack, "m_chainMaxTargets", ChainMaxTargets);
                SetField(attack, "m_chainDelay", ChainDelay);
                SetField(attack, "m_chainStartChance", ChainStartChance);
                SetField(attack, "m_chainStartChanceFalloff", ChainStartChanceFalloff);
                SetField(attack, "m_chainStartDelay", ChainStartDelay);
                SetField(attack, "m_chainMinTargets", ChainMinTargets);
                SetField(attack, "m_chainAttackMaxTime", ChainAttackMaxTime);
                SetField(attack, "m_attackChainLevels", AttackChainLevels);
                // Each graph entry restores the exact object and field it was read from, whatever
                // ApplyGraphField wrote since.
                foreach (var field in GraphFields) field.Restore();
                foreach (var field in SummonGraphFields) field.Restore();
            }


            /// <summary>
            /// Breadth-first walk from the GameObjects the attack references, recording health,
            /// speed, attack and spawn-limit fields of the summoned creatures. Levels 0 to 3 are
            /// scanned, and links are followed only from levels 0 to 2.
            /// </summary>
            private static List<GraphFieldBaseline> CaptureSummonGraphFields(Attack attack, GameObject staffPrefab)
            {
                var baselines = new List<GraphFieldBaseline>();
                var seen = new HashSet<string>(StringComparer.Ordinal);
                var queue = new Queue<(GameObject root, int depth)>();
                var visitedObjects = new HashSet<int>();
                foreach (var field in attack.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // Only the attack's direct GameObject fields seed the walk; the staff prefab
                    // itself is not enqueued here.
                    if (typeof(GameObject).IsAssignableFrom(field.FieldType) && field.GetValue(attack) is GameObject linked && linked != null) queue.Enqueue((linked, 0));
                }
                while (queue.Count > 0)
                {
                    var (root, depth) = queue.Dequeue();
                    // Instance ids make each GameObject scanned once, even when several links
                    // point to it or a link leads back to an earlier object.
                    if (root == null || !visitedObjects.Add(root.GetInstanceID())) continue;
                    // If any Character under this object fails SummonScope.BelongsToStaff, or no
                    // staff prefab was given, the whole object is skipped. Skipping covers both
                    // field capture and following its links, so shared or foreign creatures never
                    // get tuned through this staff.
                    bool mixedOwnership = false;
                    foreach (var character in root.GetComponentsInChildren<Character>(true))
                    {
                        if (staffPrefab == null || !SummonScope.BelongsToStaff(staffPrefab.name, character.gameObject.name)) mixedOwnership = true;
                    }
                    if (mixedOwnership) continue;
                    foreach (var component in root.GetComponentsInChildren<Component>(true))
                    {
                        if (component == null) continue;
                        string typeName = component.GetType().Name;
                        // Only these four exact type names are read; IsSummonField then narrows
                        // the field names per type.
                        if (typeName != "Character" && typeName != "Humanoid" && typeName != "Attack" && typeName != "SpawnAbility") continue;
                        foreach (var field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        {
                            // IsNumeric keeps the field to float, double, int or long, the types
                            // ApplyGraphField can read back and convert.
                            if (!IsSummonField(typeName, field.Name) || !IsNumeric(field.FieldType)) continue;
                            object value = field.GetValue(component);
                            if (value == null) continue;
                            // GetComponentsInChildren also returns components of child objects,
                            // which may be enqueued and scanned again. Keying on component
                            // instance id plus field name keeps one entry per field.
                            var key = component.GetInstanceID() + ":" + field.Name;
                            if (seen.Add(key)) baselines.Add(new GraphFieldBaseline(component, field, value));
                        }
                    }

                    // Objects at depth 3 are scanned but their links are not followed, which
                    // bounds the walk.
                    if (depth >= 3) continue;
                    foreach (var component in root.GetComponentsInChildren<Component>(true))
                    {
                        if (component == null) continue;
                        foreach (var field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        {
                            if (typeof(GameObject).IsAssignableFrom(field.FieldType))
                            {
                                // Both single GameObject fields and GameObject arrays are
                                // followed; each linked object is enqueued one level deeper.
                                if (field.GetValue(component) is GameObject linked && linked != null) queue.Enqueue((linked, depth + 1));
                            }
                            else if (field.FieldType.IsArray && typeof(GameObject).IsAssignableFrom(field.FieldType.GetElementType()) && field.GetValue(component) is Array array)
                            {
                                foreach (var value in array)
                                {
                                    if (value is GameObject linked && linked != null) queue.Enqueue((linked, depth + 1));
                                }
                            }
                        }
                    }
                }
                return baselines;
            }

            /// <summary>
            /// Lists which field names are kept for each summon component type; unknown types
            /// return false.
            /// </summary>
            private static bool IsSummonField(string typeName, string fieldName)
            {
                if (typeName == "Character") return fieldName == "m_health";
                // Humanoid health is kept under "Humanoid" here, but GraphFieldBaseline later
                // reports it as "Character".
                if (typeName == "Humanoid") return fieldName == "m_health" || fieldName == "m_walkSpeed" || fieldName == "m_runSpeed";
                if (typeName == "Attack") return fieldName == "m_damageMultiplier" || fieldName == "m_attackCooldown";
                return typeName == "SpawnAbility" && fieldName == "m_maxSpawns";
            }
            /// <summary>
            /// Breadth-first walk from the staff prefab and the attack's GameObject fields,
            /// recording projectile, area, status-effect, shield and dome fields. Levels 0 to 2 are
            /// scanned, and links are followed only from levels 0 and 1.
            /// </summary>
            private static List<GraphFieldBaseline> CaptureGraphFields(Attack attack, GameObject staffPrefab)
            {
                var baselines = new List<GraphFieldBaseline>();
                var seen = new HashSet<string>(StringComparer.Ordinal);
                var queue = new Queue<(GameObject root, int depth)>();
                var visitedObjects = new HashSet<int>();
                // The staff prefab is enqueued first at depth 0, so components on the staff itself
                // are recorded before those of linked objects.
                if (staffPrefab != null) queue.Enqueue((staffPrefab, 0));
                foreach (var field in attack.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (typeof(GameObject).IsAssignableFrom(field.FieldType) && field.GetValue(attack) is GameObject child && child != null) queue.Enqueue((child, 0));
                }

                while (queue.Count > 0)
                {
                    var (current, depth) = queue.Dequeue();
                    if (current == null || !visitedObjects.Add(current.GetInstanceID())) continue;
                    // Unlike the summon walk, this one has no ownership check: every matching
                    // component reached is recorded.
                    foreach (var component in current.GetComponentsInChildren<Component>(true))
                    {
                        if (component == null) continue;
                        string typeName = component.GetType().Name;
                        if ((typeName != "Projectile" && typeName != "Aoe" && typeName != "EffectArea" && typeName != "StatusEffect" && typeName != "SE_Shield" && typeName != "ShieldDome") || (typeName == "Attack" && (object)component == attack)) continue;
                        foreach (var field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        {
                            if (!IsGraphField(typeName, field.Name) || !IsNumeric(field.FieldType)) continue;
                            object value = field.GetValue(component);
                            if (value == null) continue;
                            // The same dedupe key as the summon walk, so a component seen again
                            // under a parent object is not recorded twice.
                            var key = component.GetInstanceID() + ":" + field.Name;
                            if (seen.Add(key)) baselines.Add(new GraphFieldBaseline(component, field, value));
                        }
                    }

                    // Links found at depth 2 are not followed, which keeps this walk one level
                    // shallower than the summon walk.
                    if (depth >= 2) continue;
                    foreach (var component in current.GetComponentsInChildren<Component>(true))
                    {
                        if (component == null) continue;
                        foreach (var field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        {
                            if (typeof(GameObject).IsAssignableFrom(field.FieldType))
                            {
                                if (field.GetValue(component) is GameObject linked && linked != null) queue.Enqueue((linked, depth + 1));
                            }
                            else if (field.FieldType.IsArray && typeof(GameObject).IsAssignableFrom(field.FieldType.GetElementType()) && field.GetValue(component) is Array array)
                            {
                                foreach (var value in array)
                                {
                                    if (value is GameObject linked && linked != null) queue.Enqueue((linked, depth + 1));
                                }
                            }
                        }
                    }
                }
                return baselines;
            }

            /// <summary>
            /// Names the fields kept for each spell component type. Aoe and EffectArea share one
            /// list, and ShieldDome is the last case tested.
            /// </summary>
            private static bool IsGraphField(string typeName, string fieldName)
            {
                if (typeName == "Projectile") return fieldName == "m_ttl" || fieldName == "m_ttlMax" || fieldName == "m_projectileVelocity" || fieldName == "m_projectileVelocityMax" || fieldName == "m_maxBounces" || fieldName == "m_damageMultiplier" || fieldName == "m_damage" || fieldName == "m_damagePerHit" || fieldName == "m_force" || fieldName == "m_forceStagger";
                if (typeName == "Aoe" || typeName == "EffectArea") return fieldName == "m_radius" || fieldName == "m_force" || fieldName == "m_forceStagger" || fieldName == "m_damage" || fieldName == "m_damagePerHit";
                if (typeName == "StatusEffect") return fieldName == "m_duration" || fieldName == "m_ttl";
                if (typeName == "SE_Shield") return fieldName == "m_ttl" || fieldName == "m_absorbDamage" || fieldName == "m_absorbDamagePerSkillLevel";
                return typeName == "ShieldDome" && (fieldName == "m_wrapSphereRadius" || fieldName == "m_reflectionHeight");
            }

            /// <summary>
            /// Only these four types pass; short, byte and decimal fields are not captured.
            /// </summary>
            private static bool IsNumeric(Type type) => type == typeof(float) || type == typeof(double) || type == typeof(int) || type == typeof(long);

            private static float GetFloat(object target, string name)
            {
                object value = GetField(target, name, 0f);
                return value is float number ? number : 0f;
            }

            /// <summary>
            /// Returns 0 for a missing field or a non-int value.
            /// </summary>
            private static int GetInt(object target, string name)
            {
                object value = GetField(target, name, 0);
                return value is int number ? number : 0;
            }

            private static object GetField(object target, string name, object fallback)
            {
                return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(target) ?? fallback;
            }
        }

        /// <summary>
        /// One captured field: the component instance, its FieldInfo and the boxed value read at
        /// capture, which Restore writes back exactly.
        /// </summary>
        private sealed class GraphFieldBaseline
        {
            public readonly Component Target;
            public readonly FieldInfo Field;
            /// <summary>
            /// Boxed in the field's own type, so Restore can set it back without conversion.
            /// </summary>
            public readonly object VanillaValue;

            public GraphFieldBaseline(Component target, FieldInfo field, object vanillaValue)
            {
                Target = target;
                Field = field;
                VanillaValue = vanillaValue;
            }

            /// <summary>
            /// Any Character-derived component's m_health reports as "Character", so a single
            /// "Character" filter covers Humanoid and other subclasses; all other entries use the
            /// runtime type name.
            /// </summary>
            public string ComponentTypeName => Target is Character && FieldName == "m_health" ? "Character" : Target.GetType().Name;
            public string FieldName => Field.Name;

            /// <summary>
            /// Writes the captured value straight back via reflection, with no type check.
            /// </summary>
            public void Restore()
            {
                Field.SetValue(Target, VanillaValue);
            }
        }

        /// <summary>
        /// Applies one float setting to every captured field matching a type name and field name.
        /// Each result is computed from that field's captured vanilla value, so repeated applies
        /// don't stack.
        /// </summary>
        private static void ApplyGraphField(List<GraphFieldBaseline> fields, string[] componentTypeNames, string fieldName, StaffConfig.TuningFloat entry)
        {
            // An invisible setting leaves the matching fields at whatever they currently hold.
            if (!entry.IntendedVisible) return;
            foreach (var graphField in fields)
            {
                if (Array.IndexOf(componentTypeNames, graphField.ComponentTypeName) < 0 || !string.Equals(graphField.FieldName, fieldName, StringComparison.Ordinal)) continue;
                // Vanilla mode writes back the captured value instead of computing one.
                if (entry.Mode.Value == ModifierMode.Vanilla)
                {
                    graphField.Restore();
                    continue;
                }
                // A captured value that can't be read as a number leaves the field unchanged.
                float? vanilla = ReadNumeric(graphField.Field.FieldType, graphField.VanillaValue);
                if (!vanilla.HasValue) continue;
                float value = Modifier.Apply(vanilla.Value, entry.Mode.Value, entry.Value.Value);
                // A health or attack cooldown result that DamageTuning rejects puts the vanilla
                // value back, so a rejected setting never leaves a previously tuned value in
                // place.
                if ((fieldName == "m_health" && !DamageTuning.ValidHealth(value)) || (fieldName == "m_attackCooldown" && !DamageTuning.ValidCooldown(value))) { graphField.Restore(); continue; }
                // The float result is converted to the field's own type; int and long fields are
                // rounded, and if conversion fails no write happens.
                if (TryConvertNumber(value, graphField.Field.FieldType, out var converted)) graphField.Field.SetValue(graphField.Target, converted);
            }
        }

        /// <summary>
        /// Integer counterpart of the float overload. It rounds the captured vanilla value before
        /// Modifier.Apply and has no health or cooldown validation.
        /// </summary>
        private static void ApplyGraphField(List<GraphFieldBaseline> fields, string[] componentTypeNames, string fieldName, StaffConfig.TuningInt entry)
        {
            if (!entry.IntendedVisible) return;
            foreach (var graphField in fields)
            {
                if (Array.IndexOf(componentTypeNames, graphField.ComponentTypeName) < 0 || !string.Equals(graphField.FieldName, fieldName, StringComparison.Ordinal)) continue;
                if (entry.Mode.Value == ModifierMode.Vanilla)
                {
                    graphField.Restore();
                    continue;
                }
                float? vanilla = ReadNumeric(graphField.Field.FieldType, graphField.VanillaValue);
                if (!vanilla.HasValue) continue;
                // The vanilla value is rounded to an int first. A captured float of 2.6 becomes 3
                // before the integer setting is applied.
                float value = Modifier.Apply((int)MathF.Round(vanilla.Value), entry.Mode.Value, entry.Value.Value);
                if (TryConvertNumber(value, graphField.Field.FieldType, out var converted)) graphField.Field.SetValue(graphField.Target, converted);
            }
        }

        /// <summary>
        /// Looks up instance fields only, public or not, on the object's runtime type; it returns
        /// null when none matches.
        /// </summary>
        private static FieldInfo FindField(object target, string fieldName)
        {
            return target.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Converts a boxed number to float with invariant culture. It returns null for a null
        /// value or anything Convert cannot handle; fieldType is not consulted.
        /// </summary>
        private static float? ReadNumeric(Type fieldType, object value)
        {
            if (value == null) return null;
            try { return Convert.ToSingle(value, System.Globalization.CultureInfo.InvariantCulture); } catch { return null; }
        }

        /// <summary>
        /// Converts a float result to the target field type. Float and double are passed on, int
        /// and long are rounded, and any other type goes through Convert.ChangeType; a failure
        /// returns false.
        /// </summary>
        private static bool TryConvertNumber(float value, Type targetType, out object converted)
        {
            try
            {
                if (targetType == typeof(float)) { converted = value; return true; }
                if (targetType == typeof(double)) { converted = (double)value; return true; }
                // MathF.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
                if (targetType == typeof(int)) { converted = (int)MathF.Round(value); return true; }
                if (targetType == typeof(long)) { converted = (long)MathF.Round(value); return true; }
                converted = Convert.ChangeType(value, targetType, System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                converted = null;
                return false;
            }
        }

        private static void ApplyKnownAttackFields(GameObject staffPrefab, Attack attack, StaffConfig cfg)
        {
        }

        /// <summary>
        /// Health-cost percent setter. Vanilla writes the baseline, SetValue writes the configured
        /// number unchanged, and other modes combine the two through Modifier.Apply.
        /// </summary>
        private static void SetPercentFloat(object target, string fieldName, float baseline, StaffConfig.TuningFloat entry)
        {
            if (!entry.IntendedVisible) return;
            var field = FindField(target, fieldName);
            // A missing field makes this a no-op; unlike SetField, there is no type check before
            // the write.
            if (field == null) return;
            if (entry.Mode.Value == ModifierMode.Vanilla)
            {
                field.SetValue(target, baseline);
            }
            else if (entry.Mode.Value == ModifierMode.SetValue)
            {
                field.SetValue(target, entry.Value.Value);
            }
            else
            {
                field.SetValue(target, Modifier.Apply(baseline, entry.Mode.Value, entry.Value.Value));
            }
        }

        /// <summary>
        /// Float field setter shared by most Attack settings. It computes Modifier.Apply from the
        /// baseline, then replaces the result with the baseline in Vanilla mode.
        /// </summary>
        private static void SetFloat(object target, string fieldName, float baseline, StaffConfig.TuningFloat entry)
        {
            if (!entry.IntendedVisible)
            {
                return;
            }

            // Computed in every mode, including Vanilla, where the next step overwrites it.
            float value = Modifier.Apply(baseline, entry.Mode.Value, entry.Value.Value);
            if (entry.Mode.Value == ModifierMode.Vanilla)
            {
                value = baseline;
            }
            // SetField ignores the write if the field is missing or isn't a float type.
            SetField(target, fieldName, value);
        }

        /// <summary>
        /// Integer version of SetFloat. The result stays an int, so SetField accepts it for int
        /// fields.
        /// </summary>
        private static void SetInt(object target, string fieldName, int baseline, StaffConfig.TuningInt entry)
        {
            if (!entry.IntendedVisible)
            {
                return;
            }

            int value = Modifier.Apply(baseline, entry.Mode.Value, entry.Value.Value);
            if (entry.Mode.Value == ModifierMode.Vanilla)
            {
                value = baseline;
            }
            SetField(target, fieldName, value);
        }

        private static void SetBool(object target, string fieldName, bool baseline, StaffConfig.TuningBool entry)
        {
            bool value = entry.Value.Value;
            if (entry.Mode.Value == ModifierMode.Vanilla)
            {
                value = baseline;
            }
            SetField(target, fieldName, value);
        }

        /// <summary>
        /// Writes through reflection only when the field exists and accepts the value's runtime
        /// type. A boxed int is not assignable to a float field, so the value's type must match the
        /// field's type.
        /// </summary>
        private static void SetField(object target, string fieldName, object value)
        {
            var field = target.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null || !field.FieldType.IsAssignableFrom(value.GetType()))
            {
                return;
            }
            field.SetValue(target, value);
        }

        /// <summary>
        /// All config entries for one staff. Each setting pairs a hidden mode entry with a value
        /// entry, along with UI attributes whose visibility and vanilla text are set after the
        /// baseline is captured.
        /// </summary>
        private sealed class StaffConfig
        {
            /// <summary>
            /// Lets the constructor subscribe to float, int and bool settings through one
            /// GetTunings loop.
            /// </summary>
            internal interface ISettingGroup
            {
                ConfigEntry<ModifierMode> Mode { get; }
                ConfigEntryBase Value { get; }
                void SubscribeValueChanged(Action handler);
            }

            /// <summary>
            /// Passed as the tag of each ConfigDescription for configuration-manager UIs. Init
            /// changes Browsable and Description on this same object after binding, so the change
            /// reaches the entry already registered.
            /// </summary>
            internal sealed class ConfigurationManagerAttributes
            {
                public bool? Browsable { get; set; }
                public bool? IsAdvanced { get; set; }
                public string Description { get; set; }
            }

            /// <summary>
            /// Float setting: mode and value entries, plus flags set at bind time.
            /// </summary>
            internal sealed class TuningFloat : ISettingGroup
            {
                public ConfigEntry<ModifierMode> Mode { get; }
                public ConfigEntry<float> Value { get; }
                ConfigEntryBase ISettingGroup.Value => Value;
                /// <summary>
                /// True when the config file held no saved value for this key. Init then writes the
                /// vanilla number once and clears the flag.
                /// </summary>
                public bool Uninitialized { get; set; }
                public ConfigurationManagerAttributes Ui { get; }
                public string UiDescription { get; }
                /// <summary>
                /// Set once, from the VisibleSettings table. The apply methods return early when it
                /// is false, so hidden settings never change the game.
                /// </summary>
                public bool IntendedVisible { get; }
                public TuningFloat(ConfigEntry<ModifierMode> mode, ConfigEntry<float> value, bool uninitialized = false, ConfigurationManagerAttributes ui = null, string uiDescription = "", bool intendedVisible = false) { Mode = mode; Value = value; Uninitialized = uninitialized; Ui = ui; UiDescription = uiDescription; IntendedVisible = intendedVisible; }
                /// <summary>
                /// Each call adds a new SettingChanged handler; calling it twice would fire the
                /// handler twice per change.
                /// </summary>
                public void SubscribeValueChanged(Action handler) => Value.SettingChanged += delegate { handler(); };
            }

            /// <summary>
            /// Integer setting with the same shape and rules as TuningFloat.
            /// </summary>
            internal sealed class TuningInt : ISettingGroup
            {
                public ConfigEntry<ModifierMode> Mode { get; }
                public ConfigEntry<int> Value { get; }
                ConfigEntryBase ISettingGroup.Value => Value;
                public bool Uninitialized { get; set; }
                public ConfigurationManagerAttributes Ui { get; }
                public string UiDescription { get; }
                public bool IntendedVisible { get; }
                public TuningInt(ConfigEntry<ModifierMode> mode, ConfigEntry<int> value, bool uninitialized = false, ConfigurationManagerAttributes ui = null, string uiDescription = "", bool intendedVisible = false) { Mode = mode; Value = value; Uninitialized = uninitialized; Ui = ui; UiDescription = uiDescription; IntendedVisible = intendedVisible; }
                public void SubscribeValueChanged(Action handler) => Value.SettingChanged += delegate { handler(); };
            }

            /// <summary>
            /// Bool setting without visibility or initialization flags; its UI visibility is
            /// decided once in TuneBool.
            /// </summary>
            internal sealed class TuningBool : ISettingGroup
            {
                public ConfigEntry<ModifierMode> Mode { get; }
                public ConfigEntry<bool> Value { get; }
                ConfigEntryBase ISettingGroup.Value => Value;
                public TuningBool(ConfigEntry<ModifierMode> mode, ConfigEntry<bool> value) { Mode = mode; Value = value; }
                public void SubscribeValueChanged(Action handler) => Value.SettingChanged += delegate { handler(); };
            }

            public string DisplayName { get; }
            /// <summary>
            /// Per display name, the setting keys that are shown and applied. A key absent from a
            /// staff's set is hidden and skipped everywhere.
            /// </summary>
            private static readonly Dictionary<string, HashSet<string>> VisibleSettings = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal)
            {
                ["Staff of Embers"] = new HashSet<string>(StringComparer.Ordinal) { "Eitr Cost", "Cooldown", "Projectile Speed", "Explosion / AOE Radius", "Projectile Damage Multiplier" },
                ["Staff of Frost"] = new HashSet<string>(StringComparer.Ordinal) { "Eitr Cost", "Cooldown", "Projectile Speed", "Projectile Count", "Status Effect Duration", "Projectile Damage Multiplier" },
                ["Staff of Fracturing"] = new HashSet<string>(StringComparer.Ordinal) { "Eitr Cost", "Cooldown", "Projectile Speed", "Projectile Count", "Explosion / AOE Radius", "Projectile Damage Multiplier" },
                ["Staff of the Wild"] = new HashSet<string>(StringComparer.Ordinal) { "Eitr Cost", "Cooldown", "Summon Health", "Summon Damage Multiplier", "Summon Attack Cooldown", "Summon Max Spawns", "Summons Per Cast" },
                ["Dundr"] = new HashSet<string>(StringComparer.Ordinal) { "Eitr Cost", "Cooldown", "Projectile Count", "Projectile Speed", "Projectile Accuracy Min", "Projectile Damage Multiplier" },
                ["Echo Spike"] = new HashSet<string>(StringComparer.Ordinal) { "Eitr Cost", "Cooldown", "Projectile Speed", "Projectile Max Bounces", "Projectile Damage Multiplier" },
                ["Spirit Caller"] = new HashSet<string>(StringComparer.Ordinal) { "Eitr Cost", "Health Cost Percent", "Cooldown", "Summon Health", "Summon Damage Multiplier", "Summon Attack Cooldown", "Summon Max Spawns", "Summons Per Cast" },
                ["Northern Vengeance"] = new HashSet<string>(StringComparer.Ordinal) { "Eitr Cost", "Health Cost Percent", "Cooldown", "Ally Application Radius", "Vengeance Reflection Height", "Projectile Damage Multiplier" },
                ["Lightning Strike"] = new HashSet<string>(StringComparer.Ordinal) { "Eitr Cost", "Cooldown", "Explosion / AOE Radius", "Projectile Damage Multiplier" },
                ["Staff of Protection"] = new HashSet<string>(StringComparer.Ordinal) { "Eitr Cost", "Health Cost Percent", "Cooldown", "Shield Absorption", "Shield Absorption Per Blood Magic Level", "Status Effect Duration" },
                ["Dead Raiser"] = new HashSet<string>(StringComparer.Ordinal) { "Eitr Cost", "Health Cost Percent", "Cooldown", "Summon Max Spawns", "Summon Health", "Summon Melee Damage Multiplier", "Summon Archer Damage Multiplier", "Summon Attack Cooldown", "Summons Per Cast", "Ignore Dead Raiser Level Limit" },
                ["Trollstav"] = new HashSet<string>(StringComparer.Ordinal) { "Eitr Cost", "Health Cost Percent", "Cooldown", "Summon Max Spawns", "Summon Health", "Summon Damage Multiplier", "Summon Attack Cooldown", "Summons Per Cast" }
            };


            /// <summary>
            /// Eitr defaults shown to users for these display names, used in place of the captured
            /// attack eitr; other names fall back to the baseline.
            /// </summary>
            private static readonly Dictionary<string, float> VanillaEitrCosts = new Dictionary<string, float>(StringComparer.Ordinal)
            {
                ["Staff of Embers"] = 35f, ["Staff of Frost"] = 5f, ["Staff of Fracturing"] = 30f, ["Staff of the Wild"] = 55f,
                ["Dundr"] = 25f, ["Echo Spike"] = 25f, ["Spirit Caller"] = 100f, ["Northern Vengeance"] = 100f, ["Lightning Strike"] = 40f,
                ["Staff of Protection"] = 60f, ["Dead Raiser"] = 100f, ["Trollstav"] = 120f
            };

            /// <summary>
            /// Health-cost percent defaults for these display names; other staffs use the captured
            /// fraction times 100.
            /// </summary>
            private static readonly Dictionary<string, float> VanillaHealthCosts = new Dictionary<string, float>(StringComparer.Ordinal)
            {
                ["Spirit Caller"] = 40f, ["Northern Vengeance"] = 40f, ["Staff of Protection"] = 40f, ["Dead Raiser"] = 40f, ["Trollstav"] = 60f
            };

            /// <summary>
            /// A section missing from VisibleSettings makes all its settings invisible.
            /// </summary>
            private static bool IsVisible(string section, string key)
            {
                return VisibleSettings.TryGetValue(section, out var keys) && keys.Contains(key);
            }

            /// <summary>
            /// Value ranges attached to entries by key. "Health Cost Percent" gets 0 to 100, keys
            /// containing "Chance" get 0 to 1, keys containing "Multiplier" get 0 to 5, and all
            /// others are unrestricted.
            /// </summary>
            private static AcceptableValueBase RangeFor(string key)
            {
                if (key == "Health Cost Percent") return new AcceptableValueRange<float>(0f, 100f);
                // "Chance" is tested before "Multiplier", so a key holding both words would get
                // the 0 to 1 range.
                if (key.Contains("Chance", StringComparison.Ordinal)) return new AcceptableValueRange<float>(0f, 1f);
                if (key.Contains("Multiplier", StringComparison.Ordinal)) return new AcceptableValueRange<float>(0f, 5f);
                return null;
            }

            /// <summary>
            /// Seeds defaults and UI vanilla text from the captured baseline, using only the
            /// primary attack apart from summon health. Settings with no vanilla source are hidden.
            /// With forceReset false, settings that already had saved values keep them.
            /// </summary>
            public void InitializeVanillaValues(StaffBaseline baseline, bool forceReset)
            {
                // Example: a staff whose name is missing from the table and whose captured
                // m_attackEitr is 20 starts with Eitr Cost 20.
                Init(EitrCost, VanillaEitrCosts.TryGetValue(DisplayName, out float vanillaEitr) ? vanillaEitr : baseline.PrimaryAttack.AttackEitr, forceReset);
                // The captured health percentage is a fraction, so 0.4 shows as 40; names in the
                // table use the table value instead.
                Init(HealthCostPercent, VanillaHealthCosts.TryGetValue(DisplayName, out float vanillaHealth) ? vanillaHealth : baseline.PrimaryAttack.AttackHealthPercentage * 100f, forceReset);
                Init(Cooldown, baseline.PrimaryAttack.AttackCooldown, forceReset);
                Init(ProjectileSpeed, baseline.PrimaryAttack.ProjectileVelocity, forceReset);
                // These two staffs always start at a count of 12, whatever the baseline holds; all
                // others use the captured projectile count.
                Init(ProjectileCount, DisplayName == "Dundr" || DisplayName == "Staff of Fracturing" ? 12 : baseline.PrimaryAttack.Projectiles, forceReset);
                Init(ProjectileAccuracyMin, baseline.PrimaryAttack.ProjectileAccuracyMin, forceReset);
                // The first Aoe m_radius found in the primary graph fields sets the Explosion /
                // AOE Radius default. If none exists, that setting is hidden until the EffectArea
                // lookup below succeeds.
                InitGraph(baseline.PrimaryAttack.GraphFields, "Aoe", "m_radius", ExplosionRadius, forceReset);
                // An EffectArea radius is looked up only where no Aoe radius made the entry visible.
                if (!baseline.PrimaryAttack.GraphFields.Exists(f => f.ComponentTypeName == "Aoe" && f.FieldName == "m_radius")) InitGraph(baseline.PrimaryAttack.GraphFields, "EffectArea", "m_radius", ExplosionRadius, forceReset);
                InitGraph(baseline.PrimaryAttack.GraphFields, "StatusEffect", "m_duration", StatusEffectDuration, forceReset);
                // Staff of Protection uses fixed absorption defaults of 200 and 5 instead of
                // reading SE_Shield fields; other staffs read them from the graph and hide the
                // setting if none is found.
                if (DisplayName == "Staff of Protection")
                {
                    Init(ShieldAbsorption, 200f, forceReset);
                    Init(ShieldAbsorptionPerBloodMagicLevel, 5f, forceReset);
                }
                else
                {
                    InitGraph(baseline.PrimaryAttack.GraphFields, "SE_Shield", "m_absorbDamage", ShieldAbsorption, forceReset);
                    InitGraph(baseline.PrimaryAttack.GraphFields, "SE_Shield", "m_absorbDamagePerSkillLevel", ShieldAbsorptionPerBloodMagicLevel, forceReset);
                }
                InitGraph(baseline.PrimaryAttack.GraphFields, "ShieldDome", "m_wrapSphereRadius", VengeanceSphereRadius, forceReset);
                InitGraph(baseline.PrimaryAttack.GraphFields, "ShieldDome", "m_reflectionHeight", VengeanceReflectionHeight, forceReset);
                InitGraph(baseline.PrimaryAttack.GraphFields, "Projectile", "m_maxBounces", ProjectileMaxBounces, forceReset);
                // The spell damage multiplier always starts at 1, independent of any captured
                // field.
                Init(DamageMultiplier, 1f, forceReset);
                // Summon health is seeded separately because it searches both attacks' summon
                // lists and applies HealthDefaults first.
                InitSummonHealth(baseline);
                InitGraph(baseline.PrimaryAttack.SummonGraphFields, "Attack", "m_attackCooldown", SummonAttackCooldown, forceReset);
                InitGraph(baseline.PrimaryAttack.SummonGraphFields, "SpawnAbility", "m_maxSpawns", SummonMaxSpawns, forceReset);
                // Melee and archer have separate damage multipliers because their vanilla Attack damage is authored separately.
                Init(SummonMeleeDamageMultiplier, 1f, forceReset);
                Init(SummonArcherDamageMultiplier, 1f, forceReset);
                Init(SummonFinalDamageMultiplier, 1f, forceReset);
                // Trollstav's max spawns default is fixed at 2 and is applied after the
                // graph-based seeding above, so it replaces any captured value for settings still
                // uninitialized.
                if (DisplayName == "Trollstav")
                {
                    Init(SummonMaxSpawns, 2, forceReset);
                }
            }

            /// <summary>
            /// Seeds one float setting from a vanilla number. A negative vanilla hides the setting;
            /// otherwise the number is written when forced or not yet initialized, and the UI text
            /// shows it.
            /// </summary>
            private static void Init(TuningFloat setting, float vanilla, bool force = false)
            {
                // A negative vanilla value marks "no source" and hides the entry. Its stored value
                // is not touched.
                if (vanilla < 0f)
                {
                    if (setting.Ui != null) setting.Ui.Browsable = false;
                    return;
                }
                // Uninitialized is cleared after the first write, so later non-forced calls leave
                // the user's value alone.
                if (force || setting.Uninitialized)
                {
                    setting.Value.Value = vanilla;
                    setting.Uninitialized = false;
                }
                // Visibility comes from IntendedVisible, not from whether the value was written.
                if (setting.Ui != null)
                {
                    setting.Ui.Browsable = setting.IntendedVisible;
                    if (setting.IntendedVisible) setting.Ui.Description = setting.UiDescription + " Vanilla: " + FormatVanilla(vanilla) + ".";
                }
            }

            /// <summary>
            /// Takes the first Character m_health that reads as a valid health, checking the
            /// primary summon fields before the secondary. It feeds HealthDefaults and Init and
            /// hides Summon Health when none qualifies.
            /// </summary>
            private void InitSummonHealth(StaffBaseline baseline)
            {
                foreach (var collection in new[] { baseline.PrimaryAttack.SummonGraphFields, baseline.SecondaryAttack.SummonGraphFields })
                {
                    foreach (var field in collection)
                    {
                        if (field.ComponentTypeName != "Character" || field.FieldName != "m_health") continue;
                        float? vanilla = Plugin.ReadNumeric(field.Field.FieldType, field.VanillaValue);
                        if (vanilla.HasValue && DamageTuning.ValidHealth(vanilla.Value))
                        {
                            // HealthDefaults.Apply runs before Init, so Init sees whatever value
                            // the entry holds after it.
                            HealthDefaults.Apply(SummonHealth.Value, vanilla.Value);
                            Init(SummonHealth, vanilla.Value);
                            return;
                        }
                    }
                }
                // Reached only when no captured health passed DamageTuning.ValidHealth.
                if (SummonHealth.Ui != null) SummonHealth.Ui.Browsable = false;
            }

            /// <summary>
            /// Integer counterpart of Init. When it writes the value, it also forces the mode to
            /// SetValue.
            /// </summary>
            private static void Init(TuningInt setting, int vanilla, bool force = false)
            {
                if (vanilla < 0)
                {
                    if (setting.Ui != null) setting.Ui.Browsable = false;
                    return;
                }
                if (force || setting.Uninitialized)
                {
                    setting.Value.Value = vanilla;
                    // The mode is set together with the value, so a freshly seeded count is used
                    // as an absolute number.
                    setting.Mode.Value = ModifierMode.SetValue;
                    setting.Uninitialized = false;
                }
                if (setting.Ui != null)
                {
                    setting.Ui.Browsable = setting.IntendedVisible;
                    if (setting.IntendedVisible) setting.Ui.Description = setting.UiDescription + " Vanilla: " + vanilla + ".";
                }
            }

            /// <summary>
            /// Formats vanilla numbers for UI text: 35.0 shows as "35", and 1.256 shows as "1.26"
            /// through the "0.##" format.
            /// </summary>
            private static string FormatVanilla(float value)
            {
                // Values within 0.0001 of a whole number are shown as an integer.
                if (MathF.Abs(value - MathF.Round(value)) < 0.0001f) return ((int)MathF.Round(value)).ToString();
                return value.ToString("0.##");
            }

            /// <summary>
            /// Seeds a float setting from the first captured field with the given type and field
            /// name; later matches are ignored.
            /// </summary>
            private static void InitGraph(List<GraphFieldBaseline> fields, string component, string fieldName, TuningFloat setting, bool force = false)
            {
                foreach (var graphField in fields)
                {
                    if (graphField.ComponentTypeName != component || graphField.FieldName != fieldName) continue;
                    float? vanilla = Plugin.ReadNumeric(graphField.Field.FieldType, graphField.VanillaValue);
                    // If the matched value can't be read as a number, the method returns without
                    // hiding the setting or writing a value.
                    if (vanilla.HasValue) Init(setting, vanilla.Value, force);
                    return;
                }
                // No matching field was captured, so the setting is hidden.
                if (setting.Ui != null) setting.Ui.Browsable = false;
            }

            /// <summary>
            /// Integer version of InitGraph; it rounds the captured value before seeding.
            /// </summary>
            private static void InitGraph(List<GraphFieldBaseline> fields, string component, string fieldName, TuningInt setting, bool force = false)
            {
                foreach (var graphField in fields)
                {
                    if (graphField.ComponentTypeName != component || graphField.FieldName != fieldName) continue;
                    float? vanilla = Plugin.ReadNumeric(graphField.Field.FieldType, graphField.VanillaValue);
                    // MathF.Round rounds halves to even, so a captured 2.5 seeds 2.
                    if (vanilla.HasValue) Init(setting, (int)MathF.Round(vanilla.Value), force);
                    return;
                }
                if (setting.Ui != null) setting.Ui.Browsable = false;
            }

            /// <summary>
            /// Binds every entry of this staff in one fixed order. Afterwards it wires each entry's
            /// change to the Changed event, which the plugin hooks to ApplyAll.
            /// </summary>
            public StaffConfig(ConfigFile config, StaffDefinition staff)
            {
                DisplayName = staff.DisplayName;
                // The display name is both the config section and the key into VisibleSettings and
                // the vanilla cost tables.
                string section = staff.DisplayName;
                // Enabled has no mode entry and is not in GetTunings; its change handler is
                // attached separately below.
                Enabled = Bind(config, section, nameof(Enabled), true, "Enable modifications for this staff.");

                Durability = TuneFloat(config, section, "Durability", 0f, "Value used by the selected modifier mode. Vanilla mode ignores this value.");
                DurabilityPerLevel = TuneFloat(config, section, "Durability Per Level", 0f, "Durability gained per quality level.");
                UseDurability = TuneBool(config, section, "Use Durability", true, "Whether the staff consumes durability.");
                MovementModifier = TuneFloat(config, section, "Movement Modifier", 0f, "Movement modifier applied while equipped.");
                BlockPower = TuneFloat(config, section, "Block Power", 0f, "Base block power while using the staff.");
                BlockPowerPerLevel = TuneFloat(config, section, "Block Power Per Level", 0f, "Block power gained per quality level.");
                DeflectionForce = TuneFloat(config, section, "Deflection Force", 0f, "Base deflection force while blocking.");
                DeflectionForcePerLevel = TuneFloat(config, section, "Deflection Force Per Level", 0f, "Deflection force gained per quality level.");
                TimedBlockBonus = TuneFloat(config, section, "Timed Block Bonus", 0f, "Timed block/parry multiplier.");
                BlockStaminaUseFlatValue = TuneFloat(config, section, "Block Stamina Use Flat Value", 0f, "Flat stamina use while blocking.");
                BlockStaminaUseModifier = TuneFloat(config, section, "Block Stamina Use Modifier", 0f, "Multiplier applied to block stamina use.");

                EitrCost = TuneFloat(config, section, "Eitr Cost", 0f, "Eitr consumed by the attack.");
                HealthCostPercent = TuneFloat(config, section, "Health Cost Percent", 0f, staff.MagicType == StaffMagicType.NorthernVengeance ? "Percentage of current health consumed per cast." : "Percentage of health consumed per cast.");
                Cooldown = TuneFloat(config, section, "Cooldown", 0f, "Attack cooldown.");
                DrawTime = TuneFloat(config, section, "Draw Time", 0f, "Attack charge/draw time.");
                DrawPercentage = TuneFloat(config, section, "Draw Percentage", 0f, "Attack draw percentage.");
                AttackStamina = TuneFloat(config, section, "Attack Stamina", 0f, "Attack stamina cost.");
                AttackStaminaModifier = TuneFloat(config, section, "Attack Stamina Modifier", 0f, "Attack stamina modifier.");
                HealthCost = TuneFloat(config, section, "Health Cost", 0f, "Flat health cost.");
                HealthReturnHit = TuneFloat(config, section, "Health Return Per Hit", 0f, "Health returned on hit.");
                EitrAdd = TuneFloat(config, section, "Eitr Added", 0f, "Flat Eitr added by the attack.");
                AttackForce = TuneFloat(config, section, "Attack Force", 0f, "Attack force / stagger force.");
                AttackForceForward = TuneFloat(config, section, "Attack Force Forward", 0f, "Forward push applied by the cast.");
                StatusEffectChance = TuneFloat(config, section, "Status Effect Chance", 0f, "Chance to apply the attack status effect.");

                ProjectileSpeed = TuneFloat(config, section, "Projectile Speed", 0f, "Primary projectile velocity.");
                ProjectileCount = TuneInt(config, section, "Projectile Count", 0, "Number of projectiles fired.");
                // A default of -1 marks a setting that has no vanilla value until Init or
                // InitGraph supplies one.
                ProjectileAccuracy = TuneFloat(config, section, "Projectile Accuracy", -1f, "Projectile spread/accuracy.");
                ProjectileAccuracyMin = TuneFloat(config, section, "Projectile Accuracy Min", -1f, "Minimum spread used when firing projectiles. Lower values generally produce a tighter spread.");
                ProjectileLifetime = TuneFloat(config, section, "Projectile Lifetime", -1f, "Projectile stay/TTL value.");
                ProjectileVelocityMax = TuneFloat(config, section, "Projectile Velocity Max", -1f, "Maximum projectile velocity.");
                ProjectileVelocity = TuneFloat(config, section, "Projectile Velocity", -1f, "Travel speed of the spell projectile.");
                ProjectileVelocityMin = TuneFloat(config, section, "Projectile Velocity Min", -1f, "Minimum projectile velocity.");
                ProjectileMaxBounces = TuneInt(config, section, "Projectile Max Bounces", -1, "Maximum number of times the projectile can bounce to another target.");
                ProjectileSpawnDistance = TuneFloat(config, section, "Projectile Spawn Distance", -1f, "Projectile spawn distance.");
                SpawnRadius = TuneFloat(config, section, "Spawn Radius", -1f, "Summon/spawn radius.");
                RaiseRadius = TuneFloat(config, section, "Raise Radius", -1f, "Dead Raiser / raise effect radius.");
                SpawnOnHitChance = TuneFloat(config, section, "Spawn On Hit Chance", -1f, "Chance to spawn an entity/effect on hit.");
                SpawnCount = TuneFloat(config, section, "Spawn Count", -1f, "Number of spawned entities/effects.");
                SpawnInterval = TuneFloat(config, section, "Spawn Interval", -1f, "Time between spawns.");
                SpawnDelay = TuneFloat(config, section, "Spawn Delay", -1f, "Delay before spawning.");
                SpawnForce = TuneFloat(config, section, "Spawn Force", -1f, "Force applied to spawned objects.");
                SpiritDamageLeft = TuneFloat(config, section, "Spirit Damage Left", -1f, "Remaining spirit damage pool.");
                SpiritDamagePerHit = TuneFloat(config, section, "Spirit Damage Per Hit", -1f, "Spirit damage consumed/dealt per hit.");
                ExplosionRadius = TuneFloat(config, section, "Explosion / AOE Radius", -1f, "Radius of the spell's area-of-effect or explosion.");
                Knockback = TuneFloat(config, section, "Knockback", -1f, "Knockback or stagger force produced by the spell.");
                StatusEffectDuration = TuneFloat(config, section, "Status Effect Duration", -1f, "Duration of status effects attached to the staff attack.");
                ShieldAbsorption = TuneFloat(config, section, "Shield Absorption", -1f, "Base damage the Staff of Protection barrier can absorb.");
                ShieldAbsorptionPerBloodMagicLevel = TuneFloat(config, section, "Shield Absorption Per Blood Magic Level", -1f, "Additional barrier absorption per Blood Magic level. Vanilla is 5 per level.");
                VengeanceSphereRadius = TuneFloat(config, section, "Ally Application Radius", -1f, "Radius of Northern Vengeance's protective vengeance sphere.");
                VengeanceReflectionHeight = TuneFloat(config, section, "Vengeance Reflection Height", -1f, "Vertical reach used by Northern Vengeance when reflecting incoming attacks.");
                SummonHealth = TuneFloat(config, section, "Summon Health", -1f, "Base health of creatures summoned by this staff.");
                // The 1 to 20 range set in TuneInt applies; a visible entry at 1 still goes
                // through the summon patches, which then request one summon per cast.
                SummonsPerCast = TuneInt(config, section, "Summons Per Cast", 1, "Number of creatures attempted by one local cast. Normal active-summon limits still apply unless bypassed for Dead Raiser.");
                IgnoreDeadRaiserLevelLimit = TuneBool(config, section, "Ignore Dead Raiser Level Limit", false, "Bypass the staff-quality/Blood Magic summon-count limit for your locally owned skeletons. Retains skeleton strength and star scaling. Turning this off restores normal count enforcement.");
                SummonWalkSpeed = TuneFloat(config, section, "Summon Walk Speed", -1f, "Walking speed of creatures summoned by this staff.");
                SummonRunSpeed = TuneFloat(config, section, "Summon Run Speed", -1f, "Running speed of creatures summoned by this staff.");
                // The melee and archer multipliers are picked by weapon type in
                // ApplySummonWeaponDamage.
                SummonMeleeDamageMultiplier = TuneFloat(config, section, "Summon Melee Damage Multiplier", -1f, "Multiplier applied to Dead Raiser melee summon damage.");
                SummonArcherDamageMultiplier = TuneFloat(config, section, "Summon Archer Damage Multiplier", -1f, "Multiplier applied to Dead Raiser archer summon damage.");
                SummonDamagePerLevelMultiplier = TuneFloat(config, section, "Summon Damage Per Level Multiplier", -1f, "Multiplier applied to summon weapon m_damagesPerLevel values. This is weapon-quality scaling, not Blood Magic skill scaling.");
                // Bound under the key "Summon Attack Damage Multiplier", which differs from the
                // property name.
                SummonDamageMultiplier = TuneFloat(config, section, "Summon Attack Damage Multiplier", -1f, "Multiplier applied to the summon's attack damage.");
                // Bound under the key "Summon Damage Multiplier", the key the VisibleSettings
                // lists use. It drives ApplyFinalSummonDamage.
                SummonFinalDamageMultiplier = TuneFloat(config, section, "Summon Damage Multiplier", -1f, "Multiplier applied to damage dealt by summons created by this staff.");
                SummonAttackCooldown = TuneFloat(config, section, "Summon Attack Cooldown", -1f, "Time between attacks for creatures summoned by this staff.");
                SummonMaxSpawns = TuneInt(config, section, "Summon Max Spawns", -1, "Maximum number of creatures this staff can keep summoned at once. Blood Magic skill scaling remains unchanged.");
                // Bound under "Projectile Damage Multiplier". Its visibility also decides whether
                // TryGetLocalSpellConfig lets the spell damage patches act at all.
                DamageMultiplier = TuneFloat(config, section, "Projectile Damage Multiplier", -1f, "Multiplier applied to this staff's projectile or spell damage.");
                Damage = TuneFloat(config, section, "Direct Damage", -1f, "Direct damage dealt by the spell when this staff uses a flat damage value.");
                DamagePerHit = TuneFloat(config, section, "Damage Per Hit", -1f, "Damage dealt each time the spell hits a target.");
                ChainChance = TuneFloat(config, section, "Chain Chance", -1f, "Chance for a chain attack where the staff Attack exposes it.");
                ChainChancePerTarget = TuneFloat(config, section, "Chain Chance Per Target", -1f, "Per-target chain chance adjustment.");
                ChainMaxTargets = TuneInt(config, section, "Chain Max Targets", -1, "Maximum chain targets.");
                ChainDelay = TuneFloat(config, section, "Chain Delay", -1f, "Delay between chain targets.");
                ChainStartChance = TuneFloat(config, section, "Chain Start Chance", -1f, "Initial chain-start chance.");
                ChainStartChanceFalloff = TuneFloat(config, section, "Chain Start Chance Falloff", -1f, "Chain-start chance falloff.");
                ChainStartDelay = TuneFloat(config, section, "Chain Start Delay", -1f, "Delay before chain begins.");
                ChainMinTargets = TuneInt(config, section, "Chain Min Targets", -1, "Minimum number of targets required by the chain attack when the vanilla field exists.");
                ChainAttackMaxTime = TuneFloat(config, section, "Chain Attack Max Time", -1f, "Maximum time window for the chain attack when the vanilla field exists.");
                AttackChainLevels = TuneInt(config, section, "Attack Chain Levels", -1, "Number of chain levels supported by the attack when the vanilla field exists.");

                // Subscriptions are attached last, so the mode resets and binds made above don't
                // raise Changed during construction.
                Enabled.SettingChanged += delegate { Changed?.Invoke(); };
                // Each mode and value entry from GetTunings raises the same Changed event.
                foreach (var tuning in GetTunings())
                {
                    tuning.Mode.SettingChanged += delegate { Changed?.Invoke(); };
                    tuning.SubscribeValueChanged(delegate { Changed?.Invoke(); });
                }
            }

            /// <summary>
            /// Raised for any setting change of this staff; the plugin subscribes ApplyAll to it in
            /// Awake.
            /// </summary>
            public event Action Changed;

            /// <summary>
            /// Checked by ApplyStaff and by every patch; when false the staff's prefab is restored
            /// and its patches skip it.
            /// </summary>
            public ConfigEntry<bool> Enabled { get; }
            internal TuningFloat Durability { get; }
            internal TuningFloat DurabilityPerLevel { get; }
            internal TuningBool UseDurability { get; }
            internal TuningFloat MovementModifier { get; }
            internal TuningFloat BlockPower { get; }
            internal TuningFloat BlockPowerPerLevel { get; }
            internal TuningFloat DeflectionForce { get; }
            internal TuningFloat DeflectionForcePerLevel { get; }
            internal TuningFloat TimedBlockBonus { get; }
            internal TuningFloat BlockStaminaUseFlatValue { get; }
            internal TuningFloat BlockStaminaUseModifier { get; }
            internal TuningFloat EitrCost { get; }
            internal TuningFloat HealthCostPercent { get; }
            internal TuningFloat Cooldown { get; }
            internal TuningFloat AttackForce { get; }
            internal TuningFloat AttackForceForward { get; }
            internal TuningFloat ProjectileSpeed { get; }
            internal TuningInt ProjectileCount { get; }
            internal TuningFloat DrawTime { get; }
            internal TuningFloat DrawPercentage { get; }
            internal TuningFloat AttackStamina { get; }
            internal TuningFloat AttackStaminaModifier { get; }
            internal TuningFloat StatusEffectChance { get; }
            internal TuningFloat HealthCost { get; }
            internal TuningFloat HealthReturnHit { get; }
            internal TuningFloat EitrAdd { get; }
            internal TuningFloat ProjectileAccuracy { get; }
            internal TuningFloat ProjectileAccuracyMin { get; }
            internal TuningFloat ProjectileLifetime { get; }
            internal TuningFloat ProjectileVelocityMax { get; }
            internal TuningFloat ProjectileVelocity { get; }
            internal TuningFloat ProjectileVelocityMin { get; }
            internal TuningInt ProjectileMaxBounces { get; }
            internal TuningFloat ProjectileSpawnDistance { get; }
            internal TuningFloat SpawnRadius { get; }
            internal TuningFloat RaiseRadius { get; }
            internal TuningFloat SpawnOnHitChance { get; }
            internal TuningFloat SpawnCount { get; }
            internal TuningFloat SpawnInterval { get; }
            internal TuningFloat SpawnDelay { get; }
            internal TuningFloat SpawnForce { get; }
            internal TuningFloat SpiritDamageLeft { get; }
            internal TuningFloat SpiritDamagePerHit { get; }
            internal TuningFloat ExplosionRadius { get; }
            internal TuningFloat Knockback { get; }
            internal TuningFloat StatusEffectDuration { get; }
            internal TuningFloat ShieldAbsorption { get; }
            internal TuningFloat ShieldAbsorptionPerBloodMagicLevel { get; }
            internal TuningFloat VengeanceSphereRadius { get; }
            internal TuningFloat VengeanceReflectionHeight { get; }
            internal TuningFloat SummonHealth { get; }
            internal TuningInt SummonsPerCast { get; }
            internal TuningBool IgnoreDeadRaiserLevelLimit { get; }
            internal TuningFloat SummonWalkSpeed { get; }
            internal TuningFloat SummonRunSpeed { get; }
            internal TuningFloat SummonMeleeDamageMultiplier { get; }
            internal TuningFloat SummonArcherDamageMultiplier { get; }
            internal TuningFloat SummonDamagePerLevelMultiplier { get; }
            internal TuningFloat SummonDamageMultiplier { get; }
            internal TuningFloat SummonFinalDamageMultiplier { get; }
            internal TuningFloat SummonAttackCooldown { get; }
            internal TuningInt SummonMaxSpawns { get; }
            internal TuningFloat DamageMultiplier { get; }
            internal TuningFloat Damage { get; }
            internal TuningFloat DamagePerHit { get; }
            internal TuningFloat ChainChance { get; }
            internal TuningFloat ChainChancePerTarget { get; }
            internal TuningInt ChainMaxTargets { get; }
            internal TuningFloat ChainDelay { get; }
            internal TuningFloat ChainStartChance { get; }
            internal TuningFloat ChainStartChanceFalloff { get; }
            internal TuningFloat ChainStartDelay { get; }
            internal TuningInt ChainMinTargets { get; }
            internal TuningFloat ChainAttackMaxTime { get; }
            internal TuningInt AttackChainLevels { get; }

            private IEnumerable<ConfigEntryBase> GetEntries()
            {
                yield return Enabled;
                foreach (var tuning in GetTunings()) { yield return tuning.Mode; yield return tuning.Value; }
            }

            /// <summary>
            /// Lists every tuning in one fixed order; the constructor uses it to attach a change
            /// handler to each.
            /// </summary>
            private IEnumerable<ISettingGroup> GetTunings()
            {
                yield return Durability;
                yield return DurabilityPerLevel;
                yield return UseDurability;
                yield return MovementModifier;
                yield return BlockPower;
                yield return BlockPowerPerLevel;
                yield return DeflectionForce;
                yield return DeflectionForcePerLevel;
                yield return TimedBlockBonus;
                yield return BlockStaminaUseFlatValue;
                yield return BlockStaminaUseModifier;
                yield return EitrCost;
                yield return HealthCostPercent;
                yield return Cooldown;
                yield return AttackForce;
                yield return AttackForceForward;
                yield return ProjectileSpeed;
                yield return ProjectileCount;
                yield return DrawTime;
                yield return DrawPercentage;
                yield return AttackStamina;
                yield return AttackStaminaModifier;
                yield return StatusEffectChance;
                yield return HealthCost;
                yield return HealthReturnHit;
                yield return EitrAdd;
                yield return ProjectileAccuracy;
                yield return ProjectileAccuracyMin;
                yield return ProjectileLifetime;
                yield return ProjectileVelocityMax;
                yield return ProjectileVelocity;
                yield return ProjectileVelocityMin;
                yield return ProjectileMaxBounces;
                yield return ProjectileSpawnDistance;
                yield return SpawnRadius;
                yield return RaiseRadius;
                yield return SpawnOnHitChance;
                yield return SpawnCount;
                yield return SpawnInterval;
                yield return SpawnDelay;
                yield return SpawnForce;
                yield return SpiritDamageLeft;
                yield return SpiritDamagePerHit;
                yield return ExplosionRadius;
                yield return Knockback;
                yield return StatusEffectDuration;
                yield return ShieldAbsorption;
                yield return ShieldAbsorptionPerBloodMagicLevel;
                yield return VengeanceSphereRadius;
                yield return VengeanceReflectionHeight;
                yield return SummonHealth;
                yield return SummonWalkSpeed;
                yield return SummonRunSpeed;
                yield return SummonsPerCast;
                yield return IgnoreDeadRaiserLevelLimit;
                yield return SummonMeleeDamageMultiplier;
                yield return SummonArcherDamageMultiplier;
                yield return SummonDamagePerLevelMultiplier;
                yield return SummonDamageMultiplier;
                yield return SummonFinalDamageMultiplier;
                yield return SummonAttackCooldown;
                yield return SummonMaxSpawns;
                yield return DamageMultiplier;
                yield return Damage;
                yield return DamagePerHit;
                yield return ChainChance;
                yield return ChainChancePerTarget;
                yield return ChainMaxTargets;
                yield return ChainDelay;
                yield return ChainStartChance;
                yield return ChainStartChanceFalloff;
                yield return ChainStartDelay;
                yield return ChainMinTargets;
                yield return ChainAttackMaxTime;
                yield return AttackChainLevels;
            }

            /// <summary>
            /// Binds through Jotunn's BindConfigInOrder extension; only Enabled goes through this
            /// path.
            /// </summary>
            private static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T defaultValue, string description)
            {
                return config.BindConfigInOrder(section, key, defaultValue, description);
            }

            /// <summary>
            /// Binds a float setting's hidden mode entry and its value entry. Visibility, range,
            /// default and "already saved" state are decided from the section and key.
            /// </summary>
            private static TuningFloat TuneFloat(ConfigFile config, string section, string key, float defaultValue, string description)
            {
                bool visible = IsVisible(section, key);
                var hidden = new ConfigurationManagerAttributes { Browsable = false };
                // Keys containing "Multiplier" default to Add mode; all other float settings
                // default to SetValue.
                var defaultMode = key.Contains("Multiplier", StringComparison.Ordinal) ? ModifierMode.Add : ModifierMode.SetValue;
                var mode = config.Bind($"Internal / {section}", key + " Mode", defaultMode, new ConfigDescription("Internal modifier mode.", null, hidden));
                // The mode is written back to its default every time the config is built, so a
                // mode value stored in the file does not carry over between runs.
                mode.Value = defaultMode;
                var restrictedRange = RangeFor(key);
                // Null-safe: if the plugin instance isn't set yet, the value counts as unsaved and
                // Init will overwrite it with the vanilla number.
                bool savedValueExists = Plugin._instance?._savedSettingKeys.Contains(ConfigPersistence.Key(section, key)) == true;
                // Defaults are clamped into the key's range. A "Summon Damage Multiplier" default
                // of -1 becomes 0, and a "Status Effect Chance" default of -1 becomes 0.
                float selectableDefault = restrictedRange != null
                    ? key == "Health Cost Percent" ? Mathf.Clamp(defaultValue, 0f, 100f) : key.Contains("Multiplier", StringComparison.Ordinal) ? Mathf.Clamp(defaultValue, 0f, 5f) : Mathf.Clamp(defaultValue, 0f, 1f)
                    : defaultValue;

                // Visible settings get their own attributes object; hidden ones share the local
                // hidden object, which Init only ever sets to Browsable false.
                var ui = visible ? new ConfigurationManagerAttributes { Browsable = true, Description = description } : hidden;
                var configDescription = new ConfigDescription(description, restrictedRange, ui);
                var value = config.Bind(section, key, selectableDefault, configDescription);
                // Uninitialized is true when the key was not in the saved file, so the first Init
                // writes the vanilla value.
                return new TuningFloat(mode, value, !savedValueExists, ui, description, visible);
            }

            /// <summary>
            /// Integer version of TuneFloat. The mode is always SetValue, and some keys get fixed
            /// ranges with clamped defaults.
            /// </summary>
            private static TuningInt TuneInt(ConfigFile config, string section, string key, int defaultValue, string description)
            {
                bool visible = IsVisible(section, key);
                var hidden = new ConfigurationManagerAttributes { Browsable = false };
                var mode = config.Bind($"Internal / {section}", key + " Mode", ModifierMode.SetValue, new ConfigDescription("Internal modifier mode.", null, hidden));
                mode.Value = ModifierMode.SetValue;
                AcceptableValueBase range = null;
                // The ranges are 1 to 50 for Projectile Count, 1 to 20 for Summons Per Cast and
                // Summon Max Spawns, and 0 to 20 for Projectile Max Bounces.
                if (key == "Projectile Count") range = new AcceptableValueRange<int>(1, 50);
                else if (key == "Summons Per Cast") range = new AcceptableValueRange<int>(1, 20);
                else if (key == "Summon Max Spawns") range = new AcceptableValueRange<int>(1, 20);
                else if (key == "Projectile Max Bounces") range = new AcceptableValueRange<int>(0, 20);
                bool savedValueExists = Plugin._instance?._savedSettingKeys.Contains(ConfigPersistence.Key(section, key)) == true;
                // Clamping examples: a Summon Max Spawns default of -1 becomes 1 and a Projectile
                // Max Bounces default of -1 becomes 0, while Chain Max Targets keeps -1.
                int selectableDefault = key == "Projectile Count" ? Math.Max(1, Math.Min(50, defaultValue)) :
                    key == "Summon Max Spawns" ? Math.Max(1, Math.Min(20, defaultValue)) :
                    key == "Projectile Max Bounces" ? Math.Max(0, Math.Min(20, defaultValue)) : defaultValue;
                var ui = visible ? new ConfigurationManagerAttributes { Browsable = true, Description = description } : hidden;
                var configDescription = new ConfigDescription(description, range, ui);
                var value = config.Bind(section, key, selectableDefault, configDescription);
                return new TuningInt(mode, value, !savedValueExists, ui, description, visible);
            }

            /// <summary>
            /// Binds a bool setting. Its UI is shown only for "Ignore Dead Raiser Level Limit" in a
            /// section listing it; all other bool settings stay hidden.
            /// </summary>
            private static TuningBool TuneBool(ConfigFile config, string section, string key, bool defaultValue, string description)
            {
                var hidden = new ConfigurationManagerAttributes { Browsable = false };
                var mode = config.Bind($"Internal / {section}", key + " Mode", ModifierMode.SetValue, new ConfigDescription("Internal modifier mode.", null, hidden));
                // Visibility is fixed here; no Init call changes it later, unlike float and int
                // settings.
                var ui = key == "Ignore Dead Raiser Level Limit" && IsVisible(section, key) ? new ConfigurationManagerAttributes { Browsable = true, Description = description } : hidden;
                var value = config.Bind(section, key, defaultValue, new ConfigDescription(description, null, ui));
                return new TuningBool(mode, value);
            }
        }
    }
}
