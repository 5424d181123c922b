/*
 * Keeps the hidden-stat rows, the reset buttons and the config descriptions in step with the game
 * language, and lays out the extra controls on each row. Rows register themselves with an index.
 * When Localization reports a language change, each live row's name and description are pointed at
 * new locale IDs and font. Each reset button re-reads its label and places itself beside its row's
 * input field every frame. The drag handler turns pointer input on the scroll bar into offsets for
 * HiddenStatsScroller.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BepInEx;
using BepInEx.Configuration;

namespace BrabeRen.TabsHiddenStats
{
    internal static class LocalizationSync
    {
        /// <summary>
        /// Cells and CellIndexes are parallel lists: entry i of each belongs to the same row, so
        /// every add or remove must touch both.
        /// </summary>
        private static readonly List<UnitEditorStatCell> Cells = new List<UnitEditorStatCell>();
        private static readonly List<int> CellIndexes = new List<int>();

        /// <summary>
        /// Negative indexes are ignored. A cell that is already registered only has its index
        /// replaced, so no cell appears twice.
        /// </summary>
        internal static void Register(UnitEditorStatCell cell, int index)
        {
            if (cell == null || index < 0) return;
            for (int i = 0; i < Cells.Count; i++)
                if (Cells[i] == cell) { CellIndexes[i] = index; return; }
            Cells.Add(cell); CellIndexes.Add(index);
        }

        private static void Cleanup()
        {
            // Unity's overloaded == treats destroyed objects as null. The loop runs backwards so
            // that RemoveAt does not skip the next entry.
            for (int i = Cells.Count - 1; i >= 0; i--)
                if (Cells[i] == null) { Cells.RemoveAt(i); CellIndexes.RemoveAt(i); }
        }

        /// <summary>轮询到语言变化时刷新全部文案。</summary>
        internal static void Tick()
        {
            // Meant to be called repeatedly. All work is skipped unless Poll reports a change.
            if (!Localization.Poll()) return;
            ForceAll("轮询到语言切换");
        }

        internal static void ForceAll(string reason)
        {
            try
            {
                int rowCount = RefreshRows();
                HiddenStatsPlugin.ApplyConfigDescriptions();
                // FindObjectsOfTypeAll also returns inactive objects, so buttons on hidden rows
                // get the new text too.
                var btns = Resources.FindObjectsOfTypeAll<HiddenStatsResetButton>();
                int buttonCount = 0;
                for (int i = 0; i < btns.Length; i++)
                {
                    if (btns[i] == null) continue;
                    btns[i].ApplyLanguage(); buttonCount++;
                }
                HiddenStatsPlugin.Diag("[语言] 已按 locale=" + Localization.Locale() + " 刷新文案（" + reason + "）：隐藏行 " + rowCount + " 个，重置按钮 " + buttonCount + " 个");
            }
            catch (Exception e) { HiddenStatsPlugin.Log.LogError("[HiddenStats] 语言刷新异常：" + e); }
        }

        internal static void ForceAll() { ForceAll("手动"); }

        /// <summary>
        /// Refreshes ExtraStats text and drops destroyed cells before applying text. The returned
        /// count includes only rows whose name text exists.
        /// </summary>
        internal static int RefreshRows()
        {
            ExtraStats.SyncText(); Cleanup();
            int applied = 0;
            for (int i = 0; i < Cells.Count; i++)
                if (ApplyCellText(Cells[i], CellIndexes[i])) applied++;
            return applied;
        }

        /// <summary>
        /// Localized is cleared before LocaleID is set, and the IDs come from Localization for this
        /// row's index. The font is assigned only when it differs. The method reports success from
        /// the name text alone; the description is optional.
        /// </summary>
        internal static bool ApplyCellText(UnitEditorStatCell cell, int index)
        {
            if (cell == null || index < 0) return false;
            bool ok = false;
            TMP_FontAsset f = Localization.CurrentFont();
            string nameID = Localization.Name(index);
            string descID = Localization.Desc(index);
            if (cell.m_NameText != null)
            {
                cell.m_NameText.Localized = false;
                cell.m_NameText.LocaleID  = nameID;
                if (f != null && cell.m_NameText.Text != null && cell.m_NameText.Text.font != f)
                    cell.m_NameText.Text.font = f;
                ok = true;
            }
            if (cell.m_DescriptionText != null)
            {
                cell.m_DescriptionText.Localized = false;
                cell.m_DescriptionText.LocaleID  = descID;
                if (f != null && cell.m_DescriptionText.Text != null && cell.m_DescriptionText.Text.font != f)
                    cell.m_DescriptionText.Text.font = f;
            }
            return ok;
        }
    }

    /// <summary>
    /// 隐藏属性行的"重置"按钮。
    ///
    /// 按钮挂在 cell 下、与输入框同级，位置与高度随输入框及加减按钮在父层局部空间中换算。
    /// </summary>
    internal sealed class HiddenStatsResetButton : MonoBehaviour
    {
        private RectTransform _rect;
        private RectTransform _input;
        private RectTransform _plus;
        private RectTransform _minus;
        private UnitEditorStatCell _cell;
        private TextMeshProUGUI _label;

        /// <summary>
        /// Finds the "ResetLabel" child of the button and the "Plus"/"Minus" siblings under the
        /// cell. It gives a centred 40 by 96 starting size that LateUpdate later replaces.
        /// </summary>
        internal void Setup(UnitEditorStatCell cell)
        {
            _cell = cell;
            _rect = transform as RectTransform;
            Transform labelTransform = transform.Find("ResetLabel");
            if (labelTransform != null) _label = labelTransform.GetComponent<TextMeshProUGUI>();
            _input = (cell != null && cell.m_InputField != null)
                   ? cell.m_InputField.transform as RectTransform : null;
            if (cell != null)
            {
                _plus  = cell.transform.Find("Plus") as RectTransform;
                _minus = cell.transform.Find("Minus") as RectTransform;
            }
            if (_rect != null)
            {
                _rect.anchorMin = new Vector2(0.5f, 0.5f);
                _rect.anchorMax = new Vector2(0.5f, 0.5f);
                _rect.pivot     = new Vector2(0.5f, 0.5f);
                _rect.sizeDelta = new Vector2(40f, 96f);
            }
        }

        internal void ApplyLanguage()
        {
            if (_label == null) return;
            try
            {
                _label.fontSize = Localization.ResetLabelSize();
                _label.text = Localization.ResetLabel();
                if (_cell != null && _cell.m_NameText != null && _cell.m_NameText.Text != null)
                {
                    TextMeshProUGUI src = _cell.m_NameText.Text;
                    if (src.font != null) _label.font = src.font;
                    if (src.fontSharedMaterial != null) _label.fontSharedMaterial = src.fontSharedMaterial;
                    _label.color = src.color;
                }
            }
            catch (Exception e)
            {
                HiddenStatsPlugin.Log.LogError("[HiddenStats] 重置按钮文案切换异常：" + e);
            }
        }

        private float _lastH = -1f;

        /// <summary>
        /// Each frame the button is sized to span from the top of the input down to the lowest of
        /// the input, plus and minus bottoms, with all values measured in the parent's local space.
        /// The height is clamped to 40 to 200.
        /// </summary>
        private void LateUpdate()
        {
            if (_rect == null || _input == null) return;
            Rect r = _input.rect;
            if (r.width < 1f) return;   // 罕见一帧 0 宽度
            var parent = _rect.parent as RectTransform;
            if (parent == null) return;

            float y1 = LocalY(parent, _input, _input.rect.yMax);
            float y2 = LocalY(parent, _input, _input.rect.yMin);
            float bottom = y2;
            if (_plus  != null) { float t = LocalY(parent, _plus,  _plus.rect.yMin);  if (t < bottom) bottom = t; }
            if (_minus != null) { float t = LocalY(parent, _minus, _minus.rect.yMin); if (t < bottom) bottom = t; }
            y2 = bottom;

            float h = y1 - y2;
            if (h < 40f) h = 40f;
            if (h > 200f) h = 200f;       // 最长 200，防数值异常

            _rect.anchorMin = new Vector2(0.5f, 0.5f);
            _rect.anchorMax = new Vector2(0.5f, 0.5f);
            _rect.pivot     = new Vector2(0.5f, 0.5f);
            // 按钮与输入框之间保留 6 像素，避免视觉粘连。
            float rightX = LocalX(parent, _input, _input.rect.xMin);
            const float GAP = 6f, W = 40f;
            // The pivot is centred, so moving left by half the width puts the button's right edge
            // 6 units left of the input. For example, an input edge at -100 gives a centre of -126
            // and a span from -146 to -106.
            float x = rightX - GAP - W * 0.5f;
            float yCenter = (y1 + y2) * 0.5f;

            // 忽略亚像素抖动，不重复写 sizeDelta 与位置。
            if (Mathf.Abs(h - _lastH) > 0.5f) { _lastH = h; _rect.sizeDelta = new Vector2(W, h); }
            if (!_lastPosSet || Mathf.Abs(x - _lastX) > 0.5f || Mathf.Abs(yCenter - _lastY) > 0.5f)
            {
                _lastPosSet = true; _lastX = x; _lastY = yCenter;
                _rect.anchoredPosition = new Vector2(x, yCenter);
            }
        }
        private bool  _lastPosSet;
        private float _lastX, _lastY;

        /// <summary>
        /// Maps a point on the target's local y axis through world space into the parent's local
        /// space, so rects under different parents can be compared.
        /// </summary>
        private static float LocalY(RectTransform parent, RectTransform target, float localY)
        {
            if (parent == null || target == null) return 0f;
            return parent.InverseTransformPoint(target.TransformPoint(new Vector3(0f, localY, 0f))).y;
        }

        private static float LocalX(RectTransform parent, RectTransform target, float localX)
        {
            if (parent == null || target == null) return 0f;
            return parent.InverseTransformPoint(target.TransformPoint(new Vector3(localX, 0f, 0f))).x;
        }
    }

    /// <summary>拖拽处理：方把手按偏移直接拖，细长轨道按点击位置直接跳转。</summary>
    internal sealed class HiddenStatsBarDrag : MonoBehaviour,
                                              UnityEngine.EventSystems.IPointerDownHandler,
                                              UnityEngine.EventSystems.IDragHandler
    {
        private HiddenStatsScroller scroller;
        private RectTransform track;        // 按点击位置跳转的轨道
        private bool isHandle;              // true=方把手(按偏移量拖)
        /// <summary>
        /// Screen y of the previous pointer event. It is set on press so that the first drag delta
        /// is measured from the press point.
        /// </summary>
        private float lastY;

        internal void Init(HiddenStatsScroller sc, RectTransform trackRt, bool handleMode)
        {
            scroller = sc; track = trackRt; isHandle = handleMode;
        }

        public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (isHandle) { lastY = eventData.position.y; return; }
            Jump(eventData);
        }

        public void OnDrag(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (scroller == null) return;
            if (isHandle)
            {
                // Adds the screen-pixel movement since the last event to the scroller, negated
                // because a larger offset puts the handle lower, so dragging down scrolls down.
                float dy = eventData.position.y - lastY;
                lastY = eventData.position.y;
                scroller.AddOffset(-dy);
            }
            else Jump(eventData);
        }

        private void Jump(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (scroller == null || track == null) return;
            // A maximum offset below 1 means there is nothing to scroll.
            float max = scroller.MaxOffset;
            if (max < 1f) return;
            Canvas cv = track.GetComponentInParent<Canvas>();
            // ScreenPointToLocalPointInRectangle needs a null camera for overlay canvases and the
            // canvas camera otherwise.
            Camera cam = (cv != null && cv.renderMode != RenderMode.ScreenSpaceOverlay)
                       ? cv.worldCamera : null;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    track, eventData.position, cam, out Vector2 lp)) return;
            float h = track.rect.height;
            if (h < 1f) return;
            // Measured from the top edge of a track with a centred pivot and clamped to 0 to 1.
            // For example, a height of 200 and a click at y = 50 give (100 - 50) / 200 = 0.25 of
            // the maximum offset.
            float ratio = Mathf.Clamp01((h * 0.5f - lp.y) / h);
            scroller.SetOffsetFromBar(ratio * max);
        }
    }
}
