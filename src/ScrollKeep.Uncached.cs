/*
 * Keeps the unit editor's scroll lists in place while a prop or ability is equipped or removed.
 * Attach patches the matching UnitEditorManager methods with a prefix and a postfix. The prefix
 * records each active editor scroll view's content position, normalized positions, movement type
 * and auto-scroll override. The postfix opens a 0.9-second window. While that window is open,
 * Tick, driven once per frame by its caller, forces those views back to the recorded state and
 * pins the override to the selection captured at snapshot time. When the window ends, Tick returns
 * the movement types and overrides. Every stage also writes diagnostic dumps of the editor's
 * scroll views to the log.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrabeRen.TabsHiddenStats
{
    // 基础滚动抗跳：
    //   修复 TABS 在单位编辑界面里重排滚动内容时引起的跳动
    //   （UIAutoScrollRect 的 overrideSelection 会让内容按焦点跳）。
    //
    // 做法：挂在 UnitEditorManager 移除 / 装备 prop 与能力的方法前后；
    // 前缀给单位编辑界面里的滚动视图打快照（anchoredPosition / 归一化位置 / 移动方式 / overrideSelection），
    // 后缀开始计时；之后 0.9 秒内每帧检查，偏离快照就还原，到期后恢复移动方式与 overrideSelection。
    internal static class ScrollKeep
    {
        /// <summary>
        /// Set on the first call with a non-null Harmony, before anything is patched, so a failed
        /// attach is never retried.
        /// </summary>
        private static bool s_attached;
        /// <summary>
        /// True from the postfix until the window expires. While it is set, Tick restores the
        /// views, and Snapshot first undoes the state that Restore forced.
        /// </summary>
        private static bool s_pending;
        /// <summary>
        /// Real time of the latest postfix, which Tick uses for its 0.02-second delay. Real time
        /// keeps counting even when the game's time scale is zero.
        /// </summary>
        private static float s_time;
        /// <summary>
        /// End of the hold window, always s_time plus 0.9. Each postfix pushes it back: calls at
        /// 10.0 and 10.5 keep the window open until 11.4.
        /// </summary>
        private static float s_retryUntil;
        private static List<Snap> s_snaps = new List<Snap>();
        /// <summary>
        /// Resolved by name in Attach. If it stays null, FindAsr finds nothing and all override
        /// handling is skipped.
        /// </summary>
        private static Type s_asrType;
        /// <summary>
        /// The override field, written through reflection. It is null when the type or the field is
        /// missing.
        /// </summary>
        private static FieldInfo fAsrOverride;
        /// <summary>
        /// The EventSystem selection captured by the latest snapshot. Restore writes it into every
        /// snapped view's override.
        /// </summary>
        private static GameObject s_selected;

        /// <summary>
        /// Everything needed to put one scroll view back. The movement type and override are kept
        /// separately because Restore overwrites both while the window is open.
        /// </summary>
        private sealed class Snap
        {
            public ScrollRect sr;
            public RectTransform content;
            public string label;       // 用于日志：组件路径
            public Vector2 ap;         // anchoredPosition
            public float v, h;         // verticalNormalized / horizontalNormalized
            public ScrollRect.MovementType move;
            public Component asr;      // UIAutoScrollRect
            public GameObject asrOverride;
        }

        private static Type FindType(Assembly asm, string full, string shortName)
        {
            Type t = asm.GetType(full);
            if (t != null) return t;
            Type[] ts = null;
            try { ts = asm.GetTypes(); } catch { return null; }
            for (int i = 0; i < ts.Length; i++)
                if (ts[i].Name == shortName) return ts[i];
            return null;
        }

        // 沿父链找 UIAutoScrollRect（TABS 自己的滚动组件）
        private static Component FindAsr(Transform t)
        {
            Transform cur = t;
            // Checks the given transform first, then up to nine ancestors. A component two levels
            // up, on the grandparent, is found at depth 2.
            for (int depth = 0; cur != null && depth < 10; cur = cur.parent, depth++)
            {
                Component c = s_asrType != null ? cur.GetComponent(s_asrType) : null;
                if (c != null) return c;
            }
            return null;
        }

        // 只抓单位编辑界面内的滚动视图（按父链上的名字判断），
        // 其它滚动列表一律不碰。
        private static bool InEditorUI(Transform t)
        {
            Transform cur = t;
            // Looks at t and up to 14 ancestors for a case-insensitive substring match, so a panel
            // named "unitpage_left" qualifies.
            for (int d = 0; cur != null && d < 15; cur = cur.parent, d++)
            {
                string n = cur.name;
                if (n.IndexOf("UnitPage", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("ClothesAndPropsTab", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("MainTab", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("UnitEditor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("Unit Editor", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        internal static void Attach(Harmony harmony)
        {
            if (s_attached || harmony == null) return;
            s_attached = true;
            try
            {
                // The manager is referenced directly, so its assembly is used to look up the other
                // game types by full name.
                Assembly asm = typeof(Landfall.TABS.UnitEditor.UnitEditorManager).Assembly;
                Type manager = typeof(Landfall.TABS.UnitEditor.UnitEditorManager);
                Type charItem = asm.GetType("Landfall.TABS.CharacterItem");
                Type propData = asm.GetType("Landfall.TABS.PropItemData");
                // Looked up with no namespace. If the type isn't found, views are still
                // snapshotted and restored, just without override pinning.
                s_asrType = asm.GetType("UIAutoScrollRect");
                if (s_asrType != null)
                    fAsrOverride = AccessTools.Field(s_asrType, "overrideSelection");

                // 移除 / 装备 prop 与能力，都走 UnitEditorManager 的这几个方法。
                MethodInfo pre = typeof(ScrollKeep).GetMethod("OnBefore", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo post = typeof(ScrollKeep).GetMethod("OnAfter", BindingFlags.Static | BindingFlags.NonPublic);
                HarmonyMethod prefix = new HarmonyMethod(pre);
                HarmonyMethod postfix = new HarmonyMethod(post);

                MethodInfo mRemoveProp = AccessTools.Method(manager, "RemoveProp");
                MethodInfo mRemoveAbility = AccessTools.Method(manager, "RemoveAbility");
                // With a null parameter array, the lookup matches on the method name alone.
                MethodInfo mEquipAbility = AccessTools.Method(manager, "EquipNewAbility", charItem == null ? null : new Type[] { charItem });
                MethodInfo mEquip1 = AccessTools.Method(manager, "EquipNewProp", charItem == null ? null : new Type[] { charItem });
                // The two-argument overload is searched only when both parameter types resolved.
                // Otherwise the lookup is by name, the same as for mEquip1.
                MethodInfo mEquip2 = AccessTools.Method(manager, "EquipNewProp",
                    (charItem != null && propData != null) ? new Type[] { charItem, propData } : null);

                // Counts the methods actually patched, for the log line below. Each method that
                // isn't found is skipped on its own.
                int n = 0;
                // 移除 prop
                if (mRemoveProp != null)
                {
                    harmony.Patch(mRemoveProp, prefix: prefix, postfix: postfix);
                    n++;
                }
                // 移除能力
                if (mRemoveAbility != null)
                {
                    harmony.Patch(mRemoveAbility, prefix: prefix, postfix: postfix);
                    n++;
                }
                // 装备能力
                if (mEquipAbility != null)
                {
                    harmony.Patch(mEquipAbility, prefix: prefix, postfix: postfix);
                    n++;
                }
                // 装备 prop（两种重载）
                if (mEquip1 != null)
                {
                    harmony.Patch(mEquip1, prefix: prefix, postfix: postfix);
                    n++;
                }
                if (mEquip2 != null)
                {
                    harmony.Patch(mEquip2, prefix: prefix, postfix: postfix);
                    n++;
                }

                HiddenStatsPlugin.Verbose("[滚动] 挂载：asr=" + (s_asrType != null) +
                    " removeProp=" + (mRemoveProp != null) + " removeAbility=" + (mRemoveAbility != null) +
                    " equipAbility=" + (mEquipAbility != null) + " equip1=" + (mEquip1 != null) +
                    " equip2=" + (mEquip2 != null) + " 命中=" + n);
            }
            catch (Exception ex)
            {
                // Any exception during lookup or patching ends up here. Methods patched before the
                // failure stay patched.
                HiddenStatsPlugin.Diag("[滚动] 挂载失败：" + ex.Message);
            }
        }

        // 在补丁重排之前，记下每个滚动视图当前的滚动位置与选中覆盖
        private static void OnBefore()
        {
            // The prefix runs before the patched method's body, so the snapshot holds the
            // positions from before the list is rebuilt.
            Snapshot();
            DumpAll("前");
        }

        private static void OnAfter()
        {
            // Does not snapshot again. Each call only restarts the timer, so the positions from
            // the matching prefix are the ones enforced.
            s_pending = true;
            float now = Time.realtimeSinceStartup;
            s_time = now;
            s_retryUntil = now + 0.9f;
            DumpAll("后");
        }

        private static void Snapshot()
        {
            // A call inside an open window first puts back what Restore forced, so the new
            // snapshot records the lists' own movement types and overrides.
            if (s_pending) { RestoreAsrOverride(); RestoreMovement(); }
            // Old snapshots are discarded even when the new scan fails partway.
            s_snaps.Clear();
            s_selected = null;
            try
            {
                EventSystem es = EventSystem.current;
                // Captured once for all views. It stays null when there is no EventSystem or
                // nothing is selected, and then Restore pins no override.
                if (es != null) s_selected = es.currentSelectedGameObject;

                UnityEngine.Object[] objs = UnityEngine.Object.FindObjectsOfType(typeof(ScrollRect));
                for (int i = 0; i < objs.Length; i++)
                {
                    ScrollRect sr = objs[i] as ScrollRect;
                    // Unity's null check also catches destroyed objects. Views inside inactive
                    // parents are skipped.
                    if (sr == null || sr.gameObject == null || !sr.gameObject.activeInHierarchy) continue;
                    if (!InEditorUI(sr.transform)) continue;          // 只要单位编辑界面里的

                    Component asr = FindAsr(sr.transform);

                    // A view without content can't be restored because Restore moves the content,
                    // so no snap is made for it.
                    if (sr.content == null) continue;
                    Snap s = new Snap();
                    s.sr = sr;
                    s.content = sr.content;
                    s.label = Path(sr.transform);
                    s.ap = sr.content.anchoredPosition;
                    s.v = sr.verticalNormalizedPosition;
                    s.h = sr.horizontalNormalizedPosition;
                    s.move = sr.movementType;
                    s.asr = asr;
                    // Kept so RestoreAsrOverride can write it back, even when it is null.
                    if (s.asr != null && fAsrOverride != null)
                        s.asrOverride = fAsrOverride.GetValue(s.asr) as GameObject;
                    s_snaps.Add(s);
                }
            }
            catch (Exception ex)
            {
                // Snaps added before the exception stay in the list and are still enforced.
                HiddenStatsPlugin.Diag("[滚动] 快照失败：" + ex.Message);
            }
        }

        // 每帧检查：重排可能稍后才发生，只要滚动内容的位置与快照不一致就改回去。
        // 流程：
        //   补丁方法执行完 → s_pending=true，开始计时。
        //   每帧：anchoredPosition 相对快照偏离 > 0.5 就还原，归一化位置相差 > 0.01 也还原。
        //   超过 0.9 秒后解锁、清空快照，恢复移动方式与选中覆盖。
        internal static void Tick()
        {
            if (!s_pending) return;
            float now = Time.realtimeSinceStartup;
            if (now - s_time < 0.02f) return;       // 首帧（0.02s）让 TABS 的其他监听器先行动
            // Runs on every tick inside the window, including the last one. For a postfix at 5.00,
            // a tick at 5.01 does nothing, a tick at 5.03 restores, and a tick at 5.90 restores
            // and then unlocks.
            Restore();
            if (now >= s_retryUntil)
            {
                // The override goes back before the snapshot list is cleared, because both restore
                // helpers read from that list.
                RestoreAsrOverride();
                RestoreMovement();
                s_pending = false;
                s_snaps.Clear();       // 解锁：快照失效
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
                    // Skips views destroyed since the snapshot. Unity's null check on a destroyed
                    // object returns true.
                    if (s == null || s.sr == null || s.sr.gameObject == null || s.content == null || s.content.gameObject == null) continue;
                    ScrollRect sr = s.sr;
                    RectTransform c = s.content;

                    // 先记录当前实际值（诊断用），再决定是否覆写
                    Vector2 curAp = c.anchoredPosition;

                    // 挂起期间切到 Unrestricted，避免 Elastic/Clamped 把还原的位置弹回去
                    if (sr.movementType != ScrollRect.MovementType.Unrestricted)
                        sr.movementType = ScrollRect.MovementType.Unrestricted;

                    // 偏离快照超过 0.5 才改
                    if (Mathf.Abs(c.anchoredPosition.x - s.ap.x) > 0.5f || Mathf.Abs(c.anchoredPosition.y - s.ap.y) > 0.5f)
                        c.anchoredPosition = s.ap;
                    // 垂直/水平位置相差 > 0.01 才改
                    if (Mathf.Abs(sr.verticalNormalizedPosition - s.v) > 0.01f) sr.verticalNormalizedPosition = s.v;
                    // Setting a normalized position moves the content, so anchoredPosition and the
                    // normalized values can both change here.
                    if (Mathf.Abs(sr.horizontalNormalizedPosition - s.h) > 0.01f) sr.horizontalNormalizedPosition = s.h;

                    // 把选中覆盖设为快照时的选中项，让 TABS 的 UIAutoScrollRect 不跟着新选中滚动
                    // （挂起期间每帧都设）
                    if (s.asr != null && fAsrOverride != null && s_selected != null && s_selected.gameObject != null) fAsrOverride.SetValue(s.asr, s_selected);

                    // Logs one line per view on every restoring frame, with the snapshot, the
                    // value before correction and the value after.
                    HiddenStatsPlugin.Diag("[滚动] 保持 " + s.label +
                        " | 快照 ap=" + F2(s.ap.x) + "," + F2(s.ap.y) + " v=" + F2(s.v) + " h=" + F2(s.h) +
                        " | 前 ap=" + F2(curAp.x) + "," + F2(curAp.y) +
                        " | 后 ap=" + F2(c.anchoredPosition.x) + "," + F2(c.anchoredPosition.y) +
                        " v=" + F2(sr.verticalNormalizedPosition) +
                        " | asr=" + (s.asr != null) + " sel=" + (s_selected != null ? s_selected.name : "-"));
                }
                // A full dump on each restoring frame, tagged separately from the before and after
                // dumps.
                DumpAll("恢复");
            }
            catch (Exception ex)
            {
                HiddenStatsPlugin.Diag("[滚动] 恢复失败：" + ex.Message);
            }
        }

        // 恢复快照时的移动方式
        private static void RestoreMovement()
        {
            // Writes back each view's snapshot movement type and undoes the Unrestricted mode
            // forced by Restore. A failure on one view doesn't stop the rest.
            for (int i = 0; i < s_snaps.Count; i++)
            {
                Snap s = s_snaps[i];
                if (s != null && s.sr != null && s.sr.gameObject != null)
                {
                    try { s.sr.movementType = s.move; } catch { }
                }
            }
        }

        private static void RestoreAsrOverride()
        {
            // Writes back the stored override, including null, for every snap that found an
            // auto-scroll component.
            for (int i = 0; i < s_snaps.Count; i++)
            {
                Snap s = s_snaps[i];
                if (s != null && s.asr != null && fAsrOverride != null)
                {
                    try { fAsrOverride.SetValue(s.asr, s.asrOverride); } catch { }
                }
            }
        }

        /// <summary>
        /// Two-decimal formatting for the diagnostic lines.
        /// </summary>
        private static string F2(float v) { return v.ToString("F2"); }
        private static string V3(Vector3 v) { return "(" + v.x.ToString("F1") + "," + v.y.ToString("F1") + "," + v.z.ToString("F1") + ")"; }

        private static string Path(Transform t)
        {
            // Builds the object's name plus up to three ancestors, for example
            // "Canvas/UnitPage/Props/Scroll View".
            string s = t.name;
            Transform p = t.parent;
            for (int i = 0; p != null && i < 3; p = p.parent, i++) s = p.name + "/" + s;
            return s;
        }

        // 仅为诊断：说说这一刻场景里的滚动视图、实际滚动位置和选中
        private static void DumpAll(string tag)
        {
            try
            {
                // Scans the same scroll views Snapshot would pick. k numbers only the views that
                // pass the filters.
                UnityEngine.Object[] objs = UnityEngine.Object.FindObjectsOfType(typeof(ScrollRect));
                int k = 0;
                for (int i = 0; i < objs.Length; i++)
                {
                    ScrollRect sr = objs[i] as ScrollRect;
                    if (sr == null || sr.gameObject == null || !sr.gameObject.activeInHierarchy) continue;
                    if (!InEditorUI(sr.transform)) continue;          // 仅单位编辑界面内的
                    RectTransform content = sr.content;
                    RectTransform vp = sr.viewport;
                    // True only when the viewport has a RectMask2D. Other mask types report false.
                    bool hasMask = vp != null && vp.GetComponent<RectMask2D>() != null;
                    string l = "[滚动诊断] " + tag + " SR#" + k + " " + Path(sr.transform) +
                        " | v=" + F2(sr.verticalNormalizedPosition) + " h=" + F2(sr.horizontalNormalizedPosition) +
                        " vert=" + sr.vertical + " horiz=" + sr.horizontal + " move=" + sr.movementType +
                        " content=" + (content != null ? content.name : "-") +
                        " | vp=" + (vp != null ? vp.name : "-") + " mask=" + hasMask +
                        (vp != null ? " vprect=" + F2(vp.rect.width) + "," + F2(vp.rect.height) : "");
                    if (content != null)
                    {
                        l += " ap=" + F2(content.anchoredPosition.x) + "," + F2(content.anchoredPosition.y) +
                             " size=" + F2(content.sizeDelta.x) + "," + F2(content.sizeDelta.y) +
                             " rect=" + F2(content.rect.width) + "," + F2(content.rect.height) +
                             " child=" + content.childCount;
                        string kids = "";
                        // Lists at most the first five children, to keep the line short.
                        int n = Math.Min(content.childCount, 5);
                        for (int c = 0; c < n; c++)
                        {
                            if (c > 0) kids += ",";
                            kids += content.GetChild(c).name;
                        }
                        l += " kids=[" + kids + "]";
                    }
                    Component asr = FindAsr(sr.transform);
                    if (asr != null)
                    {
                        GameObject ov = fAsrOverride != null ? fAsrOverride.GetValue(asr) as GameObject : null;
                        l += " | ASR override=" + (ov != null ? ov.name : "-");
                    }
                    HiddenStatsPlugin.Diag(l);
                    // The content subtree is dumped only before the change, covering the content
                    // itself and its direct children.
                    if (content != null && tag == "前") DumpTree(content, tag, 1, 2);
                    k++;
                }
                // Nested so that a failure while logging the selection doesn't discard the view
                // lines already written.
                try
                {
                    EventSystem es = EventSystem.current;
                    if (es != null && es.currentSelectedGameObject != null)
                        HiddenStatsPlugin.Diag("[滚动诊断] " + tag + " EventSystem 选中=" + Path(es.currentSelectedGameObject.transform));
                }
                catch (Exception) { }
            }
            catch (Exception ex)
            {
                HiddenStatsPlugin.Diag("[滚动诊断] 失败：" + ex.Message);
            }
        }

        // 滚动内容的子树：看清 TABS 按焦点重排了什么（名字 / 组件 / 位置）
        private static void DumpTree(Transform t, string tag, int depth, int maxDepth)
        {
            // With depth starting at 1 and maxDepth at 2, it logs the node and one level of
            // children.
            if (t == null || depth > maxDepth) return;
            RectTransform rt = t as RectTransform;
            string comps = "";
            Component[] cs = t.GetComponents<Component>();
            for (int i = 0; i < cs.Length; i++)
            {
                // Null entries are skipped. Components whose script failed to load are returned as
                // null.
                if (cs[i] == null) continue;
                if (comps != "") comps += ",";
                comps += cs[i].GetType().Name;
            }
            string l = "[滚动诊断] " + tag + " 树 d" + depth + " " + t.name;
            if (rt != null)
                l += " rect=" + F2(rt.rect.width) + "," + F2(rt.rect.height) +
                     " ap=" + F2(rt.anchoredPosition.x) + "," + F2(rt.anchoredPosition.y) +
                     " child=" + rt.childCount;
            l += " [" + comps + "]";
            HiddenStatsPlugin.Diag(l);
            // Recurses depth-first, so each child line follows its parent's line.
            for (int i = 0; i < t.childCount; i++) DumpTree(t.GetChild(i), tag, depth + 1, maxDepth);
        }
    }
}
