/*
 * Logs the layout state of visible UI rects through HiddenStatsPlugin.Diag. A rect is logged only
 * if its name contains one of the keywords and one of its ancestors has "Unit Editor" in its name.
 * Tick runs Probe at most once every three seconds. Probe builds a signature from each rect's
 * geometry and layout components and logs it only when it differs from the last signature stored
 * for that instance ID in s_seen. Exceptions are caught in Tick and logged instead of propagating.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BrabeRen.TabsHiddenStats
{
    /// <summary>
    /// 诊断用：枚举可见 UI 的布局/容器组件，查清“撑宽 Unit Base”的真凶（MOD 自己加载的 Text、
    /// 行里那些竖 Slot、列表盘子）。按节流调用。
    /// 只报可见的那部分（从 Unit Editor 下长起来的），对局内其他界面无副作用。
    /// </summary>
    internal static class LayoutProbe
    {
        /// <summary>
        /// Real time before which Tick skips probing; it starts at zero, so the first Tick probes
        /// at once.
        /// </summary>
        private static float                s_next;
        private static readonly Dictionary<int, string> s_seen = new Dictionary<int, string>();
        private static readonly string[]    NameKeywords =
        {
            "Cell", "Button", "Item", "Row", "List", "Grid", "Content", "Clothing", "Weapon",
            "Ability", "Rider", "UnitBase", "Slot", "Browser", "Selectable", "Panel", "Viewport",
        };

        internal static void Tick()
        {
            try
            {
                // realtimeSinceStartup ignores timeScale, so the throttle keeps running while the
                // game is paused.
                if (Time.realtimeSinceStartup < s_next) return;
                s_next = Time.realtimeSinceStartup + 3f;   // 差不多进入面板就自己探一次
                Probe();
            }
            catch (Exception e) { HiddenStatsPlugin.Diag("[布局] 探针异常：" + e.Message); }
        }

        private static bool Match(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            // Case-insensitive substring match, so "weaponSlot2" matches through both "Weapon" and
            // "Slot".
            for (int i = 0; i < NameKeywords.Length; i++)
                if (n.IndexOf(NameKeywords[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static string V2(Vector2 v)
        {
            return "(" + v.x.ToString("F1") + "," + v.y.ToString("F1") + ")";
        }

        private static string CompTags(RectTransform rt)
        {
            var tags = new List<string>();
            if (rt.GetComponent<LayoutGroup>() != null)      tags.Add("LG");
            if (rt.GetComponent<LayoutElement>() != null)    tags.Add("LE");
            if (rt.GetComponent<ContentSizeFitter>() != null) tags.Add("Fitter");
            if (rt.GetComponent<RectMask2D>() != null)       tags.Add("Mask");
            if (rt.GetComponent<ScrollRect>() != null)       tags.Add("ScrollRect");
            // Tags appear in a fixed order; with none the log shows "comp=[]".
            return string.Join(",", tags.ToArray());
        }

        private static void Probe()
        {
            var all = UnityEngine.Object.FindObjectsOfType<RectTransform>();
            int logged = 0;
            for (int i = 0; i < all.Length; i++)
            {
                var rt = all[i];
                if (rt == null || !rt.gameObject.activeInHierarchy) continue;
                if (!Match(rt.name)) continue;

                // 只要从 Unit Editor 下长出来的（屏外的单位列表不算）
                var p = rt.parent; bool underUnitEditor = false;
                // The walk starts at the parent, so only ancestors can satisfy the "Unit Editor"
                // check.
                while (p != null)
                {
                    if (p.name.IndexOf("Unit Editor", StringComparison.OrdinalIgnoreCase) >= 0) { underUnitEditor = true; break; }
                    p = p.parent;
                }
                if (!underUnitEditor) continue;

                int id = rt.GetInstanceID();
                string sig = "pos=" + V2(rt.anchoredPosition) + " sd=" + V2(rt.sizeDelta)
                    + " anchor=" + V2(rt.anchorMin) + "-" + V2(rt.anchorMax)
                    + " piv=" + V2(rt.pivot) + " rect=" + rt.rect.width.ToString("F1") + "x" + rt.rect.height.ToString("F1")
                    + " comp=[" + CompTags(rt) + "]";
                // The name is part of the stored key, so a renamed object with the same ID is
                // logged again.
                string whole = rt.name + "|" + sig;
                string prev;
                // An element whose position, size and components are unchanged since the last
                // probe stays silent; moving it by 0.1 logs it again.
                if (s_seen.TryGetValue(id, out prev) && prev == whole) continue;
                s_seen[id] = whole;

                string par = rt.parent == null ? "-" : rt.parent.name;
                HiddenStatsPlugin.Diag("[布局] " + rt.name + " < " + par + " | " + sig);
                logged++;
                // The check runs after the increment, so one probe logs at most 81 lines.
                if (logged > 80) return;   // 防刷屏
            }
        }
    }
}
