// Stand-in for the game's world objects, network views, terrain, hits, helpers and localization.
// Not the game: plain working versions of the members the mod calls.
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    public enum HitType { Undefined = 0, Tree = 8 }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_chop;
        public float m_pickaxe;
    }

    public DamageTypes m_damage;
    public int m_toolTier;
    public Vector3 m_point;
    public Vector3 m_dir;
    public HitType m_hitType;
}

public interface IDestructible
{
    void Damage(HitData hit);
}

/// <summary>Health that hits lower; the object is destroyed when it reaches 0.</summary>
public abstract class HealthObject : MonoBehaviour, IDestructible
{
    public float m_health = 100f;

    protected abstract float DamageFrom(HitData hit);

    public void Damage(HitData hit)
    {
        // Ignores m_toolTier, point and direction; in the game, a hit below the object's minimum
        // tool tier does no damage.
        m_health -= DamageFrom(hit);
        if (m_health <= 0f) Object.Destroy(gameObject);
    }
}

public class TreeBase : HealthObject { protected override float DamageFrom(HitData hit) => hit.m_damage.m_chop; }
public class TreeLog : HealthObject { protected override float DamageFrom(HitData hit) => hit.m_damage.m_chop; }
public class Destructible : HealthObject { protected override float DamageFrom(HitData hit) => hit.m_damage.m_damage; }
public class MineRock : HealthObject { protected override float DamageFrom(HitData hit) => hit.m_damage.m_pickaxe; }
public class MineRock5 : HealthObject { protected override float DamageFrom(HitData hit) => hit.m_damage.m_pickaxe; }

public class Piece : MonoBehaviour { }

public class ZDO
{
    private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();

    public bool GetBool(int hash, bool defaultValue = false) => m_bools.TryGetValue(hash, out bool v) ? v : defaultValue;
    public void Set(int hash, bool value) => m_bools[hash] = value;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO();

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public static class StringExtensionMethods
{
    /// <summary>The same number for the same text in every run (FNV-1a).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // FNV-1a gives other numbers than the game's GetStableHashCode, which uses its own
            // string hash.
            uint h = 2166136261;
            foreach (char c in str) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}

/// <summary>Flat terrain at m_groundLevel.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_groundLevel;

    private void Awake() => instance = this;

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = m_groundLevel;
        return true;
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
    public static float DistanceSqr(Vector3 a, Vector3 b) => (a - b).sqrMagnitude;
}

public class Localization
{
    private static Localization s_instance;
    private string m_language = "English";

    public static Localization instance => s_instance ??= new Localization();

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;
}
