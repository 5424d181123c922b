/*
 * Takes over the unit editor save screen's custom cost entry and lifts the text limits on the unit
 * description box, which it also makes taller. When the cost option is on, Prefix parses and
 * clamps the typed cost itself. It passes the full value to CustomCostLimit.Set, writes a copy
 * limited to 0..65535 into the manager, rewrites the input text and calls the screen's checkmark,
 * legality, auto-cost and tab methods, then skips the original. TickDescriptionLimit runs
 * WidenDescription on s_descScreen at most every 0.5 s. That call clears the field's limits,
 * records the field for TickMouseScroll, adds a scrollbar and calls StretchDescription to heighten
 * the box and move the save button. Layout writes are computed from base sizes kept in static
 * fields, so repeating them does not stack.
 */
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine.UI;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using TMPro;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrabeRen.TabsHiddenStats;

// ---------------------------------------------------------------
//  框体加高并把保存键保持为最底部那一行；失败则安静不动。
//  调位置就改下面的数值：DescExtraHeight 是框体比原先高出的总高度（像素）。
// ---------------------------------------------------------------
[HarmonyPatch(typeof(UnitEditorSaveScreen), "SetCustomCost")]
internal static class Patch_SetCustomCost
{
    /// <summary>
    /// Only StretchDescription uses this height; GrowBox computes its own increase. Example: a box
    /// whose base sizeDelta.y is 60 becomes 108, and the save button moves 48 lower than its base
    /// position.
    /// </summary>
    private const float DescExtraHeight = 48f;

    /// <summary>
    /// These are resolved once by name through Harmony's AccessTools and are null when the screen
    /// has no member with that name, so every reader checks them for null before calling GetValue.
    /// </summary>
    internal static readonly FieldInfo FManager = AccessTools.Field(typeof(UnitEditorSaveScreen), "UCManager");
    internal static readonly FieldInfo FInput = AccessTools.Field(typeof(UnitEditorSaveScreen), "CostInputField");
    // 兵种简介输入框，它内部的 m_InputField 就是 TMP_InputField，可以解除字数上限。
    internal static readonly FieldInfo FDescInput = AccessTools.Field(typeof(UnitEditorSaveScreen), "UnitDescriptionField");
    internal static readonly FieldInfo FCheckmark = AccessTools.Field(typeof(UnitEditorSaveScreen), "CostCheckmark");

    /// <summary>
    /// Prefix invokes these after it has written the cost, and skips each one that failed to
    /// resolve. SetAutoCost is matched only with a single bool parameter.
    /// </summary>
    private static readonly MethodInfo MCheckLegal = AccessTools.Method(typeof(UnitEditorSaveScreen), "CheckSaveLegality");
    private static readonly MethodInfo MSetAutoCost = AccessTools.Method(typeof(UnitEditorSaveScreen), "SetAutoCost", new Type[] { typeof(bool) });
    private static readonly MethodInfo MSelectTab = AccessTools.Method(typeof(UnitEditorSaveScreen), "SelectCostTab");
    // UnitEditorManager.CustomCost 是自动属性，编译出的支撑字段名是 <CustomCost>k__BackingField，直接写该字段。
    private static FieldInfo FCustomCostField;

    // 解除“自定义价格”输入框的字符上限，允许填入很大的数。
    internal static void WidenInput(UnitEditorSaveScreen screen)
    {
        try
        {
            // The price field is a wrapper object, and the TextMeshPro input sits in its
            // m_InputField. Setting characterLimit to 0 means no limit in TMP_InputField.
            object field = GetInputObject(screen);
            if (field == null) return;
            FieldInfo fi = AccessTools.Field(field.GetType(), "m_InputField");
            if (fi == null)
            {
                HiddenStatsPlugin.Verbose("[价格] 找不到输入框内部字段，字符上限无法解除。");
                return;
            }
            TMP_InputField fld = fi.GetValue(field) as TMP_InputField;
            if (fld == null) return;

            // The limit is written and logged only when it is not already 0, so repeated calls log
            // once for each time the limit is set again.
            if (fld.characterLimit != 0)
            {
                int old = fld.characterLimit;
                fld.characterLimit = 0;
                HiddenStatsPlugin.Verbose($"[价格] 已解除价格输入框的字符上限（原上限 {old}）。");
            }
        }
        catch (Exception ex)
        {
            HiddenStatsPlugin.Verbose("[价格] 解除字符上限失败：" + ex.Message);
        }
    }

    /// <summary>
    /// WidenInput and WriteText share this. It returns null when the screen is null or the
    /// CostInputField member was not found, and both callers stop on null.
    /// </summary>
    internal static object GetInputObject(UnitEditorSaveScreen screen)
    {
        if (FInput == null || screen == null) return null;
        return FInput.GetValue(screen); // UnitEditorSelectableInputField
    }

