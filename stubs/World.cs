// Stand-in for the game's world objects, ships, pieces and visuals (not the real game code): the
// members the plugin calls, with plain behaviour. Members marked "driver" are not game API; the
// Host and the tests use them to set up and run a world.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A building that keeps a dome up while it has fuel: the dome radius goes from the
/// minimum (almost empty) to the maximum (full).</summary>
public class ShieldGenerator : MonoBehaviour
{
    public static List<ShieldGenerator> m_instances = new List<ShieldGenerator>();

    public string m_name = "Щитовой генератор";
    public float m_minShieldRadius = 10f;
    public float m_maxShieldRadius = 30f;
    public int m_maxFuel = 10;
    /// <summary>Driver: the fuel of a generator that has no ZDO value yet.</summary>
    public float m_defaultFuel = 10f;
    public GameObject m_shieldDome;
    public float m_radius;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_instances.Add(this);
    }

    private void OnDestroy()
    {
        m_instances.Remove(this);
    }

    private void Update()
    {
        UpdateShield();
    }

    public float GetFuel() => m_nview != null && m_nview.IsValid()
        ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, m_defaultFuel) : m_defaultFuel;

    /// <summary>Driver: refuels or drains the generator.</summary>
    public void SetFuel(float fuel)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);
        else m_defaultFuel = fuel;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateShield()
    {
        float fuel = Math.Min(GetFuel(), m_maxFuel);
        m_radius = fuel > 0f ? m_minShieldRadius + (m_maxShieldRadius - m_minShieldRadius) * fuel / m_maxFuel : 0f;
        if (m_shieldDome != null)
            m_shieldDome.transform.localScale = new Vector3(m_radius * 2f, m_radius * 2f, m_radius * 2f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return m_name + " (" + GetFuel().ToString("0") + "/" + m_maxFuel + ")";
    }
}

/// <summary>A sphere that gives its area properties, such as keeping monsters out.</summary>
public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, NoMonsters = 1 }

    // A point this close outside an area counts as close to it.
    private const float CloseDistance = 10f;

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type;
    /// <summary>Driver: the sphere's radius.</summary>
    public float m_radius = 10f;

    private void Awake()
    {
        s_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    /// <summary>Driver: forgets the areas of an ended world.</summary>
    public static void Clear() => s_allAreas.Clear();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static EffectArea IsPointInsideNoMonsterArea(Vector3 p) => Find(p, 0f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static EffectArea IsPointCloseToNoMonsterArea(Vector3 p) => Find(p, CloseDistance);

    private static EffectArea Find(Vector3 p, float margin)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if (area == null || !area.gameObject.activeSelf || (area.m_type & Type.NoMonsters) == 0) continue;
            if (Vector3.Distance(area.transform.position, p) < area.m_radius + margin) return area;
        }
        return null;
    }
}

/// <summary>Something updated by a manager of its kind rather than by Unity.</summary>
public interface IMonoUpdater { }

/// <summary>Something a player can take control of, such as a ship's rudder.</summary>
public interface IDoodadController { }

