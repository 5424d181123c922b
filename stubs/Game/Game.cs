// Stand-in for the game's own assembly (not the game): only the types and members that the plug-in
// calls, patches or reaches by reflection, each doing the plain thing the game would.
using System;
using System.Collections.Generic;
using Landfall.TABS;
using TMPro;
using UnityEngine;

namespace Landfall.TABS
{
    public interface IDatabaseEntity { }
    public class DatabaseEntity { public string Name; }
    public class TurningData { public float TurnSpeed = 10f; }
    public class PropItemData { }

    public class UnitBlueprint : ScriptableObject, IDatabaseEntity
    {
        public float animationMultiplier = 1f, stepMultiplier = 1f, ArmLimitMultiplier = 1f, targetingPriorityMultiplier = 1f;
        public float turnSpeed = 10f;
        public TurningData turningData;
        public float sizeMultiplier = 1f, massMultiplier = 1f;
        public bool useCustomCost;
        public int customCost;
        private uint forceCost;
        public uint autoCost = 100;
        public GameObject UnitBase, RightWeapon, LeftWeapon;
        private DatabaseEntity m_entity = new DatabaseEntity();
        public DatabaseEntity Entity => m_entity;
        public float TurnSpeed => turningData != null ? turningData.TurnSpeed : turnSpeed;
        /// <summary>The custom cost within the ushort range the game keeps, else the automatic cost.</summary>
        public uint GetUnitCost()
        {
            if (forceCost != 0) return forceCost;
            return useCustomCost ? (uint)Mathf.Clamp(customCost, 0, 65535) : autoCost;
        }
    }

    public class CharacterItem : MonoBehaviour
    {
        public string DisplayName;
        public DatabaseEntity Entity = new DatabaseEntity();
        private GameObject[] m_gameObjects = new GameObject[0];
        private List<GameObject> m_extraObjects = new List<GameObject>();
    }

    public class ProjectileEntity : MonoBehaviour { public DatabaseEntity Entity = new DatabaseEntity(); }

    public class UnitButton : MonoBehaviour
    {
        public class UnitButtonData { public UnitBlueprint unit; }
        internal TextMeshProUGUI m_cost;
        internal TextMeshProUGUI m_customUnitCost;
        public void SetupUnit(UnitButtonData data)
        {
            string c = data.unit.GetUnitCost().ToString();
            if (m_cost != null) m_cost.text = c;
            if (m_customUnitCost != null) m_customUnitCost.text = c;
        }
    }
}

namespace TFBGames
{
    public class UnitInfoBar : MonoBehaviour
    {
        internal TextMeshProUGUI unitCost;
        public void SetUnitInfo(UnitBlueprint unit) { if (unitCost != null) unitCost.text = unit.GetUnitCost().ToString(); }
    }

    public class BattleRadialButton : MonoBehaviour
    {
        internal TextMeshProUGUI costLabel;
        public void UpdateData(IDatabaseEntity entity)
        {
            if (costLabel != null && entity is UnitBlueprint bp) costLabel.text = bp.GetUnitCost().ToString();
        }
    }
}

namespace DM
{
    public class ContentDatabase
    {
        private static ContentDatabase s_instance;
        private readonly List<UnitBlueprint> m_units = new List<UnitBlueprint>();
        public static ContentDatabase Instance() => s_instance;
        /// <summary>The game loads the database when a match or the editor is entered.</summary>
        public static ContentDatabase Load(IEnumerable<UnitBlueprint> units)
        {
            s_instance = new ContentDatabase();
            s_instance.m_units.AddRange(units);
            return s_instance;
        }
        public IEnumerable<UnitBlueprint> GetAllUnitBlueprints() => m_units;
    }
}

public class LocalizeText : MonoBehaviour
{
    public string LocaleID;
    public bool Localized = true;
    public TextMeshProUGUI Text;
}

