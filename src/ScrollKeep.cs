/*
 * Keeps unit-editor list scroll positions and the UI selection steady while items or abilities are
 * equipped or removed. Attach patches the editor's RemoveProp, RemoveAbility, EquipNewAbility and
 * both EquipNewProp overloads with OnBefore as prefix and OnAfter as postfix. OnBefore snapshots
 * each active editor ScrollRect and the EventSystem selection, and OnAfter only arms a timed
 * window. Tick, which must be called repeatedly from outside, reapplies the snapshot during that
 * window and then puts back movement types and auto-scroll overrides before clearing state. A
 * cached list of ScrollRects avoids a scene-wide search on every call and is rebuilt whenever it
 * is empty or yields nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrabeRen.TabsHiddenStats
{
    /// <summary>
    /// 单位编辑器装卸道具/技能时保持列表的滚动位置与选中项。
    /// 挂载时把已知的编辑器类和方法直接解析出来，之后每次钩子调用都只走已经解析好的 MethodInfo 与缓存。
    /// </summary>
    internal static class ScrollKeep
    {
        /// <summary>
        /// Set before any patching is tried, so a second Attach call does nothing, even if the
        /// first one failed partway.
        /// </summary>
        private static bool s_attached;
        /// <summary>
        /// True from OnAfter until Tick finishes its final pass.
        /// </summary>
        private static bool s_pending;
        /// <summary>
        /// Realtime of the most recent OnAfter call. A new equip or remove restarts the window from
        /// this point.
        /// </summary>
        private static float s_time;
        private static float s_retryUntil;
        /// <summary>
        /// Stays null when the game has no UIAutoScrollRect type. In that case FindAsr returns null
        /// and all override handling is skipped.
        /// </summary>
        private static Type s_asrType;
        private static FieldInfo fAsrOverride;

        /// <summary>
        /// Cleared and refilled by every OnBefore, so a second equip during a pending window
        /// replaces the earlier snapshot.
        /// </summary>
        private static List<Snap> s_snaps = new List<Snap>();
        private static GameObject s_selected;

        /// <summary>本轮快照的耗时（毫秒），诊断用。</summary>
        private static float s_snapMs;

        /// <summary>
        /// 先按完整名称查找类型，找不到时按短名称在程序集内取第一个同名类。
        /// </summary>
        private static Type FindType(Assembly asm, string full, string shortName)
        {
            // The full name is tried first. Otherwise the first type with a matching short name in
            // GetTypes order is returned. If GetTypes throws, the result is null rather than a
            // partial search.
            Type exact = asm.GetType(full);
            if (exact != null) return exact;

            Type[] types = null;
            try { types = asm.GetTypes(); }
            catch { return null; }

            for (int i = 0; i < types.Length; i++)
            {
                if (types[i].Name == shortName) return types[i];
            }
            return null;
        }

        /// <summary>
        /// 沿父级向上找编辑器面板名称，判断该物体是否位于单位编辑器界面内。
        /// </summary>
        private static bool InEditorUI(Transform t)
        {
            Transform p = t;
            // Checks the transform itself and up to 14 ancestors. Matching is a case-insensitive
            // substring test, so "MainTabs" also qualifies.
            for (int d = 0; p != null && d < 15; p = p.parent, d++)
            {
                string n = p.name;
                if (n.IndexOf("UnitPage", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("ClothesAndPropsTab", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("MainTab", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("UnitEditor", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Unit Editor", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        internal static void Attach(Harmony harmony)
        {
            // A null harmony returns without setting the flag, so a later call can still attach.
            if (s_attached || harmony == null) return;
            s_attached = true;
            try
            {
                Assembly gameAsm = typeof(Landfall.TABS.UnitEditor.UnitEditorManager).Assembly;
                Type editor = typeof(Landfall.TABS.UnitEditor.UnitEditorManager);
                Type characterItemType = gameAsm.GetType("Landfall.TABS.CharacterItem");
                Type propItemData = gameAsm.GetType("Landfall.TABS.PropItemData");
                s_asrType = gameAsm.GetType("UIAutoScrollRect");
                // fAsrOverride stays null when the field is absent, which turns off override
                // capture and restore.
                if (s_asrType != null) fAsrOverride = AccessTools.Field(s_asrType, "overrideSelection");

                // These lookups depend on the names of the two private static hooks below.
                MethodInfo mBefore = typeof(ScrollKeep).GetMethod("OnBefore", BindingFlags.NonPublic | BindingFlags.Static);
                MethodInfo mAfter = typeof(ScrollKeep).GetMethod("OnAfter", BindingFlags.NonPublic | BindingFlags.Static);
                HarmonyMethod prefix = new HarmonyMethod(mBefore);
                HarmonyMethod postfix = new HarmonyMethod(mAfter);

                MethodInfo mRemoveProp = AccessTools.Method(editor, "RemoveProp");
                MethodInfo mRemoveAbility = AccessTools.Method(editor, "RemoveAbility");
                // When CharacterItem is not found, the lookup matches by method name alone.
                MethodInfo mEquipAbility = AccessTools.Method(editor, "EquipNewAbility", characterItemType == null ? null : new Type[] { characterItemType });
                MethodInfo mEquipProp1 = AccessTools.Method(editor, "EquipNewProp", characterItemType == null ? null : new Type[] { characterItemType });
                MethodInfo mEquipProp2 = AccessTools.Method(editor, "EquipNewProp", characterItemType != null && propItemData != null ? new Type[] { characterItemType, propItemData } : null);

                int n = 0;
                // Each found method gets the same prefix/postfix pair. Methods that are not found
                // are skipped and only show as false in the log line.
                if (mRemoveProp != null) { harmony.Patch(mRemoveProp, prefix: prefix, postfix: postfix); n++; }
                if (mRemoveAbility != null) { harmony.Patch(mRemoveAbility, prefix: prefix, postfix: postfix); n++; }
                if (mEquipAbility != null) { harmony.Patch(mEquipAbility, prefix: prefix, postfix: postfix); n++; }
                if (mEquipProp1 != null) { harmony.Patch(mEquipProp1, prefix: prefix, postfix: postfix); n++; }
                if (mEquipProp2 != null) { harmony.Patch(mEquipProp2, prefix: prefix, postfix: postfix); n++; }
                HiddenStatsPlugin.Verbose("[滚动] 挂载：asr=" + (s_asrType != null) + " removeProp=" + (mRemoveProp != null) + " removeAbility=" + (mRemoveAbility != null) + " equipAbility=" + (mEquipAbility != null) + " equip1=" + (mEquipProp1 != null) + " equip2=" + (mEquipProp2 != null) + " 命中=" + n);
            }
            catch (Exception e)
            {
                // If an exception occurs after some patches were applied, those patches stay in
                // place.
                HiddenStatsPlugin.Diag("[滚动] 挂载失败：" + e.Message);
            }
        }

        /// <summary>
        /// With diagnostics on, the stopwatch first times the snapshot and then restarts, so
        /// OnAfter's reading covers only the game method plus the postfix.
        /// </summary>
        private static void OnBefore()
        {
            if (HiddenStatsPlugin.DiagEnabled)
            {
                s_sw.Restart();
                Snapshot();
                s_snapMs = (float)s_sw.Elapsed.TotalMilliseconds;
                s_sw.Restart();
            }
            else
            {
                Snapshot();
            }
            DumpAll("前");
        }

        private static void OnAfter()
        {
            // Example: OnAfter at t=10.00 makes Tick wait until 10.08. Tick then restores on every
            // call and does the final pass on its first call at or after 10.90.
            s_pending = true;
            s_time = Time.realtimeSinceStartup;
            s_retryUntil = s_time + 0.9f;
            if (HiddenStatsPlugin.DiagEnabled)
            {
                TimeSpan ts = s_sw.Elapsed;
                HiddenStatsPlugin.Diag("[滚动] 装卸钩子：快照=" + s_snapMs.ToString("F2") + "ms，游戏主体+后置钩子=" + ((float)ts.TotalMilliseconds).ToString("F2") + "ms，缓存容器=" + s_cache.Count);
            }
            DumpAll("后");
        }

        /// <summary>
        /// Searches the transform itself and up to nine ancestors for the auto-scroll component.
        /// </summary>
        private static Component FindAsr(Transform t)
        {
            Transform p = t;
            for (int d = 0; p != null && d < 10; p = p.parent, d++)
            {
                Component c = s_asrType != null ? p.GetComponent(s_asrType) : null;
                if (c != null) return c;
            }
            return null;
        }

        private static bool IsValidEditorScroll(ScrollRect sr)
        {
            // Destroyed Unity objects compare equal to null, so stale cache entries fail these
            // checks.
            if (sr == null || sr.gameObject == null || !sr.gameObject.activeInHierarchy) return false;
            if (sr.content == null) return false;
            return InEditorUI(sr.transform);
        }

        /// <summary>
        /// 在场景中搜索全部 ScrollRect，只把编辑器界面内有效的缓存下来，
        /// 之后装卸时优先走缓存，避免每次都搜整棵场景树。
        /// </summary>
        private static void RebuildCache()
        {
            s_cache.Clear();
            try
            {
                // FindObjectsOfType returns only active objects, so lists hidden at rebuild time
                // are not cached until a later rebuild.
                UnityEngine.Object[] all = UnityEngine.Object.FindObjectsOfType(typeof(ScrollRect));
                foreach (UnityEngine.Object o in all)
                {
                    ScrollRect sr = o as ScrollRect;
                    if (IsValidEditorScroll(sr)) s_cache.Add(sr);
                }
            }
            catch (Exception e)
            {
                HiddenStatsPlugin.Diag("[滚动] 重建缓存失败：" + e.Message);
            }
        }

        /// <summary>清空缓存，下一次快照时重建。</summary>
        internal static void InvalidateCache()
        {
            s_cache.Clear();
        }

        private static void CollectFromCache()
        {
            // Compacts the cache in place while collecting snaps. Example: [A, dead, B] becomes
            // [A, B], writeIndex is 2, and the one trailing slot is removed.
            int writeIndex = 0;
            for (int i = 0; i < s_cache.Count; i++)
            {
                ScrollRect sr = s_cache[i];
                if (!IsValidEditorScroll(sr)) continue;

                s_cache[writeIndex++] = sr;

                Snap s = new Snap();
                s.sr = sr;
                s.content = sr.content;
                // The path label is built only when diagnostics are on, to avoid string work
                // otherwise.
                s.label = HiddenStatsPlugin.DiagEnabled ? Path(sr.transform) : "";
                s.ap = sr.content.anchoredPosition;
                s.v = sr.verticalNormalizedPosition;
                s.h = sr.horizontalNormalizedPosition;
                s.move = sr.movementType;
                s.asr = FindAsr(sr.transform);
                // The auto-scroll override seen before the change is stored so the final pass can
                // put it back.
                if (s.asr != null && fAsrOverride != null) s.asrOverride = fAsrOverride.GetValue(s.asr) as GameObject;
                s_snaps.Add(s);
            }
            if (writeIndex < s_cache.Count) s_cache.RemoveRange(writeIndex, s_cache.Count - writeIndex);
        }

        private static void Snapshot()
        {
            // A call inside an open window first puts back what Restore forced, so the new
            // snapshot records the lists' own movement types and overrides.
            if (s_pending) { RestoreAsrOverride(); RestoreMovement(); }
            s_snaps.Clear();
            // The selection is cleared first so that a failed snapshot cannot restore a selection
            // from an earlier call.
            s_selected = null;
            try
            {
                EventSystem es = EventSystem.current;
                if (es != null) s_selected = es.currentSelectedGameObject;

                if (s_cache.Count == 0) RebuildCache();
                CollectFromCache();

                // 缓存里的对象可能在两次装卸之间被销毁；一个都收集不到时再全量重建一次。
                if (s_snaps.Count == 0)
                {
                    RebuildCache();
                    CollectFromCache();
                }
            }
            catch (Exception e)
            {
                HiddenStatsPlugin.Diag("[滚动] 快照失败：" + e.Message);
            }
        }

        internal static void Tick()
        {
            if (!s_pending) return;
            float now = Time.realtimeSinceStartup;
            // Waits 0.08 seconds after the hooked call before the first restore.
            if (now - s_time < 0.08f) return;
            // Restore runs on every Tick within the window, so positions the game changes a few
            // frames later are pushed back again.
            Restore();
            // After the window, auto-scroll overrides and movement types return to their snapshot
            // values and all state is dropped, until the next OnBefore/OnAfter pair.
            if (now >= s_retryUntil)
            {
                RestoreAsrOverride();
                RestoreMovement();
                s_pending = false;
                s_snaps.Clear();
                s_selected = null;
            }
        }

        private static void Restore()
        {
            try
            {
                for (int i = 0; i < s_snaps.Count; i++)
                {
                    Snap s = s_snaps[i];
                    if (s == null) continue;
                    if (s.sr == null || s.sr.gameObject == null) continue;
                    if (s.content == null || s.content.gameObject == null) continue;
                    ScrollRect sr = s.sr;
                    RectTransform rt = s.content;
                    Vector2 before = rt.anchoredPosition;
                    // Unrestricted movement during the window keeps elastic or clamped scrolling
                    // from pulling the content back toward its bounds. RestoreMovement resets it
                    // at the end.
                    if (sr.movementType != ScrollRect.MovementType.Unrestricted)
                        sr.movementType = ScrollRect.MovementType.Unrestricted;
                    // Writes happen only when the drift exceeds 0.5 units or 0.01 normalized, so
                    // lists that have not moved are not reassigned on every tick.
                    if (Mathf.Abs(rt.anchoredPosition.x - s.ap.x) > 0.5f || Mathf.Abs(rt.anchoredPosition.y - s.ap.y) > 0.5f)
                        rt.anchoredPosition = s.ap;
                    if (Mathf.Abs(sr.verticalNormalizedPosition - s.v) > 0.01f)
                        sr.verticalNormalizedPosition = s.v;
                    if (Mathf.Abs(sr.horizontalNormalizedPosition - s.h) > 0.01f)
                        sr.horizontalNormalizedPosition = s.h;
                    // Points the auto-scroll override at the selection captured before the call.
                    // asrApplied makes this write happen once per snapshot rather than on every
                    // tick.
                    if (s.asr != null && fAsrOverride != null && s_selected != null && s_selected.gameObject != null && !object.ReferenceEquals(s.asrApplied, s_selected))
                    {
                        fAsrOverride.SetValue(s.asr, s_selected);
                        s.asrApplied = s_selected;
                    }
                    if (HiddenStatsPlugin.DiagEnabled)
                    {
                        HiddenStatsPlugin.Diag("[滚动] 保持 " + s.label + " | 快照 ap=" + F2(s.ap.x) + "," + F2(s.ap.y) + " v=" + F2(s.v) + " h=" + F2(s.h) + " | 前 ap=" + F2(before.x) + "," + F2(before.y) + " | 后 ap=" + F2(rt.anchoredPosition.x) + "," + F2(rt.anchoredPosition.y) + " v=" + F2(sr.verticalNormalizedPosition) + " | asr=" + (s.asr != null) + " sel=" + (s_selected != null ? s_selected.name : "-"));
                    }
                }
                DumpAll("恢复");
            }
            catch (Exception e) { HiddenStatsPlugin.Diag("[滚动] 恢复失败：" + e.Message); }
        }

        private static void RestoreMovement()
        {
            for (int i = 0; i < s_snaps.Count; i++)
            {
                Snap s = s_snaps[i];
                if (s == null || s.sr == null || s.sr.gameObject == null) continue;
                // Resets each list to the movement type it had at snapshot time. Per-list errors
                // are ignored so the remaining lists are still reset.
                try { s.sr.movementType = s.move; } catch { }
            }
        }

        private static void RestoreAsrOverride()
        {
            for (int i = 0; i < s_snaps.Count; i++)
            {
                Snap s = s_snaps[i];
                if (s == null || s.asr == null || fAsrOverride == null) continue;
                // Writes back the override value seen at snapshot time, even when that value was
                // null.
                try { fAsrOverride.SetValue(s.asr, s.asrOverride); } catch { }
            }
        }

        /// <summary>诊断输出用的数值格式化。</summary>
        private static string F2(float v) { return v.ToString("F2"); }
        private static string V3(Vector3 v) { return "(" + v.x.ToString("F1") + "," + v.y.ToString("F1") + "," + v.z.ToString("F1") + ")"; }

        /// <summary>
        /// Builds the object's name plus up to three ancestors, for example "A/B/C/Name".
        /// </summary>
        private static string Path(Transform t)
        {
            string p = t.name;
            Transform par = t.parent;
            for (int i = 0; par != null && i < 3; par = par.parent, i++)
            {
                p = par.name + "/" + p;
            }
            return p;
        }

        /// <summary>
        /// Runs only with diagnostics on. It searches the whole scene on each call, independent of
        /// the cache, and logs every active editor ScrollRect.
        /// </summary>
        private static void DumpAll(string tag)
        {
            if (!HiddenStatsPlugin.DiagEnabled) return;
            try
            {
                UnityEngine.Object[] found = UnityEngine.Object.FindObjectsOfType(typeof(ScrollRect));
                int n = 0;
                for (int i = 0; i < found.Length; i++)
                {
                    ScrollRect sr = found[i] as ScrollRect;
                    if (sr == null || sr.gameObject == null || !sr.gameObject.activeInHierarchy) continue;
                    if (!InEditorUI(sr.transform)) continue;
                    RectTransform content = sr.content;
                    RectTransform vp = sr.viewport;
                    bool mask = vp != null && vp.GetComponent<RectMask2D>() != null;
                    string s = "[滚动诊断] " + tag + " SR#" + n + " " + Path(sr.transform);
                    s += " | v=" + F2(sr.verticalNormalizedPosition) + " h=" + F2(sr.horizontalNormalizedPosition);
                    s += " vert=" + sr.vertical + " horiz=" + sr.horizontal + " move=" + sr.movementType;
                    s += " content=" + (content != null ? content.name : "-") + " | vp=" + (vp != null ? vp.name : "-") + " mask=" + mask + (vp != null ? " vprect=" + F2(vp.rect.width) + "," + F2(vp.rect.height) : "");
                    if (content != null)
                    {
                        s += " ap=" + F2(content.anchoredPosition.x) + "," + F2(content.anchoredPosition.y);
                        s += " size=" + F2(content.sizeDelta.x) + "," + F2(content.sizeDelta.y);
                        s += " rect=" + F2(content.rect.width) + "," + F2(content.rect.height);
                        s += " child=" + content.childCount;
                        string kids = "";
                        // Lists at most the first five children by name.
                        int cnt = Math.Min(content.childCount, 5);
                        for (int c = 0; c < cnt; c++)
                        {
                            if (c > 0) kids += ",";
                            kids += content.GetChild(c).name;
                        }
                        s += " kids=[" + kids + "]";
                    }
                    Component asr = FindAsr(sr.transform);
                    if (asr != null)
                    {
                        GameObject ov = fAsrOverride != null ? fAsrOverride.GetValue(asr) as GameObject : null;
                        s += " | ASR override=" + (ov != null ? ov.name : "-");
                    }
                    HiddenStatsPlugin.Diag(s);
                    // The component tree is dumped only for the pre-change pass, to keep the log
                    // shorter.
                    if (content != null && tag == "前")
                    {
                        DumpTree(content, tag, 1, 2);
                    }
                    n++;
                }
                try
                {
                    EventSystem es = EventSystem.current;
                    if (es != null && es.currentSelectedGameObject != null)
                    {
                        HiddenStatsPlugin.Diag("[滚动诊断] " + tag + " EventSystem 选中=" + Path(es.currentSelectedGameObject.transform));
                    }
                }
                catch (Exception) { }
            }
            catch (Exception e) { HiddenStatsPlugin.Diag("[滚动诊断] 失败：" + e.Message); }
        }

        /// <summary>
        /// Starting at depth 1 with maxDepth 2, this logs the content object and its direct
        /// children, together with their component type names.
        /// </summary>
        private static void DumpTree(Transform t, string tag, int depth, int maxDepth)
        {
            if (t == null || depth > maxDepth) return;
            RectTransform rt = t as RectTransform;
            string comps = "";
            Component[] cs = t.GetComponents<Component>();
            for (int i = 0; i < cs.Length; i++)
            {
                if (cs[i] == null) continue;
                if (comps != "") comps += ",";
                comps += cs[i].GetType().Name;
            }
            string s = "[滚动诊断] " + tag + " 树 d" + depth + " " + t.name;
            if (rt != null)
            {
                s += " rect=" + F2(rt.rect.width) + "," + F2(rt.rect.height);
                s += " ap=" + F2(rt.anchoredPosition.x) + "," + F2(rt.anchoredPosition.y);
                s += " child=" + rt.childCount;
            }
            s += " [" + comps + "]";
            HiddenStatsPlugin.Diag(s);
            for (int i = 0; i < t.childCount; i++)
            {
                DumpTree(t.GetChild(i), tag, depth + 1, maxDepth);
            }
        }

        private sealed class Snap
        {
            public ScrollRect sr;
            public RectTransform content;
            public string label;
            public Vector2 ap;
            public float v;
            public float h;
            public ScrollRect.MovementType move;
            public Component asr;
            public GameObject asrOverride;
            /// <summary>
            /// The last selection that Restore wrote into the override, used to avoid repeating the
            /// same write.
            /// </summary>
            public GameObject asrApplied;
        }

        /// <summary>
        /// Persists across calls. It holds only ScrollRects that passed IsValidEditorScroll when
        /// added and is compacted during each collect.
        /// </summary>
        private static List<ScrollRect> s_cache = new List<ScrollRect>();
        /// <summary>
        /// Shared by OnBefore and OnAfter. Its readings are used only when diagnostics are on.
        /// </summary>
        private static readonly Stopwatch s_sw = new Stopwatch();
    }
}
