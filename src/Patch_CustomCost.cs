/*
 * Harmony postfixes that let a unit's custom cost go past the editor's range. They also show
 * negative costs in the game's UI, keep stat rows and reset buttons in the current language, and
 * lay out the reset and scroll-bar controls. On LoadUnit the blueprint's custom cost is registered
 * in CustomCostLimit against the UnitEditorManager. That registered value is then written back
 * into the save screen's cost box, forced onto blueprints built by GetBlueprint, and returned by
 * GetUnitCost when it lies outside 1..65535. Each patch first checks its config flag and catches
 * its own exceptions, so a failure is logged instead of reaching the patched game method. Shared
 * state lives in Patch_SetCustomCost (the current save screen and reflected fields) and in
 * CustomCostLimit's per-manager registry.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;

namespace BrabeRen.TabsHiddenStats
{
    /// <summary>
    /// Runs after the save screen opens: it records the screen, widens the description if enabled,
    /// then takes over the cost box and restores the registered cost.
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorSaveScreen), "OnEnterSaveScreen")]
    static class Patch_OnEnterSaveScreen
    {
        /// <summary>
        /// Static, so the takeover message is logged once per process rather than on every visit to
        /// the save screen.
        /// </summary>
        static bool DiagDone = false;

        /// <summary>
        /// The screen is stored before any config check, so later description widening can find it
        /// even when cost unlimiting is off.
        /// </summary>
        static void Postfix(UnitEditorSaveScreen __instance)
        {
            // 记下当前保存页，供放宽描述时使用。
            Patch_SetCustomCost.s_descScreen = __instance;

            // Description widening does not depend on the cost flag, so it must run before the
            // early return below.
            if (HiddenStatsPlugin.CfgUnlimitDesc != null && HiddenStatsPlugin.CfgUnlimitDesc.Value)
                Patch_SetCustomCost.WidenDescription(__instance);

            if (HiddenStatsPlugin.CfgUnlimitCost == null || !HiddenStatsPlugin.CfgUnlimitCost.Value)
                return;

            try
            {
                Patch_SetCustomCost.WidenInput(__instance);

                if (!DiagDone)
                {
                    DiagDone = true;
                    HiddenStatsPlugin.Diag("[价格] 保存页已就绪，价格输入框字符上限已交给本插件接管。");
                }

                // 把已知真实值写回框内：覆盖原版可能残留的截断串。
                object man = (Patch_SetCustomCost.FManager == null) ? null : Patch_SetCustomCost.FManager.GetValue(__instance);
                // The manager is read through the reflected FManager field; if that field is
                // missing or holds something other than a UnitEditorManager, the box is left
                // untouched.
                UnitEditorManager em = man as UnitEditorManager;
                if (em == null) return;

                int real;
                // The box is only rewritten when a cost is registered and auto cost is off; a
                // registered 100000 is written as the text "100000".
                if (CustomCostLimit.TryGet(em, out real) && !em.AutoCost)
                    Patch_SetCustomCost.WriteText(__instance, real.ToString());
            }
            catch (Exception ex)
            {
                HiddenStatsPlugin.Log.LogError("[HiddenStats] 保存页 Postfix 异常：" + ex);
            }
        }
    }

    // 进入简介页 / 设置简介之后再撑开一次。
    [HarmonyPatch(typeof(UnitEditorSaveScreen), "OnEnterDescription")]
    static class Patch_OnEnterDescription
    {
        /// <summary>
        /// Widening runs again after the description page is entered.
        /// </summary>
        static void Postfix(UnitEditorSaveScreen __instance)
        {
            if (HiddenStatsPlugin.CfgUnlimitDesc == null || !HiddenStatsPlugin.CfgUnlimitDesc.Value)
                return;
            Patch_SetCustomCost.WidenDescription(__instance);
        }
    }

    [HarmonyPatch(typeof(UnitEditorSaveScreen), "SetDescription")]
    static class Patch_SetDescription
    {
        /// <summary>
        /// Widening runs again after every SetDescription call, so the limit holds for whatever
        /// state that call leaves behind.
        /// </summary>
        static void Postfix(UnitEditorSaveScreen __instance)
        {
            if (HiddenStatsPlugin.CfgUnlimitDesc == null || !HiddenStatsPlugin.CfgUnlimitDesc.Value)
                return;
            Patch_SetCustomCost.WidenDescription(__instance);
        }
    }

    // ---- 排查：记录简介框被写入时的长度与调用栈 ----
    [HarmonyPatch(typeof(TMPro.TMP_InputField), "set_text")]
    static class Patch_DescTextSet
    {
        /// <summary>
        /// This patches the text setter of every TMP_InputField, so the filter keeps logging to the
        /// description field alone; the stack trace is cut to 1200 characters.
        /// </summary>
        static void Postfix(TMPro.TMP_InputField __instance, string value)
        {
            if (!Patch_SetCustomCost.IsDescriptionField(__instance))
                return;
            // A null value is logged as length 0.
            int len = (value == null) ? 0 : value.Length;
            string stk = "";
            // If reading the stack trace fails, the log line is written with an empty trace.
            try { stk = Environment.StackTrace; } catch (Exception) { /* ignore */ }
            if (stk != null && stk.Length > 1200) stk = stk.Substring(0, 1200);
            HiddenStatsPlugin.Diag("[简介] set_text len=" + len + "\n" + stk);
        }
    }

    // 载入兵种时登记自定义价格；非自定义价格则清除登记。
    [HarmonyPatch(typeof(UnitEditorManager), "LoadUnit")]
    static class Patch_LoadUnitCost
    {
        /// <summary>
        /// __0 is LoadUnit's first argument, the blueprint being loaded. Clearing in the else
        /// branch stops a previous unit's registered cost from carrying over to a unit without a
        /// custom cost.
        /// </summary>
        static void Postfix(UnitEditorManager __instance, UnitBlueprint __0)
        {
            if (HiddenStatsPlugin.CfgUnlimitCost == null || !HiddenStatsPlugin.CfgUnlimitCost.Value)
                return;

            try
            {
                if (__instance == null)
                    return;

                // A null blueprint is treated like one without a custom cost and clears the
                // registration.
                if (__0 != null && __0.useCustomCost)
                {
                    CustomCostLimit.Set(__instance, __0.customCost);
                    HiddenStatsPlugin.Verbose("[价格] 载入兵种，接管自定义价格 = " + __0.customCost);
                }
                else
                {
                    CustomCostLimit.Clear(__instance);
                }
            }
            catch (Exception ex)
            {
                HiddenStatsPlugin.Log.LogError("[HiddenStats] LoadUnit Postfix 异常：" + ex);
            }
        }
    }

    // 组装兵符：非自动价格时用登记的真实价格覆盖结果。
    [HarmonyPatch(typeof(UnitEditorManager), "GetBlueprint")]
    static class Patch_GetBlueprintCost
    {
        /// <summary>
        /// __result is the blueprint GetBlueprint returns, and it is changed in place.
        /// </summary>
        static void Postfix(UnitEditorManager __instance, UnitBlueprint __result)
        {
            if (HiddenStatsPlugin.CfgUnlimitCost == null || !HiddenStatsPlugin.CfgUnlimitCost.Value)
                return;

            try
            {
                if (__instance == null || __result == null) return;

                // With auto cost on, the game's computed cost is kept.
                if (__instance.AutoCost)
                    return;

                int real;
                if (!CustomCostLimit.TryGet(__instance, out real))
                    return;

                // Both the flag and the value are set, so the registered cost replaces whatever
                // the original build produced.
                __result.useCustomCost = true;
                __result.customCost = real;
            }
            catch (Exception ex)
            {
                HiddenStatsPlugin.Log.LogError("[HiddenStats] GetBlueprint Postfix 异常：" + ex);
            }
        }
    }

    // 运行期价格：useCustomCost 且 customCost 超出 1..65535 时按真实值返回。
    [HarmonyPatch(typeof(UnitBlueprint), "GetUnitCost")]
    static class Patch_GetUnitCost
    {
        /// <summary>
        /// Looked up on first need and cached; if the field cannot be found it stays null and the
        /// lookup is tried again on the next call.
        /// </summary>
        static FieldInfo FForceCost;
        /// <summary>
        /// Holds the last cost that was logged, so repeated calls with the same cost do not flood
        /// the diagnostic log.
        /// </summary>
        static int _lastDiag = -1;

        /// <summary>
        /// ref lets this postfix replace the value the game's GetUnitCost returned.
        /// </summary>
        static void Postfix(UnitBlueprint __instance, ref uint __result)
        {
            if (HiddenStatsPlugin.CfgUnlimitCost == null || !HiddenStatsPlugin.CfgUnlimitCost.Value)
                return;

            try
            {
                if (__instance == null)
                    return;

                if (!__instance.useCustomCost)
                    return;

                // Example: customCost 100000 passes the checks below and the method returns
                // 100000; 500 returns early and keeps the game's value.
                int cost = __instance.customCost;

                // 0 交给原版。
                if (cost == 0)
                    return;

                // 1..65535 交给原版，避免干扰正常自定义价格。
                if (cost > 0 && cost <= 65535)
                    return;

                // forceCost 非 0 时以它为准。
                if (FForceCost == null) FForceCost = AccessTools.Field(typeof(UnitBlueprint), "forceCost");
                // A non-zero forceCost keeps the game's result. The field is only honoured when it
                // holds a uint.
                if (FForceCost != null)
                {
                    object fv = FForceCost.GetValue(__instance);
                    if (fv is uint)
                    {
                        uint fc = (uint)fv;
                        if (fc != 0u)
                            return;
                    }
                }

                // In C#'s default unchecked context a negative cost wraps here; for example -5
                // becomes 4294967291.
                __result = (uint)cost;

                if (cost > 65535 || cost < 0)
                {
                    // A cost is logged only when it differs from the one logged last.
                    if (cost != _lastDiag)
                    {
                        _lastDiag = cost;
                        HiddenStatsPlugin.Diag("[价格] GetUnitCost 已按真实自定义价格返回：" + cost);
                    }
                }
            }
            catch (Exception ex)
            {
                HiddenStatsPlugin.Log.LogError("[HiddenStats] GetUnitCost Postfix 异常：" + ex);
            }
        }
    }

    // ---- 负数价格：原 UI 不识别负数，做一个小显示守卫 ----
    static class NegativeCostUI
    {
        /// <summary>
        /// Returns true, leaving the game's text alone, when the feature is off, the blueprint is
        /// null, it has no custom cost, or the cost is 0 or more. Only a negative custom cost goes
        /// on; for example, -20 is then shown as "-20".
        /// </summary>
        internal static bool Skip(UnitBlueprint bp)
        {
            if (HiddenStatsPlugin.CfgNegativeCostUI == null || !HiddenStatsPlugin.CfgNegativeCostUI.Value)
                return true;
            if (bp == null || !bp.useCustomCost)
                return true;
            return bp.customCost >= 0;
        }
    }

    // 详情栏（单位信息条）的价格文本：负数自定义价格时显示真实值。
    [HarmonyPatch(typeof(TFBGames.UnitInfoBar), "SetUnitInfo")]
    static class Patch_UnitInfoBarCost
    {
        /// <summary>
        /// Resolved once when the class is initialised; if the private field is absent it is null
        /// and the patch does nothing.
        /// </summary>
        static readonly FieldInfo FUnitCost =
            AccessTools.Field(typeof(TFBGames.UnitInfoBar), "unitCost");

        /// <summary>
        /// __0 is SetUnitInfo's blueprint argument; a null one is filtered out by Skip.
        /// </summary>
        static void Postfix(TFBGames.UnitInfoBar __instance, UnitBlueprint __0)
        {
            try
            {
                if (NegativeCostUI.Skip(__0) || FUnitCost == null)
                    return;
                object obj = FUnitCost.GetValue(__instance);
                TMPro.TMP_Text label = obj as TMPro.TMP_Text;
                if (label != null)
                    label.text = __0.customCost.ToString();
            }
            catch (Exception ex)
            {
                HiddenStatsPlugin.Log.LogError("[HiddenStats] UnitInfoBar 价格显示异常：" + ex);
            }
        }
    }

    // 兵种按钮（UnitButton）的价格文本：m_cost 与 m_customUnitCost 两个标签都同步。
    [HarmonyPatch(typeof(UnitButton), "SetupUnit",
        new Type[] { typeof(UnitButton.UnitButtonData) })]
    static class Patch_UnitButtonCost
    {
        // Both labels get the same text; either may be missing, in which case that one is skipped.
        static readonly FieldInfo FCost =
            AccessTools.Field(typeof(UnitButton), "m_cost");
        static readonly FieldInfo FCustom =
            AccessTools.Field(typeof(UnitButton), "m_customUnitCost");

        // bp may be null here; Skip returns true for null before customCost is read.
        static void Postfix(UnitButton __instance, UnitButton.UnitButtonData __0)
        {
            try
            {
                if (__0 == null)
                    return;
                UnitBlueprint bp = __0.unit;
                if (NegativeCostUI.Skip(bp))
                    return;
                string text = bp.customCost.ToString();

                if (FCost != null)
                {
                    object obj = FCost.GetValue(__instance);
                    TMPro.TMP_Text costLabel = obj as TMPro.TMP_Text;
                    if (costLabel != null)
                        costLabel.text = text;
                }
                if (FCustom != null)
                {
                    object obj = FCustom.GetValue(__instance);
                    TMPro.TMP_Text customCostLabel = obj as TMPro.TMP_Text;
                    if (customCostLabel != null)
                        customCostLabel.text = text;
                }
            }
            catch (Exception ex)
            {
                HiddenStatsPlugin.Log.LogError("[HiddenStats] UnitButton 价格显示异常：" + ex);
            }
        }
    }

    // 战斗轮盘按钮（BattleRadialButton）的价格文本：在 UpdateData 之后改标签。
    [HarmonyPatch(typeof(TFBGames.BattleRadialButton), "UpdateData")]
    static class Patch_RadialCost
    {
        static readonly FieldInfo FCostLabel =
            AccessTools.Field(typeof(TFBGames.BattleRadialButton), "costLabel");

        /// <summary>
        /// The entry arrives as IDatabaseEntity; anything other than a UnitBlueprint becomes null
        /// and Skip leaves it alone.
        /// </summary>
        static void Postfix(TFBGames.BattleRadialButton __instance, IDatabaseEntity __0)
        {
            try
            {
                UnitBlueprint bp = __0 as UnitBlueprint;
                if (NegativeCostUI.Skip(bp) || FCostLabel == null)
                    return;
                object obj = FCostLabel.GetValue(__instance);
                TMPro.TMP_Text label = obj as TMPro.TMP_Text;
                if (label != null)
                    label.text = bp.customCost.ToString();
            }
            catch (Exception ex)
            {
                HiddenStatsPlugin.Log.LogError("[HiddenStats] BattleRadialButton 价格显示异常：" + ex);
            }
        }
    }

    // 隐藏行文案与重置按钮文案跟随语言设置刷新。
    internal static class LocalizationSync
    {
        /// <summary>
        /// Cells and CellIndexes are parallel lists: the same position pairs a cell with its stat
        /// index, so every add or remove must touch both.
        /// </summary>
        static readonly System.Collections.Generic.List<UnitEditorStatCell> Cells = new System.Collections.Generic.List<UnitEditorStatCell>();
        static readonly System.Collections.Generic.List<int> CellIndexes = new System.Collections.Generic.List<int>();

        /// <summary>
        /// Null cells and negative indexes are ignored. Registering a cell a second time updates
        /// its index instead of adding a duplicate.
        /// </summary>
        internal static void Register(UnitEditorStatCell cell, int index)
        {
            if (cell == null || index < 0)
                return;
            for (int i = 0; i < Cells.Count; i++)
            {
                if (Cells[i] == cell)
                {
                    CellIndexes[i] = index;
                    return;
                }
            }
            Cells.Add(cell);
            CellIndexes.Add(index);
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not shift entries not yet visited. Unity's
        /// overloaded == makes destroyed cells compare equal to null, so they are dropped here.
        /// </summary>
        static void Cleanup()
        {
            for (int i = Cells.Count - 1; i >= 0; i--)
            {
                if (Cells[i] == null)
                {
                    Cells.RemoveAt(i);
                    CellIndexes.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Does nothing unless Localization.Poll reports a language change.
        /// </summary>
        internal static void Tick()
        {
            bool changed = Localization.Poll();
            if (!changed) return;
            ForceAll("轮询到语言切换");
        }

        /// <summary>
        /// Refreshes the rows first, then the config descriptions, then every reset button found by
        /// FindObjectsOfTypeAll, which also returns inactive objects. The counts are logged along
        /// with the reason.
        /// </summary>
        internal static void ForceAll(string reason)
        {
            try
            {
                int rows = RefreshRows();
                HiddenStatsPlugin.ApplyConfigDescriptions();

                HiddenStatsResetButton[] buttons = Resources.FindObjectsOfTypeAll<HiddenStatsResetButton>();
                int b = 0;
                for (int i = 0; i < buttons.Length; i++)
                {
                    if (buttons[i] == null) continue;
                    buttons[i].ApplyLanguage();
                    b++;
                }
                HiddenStatsPlugin.Diag("[语言] 已按 locale=" + Localization.Locale() + " 刷新文案（" + reason + "）：隐藏行 " + rows + " 个，重置按钮 " + b + " 个");
            }
            catch (Exception ex)
            {
                HiddenStatsPlugin.Log.LogError("[HiddenStats] 语言刷新异常：" + ex);
            }
        }

        /// <summary>
        /// Same refresh, logged with a fixed reason.
        /// </summary>
        internal static void ForceAll()
        {
            ForceAll("手动");
        }

        /// <summary>
        /// Text is synced and destroyed cells are pruned before the loop; the result is the number
        /// of cells whose name text was set.
        /// </summary>
        internal static int RefreshRows()
        {
            ExtraStats.SyncText();
            Cleanup();
            int n = 0;
            for (int i = 0; i < Cells.Count; i++)
            {
                if (ApplyCellText(Cells[i], CellIndexes[i]))
                    n++;
            }
            return n;
        }

        /// <summary>
        /// Returns true only when the cell has a name text. A description alone is updated but does
        /// not count.
        /// </summary>
        internal static bool ApplyCellText(UnitEditorStatCell cell, int index)
        {
            if (cell == null || index < 0)
                return false;

            bool changed = false;
            // A null font leaves the existing fonts in place; a font is only assigned when it
            // differs from the current one.
            TMPro.TMP_FontAsset font = Localization.CurrentFont();
            // 直接写 LocaleID 与字体。
            string newName = Localization.Name(index);
            string newDesc = Localization.Desc(index);
            if (cell.m_NameText != null)
            {
                cell.m_NameText.Localized = false;
                cell.m_NameText.LocaleID = newName;
                if (font != null && cell.m_NameText.Text != null && cell.m_NameText.Text.font != font)
                    cell.m_NameText.Text.font = font;
                changed = true;
            }
            if (cell.m_DescriptionText != null)
            {
                cell.m_DescriptionText.Localized = false;
                cell.m_DescriptionText.LocaleID = newDesc;
                if (font != null && cell.m_DescriptionText.Text != null && cell.m_DescriptionText.Text.font != font)
                    cell.m_DescriptionText.Text.font = font;
            }
            return changed;
        }
    }

    // 隐藏行的重置按钮：贴在输入框左侧，高度跟随输入框与加减按钮。
    internal sealed class HiddenStatsResetButton : MonoBehaviour
    {
        /// <summary>
        /// Filled in by Setup; LateUpdate does nothing until _rect and _input are both set.
        /// </summary>
        RectTransform _rect;
        RectTransform _input;
        RectTransform _plus;
        RectTransform _minus;
        UnitEditorStatCell _cell;
        TMPro.TextMeshProUGUI _label;

        /// <summary>
        /// Looks up the label child "ResetLabel" and the cell's "Plus" and "Minus" children by
        /// name; any that are missing stay null. It also centres the anchors and gives a 40×96
        /// starting size until LateUpdate runs.
        /// </summary>
        internal void Setup(UnitEditorStatCell cell)
        {
            _cell = cell;
            _rect = transform as RectTransform;
            Transform labelTf = transform.Find("ResetLabel");
            if (labelTf != null)
                _label = labelTf.GetComponent<TMPro.TextMeshProUGUI>();
            _input = (cell != null && cell.m_InputField != null) ? cell.m_InputField.transform as RectTransform : null;
            if (cell != null)
            {
                Transform plusTf = cell.transform.Find("Plus");
                Transform minusTf = cell.transform.Find("Minus");
                _plus = plusTf as RectTransform;
                _minus = minusTf as RectTransform;
            }
            if (_rect != null)
            {
                _rect.anchorMin = new Vector2(0.5f, 0.5f);
                _rect.anchorMax = new Vector2(0.5f, 0.5f);
                _rect.pivot = new Vector2(0.5f, 0.5f);
                _rect.sizeDelta = new Vector2(40f, 96f);
            }
        }

        /// <summary>
        /// Copies the font, material and colour from the cell's name text so the label matches the
        /// row. Without a label it does nothing.
        /// </summary>
        internal void ApplyLanguage()
        {
            if (_label == null)
                return;
            try
            {
                _label.fontSize = Localization.ResetLabelSize();
                _label.text = Localization.ResetLabel();
                if (_cell != null && _cell.m_NameText != null && _cell.m_NameText.Text != null)
                {
                    TMPro.TextMeshProUGUI nameText = _cell.m_NameText.Text;
                    if (nameText.font != null)
                        _label.font = nameText.font;
                    if (nameText.fontSharedMaterial != null)
                        _label.fontSharedMaterial = nameText.fontSharedMaterial;
                    _label.color = nameText.color;
                }
            }
            catch (Exception ex)
            {
                HiddenStatsPlugin.Log.LogError("[HiddenStats] 重置按钮文案切换异常：" + ex);
            }
        }

        /// <summary>
        /// Every frame, the button is resized to span from the input's top down to the lowest
        /// bottom of the input, plus and minus buttons, with all positions in the parent's space.
        /// Nothing happens while the input is narrower than 1, that is, not yet laid out.
        /// </summary>
        void LateUpdate()
        {
            if (_rect == null || _input == null)
                return;
            if (_input.rect.width < 1f)
                return;
            RectTransform parent = _rect.parent as RectTransform;
            if (parent == null)
                return;

            float top = LocalY(parent, _input, _input.rect.yMax);
            float bottom = LocalY(parent, _input, _input.rect.yMin);
            if (_plus != null)
            {
                float plusBottom = LocalY(parent, _plus, _plus.rect.yMin);
                if (plusBottom < bottom)
                    bottom = plusBottom;
            }
            if (_minus != null)
            {
                float minusBottom = LocalY(parent, _minus, _minus.rect.yMin);
                if (minusBottom < bottom)
                    bottom = minusBottom;
            }

            // The height is clamped to 40..200. Example: top 30 and bottom -50 give height 80 and
            // a centre y of -10.
            float height = top - bottom;
            if (height < 40f)
                height = 40f;
            if (height > 200f)
                height = 200f;

            _rect.anchorMin = new Vector2(0.5f, 0.5f);
            _rect.anchorMax = new Vector2(0.5f, 0.5f);
            _rect.pivot = new Vector2(0.5f, 0.5f);
            _rect.sizeDelta = new Vector2(40f, height);

            // The button sits 6 units left of the input's left edge. Example: a left edge at -100
            // puts the centre at -100 - 6 - 20 = -126.
            float left = LocalX(parent, _input, _input.rect.xMin);
            float width = 40f;
            _rect.anchoredPosition = new Vector2(left - 6f - width * 0.5f, (top + bottom) * 0.5f);
        }

        /// <summary>
        /// Moves a point at the target's local y (with x at 0) through world space into the
        /// parent's local space; returns 0 if either transform is missing.
        /// </summary>
        static float LocalY(RectTransform parent, RectTransform target, float localY)
        {
            if (parent == null || target == null)
                return 0f;
            return parent.InverseTransformPoint(target.TransformPoint(new Vector3(0f, localY, 0f))).y;
        }

        /// <summary>
        /// Same conversion for x, with y at 0.
        /// </summary>
        static float LocalX(RectTransform parent, RectTransform target, float localX)
        {
            if (parent == null || target == null)
                return 0f;
            return parent.InverseTransformPoint(target.TransformPoint(new Vector3(localX, 0f, 0f))).x;
        }
    }

    // 滚动条拖动：拖柄按位移滚动，点轨道则跳到对应位置。
    internal sealed class HiddenStatsBarDrag : MonoBehaviour, IPointerDownHandler, IDragHandler
    {
        /// <summary>
        /// Set by Init; the handlers return early while scroller is null.
        /// </summary>
        HiddenStatsScroller scroller;
        RectTransform track;
        bool isHandle;
        float lastY;

        /// <summary>
        /// handleMode chooses the behaviour: the handle scrolls by drag distance, while the track
        /// jumps to the pressed position.
        /// </summary>
        internal void Init(HiddenStatsScroller sc, RectTransform trackRt, bool handleMode)
        {
            scroller = sc;
            track = trackRt;
            isHandle = handleMode;
        }

        /// <summary>
        /// On the handle, only the start y is recorded so the first drag has a delta; on the track,
        /// the press jumps at once.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            if (isHandle)
            {
                lastY = eventData.position.y;
                return;
            }
            Jump(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (scroller == null)
                return;
            if (isHandle)
            {
                // The delta is in screen pixels since the last event; moving from y 300 to 310
                // calls AddOffset(10).
                float delta = eventData.position.y - lastY;
                lastY = eventData.position.y;
                scroller.AddOffset(delta);
                return;
            }
            Jump(eventData);
        }

        /// <summary>
        /// Maps the pointer to a fraction of the track measured from the top and scales it by
        /// MaxOffset.
        /// </summary>
        void Jump(PointerEventData eventData)
        {
            if (scroller == null || track == null)
                return;
            float maxOffset = scroller.MaxOffset;
            // Below 1 there is nothing to scroll.
            if (maxOffset < 1f)
                return;

            Canvas canvas = track.GetComponentInParent<Canvas>();
            // An overlay canvas needs a null camera for the conversion; other render modes use the
            // canvas's worldCamera.
            Camera cam = (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay) ? canvas.worldCamera : null;
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(track, eventData.position, cam, out local))
                return;

            float height = track.rect.height;
            if (height < 1f)
                return;
            // With the track's pivot at its centre, the top edge gives 0 and the bottom edge gives
            // 1. Example: height 200 and local y 50 give t = (100 - 50) / 200 = 0.25.
            float t = Mathf.Clamp01((height * 0.5f - local.y) / height);
            scroller.SetOffsetFromBar(t * maxOffset);
        }
    }
}
