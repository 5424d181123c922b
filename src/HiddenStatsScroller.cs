/*
 * Scrolls a list of rows inside a panel by raising the content's anchored position by an offset.
 * The offset is driven by UI scroll events, pointer drags, an Input wheel fallback, keyboard calls
 * and a custom bar. Each input path only adjusts the offset, clamped between zero and the larger
 * of maxOffset and stableMax. LateUpdate measures the rows, recomputes maxOffset from the visible
 * height, rounds and stores the offset, then applies it and sizes the bar. ApplyOffset also runs
 * on the static Canvas.willRenderCanvases event once Init finds a parent canvas, and OnDestroy
 * unhooks it.
 */
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace BrabeRen.TabsHiddenStats {
    // 隐藏属性面板滚动器：滚轮上下滚动选项列表。
    // 通过调整 content 相对 panel 的位置实现，content 不再垂直居中。
    // 由本组件自带 IScrollHandler 接口实现 UI 滚轮；带 Input 轮询兜底。
    internal sealed class HiddenStatsScroller : MonoBehaviour, IScrollHandler, IBeginDragHandler, IDragHandler {
        /// <summary>
        /// Static, so it is shared by every scroller; LateUpdate writes it each frame that passes
        /// its early returns, and Init and BindContent read it so a rebuilt panel resumes at the
        /// last position.
        /// </summary>
        internal static float SavedOffset;

        private RectTransform content;
        private RectTransform panel;
        private RectTransform barRoot;
        private RectTransform barTrack;
        private RectTransform barHandle;
        private float sensitivity = 35f;
        private float offset;
        private float maxOffset;
        /// <summary>
        /// Largest maxOffset seen so far; it only grows, so a frame where the rows measure short
        /// does not pull the offset down.
        /// </summary>
        private float stableMax;
        private float contentHeight;
        private bool wheelLogged;
        private float prevOffset;
        private int frames;
        /// <summary>
        /// Starts at -10 so the skip check in Update is false on the first frames.
        /// </summary>
        private int lastUiScrollFrame = -10;
        private float dragLastY;
        private bool dragging;
        /// <summary>
        /// Marks that ApplyOffset is hooked; the event itself is static, so this only prevents
        /// double subscription.
        /// </summary>
        private Canvas hookCanvas;

        internal void Init(RectTransform contentRt, RectTransform panelRt, float sens) {
            content = contentRt;
            panel = panelRt;
            // A floor of 1 keeps each wheel notch moving the list by at least one unit.
            sensitivity = Mathf.Max(1f, sens);
            offset = SavedOffset;
            frames = 0;
            HiddenStatsPlugin.Diag("[HiddenStats] 滚动器初始化，恢复上次位置：" + offset.ToString("F0"));
            var c = panel.GetComponentInParent<Canvas>();
            // Re-running Init under the same canvas leaves the single subscription in place, and a
            // different canvas swaps it.
            if (c != null && hookCanvas != c) {
                if (hookCanvas != null) Canvas.willRenderCanvases -= ApplyOffset;
                hookCanvas = c;
                Canvas.willRenderCanvases += ApplyOffset;
            }
        }

        void OnDestroy() {
            if (hookCanvas != null) { Canvas.willRenderCanvases -= ApplyOffset; hookCanvas = null; }
        }

        /// <summary>
        /// Returns false for null or the content already bound; a new content starts with nothing
        /// applied, so applied is reset before the next ApplyOffset.
        /// </summary>
        internal bool BindContent(RectTransform rt) {
            if (rt == null || content == rt) return false;
            content = rt;
            applied = 0f;
            offset = Mathf.Max(0f, SavedOffset);
            return true;
        }

        /// <summary>
        /// Offset already added to content's y, which lets ApplyOffset replace its own earlier
        /// shift rather than stack on top of layout positions.
        /// </summary>
        private float applied;

        // 在 Canvas 布局/渲染之前把滚动位置施加到 content 上（只改位置，不改 sizeDelta）。
        private void ApplyOffset() {
            if (content == null) return;
            // Clamps to maxOffset only, so an offset held higher by stableMax is drawn at the
            // bottom limit.
            var off = Mathf.Min(offset, Mathf.Max(0f, maxOffset));
            var p = content.anchoredPosition;
            // Removes the old shift and adds the new one, e.g. y 240, applied 40, off 100 gives
            // 300; a second call in the same frame then changes nothing.
            content.anchoredPosition = new Vector2(p.x, p.y - applied + off);
            applied = off;
        }

        public void OnScroll(PointerEventData eventData) {
            if (eventData == null || content == null || panel == null) return;
            // Recorded even for tiny deltas, so Update's Input fallback stays quiet for this frame
            // and the next.
            lastUiScrollFrame = Time.frameCount;
            var d = eventData.scrollDelta.y;
            if (Mathf.Abs(d) < 0.01f) return;
            // A positive delta (wheel up) lowers the offset; with sensitivity 35 one notch moves
            // 35 units toward the top.
            offset = Mathf.Clamp(offset - d * sensitivity, 0f, Mathf.Max(stableMax, maxOffset));
            if (!wheelLogged) { wheelLogged = true; HiddenStatsPlugin.Diag("[HiddenStats] 收到 UI 滚轮事件 delta=" + d + " → offset " + offset.ToString("F0") + "/" + maxOffset.ToString("F0")); }
        }

        public void OnBeginDrag(PointerEventData eventData) { dragging = true; dragLastY = eventData.position.y; }

        public void OnDrag(PointerEventData eventData) {
            if (!dragging || content == null) return;
            // Moving the pointer up gives positive dy and raises the offset one-to-one, so the
            // list follows the finger.
            var dy = eventData.position.y - dragLastY; dragLastY = eventData.position.y;
            offset = Mathf.Clamp(offset + dy, 0f, Mathf.Max(stableMax, maxOffset));
        }

        // 由自定义滚动条拖拽调用：直接设定目标位置
        internal void SetOffsetFromBar(float want) {
            offset = Mathf.Clamp(want, 0f, Mathf.Max(stableMax, maxOffset));
        }

        internal float MaxOffset { get { return maxOffset; } }

        /// <summary>
        /// Gives the handle and, if present, the root their own HiddenStatsBarDrag bound to this
        /// scroller and the track; the handle gets true and the root false.
        /// </summary>
        internal void AttachBar(RectTransform root, RectTransform track, RectTransform handle) {
            barRoot = root; barTrack = track; barHandle = handle;
            var handleDrag = handle.gameObject.AddComponent<HiddenStatsBarDrag>();
            handleDrag.Init(this, track, true);
            if (root != null) {
                var rootDrag = root.gameObject.AddComponent<HiddenStatsBarDrag>();
                rootDrag.Init(this, track, false);
            }
        }

        // 当前滚动偏移（供外部操作如选中项时把它滚入可视区域）
        internal float Offset { get { return offset; } }

        // 键盘调用需要把它滚到正确高度
        internal void AddOffset(float d) {
            offset = Mathf.Clamp(offset + d, 0f, Mathf.Max(stableMax, maxOffset));
        }

        private void Update() {
            if (content == null || panel == null) return;
            // UI 事件系统已经投递了本帧的滚轮（见 OnScroll）时，这里跳过，避免重复叠加滚动量
            if (Time.frameCount - lastUiScrollFrame <= 1) return;

            var wheel = Input.mouseScrollDelta.y;
            if (Mathf.Abs(wheel) < 0.01f) return;

            // A null camera gives plain screen coordinates, so wheel input is taken only while the
            // pointer is over the panel rectangle.
            var hovering = RectTransformUtility.RectangleContainsScreenPoint(panel, Input.mousePosition, null);
            if (!hovering) return;

            offset = Mathf.Clamp(offset - wheel * sensitivity, 0f, Mathf.Max(stableMax, maxOffset));
            if (!wheelLogged) { wheelLogged = true; HiddenStatsPlugin.Diag("[HiddenStats] 收到滚轮事件 delta=" + wheel + " → offset " + offset.ToString("F0") + "/" + maxOffset.ToString("F0")); }
        }

        private void LateUpdate() {
            if (content == null || panel == null) return;

            // 计算内容实际高度（由行自适应撑开）
            // anchoredPosition.y 指子节点的 pivot 位置，不含 rect 偏移；
            // 子节点底部 = anchoredPosition.y - height*pivot.y；内容底部取所有子节点底部的最小值
            float top = 0f, bot = 0f;
            var hasChild = false;
            for (int i = 0; i < content.childCount; i++) {
                var child = content.GetChild(i) as RectTransform;
                if (child == null) continue;
                var t = child.anchoredPosition.y + child.rect.height * (1f - child.pivot.y);
                var b = child.anchoredPosition.y - child.rect.height * child.pivot.y;
                if (!hasChild || t > top) top = t;
                if (!hasChild || b < bot) bot = b;
                hasChild = true;
            }
            // 额外预留余量，保证第一项/末项始终可以完全滚入可视区
            contentHeight = hasChild ? (top - bot + 12f + 110f) : 0f;

            // An empty content or zero-height rows leave maxOffset, the offset and the bar
            // untouched.
            if (contentHeight < 1f) return;

            // 可视区高度 = panel 与其祖先遮罩区域的交集高度
            var visibleH = ComputeVisibleHeight();

            // With rows spanning y 0 to -500 the height is 500 + 122 = 622; a visible height of
            // 400 then gives maxOffset 222.
            maxOffset = Mathf.Max(0f, contentHeight - visibleH);
            if (maxOffset > stableMax) stableMax = maxOffset;

            // 内容高度测量可能抖动导致 maxOffset 瞬间为 0，此时不能把已有的滚动位置清零——直接跳过这一帧
            if (maxOffset < 1f && offset > 1f) return;

            // 吸附到整数像素，避免小数残差导致抖动反馈振荡
            offset = Mathf.Round(Mathf.Clamp(offset, 0f, Mathf.Max(stableMax, maxOffset)));
            if (offset <= 1f && prevOffset > 5f)
                HiddenStatsPlugin.Diag("[HiddenStats] 滚动位置被清零（上一帧 " + prevOffset.ToString("F0") + "，maxOffset " + maxOffset.ToString("F0") + "）");
            // ApplyOffset runs here as well as on the canvas event, so the new offset shows even
            // if no canvas rebuild follows.
            prevOffset = offset;
            ApplyOffset();
            SavedOffset = offset;

            // Counts only the first 60 frames, so the readiness summary and row dumps are logged
            // once, at frame 30.
            if (frames < 60) {
                frames++;
                if (frames == 30) {
                    HiddenStatsPlugin.Diag("[HiddenStats] 滚动器就绪：面板高 " + visibleH.ToString("F0")
                        + "，内容高 " + contentHeight.ToString("F0")
                        + "，可滚动 " + maxOffset.ToString("F0")
                        + "，行数 " + content.childCount
                        + "，滚动条 " + (barRoot != null ? "有" : "无")
                        + "，当前位置 " + offset.ToString("F0"));
                    // 诊断：输出一行和尾行的位置/尺寸/锚点，用于确认行被正确定位（防止行互相重叠）
                    DumpRow(content, 2);
                    DumpRow(content, content.childCount - 1);
                }
            }

            // 自定义滚动条：根据内容/可见区比例设置滚动块高度与位置
            if (barRoot != null && barTrack != null && barHandle != null) {
                var need = maxOffset > 1f;
                if (barRoot.gameObject.activeSelf != need) barRoot.gameObject.SetActive(need);
                if (need) {
                    var trackH = barTrack.rect.height;
                    var ratio = Mathf.Clamp01(visibleH / Mathf.Max(1f, contentHeight));
                    // Handle height follows the visible share with a 28 minimum, e.g. track 300
                    // and ratio 400/622 give about 193.
                    var handleH = Mathf.Clamp(trackH * ratio, 28f, trackH);
                    var sd = barHandle.sizeDelta;
                    if (Mathf.Abs(sd.y - handleH) > 0.5f) barHandle.sizeDelta = new Vector2(sd.x, handleH);
                    // offset 越大应越靠底部（anchor 上）；anchoredPosition.y 向上为正，所以取反
                    var travel = Mathf.Max(0f, trackH - handleH);
                    // need guarantees maxOffset > 1 here, so the division is safe. ty runs from 0
                    // at the top to 1 at the bottom; an offset kept past maxOffset by stableMax
                    // shows at the bottom, as ApplyOffset does.
                    var ty = maxOffset > 0f ? Mathf.Clamp01(offset / maxOffset) : 0f;
                    // With travel 107 and offset 111 of 222, ty is 0.5, so the handle sits at y
                    // about -53.5 below the track top.
                    barHandle.anchoredPosition = new Vector2(barHandle.anchoredPosition.x, -travel * ty);
                }
            }
        }

        // 输出一行的名称/位置/尺寸/锚点/子元素数，用于诊断行重叠/未撑开等问题
        private static void DumpRow(RectTransform content, int index) {
            // Out-of-range indices are ignored, so lists with fewer than three rows simply log
            // less.
            if (content == null || index < 0 || index >= content.childCount) return;
            var row = content.GetChild(index) as RectTransform;
            if (row == null) return;
            var msg = "[HiddenStats][Row" + index + "] " + row.name
                + " 位置=(" + row.anchoredPosition.x.ToString("F0") + "," + row.anchoredPosition.y.ToString("F0") + ")"
                + " 尺寸=" + row.rect.width.ToString("F0") + "x" + row.rect.height.ToString("F0")
                + " 锚点=(" + row.anchorMin.x.ToString("F2") + "," + row.anchorMin.y.ToString("F2") + ")-(" + row.anchorMax.x.ToString("F2") + "," + row.anchorMax.y.ToString("F2") + ")"
                + " 子元素 " + row.childCount;
            for (int i = 0; i < row.childCount; i++) {
                var c = row.GetChild(i) as RectTransform;
                if (c != null) msg += " | " + c.name + "(" + c.anchoredPosition.x.ToString("F0") + "," + c.anchoredPosition.y.ToString("F0") + " " + c.rect.width.ToString("F0") + "x" + c.rect.height.ToString("F0") + ")";
            }
            HiddenStatsPlugin.Diag(msg);
        }

        // 使用 RectMask2D/Mask 风格的几何交集获得"可见区高度"：
        // panel 自身矩形 ∩ 其祖先中 RectMask2D/Mask 区域，再换算回 panel 的本地尺寸
        private float ComputeVisibleHeight() {
            if (panel == null) return 0f;
            Rect visible = WorldRect(panel);
            var t = panel.parent;
            // Walks at most six ancestors, narrowing the panel rect by each one that carries a
            // RectMask2D or Mask.
            for (int i = 0; t != null && i < 6; t = t.parent, i++) {
                var rt = t as RectTransform;
                if (rt == null) continue;
                if (t.GetComponent<RectMask2D>() == null && t.GetComponent<Mask>() == null) continue;
                var r = WorldRect(rt);
                if (r.height <= 0.5f) continue;
                // Masks of near-zero height are skipped above, and Intersect keeps the current
                // rect when there is no overlap, so one stray mask cannot zero the result.
                visible = Intersect(visible, r);
            }
            var full = WorldRect(panel);
            if (full.height <= 0.01f) return panel.rect.height;
            if (visible.height <= 0.5f) return panel.rect.height;
            // Converts world height back to panel units, e.g. panel 500 local and 250 world with
            // 200 visible gives 400.
            return visible.height * (panel.rect.height / full.height);
        }

        private static Rect WorldRect(RectTransform rt) {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            // GetWorldCorners fills bottom-left first and top-right third, so those two corners
            // bound the rect.
            var xmin = c[0].x; var ymin = c[0].y; var xmax = c[2].x; var ymax = c[2].y;
            return new Rect(xmin, ymin, Mathf.Max(0f, xmax - xmin), Mathf.Max(0f, ymax - ymin));
        }

        private static Rect Intersect(Rect a, Rect b) {
            var xmin = Mathf.Max(a.xMin, b.xMin);
            var ymin = Mathf.Max(a.yMin, b.yMin);
            var xmax = Mathf.Min(a.xMax, b.xMax);
            var ymax = Mathf.Min(a.yMax, b.yMax);
            if (xmax <= xmin || ymax <= ymin) return a;
            return new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        }

        // 把某一子项完整滚入可视区：视口高度取可见区高度；
        // 子项上边界(top) 与视口顶部对齐或其之上可见，下边界(bot) 同理
        internal void ScrollToTransform(Transform item) {
            var rt = item as RectTransform;
            if (rt == null || content == null || panel == null) return;
            // Edges come from the item's parent space, so they line up with the offset when the
            // item is a direct child of content.
            var itemTop = rt.anchoredPosition.y + rt.rect.height * (1f - rt.pivot.y);
            var itemBot = rt.anchoredPosition.y - rt.rect.height * rt.pivot.y;
            // anchoredPosition.y = -offset，所以子项顶/底对应的 offset 为 -itemTop / -itemBot
            var top = -itemTop;
            var bot = -itemBot;
            var visH = ComputeVisibleHeight();
            // For an item spanning 300 to 340 below the top with offset 0 and visH 200, the bottom
            // check sets offset to 140.
            if (top - offset < 0f) offset = top;                     // 顶部被挡住：滚到顶部
            else if (bot - offset > visH) offset = bot - visH;        // 底部被挡住：滚到底部
            // Clamped to maxOffset only, not stableMax, so this path never leaves the offset past
            // the measured limit.
            offset = Mathf.Clamp(offset, 0f, maxOffset);
        }
    }
}