    // ---------------- 兵种简介字数上限 ----------------
    internal static void WidenDescription(UnitEditorSaveScreen screen)
    {
        // The limit is cleared at several layers, each checked on its own: the public
        // characterLimit and lineLimit, the m_CharacterLimit and m_LineLimit fields behind them,
        // the wrapper's m_MaxTextLength, and the text component's maxVisibleCharacters. This
        // method is called again on every tick, so every step only writes when the value still
        // differs from the target.
        try
        {
            if (screen == null || FDescInput == null)
            {
                HiddenStatsPlugin.Diag($"[简介] 诊断：screen={screen == null} fieldInfo={FDescInput == null}");
                return;
            }

            object field = FDescInput.GetValue(screen);
            if (field == null) { HiddenStatsPlugin.Diag("[简介] 诊断：UnitDescriptionField 为空"); return; }

            // 优先用 m_InputField，退而求其次在它身上（包括子级）直接找组件
            FieldInfo fi = AccessTools.Field(field.GetType(), "m_InputField");
            // If m_InputField is missing or holds no TMP_InputField, the wrapper is searched as a
            // Component, including inactive children. A wrapper that is not a Component and has no
            // usable m_InputField ends up at the null check below.
            TMP_InputField fld = fi == null ? null : fi.GetValue(field) as TMP_InputField;
            if (fld == null && field is Component fComp)
            {
                // 退而求其次：在本体或其子层级里找 TMP_InputField 组件
                fld = fComp.GetComponentInChildren<TMP_InputField>(true);
            }
            if (fld == null)
            {
                HiddenStatsPlugin.Diag($"[简介] 诊断：取不到 TMP_InputField，type={field.GetType().FullName} hasField={fi != null}");
                return;
            }

            // 一次性的诊断：把关键字位读出来写进日志，方便确认问题在哪一层
            if (!s_descDiagDone)
            {
                // Runs once per session because the flag is set first. Any of the three values
                // that stays at -1 means the member was missing or its read threw, which keeps
                // that case apart from a real limit of 0.
                s_descDiagDone = true;
                int oldCharLimit = -1;
                FieldInfo fCharLimit = AccessTools.Field(typeof(TMP_InputField), "m_CharacterLimit");
                if (fCharLimit != null) { try { oldCharLimit = (int)fCharLimit.GetValue(fld); } catch (Exception) { } }
                int maxTextLen = -1;
                FieldInfo fMaxTextLen = AccessTools.Field(field.GetType(), "m_MaxTextLength");
                if (fMaxTextLen != null) { try { maxTextLen = (int)fMaxTextLen.GetValue(field); } catch (Exception) { } }
                int maxVisible = -1;
                if (fld.textComponent != null) maxVisible = fld.textComponent.maxVisibleCharacters;
                int textLen = string.IsNullOrEmpty(fld.text) ? 0 : fld.text.Length;
                HiddenStatsPlugin.Diag($"[简介] 诊断：type={field.GetType().FullName} go={fld.name} characterLimit={fld.characterLimit} lineLimit={fld.lineLimit} m_CharacterLimit={oldCharLimit} m_MaxTextLength={maxTextLen} maxVisible={maxVisible} lineType={fld.lineType} textLen={textLen}");
            }

            // Records whether any layer had to be changed. It gates only the one-time message
            // below and does not affect the writes.
            bool touched = false;
            // 公开属性
            if (fld.characterLimit != 0) { fld.characterLimit = 0; touched = true; }
            // For lineLimit, 0 likewise means no line limit.
            if (fld.lineLimit != 0) { fld.lineLimit = 0; touched = true; }
            // 公开属性之外，继续戳到底层字段
            FieldInfo fCharLimit2 = AccessTools.Field(typeof(TMP_InputField), "m_CharacterLimit");
            // Every read and write of a private field has its own empty catch, so one layer
            // failing does not stop the later layers from being handled.
            if (fCharLimit2 != null)
            {
                try { int v = (int)fCharLimit2.GetValue(fld); if (v != 0) { fCharLimit2.SetValue(fld, 0); touched = true; } } catch (Exception) { }
            }
            FieldInfo fLineLimit = AccessTools.Field(typeof(TMP_InputField), "m_LineLimit");
            if (fLineLimit != null)
            {
                try { int v = (int)fLineLimit.GetValue(fld); if (v != 0) { fLineLimit.SetValue(fld, 0); touched = true; } } catch (Exception) { }
            }
            // 兵种简介自己的 m_MaxTextLength
            FieldInfo fMaxTextLen2 = AccessTools.Field(field.GetType(), "m_MaxTextLength");
            if (fMaxTextLen2 != null)
            {
                try
                {
                    int v = (int)fMaxTextLen2.GetValue(field);
                    // The limit is only raised: a wrapper that already allows 1,000,000 characters
                    // or more is left as it is.
                    if (v < 1000000) { fMaxTextLen2.SetValue(field, 1000000); touched = true; }
                }
                catch (Exception) { }
            }
            // UI 渲染上限
            if (fld.textComponent != null && fld.textComponent.maxVisibleCharacters < 999999)
            {
                // Any visible-character cap under 999999 is raised to it, so a long text is not
                // cut off on screen even when its stored length is allowed.
                fld.textComponent.maxVisibleCharacters = 999999;
                touched = true;
            }

            // s_descFixDone is never reset, so this message is logged on the first call that
            // changes anything and never again.
            if (touched && !s_descFixDone)
            {
                s_descFixDone = true;
                HiddenStatsPlugin.Diag("[简介] 已强制解除兵种简介字数上限（characterLimit / m_MaxTextLength / maxVisible）。");
            }

            // The field is recorded before the layout helpers run. TickMouseScroll and
            // IsDescriptionField compare against this reference, so a new field replaces the old
            // one on the next tick.
            s_descField = fld;
            EnsureScrollbar(fld);
            // The same wrapper and inner field found above are passed on. StretchDescription
            // re-measures its base only when the wrapper's RectTransform differs from the last
            // one.
            StretchDescription(screen, field, fld);

            // 诊断：文本长度明显变化时打印当前字符数，方便确认是哪一层把文本吞/截短了。
            {
                int cur = fld.text == null ? 0 : fld.text.Length;
                // The length is logged when it grew by at least 40 or fell by more than 100 since
                // the last log. Example: with last 0, length 45 logs and sets last to 45; 80 does
                // not log; 85 does. With last 300, length 199 logs because 199 < 200.
                if (cur >= s_lastReportLen + 40 || cur < s_lastReportLen - 100)
                {
                    s_lastReportLen = cur;
                    HiddenStatsPlugin.Diag($"[简介] 当前简介文本长度 {cur}");
                }
            }
        }
        catch (Exception ex)
        {
            HiddenStatsPlugin.Verbose("[简介] 解除字数上限失败：" + ex.Message);
        }
    }

