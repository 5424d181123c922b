/*
 * Harmony patches on the unit editor stats page that add extra stat rows and label them. The
 * SpawnStats prefix lengthens the stats array passed by reference, so the game's own row loop
 * receives the native wrappers followed by ExtraStats.Wrappers. The SpawnStats postfix then hands
 * the finished page to ExtraStats.SetupScroll. The SpawnStatsCell postfix attaches a reset button
 * to every cell. For cells whose stat ExtraStats.IndexOf finds, it also sets the name and
 * description text and registers the cell with LocalizationSync. Each patch catches and logs its
 * own exceptions, so an error is logged rather than thrown into the game's method.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS.UnitEditor;

namespace BrabeRen.TabsHiddenStats
{
    /// <summary>
    /// SpawnStats 每次生成属性页时调用。
    /// Prefix 里把 5 个自定义属性追加到传入的数组里，
    /// 官方的循环会自动为它们创建行。
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorStatsPageUI), "SpawnStats")]
    internal static class Patch_SpawnStats
    {
        /// <summary>
        /// Harmony binds __0 to the first parameter; because it is ref, assigning a new array
        /// replaces the one the original SpawnStats iterates.
        /// </summary>
        static void Prefix(ref UnitEditorManager.StatsWrapper[] __0)
        {
            try
            {
                if (!HiddenStatsPlugin.CfgEnabled.Value) return;
                ExtraStats.EnsureWrappers();

                if (__0 == null)
                {
                    HiddenStatsPlugin.Log.LogWarning("[HiddenStats] SpawnStats 传入的数组为空，跳过注入。");
                    return;
                }

                // Native ranges are widened before the duplicate check, so this still runs when
                // the array already holds the extra wrappers.
                ExtraStats.WidenNativeRanges(__0);
                if (ExtraStats.ContainsOurs(__0)) return;

                // The extras go after the native entries, in order; with 20 native wrappers and
                // Count 5 the page gets 25 entries.
                var list = new System.Collections.Generic.List<UnitEditorManager.StatsWrapper>(__0);
                for (int i = 0; i < ExtraStats.Count; i++) list.Add(ExtraStats.Wrappers[i]);
                __0 = list.ToArray();
                HiddenStatsPlugin.Log.LogInfo("[HiddenStats] 属性页行数：" + __0.Length + "（原生 " + (__0.Length - ExtraStats.Count) + " + 隐藏 5）");
            }
            catch (Exception e)
            {
                // __0 is reassigned only after the list is complete, so an exception before that
                // leaves the original array reference for SpawnStats.
                HiddenStatsPlugin.Log.LogError("[HiddenStats] SpawnStats Prefix 异常：" + e);
            }
        }

        static void Postfix(UnitEditorStatsPageUI __instance)
        {
            try
            {
                HiddenStatsPlugin.Diag("[HiddenStats] SpawnStats 完成：页面 " + __instance.GetInstanceID()
                    + "，行容器 " + (__instance.contentParent != null ? __instance.contentParent.GetInstanceID().ToString() : "空"));
                ExtraStats.SetupScroll(__instance);
            }
            catch (Exception e)
            {
                HiddenStatsPlugin.Log.LogError("[HiddenStats] SpawnStats Postfix 异常：" + e);
            }
        }
    }

    /// <summary>
    /// SpawnStatsCell：注入我们插入行的显示名与说明文本（官方按数组长度遍历，会给插入行建 cell）。
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorStatsPageUI), "SpawnStatsCell")]
    internal static class Patch_SpawnStatsCell
    {
        static void Postfix(ref UnitEditorStatCell __result)
        {
            try
            {
                UnitEditorStatCell cell = __result;
                if (cell == null) return;
                // The reset button goes on every cell, native or extra, before the index check
                // filters out native rows.
                ExtraStats.AttachResetButton(cell);

                UnitEditorManager.StatsWrapper stat = ExtraStats.GetCellStat(cell);
                int index = ExtraStats.IndexOf(stat);
                if (index < 0) return;

                if (cell.m_NameText != null)
                {
                    cell.m_NameText.Localized = false;
                    cell.m_NameText.LocaleID = ExtraStats.Name(index);
                }
                if (cell.m_DescriptionText != null)
                {
                    cell.m_DescriptionText.Localized = false;
                    cell.m_DescriptionText.LocaleID = ExtraStats.Desc(index);
                }

                LocalizationSync.Register(cell, index);
                LocalizationSync.ApplyCellText(cell, index);
                HiddenStatsPlugin.Verbose("[HiddenStats] 已设置隐藏行文案：" + ExtraStats.Name(index));
            }
            catch (Exception e)
            {
                HiddenStatsPlugin.Log.LogError("[HiddenStats] SpawnStatsCell Postfix 异常：" + e);
            }
        }
    }

    /// <summary>
    /// OnItemSelected：选中行只高亮，不再自动滚动到选中行（避免选中时整页乱跳）。
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorStatsPageUI), "OnItemSelected")]
    internal static class Patch_OnItemSelected
    {
        /// <summary>
        /// Only logs the selected row; nothing here changes the scroll position.
        /// </summary>
        static void Postfix(UnitEditorSelectableItem __0)
        {
            try
            {
                if (__0 == null) return;
                HiddenStatsPlugin.Verbose("[HiddenStats] 选中行：" + __0.name + "（不自动滚动）");
            }
            catch (Exception e)
            {
                HiddenStatsPlugin.Log.LogError("[HiddenStats] OnItemSelected Postfix 异常：" + e);
            }
        }
    }
}