/// <summary>The game's locale (m_locale: 0 = English, 7 = Chinese) and its phrase table.</summary>
public static class Localizer
{
    public enum LanguageType { EN_US = 0, CH = 7 }
    private static LanguageType m_locale = LanguageType.EN_US;
    private static object m_settings = new object();
    private static readonly Dictionary<LanguageType, Dictionary<string, string>> s_phrases = new Dictionary<LanguageType, Dictionary<string, string>>();
    private static readonly Dictionary<int, TMP_FontAsset> s_fonts = new Dictionary<int, TMP_FontAsset>();

    public static LanguageType Locale { get => m_locale; set => m_locale = value; }
    public static void AddPhrase(LanguageType lang, string key, string text)
    {
        if (!s_phrases.TryGetValue(lang, out var table)) s_phrases[lang] = table = new Dictionary<string, string>();
        table[key] = text;
    }
    public static string GetSinglePhrase(string key, string fallback)
    {
        if (key != null && s_phrases.TryGetValue(m_locale, out var table) && table.TryGetValue(key, out var text)) return text;
        return fallback ?? key;
    }
    public static TMP_FontAsset GetCurrentFont(int index)
    {
        int k = (int)m_locale * 100 + index;
        if (!s_fonts.TryGetValue(k, out var f)) s_fonts[k] = f = new TMP_FontAsset { name = "Font_" + m_locale };
        return f;
    }
}

/// <summary>A list's auto-scroll; while overrideSelection is set, that object is the one kept selected.</summary>
public class UIAutoScrollRect : MonoBehaviour
{
    public GameObject overrideSelection;
    private void LateUpdate()
    {
        var es = UnityEngine.EventSystems.EventSystem.current;
        if (overrideSelection != null && es != null && es.currentSelectedGameObject != overrideSelection) es.SetSelectedGameObject(overrideSelection);
    }
}

// ---------------- weapons and damage ----------------
public class Weapon : MonoBehaviour
{
    public enum WeaponType { Melee, Bullet, Magic, Etc }
    public bool isRange;
    public float attackSpeedM = 1f;
    public float internalCooldown = 1f;
    public WeaponType m_weaponType;
    public Weapon[] weaponList;
    /// <summary>The game keeps melee attack speed within 1x-2x; ranged weapons take the value as it is.</summary>
    public void UpdateCounters(float attackSpeed)
    {
        attackSpeedM = isRange ? attackSpeed : Mathf.Clamp(attackSpeed, 1f, 2f);
    }
}
public class RangeWeapon : Weapon
{
    public GameObject objectToSpawn;
    public UnitBlueprint unitToSpawn;
    public GameObject ObjectToSpawn => objectToSpawn;
}
public class MeleeWeapon : Weapon { public bool canDealDamageOutSideOfSwing; }
public class CollisionWeapon : MonoBehaviour { public float damage; }
public class MeleeWeaponMultiplierPoint : MonoBehaviour { public float multiplier = 1f; }
public class ObjectToSpawn { public GameObject objectToSpawn; }
public class ProjectileHit : MonoBehaviour { public float damage; public ObjectToSpawn[] objectsToSpawn; }
public class ProjectileStickDamage : MonoBehaviour { public float damage; }
public class DamageTrigger : MonoBehaviour { public float damagePerSecond; }
public class Explosion : MonoBehaviour { public float damage; public float percentDamage; }
public class ParentSpell : MonoBehaviour { public float damage; }
public class VapireBite : MonoBehaviour { public float damage; }
public class MeleeWeaponSpawn : MonoBehaviour { public GameObject objectToSpawn; }
public class ProjectileHitSpawn : MonoBehaviour { public ObjectToSpawn objectToSpawn; }
public class ProjectileHitBalloon : MonoBehaviour { public GameObject objectToSpawn; }
public class CollisionShatter : MonoBehaviour { public GameObject pieceParent; }
public class SpawnObject : MonoBehaviour { public GameObject objectToSpawn; }
