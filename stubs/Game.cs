// Stand-in for the game's own classes, which can't be had here: the fields that the plugin reads or
// writes, and the methods that it patches, under the parameter names that its patches bind to.
// Each body is the plainest that carries the plugin's effect through to a caller.
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    public DamageTypes m_damage;
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
}

public class Character : MonoBehaviour
{
    public float m_health;
    public float m_walkSpeed;
    public float m_runSpeed;

    public void Damage(HitData hit) => m_health -= hit.m_damage.GetTotalDamage();
}

public class Humanoid : Character
{
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) => item != null;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public enum ItemType
        {
            OneHandedWeapon,
            Bow
        }

        public class SharedData
        {
            public ItemType m_itemType;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Attack m_attack;
            public Attack m_secondaryAttack;
        }
    }
}

public class Attack : MonoBehaviour
{
    public float m_attackEitr;
    public float m_attackHealthPercentage;
    public float m_attackCooldown;
    public float m_damageMultiplier;
    public GameObject m_attackProjectile;
    public float m_projectileVel;
    public float m_projectileAccuracyMin;
    public int m_projectiles;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;

    /// <summary>The projectiles that FireProjectileBurst fired, for the host to look at.</summary>
    public List<GameObject> FiredProjectiles { get; } = new List<GameObject>();

    /// <summary>Fires m_projectiles copies of the projectile; each one's SpawnAbility is set up for the caster.</summary>
    public void FireProjectileBurst()
    {
        for (int i = 0; i < m_projectiles; i++)
        {
            var projectile = Object.Instantiate(m_attackProjectile);
            foreach (var spawnAbility in projectile.GetComponentsInChildren<SpawnAbility>(true))
            {
                spawnAbility.Setup(m_character, Vector3.zero, 0f, new HitData(), m_weapon, null);
            }
            FiredProjectiles.Add(projectile);
        }
    }

    public void ModifyDamage(HitData hitData, float damageFactor = 1f) => hitData.m_damage.Modify(damageFactor);
}

public class Aoe : MonoBehaviour
{
    public bool m_useAttackSettings;
    public float m_radius;
    public HitData.DamageTypes m_damage;

    /// <summary>An Aoe that uses the attack's settings takes the attack's damage.</summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        if (m_useAttackSettings && hitData != null) m_damage = hitData.m_damage;
    }

    public HitData.DamageTypes GetDamage(int itemQuality) => m_damage;
}

public class Projectile : MonoBehaviour
{
    public int m_maxBounces;
}

public class StatusEffect : MonoBehaviour
{
    public float m_duration;
}

public class SE_Shield : StatusEffect
{
    public float m_absorbDamage;
    public float m_absorbDamagePerSkillLevel;
}

public class ShieldDome : MonoBehaviour
{
    public float m_wrapSphereRadius;
    public float m_reflectionHeight;
}

public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab;
    public int m_minToSpawn;
    public int m_maxToSpawn;
    public int m_maxSpawned;
    public int m_maxSpawns;

    /// <summary>The game spawns the creatures after Setup; the numbers they spawn by stay on this instance.</summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
    }
}

public class Tameable : MonoBehaviour
{
    public Character m_character;
    public MonsterAI m_monsterAI;
    public ZNetView m_nview;

    /// <summary>The game unsummons this creature's oldest instances past the limit; here the creature itself goes.</summary>
    public void UnsummonMaxInstances(int maxInstances) => Object.Destroy(gameObject);
}

public class MonsterAI : MonoBehaviour
{
    public GameObject m_followTarget;

    public GameObject GetFollowTarget() => m_followTarget;
}

public class ZNetView : MonoBehaviour
{
    public bool m_hasNetworkObject;
    public bool m_ownedHere;

    public bool IsValid() => m_hasNetworkObject;

    public bool IsOwner() => m_hasNetworkObject && m_ownedHere;
}
