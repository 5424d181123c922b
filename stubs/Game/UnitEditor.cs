// Stand-in for the game's unit editor (not the game): the manager, its Stats page, stat cells,
// the save screen, item cells and weapon slots, with a plain UI hierarchy built by UnitEditorScene.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Landfall.TABS.UnitEditor
{
    public class UnitEditorSelectableItem : MonoBehaviour { }

    public class UnitEditorManager : MonoBehaviour
    {
        public enum StatMode { Auto, Multiplier }

        public class StatsWrapper
        {
            public enum UnitStat { Health = 0, Size = 1, Mass = 2, Damage = 3 }
            public string name, description;
            public UnitStat unitStat;
            public float defaultValue, minValue, maxValue;
            public StatMode statsMode;
            public float CurrentValue { get; set; }
            public void Initialize() { CurrentValue = defaultValue; }
        }

        public class EquipedWeaponWrapper { public CharacterItem prop; public CharacterItem spawnedProp; }

        public static bool isTestingUnit;
        internal UnitBlueprint loadedUnit;
        public StatsWrapper[] stats;
        public UnitEditorUIManager uiManager;
        public ScrollRect propList, abilityList;
        public readonly List<CharacterItem> props = new List<CharacterItem>();
        public readonly List<CharacterItem> abilities = new List<CharacterItem>();
        /// <summary>How often the preview unit was rebuilt.</summary>
        public int respawnCount;
        public bool AutoCost { get; set; } = true;
        public ushort CustomCost { get; internal set; }

        private void Awake()
        {
            stats = new[]
            {
                NewStat("Health", StatsWrapper.UnitStat.Health, 100f, 1f, 100000f),
                NewStat("Size", StatsWrapper.UnitStat.Size, 1f, 0.1f, 3f),
                NewStat("Weight", StatsWrapper.UnitStat.Mass, 1f, 0.1f, 10f),
            };
        }

        private static StatsWrapper NewStat(string n, StatsWrapper.UnitStat s, float def, float min, float max)
        {
            var w = new StatsWrapper { name = n, unitStat = s, defaultValue = def, minValue = min, maxValue = max };
            w.Initialize();
            return w;
        }

        public uint GetAutoCost() => loadedUnit != null ? loadedUnit.autoCost : 100u;

        public void LoadUnit(UnitBlueprint unit)
        {
            loadedUnit = unit;
            AutoCost = !unit.useCustomCost;
            CustomCost = (ushort)Mathf.Clamp(unit.customCost, 0, 65535);
            stats[1].CurrentValue = unit.sizeMultiplier;
            stats[2].CurrentValue = unit.massMultiplier;
            if (uiManager != null) uiManager.UpdateStatUI();
        }

        public void SetStatValue(StatsWrapper.UnitStat stat, float value)
        {
            foreach (var w in stats) if (w.unitStat == stat) w.CurrentValue = Mathf.Clamp(value, w.minValue, w.maxValue);
        }

        /// <summary>Writes the editor's native values into a blueprint.</summary>
        public void SetStats(UnitBlueprint unit)
        {
            unit.sizeMultiplier = stats[1].CurrentValue;
            unit.massMultiplier = stats[2].CurrentValue;
        }

        public UnitBlueprint GetBlueprint()
        {
            var bp = ScriptableObject.CreateInstance<UnitBlueprint>();
            if (loadedUnit != null)
            {
                bp.animationMultiplier = loadedUnit.animationMultiplier; bp.stepMultiplier = loadedUnit.stepMultiplier;
                bp.ArmLimitMultiplier = loadedUnit.ArmLimitMultiplier; bp.targetingPriorityMultiplier = loadedUnit.targetingPriorityMultiplier;
                bp.turnSpeed = loadedUnit.turnSpeed; bp.turningData = loadedUnit.turningData; bp.autoCost = loadedUnit.autoCost;
            }
            SetStats(bp);
            bp.useCustomCost = !AutoCost;
            bp.customCost = CustomCost;
            return bp;
        }

        private void RespawnUnit() { respawnCount++; }

        public void EquipNewProp(CharacterItem item) { props.Add(item); Rebuild(propList, props); }
        public void EquipNewProp(CharacterItem item, PropItemData data) { props.Add(item); Rebuild(propList, props); }
        public void RemoveProp(CharacterItem item) { props.Remove(item); Rebuild(propList, props); }
        public void EquipNewAbility(CharacterItem item) { abilities.Add(item); Rebuild(abilityList, abilities); }
        public void RemoveAbility(CharacterItem item) { abilities.Remove(item); Rebuild(abilityList, abilities); }

        /// <summary>The game rebuilds the whole list, which sends it back to the top and drops the selection.</summary>
        private static void Rebuild(ScrollRect list, List<CharacterItem> items)
        {
            if (list != null) list.content.anchoredPosition = Vector2.zero;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            RespawnAll();
        }
        private static void RespawnAll() { }
    }

    public class UnitEditorUIManager : MonoBehaviour
    {
        public UnitEditorManager unitEditorManager;
        public UnitEditorStatsPageUI statsPage;
        /// <summary>Refreshes the Stats page from the editor's values.</summary>
        public void UpdateStatUI()
        {
            if (statsPage == null) return;
            foreach (var cell in statsPage.cells) if (cell != null) cell.UpdateValue(true);
        }
    }

    public class UnitEditorStatsPageUI : MonoBehaviour
    {
        public Transform contentParent;
        public UnitEditorStatCell statsCell;
        public readonly List<UnitEditorStatCell> cells = new List<UnitEditorStatCell>();
        private const float RowHeight = 120f;

        public void SpawnStats(UnitEditorManager.StatsWrapper[] stats)
        {
            foreach (var c in cells) if (c != null) Destroy(c.gameObject);
            cells.Clear();
            for (int i = 0; i < stats.Length; i++)
            {
                var cell = SpawnStatsCell(stats[i]);
                var rt = (RectTransform)cell.transform;
                rt.anchoredPosition = new Vector2(0f, -i * RowHeight);
                cells.Add(cell);
            }
        }

        public UnitEditorStatCell SpawnStatsCell(UnitEditorManager.StatsWrapper stat)
        {
            var cell = Instantiate(statsCell);
            cell.gameObject.SetActive(true);
            cell.transform.SetParent(contentParent, false);
            cell.Init(stat);
            return cell;
        }

        public void OnItemSelected(UnitEditorSelectableItem item) { }
    }

    public class UnitEditorStatCell : MonoBehaviour
    {
        private UnitEditorManager.StatsWrapper stat;
        public TMP_InputField m_InputField;
        public LocalizeText m_NameText;
        public LocalizeText m_DescriptionText;

        public void Init(UnitEditorManager.StatsWrapper s)
        {
            stat = s;
            m_NameText.LocaleID = s.name;
            m_DescriptionText.LocaleID = s.description;
            UpdateValue(true);
        }

        /// <summary>Reads the typed text into the row (when not silent) and shows the row's value.</summary>
        public void UpdateValue(bool silent)
        {
            if (stat == null) return;
            if (!silent && float.TryParse(m_InputField.text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v))
                stat.CurrentValue = Mathf.Clamp(v, stat.minValue, stat.maxValue);
            m_InputField.text = stat.CurrentValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class UnitEditorSelectableInputField : MonoBehaviour
    {
        public TMP_InputField m_InputField;
        private int m_MaxTextLength = 400;
        public string text { get => m_InputField.text; set => m_InputField.text = value; }
    }

    public class UnitEditorSelectableInputFieldItem : MonoBehaviour { }

    public class UnitEditorCheckmark : MonoBehaviour
    {
        public bool isOn;
        public void SetState(bool state) { isOn = state; }
    }

    public class UnitEditorSaveScreen : MonoBehaviour
    {
        internal UnitEditorManager UCManager;
        internal UnitEditorSelectableInputField CostInputField;
        internal UnitEditorSelectableInputField UnitDescriptionField;
        internal UnitEditorCheckmark CostCheckmark;
        internal GameObject saveButton;
        public bool saveLegal;
        public string selectedTab;

        public void OnEnterSaveScreen()
        {
            CostInputField.text = UCManager.AutoCost ? UCManager.GetAutoCost().ToString() : UCManager.CustomCost.ToString();
        }
        public void OnEnterDescription() { }
        public void SetDescription(string description) { UnitDescriptionField.text = description; }

        /// <summary>The game takes 0..65535 and ignores anything else.</summary>
        public void SetCustomCost(string customCost)
        {
            if (!ushort.TryParse(customCost, out ushort v)) return;
            UCManager.CustomCost = v;
            CostInputField.text = v.ToString();
            CostCheckmark.SetState(true);
            CheckSaveLegality();
            SetAutoCost(v == UCManager.GetAutoCost());
            SelectCostTab();
        }
        private void CheckSaveLegality() { saveLegal = true; }
        private void SetAutoCost(bool auto) { UCManager.AutoCost = auto; }
        private void SelectCostTab() { selectedTab = "Cost"; }
    }

    public class UnitEditorItemCell : MonoBehaviour
    {
        public LocalizeText nameText;
        public CharacterItem Item { get; set; }
    }

    public class UnitEditorWeaponSlot : MonoBehaviour
    {
        public LocalizeText nameText;
        public void UpdateUI(UnitEditorManager.EquipedWeaponWrapper item) { }
    }
}