    // 诊断一次性标志；函数会被反复调用，这些标志保证只写第一次
    private static bool s_descDiagDone;
    /// <summary>
    /// Both flags are static and never cleared, so their messages appear once for each run of the
    /// game, not once for each screen.
    /// </summary>
    private static bool s_descFixDone;

    // 兵种简介定时兜底：每 0.5s 强制解除字数上限
    internal static UnitEditorSaveScreen s_descScreen;
    /// <summary>
    /// Holds the realtimeSinceStartup value before which the next tick is skipped. Real time is
    /// used, so a changed Time.timeScale does not change the 0.5 s interval.
    /// </summary>
    private static float s_nextDescTick;

    // 当前的兵种简介输入框（滚轮转发与识别用）
    private static TMP_InputField s_descField;

    /// <summary>
    /// However often this is called, WidenDescription runs at most once per 0.5 s of real time, and
    /// only while the unlimited-description option is on.
    /// </summary>
    internal static void TickDescriptionLimit()
    {
        var cfg = HiddenStatsPlugin.CfgUnlimitDesc;
        // When the option is off, the return comes before s_nextDescTick is touched, so turning
        // the option on takes effect at the very next call.
        if (cfg == null || !cfg.Value)
        {
            return;
        }
        float now = Time.realtimeSinceStartup;
        if (now < s_nextDescTick) return;
        s_nextDescTick = now + 0.5f;
        // The next tick is scheduled before the null check, so a missing screen still uses up this
        // 0.5 s slot. Nothing in this method sets s_descScreen.
        if (s_descScreen == null) return;
        WidenDescription(s_descScreen);
    }

    /// <summary>
    /// Passes the mouse wheel to the description field while the pointer is over its text viewport.
    /// Without this, wheel input over the box would not scroll its text.
    /// </summary>
    internal static void TickMouseScroll()
    {
        if (s_descField == null || s_descScreen == null) return;
        Vector2 scroll = Input.mouseScrollDelta;
        if (scroll.y == 0f) return;
        RectTransform vp = s_descField.textViewport;
        if (vp == null) return;
        Vector2 mp = Input.mousePosition;
        // Passing a null camera tests the point in plain screen coordinates, which matches a
        // screen-space overlay canvas.
        if (!RectTransformUtility.RectangleContainsScreenPoint(vp, mp, null)) return;
        try
        {
            // Only the vertical wheel amount is forwarded. An exception from OnScroll is swallowed
            // so the wheel handling cannot break the caller's loop.
            PointerEventData ped = new PointerEventData(EventSystem.current);
            ped.scrollDelta = new Vector2(0f, scroll.y);
            ((IScrollHandler)s_descField).OnScroll(ped);
        }
        catch (Exception) { }
    }

    // 把 object（Component 或 GameObject）安全转成 RectTransform，失败返回 null。
    private static RectTransform AsRect(object o)
    {
        // Accepts either a component or a GameObject, because the saveButton member is read
        // untyped. It returns null for any other object, or for a plain Transform without a
        // RectTransform.
        if (o is Component c) return c.transform as RectTransform;
        if (o is GameObject g) return g.transform as RectTransform;
        return null;
    }

    // 为 rt 记下基准并接入候选节点列表（去重已由接入方保证）。
    private static void AddBoxNode(RectTransform rt)
    {
        // Takes a snapshot of the node's current size and position, plus its LayoutElement heights
        // if it has one. StretchNode always works from this snapshot, so it must be taken before
        // any stretching.
        BoxNode n = new BoxNode();
        n.rt = rt;
        n.baseSD = rt.sizeDelta;
        n.basePos = rt.anchoredPosition;
        n.le = rt.GetComponent<LayoutElement>();
        if (n.le != null)
        {
            n.lePrefBase = n.le.preferredHeight;
            n.leMinBase = n.le.minHeight;
        }
        s_boxNodes.Add(n);
    }

    // 把节点按基准加高 delta（幂等：每次都从基准算，不累加）。
    private static void StretchNode(BoxNode n, float delta)
    {
        // The height grows by delta and the node moves down by delta/2. For a node with a centre
        // pivot this keeps the top edge fixed. Example: base height 100 at y 0 with delta 60 gives
        // height 160 at y -30; the top stays at 50 and the bottom moves from -50 to -110.
        RectTransform rt = n.rt;
        Vector2 wantSD = new Vector2(n.baseSD.x, n.baseSD.y + delta);
        Vector2 wantPos = new Vector2(n.basePos.x, n.basePos.y - delta * 0.5f);
        // Near skips writes that are already within 0.6 pixels on both axes, so calling again
        // leaves a node that is already stretched unchanged.
        if (!Near(rt.sizeDelta, wantSD)) rt.sizeDelta = wantSD;
        if (!Near(rt.anchoredPosition, wantPos)) rt.anchoredPosition = wantPos;
        if (n.le != null)
        {
            // The LayoutElement heights are compared exactly and rewritten whenever they differ
            // from base plus delta.
            if (n.le.preferredHeight != n.lePrefBase + delta) n.le.preferredHeight = n.lePrefBase + delta;
            if (n.le.minHeight != n.leMinBase + delta) n.le.minHeight = n.leMinBase + delta;
        }
    }

    // 在 t 的子树中（递归、深度优先）查名字含 contains 的 RectTransform。
    private static RectTransform FindChildRect(Transform t, string contains)
    {
        // Searches depth first: each child's name is tested before its own subtree, so the first
        // match in sibling order wins. The test is a case-insensitive substring match.
        foreach (Transform c in t)
        {
            if (c.name.IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0)
                return c as RectTransform;
            RectTransform r = FindChildRect(c, contains);
            if (r != null) return r;
        }
        return null;
    }

