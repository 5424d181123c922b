/*
 * Harmony postfixes that let a saved unit carry a custom price outside the editor's usual range
 * and report that price back to the game. When a unit loads, its custom cost is recorded in
 * CustomCostLimit for that editor. Entering the save screen widens the price input and writes the
 * recorded value back into it. GetBlueprint stamps the recorded value onto each blueprint it
 * builds, and GetUnitCost returns that value wherever a cost is read. Other postfixes widen the
 * description box, turn off rich text while an input field has focus so tags show, and rewrite
 * cost labels so negative prices appear with their sign.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace BrabeRen.TabsHiddenStats
{
    // ==========================================================
    // 自定义价格
    // ----------------------------------------------------------
    // customCost 本身是 int。这里不改存档结构，只放宽编辑器自身的输入限制，
    // 让保存出来的兵种可以使用超出原版范围的自定义价格。
    // ==========================================================

    /// <summary>
    /// 进入保存页时放宽输入限制，并把已接管的自定义价格写回价格输入框。
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorSaveScreen), "OnEnterSaveScreen")]
    internal static class Patch_OnEnterSaveScreen
    {
        /// <summary>
        /// Makes the "input ready" diagnostic appear only once per process, however often the save
        /// screen is entered.
        /// </summary>
        private static bool DiagDone = false;

        private static void Postfix(UnitEditorSaveScreen __instance)
        {
            // Set before any config check, so the screen reference is stored even when the price
            // unlock is switched off.
            Patch_SetCustomCost.s_descScreen = __instance;
            // Description widening depends only on its own option and runs before the price option
            // can cause an early return.
            if (HiddenStatsPlugin.CfgUnlimitDesc != null && HiddenStatsPlugin.CfgUnlimitDesc.Value)
                Patch_SetCustomCost.WidenDescription(__instance);
            if (HiddenStatsPlugin.CfgUnlimitCost == null ||
                !HiddenStatsPlugin.CfgUnlimitCost.Value) return;

            try
            {
                Patch_SetCustomCost.WidenInput(__instance);
                if (!DiagDone)
                {
                    DiagDone = true;
                    HiddenStatsPlugin.Diag("[价格] 保存页已就绪，价格输入框字符上限已交给本插件接管。");
                }

                // If the reflected manager field could not be resolved, mgr stays null and the
                // cast below ends the method.
                object mgr = Patch_SetCustomCost.FManager == null
                    ? null
                    : Patch_SetCustomCost.FManager.GetValue(__instance);
                UnitEditorManager editor = mgr as UnitEditorManager;
                if (editor == null) return;

                int cost;
                // Under auto-cost the field is left as the game filled it; otherwise the recorded
                // price replaces whatever the screen displayed.
                if (CustomCostLimit.TryGet(editor, out cost) && !editor.AutoCost)
                {
                    Patch_SetCustomCost.WriteText(__instance, cost.ToString());
                }
            }
            catch (Exception e)
            {
                HiddenStatsPlugin.Log.LogError("[HiddenStats] 保存页 Postfix 异常：" + e);
            }
        }
    }

    /// <summary>进入简介输入框时，按配置放宽简介长度限制。</summary>
    [HarmonyPatch(typeof(UnitEditorSaveScreen), "OnEnterDescription")]
    internal static class Patch_OnEnterDescription
    {
        private static void Postfix(UnitEditorSaveScreen __instance)
        {
            if (HiddenStatsPlugin.CfgUnlimitDesc != null && HiddenStatsPlugin.CfgUnlimitDesc.Value)
                Patch_SetCustomCost.WidenDescription(__instance);
        }
    }

    /// <summary>设置简介后，按配置再次放宽简介长度限制。</summary>
    [HarmonyPatch(typeof(UnitEditorSaveScreen), "SetDescription")]
    internal static class Patch_SetDescription
    {
        private static void Postfix(UnitEditorSaveScreen __instance)
        {
            if (HiddenStatsPlugin.CfgUnlimitDesc != null && HiddenStatsPlugin.CfgUnlimitDesc.Value)
                Patch_SetCustomCost.WidenDescription(__instance);
        }
    }

    /// <summary>焦点期停用 richText，失焦时自动归还原值。</summary>
    internal static class RichTagEditor
    {
        /// <summary>
        /// Looked up once on first use and then reused; it stays null if TMP has no parameterless
        /// UpdateLabel.
        /// </summary>
        private static MethodInfo s_updateLabel;
        /// <summary>
        /// Holds each field's richText value from the first time it was focused. Entries are never
        /// removed, so a field that gets focus again keeps its first recorded value rather than the
        /// false set during focus.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<TMPro.TMP_InputField, bool> s_origRich =
            new System.Collections.Generic.Dictionary<TMPro.TMP_InputField, bool>();

        internal static void OnFocus(TMPro.TMP_InputField field)
        {
            if (!Enabled(field)) return;
            try
            {
                if (!s_origRich.ContainsKey(field))
                    s_origRich[field] = field.richText;
                field.richText = false;
                RefreshLabel(field);
            }
            catch (Exception e)
            {
                HiddenStatsPlugin.Verbose("[编码] 聚焦切换失败：" + e.Message);
            }
        }

        /// <summary>
        /// Puts back the recorded richText value, or leaves the field as it is if it was never
        /// recorded, then redraws the label.
        /// </summary>
        internal static void OnBlur(TMPro.TMP_InputField field)
        {
            if (!Enabled(field)) return;
            try
            {
                bool orig;
                if (s_origRich.TryGetValue(field, out orig))
                    field.richText = orig;
                RefreshLabel(field);
            }
            catch (Exception e)
            {
                HiddenStatsPlugin.Verbose("[编码] 失焦切换失败：" + e.Message);
            }
        }

        private static bool Enabled(TMPro.TMP_InputField field)
        {
            if (field == null || field.gameObject == null) return false;
            if (HiddenStatsPlugin.CfgShowTagsOnEdit == null ||
                !HiddenStatsPlugin.CfgShowTagsOnEdit.Value) return false;
            return true;
        }

        /// <summary>
        /// Calls TMP's private UpdateLabel so the switch takes effect at once. If the method is
        /// missing or the call throws, it falls back to marking the text component dirty.
        /// </summary>
        private static void RefreshLabel(TMPro.TMP_InputField field)
        {
            if (field == null) return;
            if (s_updateLabel == null)
                s_updateLabel = AccessTools.Method(typeof(TMPro.TMP_InputField), "UpdateLabel",
                                                   new Type[0]);
            if (s_updateLabel != null)
            {
                try { s_updateLabel.Invoke(field, null); return; }
                catch { /* 兼容不同游戏/TMP版本 */ }
            }
            // 降级：标脏文本组件，文字显示可能要等下次刷新才跟上
            if (field.textComponent != null) field.textComponent.SetAllDirty();
        }
    }

    /// <summary>
    /// Applies to every TMP_InputField in the game. Enabled only checks the option, so the tag
    /// display is not limited to the unit editor.
    /// </summary>
    [HarmonyPatch(typeof(TMPro.TMP_InputField), "OnSelect")]
    internal static class Patch_InputOnSelect
    {
        private static void Postfix(TMPro.TMP_InputField __instance) { RichTagEditor.OnFocus(__instance); }
    }

    [HarmonyPatch(typeof(TMPro.TMP_InputField), "OnDeselect")]
    internal static class Patch_InputOnDeselect
    {
        private static void Postfix(TMPro.TMP_InputField __instance) { RichTagEditor.OnBlur(__instance); }
    }

    /// <summary>调试用：记录简介输入框被写入文本时的调用栈。</summary>
    [HarmonyPatch(typeof(TMPro.TMP_InputField), "set_text")]
    internal static class Patch_DescTextSet
    {
        /// <summary>
        /// Runs only with diagnostics on and only for the description field. The stack trace is cut
        /// to its first 1200 characters to keep each log entry bounded.
        /// </summary>
        private static void Postfix(TMPro.TMP_InputField __instance, string value)
        {
            if (!HiddenStatsPlugin.DiagEnabled) return;
            if (!Patch_SetCustomCost.IsDescriptionField(__instance)) return;
            int len = value == null ? 0 : value.Length;
            string st = "";
            try { st = Environment.StackTrace; }
            catch (Exception) { }
            if (st != null && st.Length > 1200) st = st.Substring(0, 1200);
            HiddenStatsPlugin.Diag("[简介] set_text len=" + len + "\n" + st);
        }
    }

    /// <summary>
    /// 载入兵种时，接管其自定义价格；没有自定义价格的兵种清除接管记录。
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorManager), "LoadUnit")]
    internal static class Patch_LoadUnitCost
    {
        /// <summary>
        /// __0 is the blueprint being loaded. A unit without useCustomCost clears the record, so a
        /// previous unit's price cannot carry over to the next unit.
        /// </summary>
        private static void Postfix(UnitEditorManager __instance, UnitBlueprint __0)
        {
            // Runs before the option check, so the cache is dropped on every load even when the
            // price unlock is off.
            ScrollKeep.InvalidateCache();   // 切模板/载入兵种后，底栏引用可能失效
            if (HiddenStatsPlugin.CfgUnlimitCost == null ||
                !HiddenStatsPlugin.CfgUnlimitCost.Value) return;
            try
            {
                if (__instance == null) return;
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
            catch (Exception e)
            {
                HiddenStatsPlugin.Log.LogError("[HiddenStats] LoadUnit Postfix 异常：" + e);
            }
        }
    }

    /// <summary>
    /// 生成蓝图时，若未启用自动价格且有接管的自定义价格，则写回真实整数。
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorManager), "GetBlueprint")]
    internal static class Patch_GetBlueprintCost
    {
        /// <summary>
        /// Runs after the game has built the blueprint, so these two fields override whatever the
        /// game wrote. Nothing changes under auto-cost or when no price was recorded.
        /// </summary>
        private static void Postfix(UnitEditorManager __instance, UnitBlueprint __result)
        {
            if (HiddenStatsPlugin.CfgUnlimitCost == null ||
                !HiddenStatsPlugin.CfgUnlimitCost.Value) return;
            try
            {
                if (__instance == null || __result == null) return;
                if (__instance.AutoCost) return;

                int cost;
                if (!CustomCostLimit.TryGet(__instance, out cost)) return;

                __result.useCustomCost = true;
                __result.customCost    = cost;
            }
            catch (Exception e)
            {
                HiddenStatsPlugin.Log.LogError("[HiddenStats] GetBlueprint Postfix 异常：" + e);
            }
        }
    }

    /// <summary>
    /// 中枢：任何调用 GetUnitCost 的地方都会拿到超出 0~65535 范围的真实 customCost。
    /// </summary>
    [HarmonyPatch(typeof(UnitBlueprint), "GetUnitCost")]
    internal static class Patch_GetUnitCost
    {
        private static FieldInfo FForceCost;

        /// <summary>
        /// Only costs of 0, costs from 1 to 65535, and units with a nonzero forceCost keep the
        /// game's result. For example, a customCost of 100000 makes the method return 100000.
        /// </summary>
        private static void Postfix(UnitBlueprint __instance, ref uint __result)
        {
            if (HiddenStatsPlugin.CfgUnlimitCost == null ||
                !HiddenStatsPlugin.CfgUnlimitCost.Value) return;
            try
            {
                if (__instance == null) return;
                if (!__instance.useCustomCost) return;

                int cost = __instance.customCost;
                if (cost == 0) return;
                // 原版范围内的价格交给官方路径
                if (cost > 0 && cost <= ushort.MaxValue) return;

                if (FForceCost == null)
                    FForceCost = AccessTools.Field(typeof(UnitBlueprint), "forceCost");
                if (FForceCost != null)
                {
                    object fc = FForceCost.GetValue(__instance);
                    if (fc is uint && (uint)fc != 0u) return;   // 设有 forceCost 的兵种，原样交还官方
                }

                // The int is cast to uint. Under C#'s default unchecked arithmetic a negative cost
                // wraps, so -1 becomes 4294967295.
                __result = (uint)cost;

                if (cost > ushort.MaxValue || cost < 0)
                {
                    // Logs only when the value differs from the last one logged. Because the
                    // tracker starts at -1, a first cost of -1 goes unlogged.
                    if (cost != _lastDiag)
                    {
                        _lastDiag = cost;
                        HiddenStatsPlugin.Diag("[价格] GetUnitCost 已按真实自定义价格返回：" + cost);
                    }
                }
            }
            catch (Exception e)
            {
                HiddenStatsPlugin.Log.LogError("[HiddenStats] GetUnitCost Postfix 异常：" + e);
            }
        }

        private static int _lastDiag = -1;
    }

    /// <summary>负数自定义价格的显示修正。</summary>
    internal static class NegativeCostUI
    {
        /// <summary>
        /// Returns false only when the option is on and the blueprint uses a negative custom cost.
        /// Every UI patch below therefore rewrites labels for negative prices alone, so -50 is
        /// shown as "-50".
        /// </summary>
        internal static bool Skip(UnitBlueprint bp)
        {
            return HiddenStatsPlugin.CfgNegativeCostUI == null ||
                   !HiddenStatsPlugin.CfgNegativeCostUI.Value ||
                   bp == null || !bp.useCustomCost || bp.customCost >= 0;
        }
    }

    [HarmonyPatch(typeof(TFBGames.UnitInfoBar), "SetUnitInfo")]
    internal static class Patch_UnitInfoBarCost
    {
        private static readonly FieldInfo FUnitCost =
            AccessTools.Field(typeof(TFBGames.UnitInfoBar), "unitCost");
        /// <summary>
        /// __0 is the unit being shown. The private unitCost label is overwritten with the signed
        /// custom cost after the game has set it.
        /// </summary>
        private static void Postfix(TFBGames.UnitInfoBar __instance, UnitBlueprint __0)
        {
            try
            {
                if (NegativeCostUI.Skip(__0) || FUnitCost == null) return;
                object label = FUnitCost.GetValue(__instance);
                if (label is TMPro.TMP_Text) ((TMPro.TMP_Text)label).text = __0.customCost.ToString();
            }
            catch (Exception e)
            {
                HiddenStatsPlugin.Log.LogError("[HiddenStats] UnitInfoBar 价格显示异常：" + e);
            }
        }
    }

    [HarmonyPatch(typeof(UnitButton), "SetupUnit", typeof(UnitButton.UnitButtonData))]
    internal static class Patch_UnitButtonCost
    {
        private static readonly FieldInfo FCost =
            AccessTools.Field(typeof(UnitButton), "m_cost");
        private static readonly FieldInfo FCustom =
            AccessTools.Field(typeof(UnitButton), "m_customUnitCost");
        /// <summary>
        /// The button has two cost labels, and each one that resolves to a TMP_Text gets the same
        /// signed text.
        /// </summary>
        private static void Postfix(UnitButton __instance, UnitButton.UnitButtonData __0)
        {
            try
            {
                if (__0 == null) return;
                UnitBlueprint bp = __0.unit;
                if (NegativeCostUI.Skip(bp)) return;
                string text = bp.customCost.ToString();
                if (FCost != null)
                {
                    object label = FCost.GetValue(__instance);
                    if (label is TMPro.TMP_Text) ((TMPro.TMP_Text)label).text = text;
                }
                if (FCustom != null)
                {
                    object label = FCustom.GetValue(__instance);
                    if (label is TMPro.TMP_Text) ((TMPro.TMP_Text)label).text = text;
                }
            }
            catch (Exception e)
            {
                HiddenStatsPlugin.Log.LogError("[HiddenStats] UnitButton 价格显示异常：" + e);
            }
        }
    }

    [HarmonyPatch(typeof(TFBGames.BattleRadialButton), "UpdateData")]
    internal static class Patch_RadialCost
    {
        private static readonly FieldInfo FCostLabel =
            AccessTools.Field(typeof(TFBGames.BattleRadialButton), "costLabel");
        /// <summary>
        /// Database entries that are not unit blueprints cast to null, and Skip then leaves their
        /// labels alone.
        /// </summary>
        private static void Postfix(TFBGames.BattleRadialButton __instance, IDatabaseEntity __0)
        {
            try
            {
                UnitBlueprint bp = __0 as UnitBlueprint;
                if (NegativeCostUI.Skip(bp) || FCostLabel == null) return;
                object label = FCostLabel.GetValue(__instance);
                if (label is TMPro.TMP_Text) ((TMPro.TMP_Text)label).text = bp.customCost.ToString();
            }
            catch (Exception e)
            {
                HiddenStatsPlugin.Log.LogError("[HiddenStats] BattleRadialButton 价格显示异常：" + e);
            }
        }
    }
}
