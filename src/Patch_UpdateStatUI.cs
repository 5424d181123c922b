/*
 * Harmony patches that keep the extra stats in step with the unit editor's own value flow, sharing
 * state through static fields on ExtraStats. Before UpdateStatUI redraws, values are synced from
 * the manager, and afterwards LocalizationSync refreshes the row text. SetStats is followed by
 * ExtraStats.ApplyToBlueprint, and every SetStatValue records its manager in
 * ExtraStats.LastManager. The UpdateValue postfix clamps each extra row's value and stores it in
 * ExtraStats.LastValues to skip repeats; it asks for a live preview only on non-silent updates.
 * Melee weapons get a recalculated attack speed multiplier, and CustomCostLimit holds one integer
 * per editor manager.
 */
using System;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace BrabeRen.TabsHiddenStats
{
    /// <summary>
    /// 编辑页 UI 刷新前同步已加载的隐藏属性值，刷新后更新隐藏行文案。
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorUIManager), "UpdateStatUI")]
    internal static class Patch_UpdateStatUI
    {
        static void Prefix(UnitEditorUIManager __instance)
        {
            ExtraStats.SyncFromLoaded(__instance);
        }

        static void Postfix()
        {
            LocalizationSync.RefreshRows();
        }
    }

    [HarmonyPatch(typeof(UnitEditorManager), "SetStats")]
    internal static class Patch_SetStats
    {
        static void Postfix(UnitBlueprint __0)
        {
            try
            {
                ExtraStats.ApplyToBlueprint(__0);
            }
            catch (Exception e)
            {
                HiddenStatsPlugin.Log.LogError("[HiddenStats] SetStats Postfix 异常：" + e);
            }
        }
    }

    /// <summary>
    /// 记录最近一次写属性值的 UnitEditorManager。
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorManager), "SetStatValue")]
    internal static class Patch_SetStatValue
    {
        static void Postfix(UnitEditorManager __instance, UnitEditorManager.StatsWrapper.UnitStat __0, float __1)
        {
            try
            {
                ExtraStats.LastManager = __instance;
            }
            catch (Exception e)
            {
                HiddenStatsPlugin.Log.LogError("[HiddenStats] SetStatValue Postfix 异常：" + e);
            }
        }
    }

    /// <summary>
    /// 编辑框逐字输入会连续触发 UpdateValue(true)。我们只在值真正变化时记录，非静默更新时请求实时预览。
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorStatCell), "UpdateValue")]
    internal static class Patch_UpdateValue
    {
        /// <summary>
        /// __0 is the silent flag: silent (true) updates still record values, but only non-silent
        /// ones request a preview or change TauntTouchedByUser. Index 3 is the taunt row.
        /// </summary>
        static void Postfix(UnitEditorStatCell __instance, bool __0)
        {
            try
            {
                UnitEditorManager.StatsWrapper stat = ExtraStats.GetCellStat(__instance);
                int index = ExtraStats.IndexOf(stat);
                if (index < 0) return;

                float current = stat.CurrentValue;
                if (index == 3 && float.IsNaN(current)
                    && HiddenStatsPlugin.CfgTauntZeroNaN != null && HiddenStatsPlugin.CfgTauntZeroNaN.Value)
                {
                    // 嘲讽值保持 NaN，不做范围修正。
                    ExtraStats.LastValues[index] = current;
                    if (!__0) ExtraStats.RequestLivePreview();
                    return;
                }

                float v = ExtraStats.ClampToRange(index, current);
                if (float.IsNaN(current) || float.IsInfinity(current))
                {
                    stat.CurrentValue = v;
                    // Calling UpdateValue(true) re-enters this postfix with the now finite value
                    // as a silent update, so it is recorded without a preview.
                    __instance.UpdateValue(true);
                    ExtraStats.LastValues[index] = v;
                    return;
                }

                // Repeated keystroke updates with an unchanged value stop here; with a last value
                // of 1.5, a new 1.50005 is ignored.
                if (Mathf.Abs(v - ExtraStats.LastValues[index]) < 0.0001f) return;

                ExtraStats.LastValues[index] = v;
                // TauntTouchedByUser becomes true only when the user sets taunt to exactly 0, and
                // false for any other user-entered value.
                if (index == 3 && !__0) ExtraStats.TauntTouchedByUser = (v == 0f);
                if (!__0) ExtraStats.RequestLivePreview();
            }
            catch (Exception e)
            {
                HiddenStatsPlugin.Log.LogError("[HiddenStats] UpdateValue Postfix 异常：" + e);
            }
        }
    }

    /// <summary>
    /// 近战武器：按 (s+4)*0.2 重算 attackSpeedM，并放宽到 0.02~20。
    /// </summary>
    [HarmonyPatch(typeof(Weapon), "UpdateCounters")]
    internal static class Patch_UpdateCounters
    {
        static void Postfix(Weapon __instance, float __0)
        {
            try
            {
                if (!HiddenStatsPlugin.CfgWidenAttackSpeed.Value) return;
                if (__instance == null || __instance.isRange) return;
                // __0 is the float passed to UpdateCounters; 1 gives (1+4)*0.2 = 1.0, -4 gives 0
                // and clamps to 0.02, and 200 gives 40 and clamps to 20.
                __instance.attackSpeedM = Mathf.Clamp((__0 + 4f) * 0.2f, 0.02f, 20f);
            }
            catch (Exception e)
            {
                HiddenStatsPlugin.Log.LogError("[HiddenStats] UpdateCounters Postfix 异常：" + e);
            }
        }
    }

    /// <summary>自定义「人数上限」状态（按编辑器实例保存）。</summary>
    internal static class CustomCostLimit
    {
        private static readonly System.Collections.Generic.Dictionary<int, int> Values = new System.Collections.Generic.Dictionary<int, int>();

        /// <summary>
        /// Keyed by Unity instance ID, so each manager keeps its own value; a null manager or a
        /// missing key returns false with value 0.
        /// </summary>
        internal static bool TryGet(UnitEditorManager manager, out int value)
        {
            value = 0;
            if (manager == null) return false;
            try { return Values.TryGetValue(manager.GetInstanceID(), out value); }
            catch (Exception) { return false; }
        }

        internal static int Get(UnitEditorManager manager)
        {
            int v;
            // A missing entry and a stored 0 both return 0.
            return TryGet(manager, out v) ? v : 0;
        }

        internal static void Set(UnitEditorManager manager, int value)
        {
            if (manager == null) return;
            try { Values[manager.GetInstanceID()] = value; }
            catch (Exception) { }
        }

        internal static void Clear(UnitEditorManager manager)
        {
            if (manager == null) return;
            try { Values.Remove(manager.GetInstanceID()); }
            catch (Exception) { }
        }
    }
}