    // 在 t 的子树中（递归、深度优先）查挂了指定类型名组件的子节点。
    private static RectTransform FindChildByComp(Transform t, string comp)
    {
        foreach (Transform c in t)
        {
            // The component is looked up by type name string, which avoids needing a compile-time
            // reference to that type.
            if (c.GetComponent(comp) != null) return c as RectTransform;
            RectTransform r = FindChildByComp(c, comp);
            if (r != null) return r;
        }
        return null;
    }

    // 找兵种简介的外壳：先在子树里按名字 UnitDesciption 找；再在子树里找挂
    // UnitEditorSelectableInputFieldItem 的节点；最后在兄弟节点里按名字或该组件找。
    // 都找不到就返回 null，调用方按“没有外壳”处理。
    private static RectTransform FindPanel(Transform box)
    {
        // ⑴ 按名字找
        RectTransform r = FindChildRect(box, "UnitDesciption");
        // The first search runs over box's subtree only and does not test box itself.
        if (r != null) return r;

        // ⑵ 在子树中找挂 UnitEditorSelectableInputFieldItem 的节点
        if (box != null)
        {
            // If no name matches, the subtree is searched for the input field item component.
            r = FindChildByComp(box, "UnitEditorSelectableInputFieldItem");
            if (r != null) return r;

            //    再在兄弟节点里查：名字带 UnitDesciption 的，或挂了 UnitEditorSelectableInputFieldItem 的
            if (box.parent != null)
            {
                // The parent's children include box itself, so box is returned when its own name
                // or component matches here. Siblings are tested in order, and the first match
                // ends the search.
                foreach (Transform t in box.parent)
                {
                    if (t.name.IndexOf("UnitDesciption", StringComparison.OrdinalIgnoreCase) >= 0)
                        return t as RectTransform;
                    if (t.GetComponent("UnitEditorSelectableInputFieldItem") != null)
                        return t as RectTransform;
                }
            }
        }

        return null;
    }

