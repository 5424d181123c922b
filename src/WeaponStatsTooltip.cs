/*
 * A Harmony postfix on UnitEditorWeaponSlot.UpdateUI stores the equipped weapon wrapper on a
 * SlotWeaponRef component attached to the slot, so it is available later on hover. WeaponResolve
 * works from the topmost raycast hit and searches its parents for an item cell first, then a
 * weapon slot. ResolveAnchor returns that component as the card's identity. TryResolve builds
 * WeaponStatsData from the cell's item or from the slot's cached wrapper, along with the display
 * name read from the matching LocalizeText.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;

namespace BrabeRen.TabsHiddenStats
{
    /// <summary>挂载在单元格上，缓存当前已装备的 EquipedWeaponWrapper 供悬浮时解析。</summary>
    internal sealed class SlotWeaponRef : MonoBehaviour
    {
        /// <summary>
        /// This is overwritten each time UpdateUI runs on the slot, so it holds the last item
        /// passed there, which may be null.
        /// </summary>
        public UnitEditorManager.EquipedWeaponWrapper Wrapper;
    }

    /// <summary>
    /// 缓存当前已装备武器包装体。
    /// UpdateUI 在右侧武器槽刷新图标时被调用；保存包装体以便悬浮时直接解析。
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorWeaponSlot), "UpdateUI")]
    internal static class Patch_WeaponSlotUpdate
    {
        /// <summary>
        /// Harmony binds item to UpdateUI's parameter of the same name. The component is added once
        /// per slot and then reused. Exceptions are logged and swallowed, so UpdateUI's own work is
        /// unaffected.
        /// </summary>
        static void Postfix(UnitEditorWeaponSlot __instance, UnitEditorManager.EquipedWeaponWrapper item)
        {
            try
            {
                if (__instance == null) return;
                SlotWeaponRef slotRef = __instance.GetComponent<SlotWeaponRef>();
                if (slotRef == null) slotRef = __instance.gameObject.AddComponent<SlotWeaponRef>();
                slotRef.Wrapper = item;
            }
            catch (Exception ex)
            {
                HiddenStatsPlugin.Log.LogError("[WeaponTooltip] 缓存已装备武器异常：" + ex);
            }
        }
    }

    /// <summary>
    /// 武器悬浮解析。
    /// </summary>
    internal static class WeaponResolve
    {
        /// <summary>
        /// 从命中的图形游戏对象解析武器数据。
        /// 命中游戏对象必须位于 UnitEditorItemCell（选择列表/装备单元格）
        /// 或 UnitEditorWeaponSlot（右侧装备槽）内部。
        /// </summary>
        internal static bool TryResolve(GameObject go, out WeaponStatsData data)
        {
            data = null;
            if (go == null) return false;

            // ---- 尝试 UnitEditorItemCell（选择网格 / 装备网格）----
            var cell = go.GetComponentInParent<UnitEditorItemCell>();
            if (cell != null)
            {
                string displayName = ReadLocalizeText(cell.nameText);
                CharacterItem item = null;
                // If the Item getter throws, the item is treated as null and the search falls
                // through to the weapon slot check.
                try { item = cell.Item; } catch { item = null; }
                if (item != null)
                {
                    data = WeaponStatsReader.ReadFromItem(item, displayName);
                    // A cell with an item settles the result here, and the data must contain at
                    // least one weapon.
                    return data != null && data.HasAnyWeapon;
                }
            }

            // ---- 尝试 UnitEditorWeaponSlot（右侧已装备槽）----
            var slot = go.GetComponentInParent<UnitEditorWeaponSlot>();
            if (slot != null)
            {
                var slotRef = slot.GetComponent<SlotWeaponRef>();
                // A slot whose UpdateUI has not run yet, or whose cached wrapper is null, gives no
                // data.
                if (slotRef != null && slotRef.Wrapper != null)
                {
                    string displayName = ReadLocalizeText(slot.nameText);
                    data = WeaponStatsReader.ReadFromWrapper(slotRef.Wrapper, displayName);
                    return data != null && data.HasAnyWeapon;
                }
            }

            return false;
        }

        /// <summary>
        /// This uses the same parent search order as TryResolve, cell before slot, and returns the
        /// component itself so Update can compare anchors by reference.
        /// </summary>
        internal static Component ResolveAnchor(GameObject go)
        {
            if (go == null) return null;
            var cell = go.GetComponentInParent<UnitEditorItemCell>();
            if (cell != null) return cell;
            var slot = go.GetComponentInParent<UnitEditorWeaponSlot>();
            if (slot != null) return slot;
            return null;
        }

        /// <summary>
        /// Returns null for a missing component, empty text, or an exception from the Text
        /// accessor. The reader then receives a null display name.
        /// </summary>
        private static string ReadLocalizeText(LocalizeText lt)
        {
            if (lt == null) return null;
            try
            {
                TextMeshProUGUI txt = lt.Text;
                if (txt != null && !string.IsNullOrEmpty(txt.text)) return txt.text;
            }
            catch { }
            return null;
        }
    }
}