/// <summary>A boat: sails pull it by the wind, rowing pushes it, the rudder turns it. The owner of
/// its ZDO simulates it.</summary>
public class Ship : MonoBehaviour, IMonoUpdater
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    public ZNetView m_nview;
    /// <summary>The players aboard (driver: Board and Leave).</summary>
    public List<Player> m_players = new List<Player>();
    public float m_sailForceFactor = 0.05f;
    public float m_backwardForce = 0.5f;
    public float m_stearForce = 0.5f;
    public float m_stearVelForceFactor = 0.1f;
    public float m_ashlandsDamage = 10f;
    public GameObject m_ashdamageEffects;

    /// <summary>Driver: the helm state, the wind factor (0 against, 1 from behind), and whether the
    /// ship is on the ashlands ocean.</summary>
    public Speed m_speed;
    public float m_rudderValue;
    public float m_windFactor = 0.5f;
    public bool m_inAshlands;
    /// <summary>The simulated motion (driver reads it).</summary>
    public Vector3 m_velocity;
    public float m_angularVelocity;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Instances.Add(this);
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
    }

    private void Update()
    {
        CustomFixedUpdate(Time.deltaTime);
    }

    /// <summary>Driver: a player steps aboard (or, with Leave, goes ashore).</summary>
    public void Board(Player player)
    {
        if (!m_players.Contains(player)) m_players.Add(player);
        player.m_standingOnShip = this;
    }

    public void Leave(Player player)
    {
        m_players.Remove(player);
        if (player.m_standingOnShip == this) player.m_standingOnShip = null;
    }

    public static Ship GetLocalShip()
    {
        Player local = Player.m_localPlayer;
        if (local == null) return null;
        foreach (IMonoUpdater updater in Instances)
            if (updater is Ship ship && ship.m_players.Contains(local)) return ship;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Vector3 forward = transform.rotation * new Vector3(0f, 0f, 1f);
        Vector3 force = Vector3.zero;
        if (m_speed == Speed.Half || m_speed == Speed.Full)
            force += GetSailForce(m_speed == Speed.Full ? 1f : 0.5f, fixedDeltaTime);
        else if (m_speed == Speed.Slow)
            force += forward * m_backwardForce;
        else if (m_speed == Speed.Back)
            force += forward * -m_backwardForce;
        m_velocity += force * fixedDeltaTime;

        // The rudder turns harder the faster the ship moves.
        m_angularVelocity = m_rudderValue * (m_stearForce + m_velocity.magnitude * m_stearVelForceFactor);
        transform.position += m_velocity * fixedDeltaTime;
        transform.rotation = transform.rotation * Quaternion.Euler(0f, m_angularVelocity * fixedDeltaTime, 0f);

        if (m_inAshlands) TakeAshlandsDamage(fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetSailForce(float sailSize, float dt)
    {
        float wind = IsWindControllActive() ? 1f : m_windFactor;
        return transform.rotation * new Vector3(0f, 0f, 1f) * (sailSize * wind * m_sailForceFactor);
    }

    /// <summary>The ocean's heat burns the hull.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeAshlandsDamage(float dt)
    {
        if (m_ashdamageEffects != null && !m_ashdamageEffects.activeSelf) m_ashdamageEffects.SetActive(true);
        WearNTear hull = GetComponent<WearNTear>();
        if (hull == null) return;
        var hit = new HitData { m_hitType = HitData.HitType.AshlandsOcean };
        hit.m_damage.m_fire = m_ashlandsDamage * dt;
        hull.RPC_Damage(ZDOMan.GetSessionID(), hit);
    }

    /// <summary>Whether a wind-control power on board makes the wind blow from behind (none in
    /// the stand-in).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsWindControllActive()
    {
        return false;
    }
}

public class ShipControlls : MonoBehaviour, IDoodadController
{
    public Ship m_ship;

    private void Awake()
    {
        m_ship = GetComponentInParent<Ship>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return "Руль\n[E] Управлять";
    }
}

/// <summary>Health of a building or hull; a hit takes its total damage off, at zero the object
/// is destroyed.</summary>
public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid()
        ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float health = GetHealth();
        if (health <= 0f) return;
        health -= hit.m_damage.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>The worn items of a character, drawn as copies attached to its joints. The owner
/// shares the item names through its ZDO; other peers draw from there.</summary>
public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_backMelee;
    public Transform m_helmet;
    public ZNetView m_nview;

    public int m_currentRightItemHash;
    public int m_currentRightItemQuality;
    public int m_currentLeftItemHash;
    public int m_currentRightBackItemHash;
    public int m_currentRightBackItemQuality;
    public int m_currentHelmetItemHash;
    public int m_currentChestItemHash;
    public int m_currentLegItemHash;
    public GameObject m_rightItemInstance;
    public GameObject m_leftItemInstance;
    public GameObject m_rightBackItemInstance;
    public GameObject m_helmetItemInstance;
    public List<GameObject> m_chestItemInstances;
    public List<GameObject> m_legItemInstances;

    private string m_rightItem = "";
    private string m_leftItem = "";
    private string m_rightBackItem = "";
    private string m_helmetItem = "";
    private string m_chestItem = "";
    private string m_legItem = "";
    private int m_rightItemQuality;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_rightHand = Joint(m_rightHand, "RightHand");
        m_leftHand = Joint(m_leftHand, "LeftHand");
        m_backMelee = Joint(m_backMelee, "BackMelee");
        m_helmet = Joint(m_helmet, "Helmet");
    }

    private Transform Joint(Transform joint, string name)
    {
        if (joint != null) return joint;
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        return go.transform;
    }

    private void Update()
    {
        UpdateEquipmentVisuals();
    }

    // Driver setters, called by Humanoid when it sets up its visual equipment.
    public void SetRightItem(string name, int quality = 1) { m_rightItem = name ?? ""; m_rightItemQuality = quality; }
    public void SetLeftItem(string name) => m_leftItem = name ?? "";
    public void SetRightBackItem(string name) => m_rightBackItem = name ?? "";
    public void SetHelmetItem(string name) => m_helmetItem = name ?? "";
    public void SetChestItem(string name) => m_chestItem = name ?? "";
    public void SetLegItem(string name) => m_legItem = name ?? "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentVisuals()
    {
        int right = Shared(ZDOVars.s_rightItem, m_rightItem);
        int left = Shared(ZDOVars.s_leftItem, m_leftItem);
        int rightBack = Shared(ZDOVars.s_rightBackItem, m_rightBackItem);
        int helmet = Shared(ZDOVars.s_helmetItem, m_helmetItem);
        int chest = Shared(ZDOVars.s_chestItem, m_chestItem);
        int legs = Shared(ZDOVars.s_legItem, m_legItem);

        if (right != m_currentRightItemHash || m_rightItemQuality != m_currentRightItemQuality)
        {
            Remove(m_rightItemInstance);
            m_currentRightItemHash = right;
            m_currentRightItemQuality = m_rightItemQuality;
            m_rightItemInstance = right != 0 ? AttachItem(right, 0, m_rightHand, true, false, m_rightItemQuality) : null;
        }
        if (left != m_currentLeftItemHash)
        {
            Remove(m_leftItemInstance);
            m_currentLeftItemHash = left;
            m_leftItemInstance = left != 0 ? AttachItem(left, 0, m_leftHand, true, false, 1) : null;
        }
        if (rightBack != m_currentRightBackItemHash)
        {
            Remove(m_rightBackItemInstance);
            m_currentRightBackItemHash = rightBack;
            m_currentRightBackItemQuality = 1;
            m_rightBackItemInstance = rightBack != 0 ? AttachItem(rightBack, 0, m_backMelee, false, true, 1) : null;
        }
        if (helmet != m_currentHelmetItemHash)
        {
            Remove(m_helmetItemInstance);
            m_currentHelmetItemHash = helmet;
            m_helmetItemInstance = helmet != 0 ? AttachItem(helmet, 0, m_helmet, true, false, 1) : null;
        }
        if (chest != m_currentChestItemHash)
        {
            RemoveAll(m_chestItemInstances);
            m_currentChestItemHash = chest;
            m_chestItemInstances = chest != 0 ? AttachArmor(chest) : null;
        }
        if (legs != m_currentLegItemHash)
        {
            RemoveAll(m_legItemInstances);
            m_currentLegItemHash = legs;
            m_legItemInstances = legs != 0 ? AttachArmor(legs) : null;
        }
    }

    // The owner writes the hash of its item into the ZDO; other peers read it back.
    private int Shared(int key, string item)
    {
        int hash = string.IsNullOrEmpty(item) ? 0 : item.GetStableHashCode();
        if (m_nview == null || !m_nview.IsValid()) return hash;
        ZDO zdo = m_nview.GetZDO();
        if (!m_nview.IsOwner()) return zdo.GetInt(key, 0);
        zdo.Set(key, hash);
        return hash;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetWeaponTrails(bool enabled)
    {
        if (m_rightItemInstance == null) return;
        foreach (MeleeWeaponTrail trail in m_rightItemInstance.GetComponentsInChildren<MeleeWeaponTrail>())
            trail.Emit = enabled;
    }

    /// <summary>A copy of the item prefab under the joint; weapons carry a trail, armour a mesh.</summary>
    public GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects, bool backAttach, int quality)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null || joint == null) return null;
        var copy = new GameObject(prefab.name);
        copy.transform.SetParent(joint, false);
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        ItemDrop.ItemData.ItemType type = drop != null ? drop.m_itemData.m_shared.m_itemType : ItemDrop.ItemData.ItemType.Trinket;
        if (type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
        {
            var trail = new GameObject("trail");
            trail.transform.SetParent(copy.transform, false);
            trail.AddComponent<MeleeWeaponTrail>();
        }
        if (type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs)
        {
            // Armour is drawn by a mesh whose material has a small blank placeholder texture.
            var material = new Material { name = prefab.name };
            material.SetTexture(Shader.PropertyToID("_MainTex"), new Texture2D(4, 4, TextureFormat.RGBA32, false, false) { name = prefab.name + "_d" });
            copy.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
        }
        return copy;
    }

    private List<GameObject> AttachArmor(int itemHash)
    {
        GameObject copy = AttachItem(itemHash, 0, transform, true, false, 1);
        return copy != null ? new List<GameObject> { copy } : null;
    }

    private static void Remove(GameObject instance)
    {
        if (instance != null) UnityEngine.Object.Destroy(instance);
    }

    private static void RemoveAll(List<GameObject> instances)
    {
        if (instances == null) return;
        foreach (GameObject instance in instances) Remove(instance);
    }
}