    // 给兵种简介的文本框挂一个垂直滚动条（轨道 + 滑块），已有滚动条则不动。
    internal static void EnsureScrollbar(TMP_InputField field)
    {
        // Builds a thin track and handle and hands them to the field as its vertical scrollbar.
        // The caller runs this on every tick, so the early returns keep it to one scrollbar per
        // field.
        try
        {
            if (field == null) return;
            if (field.verticalScrollbar != null) return;
            RectTransform fieldRt = field.transform as RectTransform;
            if (fieldRt == null) return;

            // 禁用变色过渡，防止悬停时刷色。
            field.transition = Selectable.Transition.None;

            // 轨道：挂在描述框右侧，占满高度，宽度窄
            GameObject trackGo = new GameObject("DescScrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            trackGo.transform.SetParent(fieldRt, false);
            RectTransform trackRt = trackGo.transform as RectTransform;
            trackRt.anchorMin = new Vector2(1f, 0f);
            trackRt.anchorMax = new Vector2(1f, 1f);
            trackRt.pivot = new Vector2(1f, 0.5f);
            // The track is anchored to the right edge at full height. The x offsets -8 and -2 give
            // a width of 6 pixels, 2 pixels in from the edge, and the y offsets inset it 2 pixels
            // at top and bottom.
            trackRt.offsetMin = new Vector2(-8f, 2f);
            trackRt.offsetMax = new Vector2(-2f, -2f);
            Image track = trackGo.GetComponent<Image>();
            track.color = new Color(1f, 1f, 1f, 0.12f);
            Scrollbar sb = trackGo.GetComponent<Scrollbar>();
            // Bottom-to-top direction with a value of 0 and no steps gives continuous scrolling,
            // starting with the handle at the bottom.
            sb.direction = Scrollbar.Direction.BottomToTop;
            sb.numberOfSteps = 0;
            sb.value = 0f;

            // 滑块：填满轨道
            GameObject handleGo = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handleGo.transform.SetParent(trackGo.transform, false);
            RectTransform handleRt = handleGo.transform as RectTransform;
            handleRt.anchorMin = new Vector2(0f, 0f);
            handleRt.anchorMax = new Vector2(1f, 1f);
            // The handle is stretched over the whole track. Unity's Scrollbar then resizes it
            // through handleRect according to its size, and targetGraphic receives the Scrollbar's
            // colour transition.
            handleRt.offsetMin = Vector2.zero;
            handleRt.offsetMax = Vector2.zero;
            Image bar = handleGo.GetComponent<Image>();
            bar.color = new Color(1f, 1f, 1f, 0.55f);
            sb.targetGraphic = bar;
            sb.handleRect = handleRt;

            // Once the scrollbar is assigned, the TMP_InputField drives it and is driven by it.
            // Assigning it last means a failure earlier in the method leaves the field without a
            // half-built scrollbar reference.
            field.verticalScrollbar = sb;
            HiddenStatsPlugin.Diag("[简介] 已为描述框挂载垂直滚动条。");
        }
        catch (Exception ex)
        {
            HiddenStatsPlugin.Verbose("[简介] 挂载滚动条失败：" + ex.Message);
        }
    }


    // GrowBox 用到的候选节点与基准（首次量到后记下，之后在基准上加高，幂等不累加）：
    private static bool s_boxMeasured;
    /// <summary>
    /// GrowBox builds this list once, when s_boxMeasured is first false, and reuses it on every
    /// later call.
    /// </summary>
    private static System.Collections.Generic.List<BoxNode> s_boxNodes;

    // 每个候选节点的基准状态（在它们自己身上逐节点记录）
    private sealed class BoxNode
    {
        /// <summary>
        /// The node being stretched; the other fields hold its values from before any change.
        /// </summary>
        public RectTransform rt;
        public Vector2 baseSD;
        public Vector2 basePos;
        public LayoutElement le;
        public float lePrefBase;
        public float leMinBase;
    }
    /// <summary>
    /// GrowBox's height increase, fixed when it first measures. A value of 0 turns GrowBox off.
    /// </summary>
    private static float s_boxDelta;
    private static RectTransform s_saveRect;
    private static Vector2 s_saveBasePos;
    /// <summary>
    /// True only when the save button was found during measurement; it guards every later use of
    /// s_saveRect.
    /// </summary>
    private static bool s_saveHasBase;

    // 已打印过的文本长度（避免一直高频打日志）
    private static int s_lastReportLen;
    /// <summary>
    /// Make sure the node tree and the missing-panel report are each logged only once per session.
    /// </summary>
    private static bool s_hierarchyDumped;
    private static bool s_panelDiagLogged;

    // StretchDescription 记下的节点与基准
    private static bool s_stretchMeasured;
    /// <summary>
    /// The wrapper RectTransform that the StretchDescription base was measured on. A different
    /// wrapper causes a new measurement.
    /// </summary>
    private static RectTransform s_stBox;
    private static RectTransform s_stInput;
    /// <summary>
    /// Reset to null on each new measurement, and filled in once FindPanel succeeds for the current
    /// wrapper.
    /// </summary>
    private static RectTransform s_stPanel;
    private static LayoutElement s_stPanelLe;
    private static RectTransform s_stSave;
    private static Vector2 s_stBoxBaseSD;
    private static Vector2 s_stBoxBasePos;
    private static Vector2 s_stInputBaseSD;
    private static Vector2 s_stInputBasePos;
    private static Vector2 s_stPanelBaseSD;
    private static float s_stPanelLeMinBase;
    private static float s_stPanelLePrefBase;
    /// <summary>
    /// The save button's position before any shift. It is the target when no panel was found, and
    /// the origin of the shift when one was.
    /// </summary>
    private static Vector2 s_stSaveBasePos;

    /// <summary>
    /// The tolerance is 0.6 pixels on each axis separately.
    /// </summary>
    private static bool Near(Vector2 a, Vector2 b) { return Mathf.Abs(a.x - b.x) < 0.6f && Mathf.Abs(a.y - b.y) < 0.6f; }

    // 判断这个输入框是否为兵种简介框。
    internal static bool IsDescriptionField(TMP_InputField f)
    {
        // Compares references. A null argument returns true while no description field has been
        // recorded yet.
        return object.ReferenceEquals(f, s_descField);
    }

    /// <summary>
    /// Prints one decimal place, as the dump lines use throughout.
    /// </summary>
    private static string FormatVector2(Vector2 v) { return "(" + v.x.ToString("F1") + "," + v.y.ToString("F1") + ")"; }
    /// <summary>
    /// Adds every child down to maxDepth + 1 levels below t. Example: depth 0 with maxDepth 3 lists
    /// children at depths 1 to 4, and stops when the call at depth 4 returns.
    /// </summary>
    private static void DumpDown(Transform t, int depth, int maxDepth, List<string> lines)
    {
        if (depth > maxDepth) return;
        foreach (Transform c in t)
        {
            lines.Add(Line(c, depth + 1));
            DumpDown(c, depth + 1, maxDepth, lines);
        }
    }

    // 一行：名字 + 挂着的关键组件 + 尺寸信息
    private static string Line(Transform t, int depth)
    {
        // Builds one dump line: RectTransform anchors, sizes and rect, then every component type
        // name, then LayoutElement, ContentSizeFitter and Graphic details where present. Null
        // components are skipped.
        RectTransform rt = t as RectTransform;
        string sz = "-";
        if (rt != null)
        {
            sz = "anchorMin=" + FormatVector2(rt.anchorMin) + " anchorMax=" + FormatVector2(rt.anchorMax)
               + " sizeDelta=" + FormatVector2(rt.sizeDelta) + " pos=" + FormatVector2(rt.anchoredPosition)
               + " rectH=" + rt.rect.height.ToString("F1") + " rectW=" + rt.rect.width.ToString("F1");
        }
        string comps = "";
        Component[] cs = t.GetComponents<Component>();
        for (int i = 0; i < cs.Length; i++)
        {
            if (cs[i] == null) continue;
            comps += "[" + cs[i].GetType().Name + "]";
        }
        LayoutElement le = t.GetComponent<LayoutElement>();
        if (le != null) comps += " LE(minH=" + le.minHeight.ToString("F1") + " prefH=" + le.preferredHeight.ToString("F1") + " flexH=" + le.flexibleHeight.ToString("F1") + " minW=" + le.minWidth.ToString("F1") + " prefW=" + le.preferredWidth.ToString("F1") + ")";
        ContentSizeFitter csf = t.GetComponent<ContentSizeFitter>();
        if (csf != null) comps += " CSF(v=" + csf.verticalFit + ")";
        Graphic g = t.GetComponent<Graphic>();
        if (g != null)
        {
            string sp = "-";
            Image im = g as Image;
            if (im != null && im.sprite != null) sp = im.sprite.name;
            comps += " G(col=" + g.color.ToString("F2") + " sprite=" + sp + " ray=" + g.raycastTarget + " rectH=" + g.rectTransform.rect.height.ToString("F1") + ")";
        }
        // Each depth level adds two spaces of indent.
        return new string(' ', depth * 2) + "• " + t.name + "  " + sz + "  " + comps;
    }

    // 把祖先链、向下 3 层的子树、颜色 applicator 作用的元素和文本视口逐层打到日志。
    internal static void DumpBoxHierarchy(Component anchor, TMP_InputField field)
    {
        // Writes one combined diagnostic entry. Any exception is logged and swallowed, so the dump
        // never affects the layout code that called it.
        try
        {
            List<string> lines = new List<string>();
            Transform self = anchor.transform;

            // ① 向上的祖先链（名字、关键组件、尺寸）
            Transform t = self;
            // Up to 10 levels are listed, starting with the wrapper itself. Each ancestor is
            // indented by its distance from the wrapper.
            for (int i = 0; i < 10 && t != null; i++, t = t.parent)
            {
                lines.Add(Line(t, i));
            }

            // ② 从描述框自身起，向下 3 层
            DumpDown(self, 0, 3, lines);

            // ③ SelectableColorApplicator 实际作用的元素
            DumpApplicator(anchor.transform, lines);

            // 文本视口
            if (field != null && field.textViewport != null)
            {
                lines.Add("[viewport] " + Line(field.textViewport.transform, 0));
            }
            HiddenStatsPlugin.Diag("[简介] 层级 dump:\n" + string.Join("\n", lines.ToArray()));
        }
        catch (Exception ex)
        {
            HiddenStatsPlugin.Verbose("[简介] 层级 dump 失败：" + ex.Message);
        }
    }

    // 通过反射读 SelectableColorApplicator 的 innerElements，打出实际改色的节点
    private static void DumpApplicator(Transform root, List<string> lines)
    {
        // Matches components by type name, including inactive children. It reads innerElements
        // only when it is a Graphic array; for other types it records just the type name.
        try
        {
            // 在 root 及其子树里找 SelectableColorApplicator，反射读它的 innerElements
            foreach (Component c in root.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                if (c.GetType().Name != "SelectableColorApplicator") continue;
                FieldInfo fi = AccessTools.Field(c.GetType(), "innerElements");
                if (fi == null) { lines.Add("  [applicator] " + c.gameObject.name + " 无 innerElements 字段"); continue; }
                object arr = fi.GetValue(c);
                if (arr == null) { lines.Add("  [applicator] " + c.gameObject.name + " innerElements=null"); continue; }
                Graphic[] gs = arr as Graphic[];
                if (gs == null) { lines.Add("  [applicator] " + c.gameObject.name + " 元素类型=" + arr.GetType().Name); continue; }
                foreach (Graphic g in gs)
                {
                    if (g == null) continue;
                    lines.Add("  [applicator] -> " + g.gameObject.name + " col=" + g.color.ToString("F2") + " rectH=" + g.rectTransform.rect.height.ToString("F1") + " pos=" + FormatVector2(g.rectTransform.anchoredPosition));
                }
            }
        }
        catch (Exception ex)
        {
            lines.Add("  [applicator] 失败: " + ex.Message);
        }
    }

    // 把兵种简介框与底板各按自身基准加高 DescExtraHeight（幂等），保存键同步下移；
    // 没找到底板时保存键回到基准。首次调用时打印一次节点树。
    internal static void StretchDescription(UnitEditorSaveScreen screen, object input, TMP_InputField field)
    {
        try
        {
            // input must be a Component. Otherwise the cast yields null, the access throws, and
            // the catch below logs it.
            RectTransform boxRt = (input as Component).transform as RectTransform;
            RectTransform inputRt = field.transform as RectTransform;

            // The base sizes come from the first call on each screen and are reused for every later
            // call on it, so the stretch is always base plus DescExtraHeight and is never cumulative.
            if (!s_stretchMeasured || s_stBox != boxRt)
            {
                // Clearing s_stPanel forces a new FindPanel for the new wrapper, so a panel found
                // earlier is not stretched from another wrapper's base.
                s_stBox = boxRt; s_stInput = inputRt; s_stPanel = null;
                if (boxRt != null) { s_stBoxBaseSD = boxRt.sizeDelta; s_stBoxBasePos = boxRt.anchoredPosition; }
                if (inputRt != null) { s_stInputBaseSD = inputRt.sizeDelta; s_stInputBasePos = inputRt.anchoredPosition; }

                FieldInfo fSave = AccessTools.Field(typeof(UnitEditorSaveScreen), "saveButton");
                // The save button's base position is taken together with the box base, so both
                // shifts share one reference.
                if (fSave != null) { s_stSave = AsRect(fSave.GetValue(screen)); if (s_stSave != null) s_stSaveBasePos = s_stSave.anchoredPosition; }

                s_stretchMeasured = true;
                string saveMsg = "按钮=" + (s_stSave != null);
                if (s_stSave != null) saveMsg += " pos=" + FormatVector2(s_stSaveBasePos) + " rectH=" + s_stSave.rect.height.ToString("F1");
                HiddenStatsPlugin.Diag("[简介] 加高基准：boxH=" + (boxRt == null ? -1 : boxRt.rect.height) + " inputH=" + (inputRt == null ? -1 : inputRt.rect.height) + " " + saveMsg);
            }

            // 底板只找一次，找到后记下它自己的基准尺寸与 LayoutElement 基准高。
            if (s_stPanel == null && boxRt != null)
            {
                // While no panel is found, this search runs again on every call. Only the first
                // failure is logged.
                RectTransform panel = FindPanel(boxRt);
                if (panel != null)
                {
                    s_stPanel = panel;
                    s_stPanelBaseSD = panel.sizeDelta;
                    s_stPanelLe = panel.GetComponent<LayoutElement>();
                    if (s_stPanelLe != null) { s_stPanelLeMinBase = s_stPanelLe.minHeight; s_stPanelLePrefBase = s_stPanelLe.preferredHeight; }
                    string nm = "";
                    foreach (Transform c in boxRt) { nm += c.name + ";"; }
                    HiddenStatsPlugin.Diag("[简介] 底板已找到 H=" + panel.rect.height.ToString("F1") + " LEmin=" + s_stPanelLeMinBase.ToString("F1") + " 子级=[" + nm + "]");
                }
                else if (!s_panelDiagLogged)
                {
                    s_panelDiagLogged = true;
                    string nm = "";
                    foreach (Transform c in boxRt)
                    {
                        string comps = "";
                        Component[] cs = c.GetComponents<Component>();
                        for (int i = 0; i < cs.Length; i++) { if (cs[i] != null) comps += cs[i].GetType().Name + ","; }
                        nm += c.name + "{" + comps + "};";
                    }
                    HiddenStatsPlugin.Diag("[简介] 底板未找到 box=" + boxRt.name + " parent=" + (boxRt.parent == null ? "-" : boxRt.parent.name) + " 子级=[" + nm + "]");
                }
            }

            // Whether the panel was found decides the whole write: the box, panel and button move
            // together, or the button goes back to its base.
            bool panelOk = s_stPanel != null;
            if (panelOk)
            {
                // 外壳与底板各按自身基准加高
                if (boxRt != null) boxRt.sizeDelta = new Vector2(s_stBoxBaseSD.x, s_stBoxBaseSD.y + DescExtraHeight);
                // Both sizes are written as base plus DescExtraHeight, never added to the current
                // size, so ticks every 0.5 s keep the height fixed.
                s_stPanel.sizeDelta = new Vector2(s_stPanelBaseSD.x, s_stPanelBaseSD.y + DescExtraHeight);
                // 底板若带 LayoutElement，把 minHeight / preferredHeight 也一并写掉，
                // 否则实际渲染高度仍按布局算，sizeDelta 白改。始终按『基准 + DescExtraHeight』重算，幂等。
                if (s_stPanelLe != null)
                {
                    // preferredHeight is only written when its base is zero or more. In Unity's
                    // LayoutElement a negative value means unused, and adding 48 to -1 would turn
                    // that into an active height of 47.
                    s_stPanelLe.minHeight = s_stPanelLeMinBase + DescExtraHeight;
                    if (s_stPanelLePrefBase >= 0f) s_stPanelLe.preferredHeight = s_stPanelLePrefBase + DescExtraHeight;
                }
                // 保存按钮：下移 DescExtraHeight，保证按钮仍停在框体最底部那一行。
                if (s_stSave != null) s_stSave.anchoredPosition = new Vector2(s_stSaveBasePos.x, s_stSaveBasePos.y - DescExtraHeight);
            }
            else
            {
                // 底板没量到，保险起见把保存键放回基准。
                if (s_stSave != null) s_stSave.anchoredPosition = s_stSaveBasePos;
            }

            // 只打印一次节点树，便于定位外壳本体
            if (!s_hierarchyDumped)
            {
                // s_hierarchyDumped is never reset, so later wrappers or screens do not log a
                // tree.
                s_hierarchyDumped = true;
                DumpBoxHierarchy(input as Component, field);
            }
        }
        catch (System.Exception ex)
        {
            HiddenStatsPlugin.Verbose("[简介] 加高描述框失败：" + ex.Message);
        }
    }

    // 按节点列表（box 自身、名字含 UnitDesciption 的子节点、输入框本体、视口）加高框体：
    // 首次量基准，增量为 box 高度的一半（不足 40 则不动）；之后每次都从基准算，不累加，保存键同步下移。
    internal static void GrowBox(UnitEditorSaveScreen screen, object input, TMP_InputField field)
    {
        // Takes the node list and save button base only on the first call, then reuses them on
        // later calls even when a different wrapper is passed.
        try
        {
            Component boxComp = input as Component;
            if (boxComp == null) return;
            RectTransform box = boxComp.transform as RectTransform;
            if (box == null) return;
            RectTransform vp = field.textViewport;

            if (!s_boxMeasured)
            {
                // 在描述框自己身上建立基准。
                s_boxNodes = new System.Collections.Generic.List<BoxNode>();
                AddBoxNode(box);
                // 再接入名字含 UnitDesciption 的子节点。
                RectTransform panel = FindChildRect(box, "UnitDesciption");
                if (panel != null) { AddBoxNode(panel); }
                // 输入框本体（与前面的节点不重复时）也一并按增量加高。
                RectTransform inputRt = field.transform as RectTransform;
                if (inputRt != null && inputRt != box && inputRt != panel) AddBoxNode(inputRt);
                if (vp != null) AddBoxNode(vp);

                // 按 box 的基准高算增量。
                float shellH = box.rect.height;
                // The increase is half of the wrapper's height when that height is at least 40.
                // Example: height 120 gives 60; height 30 gives 0, and the method then returns at
                // the next check without changing anything.
                s_boxDelta = shellH >= 40f ? shellH * 0.5f : 0f;

                FieldInfo fSave = AccessTools.Field(typeof(UnitEditorSaveScreen), "saveButton");
                if (fSave != null)
                {
                    s_saveRect = AsRect(fSave.GetValue(screen));
                    if (s_saveRect != null) { s_saveBasePos = s_saveRect.anchoredPosition; s_saveHasBase = true; }
                }
                s_boxMeasured = true;
                HiddenStatsPlugin.Diag("[简介] 框体基准：高=" + shellH + " 增量=" + s_boxDelta + " 节点数=" + s_boxNodes.Count + " 保存按钮=" + (s_saveRect != null));
                DumpBoxHierarchy(boxComp, field); // 首次量基准时打印一次节点树，便于定位外壳本体
            }
            if (s_boxDelta <= 0f) return;

            // 把量到的所有节点都按增量加高（幂等：每次都基于各自基准算，不累加）。
            for (int i = 0; i < s_boxNodes.Count; i++) StretchNode(s_boxNodes[i], s_boxDelta);

            // 保存键整体下移增量，底边线仍卡在框底。
            if (s_saveHasBase)
            {
                Vector2 wantSave = new Vector2(s_saveBasePos.x, s_saveBasePos.y - s_boxDelta);
                // The button moves down by the full increase, matching the bottom edge that
                // StretchNode moved by the same amount.
                if (!Near(s_saveRect.anchoredPosition, wantSave)) s_saveRect.anchoredPosition = wantSave;
            }
        }
        catch (Exception ex)
        {
            HiddenStatsPlugin.Verbose("[简介] 调整框体失败：" + ex.Message);
        }
    }

    // 往价格输入框里写文本（通过它的 text 属性）。
    internal static void WriteText(UnitEditorSaveScreen screen, string text)
    {
        // Sets the wrapper's text property by reflection, so it works whatever the wrapper's
        // declared type is. A missing field or property leaves the text unchanged.
        try
        {
            object field = GetInputObject(screen);
            if (field == null) return;
            PropertyInfo pi = AccessTools.Property(field.GetType(), "text");
            if (pi == null) return;
            pi.SetValue(field, text, null);
        }
        catch (Exception ex)
        {
            HiddenStatsPlugin.Verbose("[价格] 写入输入框失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Harmony runs this before SetCustomCost and passes the screen as __instance and the argument
    /// as customCost. Returning false skips the original method; returning true lets it run.
    /// </summary>
    private static bool Prefix(UnitEditorSaveScreen __instance, string customCost)
    {
        if (HiddenStatsPlugin.CfgUnlimitCost == null || !HiddenStatsPlugin.CfgUnlimitCost.Value)
        {
            return true; // 未启用：走原逻辑
        }
        // An empty or null string returns false, so neither this code nor the original changes
        // anything.
        try
        {
            // 空串：什么都不改，也不走原逻辑
            if (string.IsNullOrEmpty(customCost)) return false;

            long v;
            // Whole numbers are parsed as long. Other text goes through float and is floored:
            // "12.7" gives 12 and "-3.5" gives -4. Float values past the bounds are set to the
            // bounds before the conversion.
            if (!long.TryParse(customCost, out v))
            {
                // 不是整数（带小数点等），就按解析浮点再取整
                float f;
                if (!float.TryParse(customCost, out f)) return false;
                if (f < -1000000000f) v = -1000000000L;
                else if (f > int.MaxValue) v = int.MaxValue;
                else v = (long)Math.Floor(f);
            }
            // The lower bound is -1,000,000,000. The upper bound is int.MaxValue, unless the
            // unlimited-range option is off and CfgMaxCustomCost is positive.
            long floorLimit = -1000000000L;
            long topLimit;
            if (HiddenStatsPlugin.CfgUnlimitedCostRange == null || HiddenStatsPlugin.CfgUnlimitedCostRange.Value)
            {
                topLimit = int.MaxValue;
            }
            else
            {
                topLimit = HiddenStatsPlugin.CfgMaxCustomCost.Value;
                // A configured maximum of 0 or less is treated as no maximum. Example: with a
                // maximum of 5000, "9000" becomes 5000 and wasClamped is set.
                if (topLimit <= 0L) topLimit = int.MaxValue;
            }
            bool wasClamped = false;
            if (v < floorLimit) { v = floorLimit; wasClamped = true; }
            if (v > topLimit) { v = topLimit; wasClamped = true; }

            // The value has been clamped to at most int.MaxValue before it is narrowed to int.
            int cost = (int)v;
            UnitEditorManager manager = FManager == null ? null : FManager.GetValue(__instance) as UnitEditorManager;
            // 完整价格交给 CustomCostLimit 记录；游戏自己的 ushort 字段写入截到 0..65535 的值
            if (manager != null)
            {
                // The full int value goes to CustomCostLimit.Set. The manager's own field gets a
                // copy limited to 0..65535. Example: 70000 stores 65535, and -4 stores 0.
                CustomCostLimit.Set(manager, cost);

                if (FCustomCostField == null)
                {
                    FCustomCostField = AccessTools.Field(typeof(UnitEditorManager), "<CustomCost>k__BackingField");
                }
                if (FCustomCostField != null)
                {
                    int pushed = cost;
                    if (pushed < 0) pushed = 0;
                    if (pushed > ushort.MaxValue) pushed = ushort.MaxValue;
                    FCustomCostField.SetValue(manager, (ushort)pushed);
                }
            }

            // 把文本框写成最终价格。
            WriteText(__instance, cost.ToString());

            // 勾中价格复选框
            object check = FCheckmark == null ? null : FCheckmark.GetValue(__instance);
            if (check != null)
            {
                // The checkmark's SetState(bool) is looked up on its runtime type. Then the
                // legality check, the auto-cost flag and the tab refresh run in that order, each
                // only if its method was found.
                MethodInfo setState = AccessTools.Method(check.GetType(), "SetState", new Type[] { typeof(bool) });
                if (setState != null) setState.Invoke(check, new object[] { true });
            }

            // 重新执行保存合法性检查
            if (MCheckLegal != null) MCheckLegal.Invoke(__instance, null);

            // 按价格是否等于自动价格设置自动标志，并刷新价格页签
            if (MSetAutoCost != null) { bool isAuto = manager != null && cost == (int)manager.GetAutoCost(); MSetAutoCost.Invoke(__instance, new object[] { isAuto }); }
            // The auto flag is true only when a manager exists and the cost equals its GetAutoCost
            // value cast to int.
            if (MSelectTab != null) MSelectTab.Invoke(__instance, null);

            // 超出 ushort 范围的价格：值变化时才打印一次，别每次输入都刷屏。
            if (cost > ushort.MaxValue || cost < 0)
            {
                // Costs outside 0..65535, which the manager's field cannot hold, are logged only
                // when they differ from the last one logged, so typing the same large value again
                // does not log it again.
                if (cost != _lastBigValue)
                {
                    _lastBigValue = cost;
                    HiddenStatsPlugin.Diag("[价格] 已接管自定义价格 = " + cost + (wasClamped ? "（超出范围，已压到边界）" : ""));
                }
            }
            HiddenStatsPlugin.Verbose("[价格] 自定义价格 = " + cost);
            return false;
        }
        catch (Exception ex)
        {
            // Returning true on any exception lets the original SetCustomCost run after whatever
            // this prefix had already written.
            HiddenStatsPlugin.Log.LogError("[HiddenStats] 价格解除限制 Prefix 异常，回退原生逻辑：" + ex);
            return true;
        }
    }

    /// <summary>
    /// Stores the last out-of-range cost that was logged, so the check above logs only changes.
    /// </summary>
    private static int _lastBigValue = -1;
}
