// Stand-in only (not the game): builds the unit editor's UI the way the game's scene holds it,
// so the example and the tests can open the editor. The game loads this from its scene file.
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Landfall.TABS.UnitEditor
{
    public sealed class UnitEditorScene
    {
        public EventSystem eventSystem;
        public UnitEditorManager manager;
        public UnitEditorUIManager ui;
        public UnitEditorStatsPageUI statsPage;
        public UnitEditorSaveScreen saveScreen;
        public ScrollRect propList, abilityList;
        public UnitEditorItemCell itemCell;
        public UnitEditorWeaponSlot weaponSlot;
        public Transform root;
        public TFBGames.UnitInfoBar infoBar;
        public UnitButton unitButton;
        public TFBGames.BattleRadialButton radialButton;

        public static UnitEditorScene Build()
        {
            var s = new UnitEditorScene();
            s.eventSystem = new GameObject("EventSystem").AddComponent<EventSystem>();
            EventSystem.current = s.eventSystem;
            var rootGo = new GameObject("UnitEditor", typeof(RectTransform));
            rootGo.AddComponent<Canvas>();
            // The stub Canvas does not size its RectTransform to the screen the way a Unity Screen
            // Space Overlay canvas does, so the size is set here. Without it, the root would keep
            // the stub's default of 100 by 100.
            Rt(rootGo).sizeDelta = new Vector2(Screen.width, Screen.height);
            s.root = rootGo.transform;

            var mgrGo = Child(s.root, "UnitEditorManager");
            s.manager = mgrGo.AddComponent<UnitEditorManager>();
            s.ui = mgrGo.AddComponent<UnitEditorUIManager>();
            s.manager.uiManager = s.ui;
            s.ui.unitEditorManager = s.manager;

            // Stats page: Scroll View (native ScrollRect) > Viewport > Content (rows).
            var pageGo = Child(s.root, "UnitPage");
            Rt(pageGo).sizeDelta = new Vector2(800f, 600f);
            s.statsPage = pageGo.AddComponent<UnitEditorStatsPageUI>();
            s.ui.statsPage = s.statsPage;
            var view = Stretch(Child(pageGo.transform, "Scroll View"));
            s.statsPage.contentParent = ScrollArea(view, 0f).content;
            s.statsPage.statsCell = BuildStatCell(pageGo.transform);

            // Clothes and props tab: the two candidate lists.
            var tab = Child(s.root, "ClothesAndPropsTab");
            Rt(tab).sizeDelta = new Vector2(600f, 800f);
            s.propList = BuildList(tab.transform, "PropList");
            s.abilityList = BuildList(tab.transform, "AbilityList");
            s.manager.propList = s.propList;
            s.manager.abilityList = s.abilityList;

            // Weapons tab: a cell of the item list and the right-hand weapon slot, each with an icon.
            var weapons = Child(s.root, "WeaponsTab");
            s.itemCell = Child(weapons.transform, "ItemCell").AddComponent<UnitEditorItemCell>();
            s.itemCell.nameText = Label(s.itemCell.transform, "Name");
            Child(s.itemCell.transform, "Icon").AddComponent<Image>();
            s.weaponSlot = Child(weapons.transform, "WeaponSlot").AddComponent<UnitEditorWeaponSlot>();
            s.weaponSlot.nameText = Label(s.weaponSlot.transform, "Name");
            Child(s.weaponSlot.transform, "Icon").AddComponent<Image>();

            // Save screen: cost and description fields.
            var saveGo = Child(s.root, "SaveScreen");
            s.saveScreen = saveGo.AddComponent<UnitEditorSaveScreen>();
            s.saveScreen.UCManager = s.manager;
            s.saveScreen.CostInputField = BuildField(saveGo.transform, "CostBox");
            s.saveScreen.UnitDescriptionField = BuildField(saveGo.transform, "DescriptionBox");
            s.saveScreen.CostCheckmark = Child(saveGo.transform, "CostCheckmark").AddComponent<UnitEditorCheckmark>();
            s.saveScreen.saveButton = Child(saveGo.transform, "SaveButton");

            // Unit info bar, a unit button and a radial menu button, each with its cost label.
            s.infoBar = Child(s.root, "UnitInfoBar").AddComponent<TFBGames.UnitInfoBar>();
            s.infoBar.unitCost = Child(s.infoBar.transform, "Cost").AddComponent<TextMeshProUGUI>();
            s.unitButton = Child(s.root, "UnitButton").AddComponent<UnitButton>();
            s.unitButton.m_cost = Child(s.unitButton.transform, "Cost").AddComponent<TextMeshProUGUI>();
            s.unitButton.m_customUnitCost = Child(s.unitButton.transform, "CustomCost").AddComponent<TextMeshProUGUI>();
            s.radialButton = Child(s.root, "RadialButton").AddComponent<TFBGames.BattleRadialButton>();
            s.radialButton.costLabel = Child(s.radialButton.transform, "Cost").AddComponent<TextMeshProUGUI>();
            return s;
        }

        private static UnitEditorStatCell BuildStatCell(Transform parent)
        {
            var go = Child(parent, "StatCell");
            Rt(go).sizeDelta = new Vector2(700f, 120f);
            go.SetActive(false);
            var cell = go.AddComponent<UnitEditorStatCell>();
            var text = Child(go.transform, "Text").AddComponent<TextMeshProUGUI>();
            text.font = new TMP_FontAsset();
            cell.m_NameText = Label(go.transform, "Name");
            cell.m_DescriptionText = Label(go.transform, "Description");
            cell.m_InputField = Input(go.transform, "InputField");
            foreach (var n in new[] { "Plus", "Minus" })
            {
                var b = Child(go.transform, n);
                b.AddComponent<Image>().sprite = new Sprite();
                b.AddComponent<Button>();
                Child(b.transform, "Icon").AddComponent<Image>();
            }
            return cell;
        }

        private static LocalizeText Label(Transform parent, string name)
        {
            var go = Child(parent, name);
            var lt = go.AddComponent<LocalizeText>();
            lt.Text = go.AddComponent<TextMeshProUGUI>();
            return lt;
        }

        private static TMP_InputField Input(Transform parent, string name)
        {
            var go = Child(parent, name);
            go.AddComponent<Image>();
            var field = go.AddComponent<TMP_InputField>();
            var area = Stretch(Child(go.transform, "Text Area"));
            field.textViewport = Rt(area);
            field.textComponent = Stretch(Child(area.transform, "Text")).AddComponent<TextMeshProUGUI>();
            return field;
        }

        private static UnitEditorSelectableInputField BuildField(Transform parent, string name)
        {
            var box = Child(parent, name);
            Rt(box).sizeDelta = new Vector2(500f, 120f);
            var item = Stretch(Child(box.transform, "Item"));
            item.AddComponent<UnitEditorSelectableInputFieldItem>();
            var f = item.AddComponent<UnitEditorSelectableInputField>();
            f.m_InputField = Input(item.transform, "InputField");
            return f;
        }

        private static ScrollRect BuildList(Transform parent, string name)
        {
            var go = Child(parent, name);
            Rt(go).sizeDelta = new Vector2(600f, 400f);
            var sr = ScrollArea(go, 2000f);
            go.AddComponent<UIAutoScrollRect>();
            return sr;
        }

        /// <summary>A ScrollRect on go: go > Viewport > Content, the content hanging from the top.</summary>
        private static ScrollRect ScrollArea(GameObject go, float contentHeight)
        {
            var viewport = Stretch(Child(go.transform, "Viewport"));
            var crt = Rt(Child(viewport.transform, "Content"));
            crt.anchorMin = new Vector2(0f, 1f); crt.anchorMax = Vector2.one; crt.pivot = new Vector2(0.5f, 1f);
            crt.sizeDelta = new Vector2(0f, contentHeight);
            var sr = go.AddComponent<ScrollRect>();
            sr.viewport = Rt(viewport); sr.content = crt;
            return sr;
        }

        private static GameObject Child(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        private static GameObject Stretch(GameObject go)
        {
            var rt = Rt(go);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.sizeDelta = Vector2.zero;
            return go;
        }

        private static RectTransform Rt(GameObject go) => (RectTransform)go.transform;
    }
}