public class MeleeWeaponTrail : MonoBehaviour
{
    public bool Emit { get; set; }
}

/// <summary>Clears the mist around it; the reach is the force field on the same object.</summary>
public class Demister : MonoBehaviour { }
public class SpawnAbility : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
public class ZSyncTransform : MonoBehaviour { }

public class EnvSetup
{
    public string m_name;
    public float m_fogDensity;
}

/// <summary>The weather: each frame it takes the environment in force (a set override, else the
/// first one) and sets the scene's fog from it.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public List<EnvSetup> m_environments = new List<EnvSetup>
    {
        new EnvSetup { m_name = "Clear", m_fogDensity = 0.001f },
        new EnvSetup { m_name = "LightRain", m_fogDensity = 0.01f },
        new EnvSetup { m_name = "Misty", m_fogDensity = 0.05f },
    };

    /// <summary>Driver: a forced environment name (as a raid or a console command sets), or empty.</summary>
    public string m_forceEnv = "";

    /// <summary>Driver: the environment in force since the last frame.</summary>
    public EnvSetup m_currentEnv;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        string name = GetEnvironmentOverride();
        EnvSetup env = string.IsNullOrEmpty(name) ? null : m_environments.Find(e => e.m_name == name);
        SetEnv(env ?? m_environments[0]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetEnvironmentOverride() => m_forceEnv;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEnv(EnvSetup env)
    {
        m_currentEnv = env;
        RenderSettings.fogDensity = env.m_fogDensity;
    }
}

/// <summary>A raid on an area of the world.</summary>
public class RandomEvent
{
    public string m_name;
    public Vector3 m_pos;
    public float m_eventRange = 96f;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    /// <summary>Driver: the raid going on, or null.</summary>
    public RandomEvent m_activeEvent;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public RandomEvent GetCurrentRandomEvent() => m_activeEvent;
}

public enum GlobalKeys { DeathKeepEquip }

/// <summary>The world's zones (64 m squares, zone (0,0) centred on the origin) and its global keys.</summary>
public class ZoneSystem : MonoBehaviour
{
    public const float ZoneSize = 64f;

    public static ZoneSystem instance;

    public HashSet<GlobalKeys> m_globalKeysEnums = new HashSet<GlobalKeys>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeysEnums.Contains(key);

    /// <summary>Driver: sets a world setting such as keeping the equipment on death.</summary>
    public void SetGlobalKey(GlobalKeys key) => m_globalKeysEnums.Add(key);

    public static Vector2i GetZone(Vector3 point)
    {
        return new Vector2i((int)Math.Floor((point.x + ZoneSize / 2f) / ZoneSize),
            (int)Math.Floor((point.z + ZoneSize / 2f) / ZoneSize));
    }
}
