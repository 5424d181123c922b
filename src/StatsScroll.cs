/*
 * Moves scrolling of the unit editor stats page onto a custom HiddenStatsScroller placed on the
 * row container's parent. Install disables the nearest enabled ScrollRect found from the container
 * upward and adds a RectMask2D if one is missing. It then attaches and initialises the scroller
 * and builds a bar with a track and handle, passing them to the scroller through AttachBar. If the
 * parent already has a scroller, Install only rebinds the content through BindContent, so repeated
 * calls add no second scroller or bar. EnsureVisible scrolls a row into view through the scroller,
 * or through ScrollRect arithmetic when none is found. ReportHierarchy and DumpHierarchy only log
 * layout details.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Landfall.TABS.UnitEditor;

namespace BrabeRen.TabsHiddenStats
{
    /// <summary>
    /// 属性页“根上舞台”与自研滚动。不给行容器挂任何组件（原生垂直布局 + HorizontalScrollView 的横向滚动原样保留），
    /// 滚轮/拖拽全部由窗口根上的 HiddenStatsScroller 驱动。
    /// </summary>
    internal static class StatsScroll
    {
        /// <summary>调试：倾倒属性页行容器与滚动视口的层级关系（定位原生滚动轴用）。</summary>
        internal static void ReportHierarchy(UnitEditorStatsPageUI page)
        {
            try
            {
                Transform content = page.contentParent;
                if (content == null) { HiddenStatsPlugin.Log.LogWarning("[HiddenStats][Hierarchy] contentParent 为空。"); return; }
                string chain = "";
                Transform t = content;
                // Walks from the container up at most six levels, the container itself counting as
                // the first, and logs size, layout group, ScrollRect and ContentSizeFitter for
                // each.
                for (int i = 0; t != null && i < 6; i++)
                {
                    chain += (i == 0 ? "" : " <- ") + t.name;
                    RectTransform r = t as RectTransform;
                    if (r != null) chain += "(w=" + r.rect.width.ToString("F0") + ",h=" + r.rect.height.ToString("F0") + ")";
                    LayoutGroup lg = t.GetComponent<LayoutGroup>();
                    if (lg != null) chain += "{Layout:" + lg.GetType().Name + "}";
                    if (t.GetComponent<ScrollRect>() != null) chain += "{ScrollRect}";
                    if (t.GetComponent<ContentSizeFitter>() != null) chain += "{Fitter}";
                    t = t.parent;
                }
                HiddenStatsPlugin.Diag("[HiddenStats][Hierarchy] 链：" + chain);
                RectTransform contentRt = content as RectTransform;
                string s = "[HiddenStats][Hierarchy] 子节点数=" + content.childCount
                    + " 容器锚点=" + (contentRt != null ? contentRt.anchorMin + "/" + contentRt.anchorMax : "?")
                    + " 尺寸=" + (contentRt != null ? contentRt.rect.width.ToString("F0") + "x" + contentRt.rect.height.ToString("F0") : "?");
                string kids = "";
                // Lists only the first 14 children, with their anchored y, height and width.
                for (int i = 0; i < content.childCount && i < 14; i++)
                {
                    Transform k = content.GetChild(i);
                    RectTransform kr = k as RectTransform;
                    kids += "\n    #" + i + " " + k.name + " y=" + (kr != null ? kr.anchoredPosition.y.ToString("F1") : "?")
                        + " h=" + (kr != null ? kr.rect.height.ToString("F1") : "?")
                        + " w=" + (kr != null ? kr.rect.width.ToString("F1") : "?");
                }
                HiddenStatsPlugin.Diag(s + kids);
            }
            catch (Exception e) { HiddenStatsPlugin.Log.LogWarning("[HiddenStats][Hierarchy] 记录层级失败：" + e.Message); }
        }

        /// <summary>把行容器绑定到根上舞台滚动（幂等；重建则换绑行容器并保留位置）。</summary>
        internal static void Install(UnitEditorStatsPageUI page)
        {
            Transform content = page.contentParent;
            if (content == null)
            {
                HiddenStatsPlugin.Log.LogWarning("[HiddenStats] contentParent 为空，跳过滚动条。");
                return;
            }
            // Init and BindContent take a RectTransform, so a plain Transform container is
            // skipped.
            RectTransform rt = content as RectTransform;
            if (rt == null)
            {
                HiddenStatsPlugin.Log.LogWarning("[HiddenStats] contentParent 不是 RectTransform，跳过滚动条。");
                return;
            }

            // 停用行容器上层的原生 ScrollRect（不动原生布局），滚动位移改由我们的根上舞台在渲染前做。
            if (content.GetComponent<LayoutGroup>() == null)
                HiddenStatsPlugin.Verbose("[HiddenStats] 行容器无布局组，按原生手动排布处理。");
            if (HiddenStatsPlugin.CfgVerbose.Value) DumpHierarchy(content, 4);
            // GetComponentInParent checks the container itself first, then its ancestors. Only the
            // first ScrollRect found is disabled, and only if still enabled, so later calls do not
            // log again.
            ScrollRect nativeSr = content.GetComponentInParent<ScrollRect>();
            if (nativeSr != null && nativeSr.enabled)
            {
                nativeSr.enabled = false;
                HiddenStatsPlugin.Diag("[HiddenStats] 已停用原生 ScrollRect（" + nativeSr.name + "），改用自研滚动器。");
            }

            // The container's direct parent hosts the mask, the scroller and the bar.
            RectTransform host = content.parent as RectTransform;
            if (host == null)
            {
                HiddenStatsPlugin.Log.LogWarning("[HiddenStats] contentParent 的父级不是 RectTransform，跳过滚动条。");
                return;
            }

            // Finding a scroller already on the host makes Install idempotent: the new container
            // is handed to BindContent, and no mask, scroller or bar is added again.
            HiddenStatsScroller existing = host.GetComponent<HiddenStatsScroller>();
            if (existing != null)
            {
                if (existing.BindContent(rt))
                    HiddenStatsPlugin.Diag("[HiddenStats] 行容器已重建，滚动器重新绑定（保留位置 " + HiddenStatsScroller.SavedOffset.ToString("F0") + "）");
                return;
            }

            RectMask2D mask = host.GetComponent<RectMask2D>();
            // RectMask2D clips the rows to the host's rect; an existing mask is reused.
            if (mask == null) host.gameObject.AddComponent<RectMask2D>();

            HiddenStatsScroller scroller = host.gameObject.AddComponent<HiddenStatsScroller>();
            // Init gets the container, the host and the configured sensitivity before CreateBar
            // passes the bar parts through AttachBar.
            scroller.Init(rt, host, HiddenStatsPlugin.CfgScrollSensitivity.Value);
            CreateBar(host, page, scroller);
            HiddenStatsPlugin.Diag("[HiddenStats] 属性页滚动器已挂载：" + host.name + "（行容器：" + content.name + "，原生布局保持不变，位移在渲染前叠加；滚动条+滚轮+拖拽）");
        }

        /// <summary>保证容器有 ContentSizeFitter（垂直 PreferredSize），行一增减容器自动随之缩放。</summary>
        private static void EnsureContentFitter(RectTransform rt)
        {
            if (rt == null) return;
            ContentSizeFitter fitter = rt.GetComponent<ContentSizeFitter>();
            if (fitter == null) fitter = rt.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            // Width is left to the layout while height follows the preferred size, so adding or
            // removing rows resizes the container.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }

        private static void CreateBar(RectTransform parent, UnitEditorStatsPageUI page, HiddenStatsScroller scroller)
        {
            // The sprite may be null; Image then draws a plain rectangle in its colour.
            Sprite sprite = FindSprite(page);

            GameObject barGo = new GameObject("HiddenStatsBar");
            RectTransform barRt = barGo.AddComponent<RectTransform>();
            barRt.SetParent(parent, false);
            barRt.anchorMin = new Vector2(1f, 0f);
            barRt.anchorMax = new Vector2(1f, 1f);
            barRt.pivot = new Vector2(1f, 0.5f);
            // Anchored to the right edge over the full height. Pivot y 0.5 with a sizeDelta y of
            // -24 makes the bar 12 wide and 12 short at top and bottom, and it sits 4 in from the
            // right.
            barRt.sizeDelta = new Vector2(12f, -24f);
            barRt.anchoredPosition = new Vector2(-4f, 0f);
            barRt.localScale = Vector3.one;
            Image barImage = barGo.AddComponent<Image>();
            barImage.sprite = sprite;
            barImage.type = Image.Type.Sliced;
            barImage.color = new Color(1f, 1f, 1f, 0.10f);
            barImage.raycastTarget = true;

            GameObject trackGo = new GameObject("Track");
            RectTransform trackRt = trackGo.AddComponent<RectTransform>();
            trackRt.SetParent(barGo.transform, false);
            trackRt.anchorMin = Vector2.zero;
            trackRt.anchorMax = Vector2.one;
            trackRt.offsetMin = new Vector2(1f, 2f);
            // The track fills the bar less 1 unit on each side and 2 at top and bottom.
            trackRt.offsetMax = new Vector2(-1f, -2f);
            trackRt.localScale = Vector3.one;

            GameObject handleGo = new GameObject("Handle");
            RectTransform handleRt = handleGo.AddComponent<RectTransform>();
            handleRt.SetParent(trackGo.transform, false);
            handleRt.anchorMin = new Vector2(0f, 1f);
            handleRt.anchorMax = new Vector2(1f, 1f);
            handleRt.pivot = new Vector2(0.5f, 1f);
            // The handle stretches across the track width and hangs from its top edge with an
            // initial height of 80.
            handleRt.sizeDelta = new Vector2(0f, 80f);
            handleRt.anchoredPosition = Vector2.zero;
            handleRt.localScale = Vector3.one;
            Image handleImage = handleGo.AddComponent<Image>();
            handleImage.sprite = sprite;
            handleImage.type = Image.Type.Sliced;
            handleImage.color = new Color(1f, 1f, 1f, 0.72f);
            handleImage.raycastTarget = true;

            scroller.AttachBar(barRt, trackRt, handleRt);
        }

        private static Sprite FindSprite(UnitEditorStatsPageUI page)
        {
            try
            {
                if (page != null && page.statsCell != null)
                {
                    // Includes inactive children. Only the first Image found is checked, so a
                    // first Image without a sprite yields null even if a later one has a sprite.
                    Image img = page.statsCell.GetComponentInChildren<Image>(true);
                    if (img != null && img.sprite != null) return img.sprite;
                }
            }
            catch (Exception) { }
            // Any failure, or no usable sprite, falls back to null.
            return null;
        }

        /// <summary>把某个行滚到可见。</summary>
        internal static void EnsureVisible(Transform item)
        {
            if (item == null) return;
            HiddenStatsScroller scroller = item.GetComponentInParent<HiddenStatsScroller>();
            // An enclosing HiddenStatsScroller takes priority; the ScrollRect math below runs only
            // when none is found.
            if (scroller != null) { scroller.ScrollToTransform(item); return; }
            // 回退：若仍挂在原生 ScrollRect 上（罕见）
            ScrollRect sr = item.GetComponentInParent<ScrollRect>();
            if (sr == null || sr.content == null || sr.viewport == null) return;
            RectTransform content = sr.content;
            RectTransform viewport = sr.viewport;

            float contentH = content.rect.height;
            float viewH = viewport.rect.height;
            // Content that fits within one unit of the viewport needs no scrolling; this also
            // keeps maxOffset above zero for the division below.
            if (contentH <= viewH + 1f) return;

            Vector3 localInContent = content.InverseTransformPoint(item.position);
            // itemTop is the item's pivot distance below the content's local origin, measured
            // downward like the scroll offset.
            float itemTop = -localInContent.y;

            float maxOffset = contentH - viewH;
            // verticalNormalizedPosition 1 is the top, so the offset grows from 0 at the top to
            // maxOffset at the bottom.
            float currentOffset = (1f - sr.verticalNormalizedPosition) * maxOffset;
            float target = currentOffset;
            // The item is brought in at the top edge or kept 4 units above the bottom. For
            // example, contentH 1000, viewH 400 and position 0.5 give offset 300; itemTop 800
            // exceeds 696, so the target is 404 and the position becomes 1 - 404/600 ≈ 0.33.
            if (itemTop < currentOffset) target = itemTop;
            else if (itemTop > currentOffset + viewH - 4f) target = itemTop - viewH + 4f;
            else return;

            target = Mathf.Clamp(target, 0f, maxOffset);
            sr.verticalNormalizedPosition = Mathf.Clamp01(1f - target / maxOffset);
        }

        private static void DumpHierarchy(Transform t, int depth)
        {
            if (t == null || depth < 0) return;
            string indent = "";
            // Install passes depth 4, so the root gets no indent and each level down adds two
            // spaces; recursion stops after five levels.
            for (int i = 0; i < 4 - depth; i++) indent += "  ";
            RectTransform rt = t as RectTransform;
            string li = rt != null
                ? " size=" + rt.rect.width + "x" + rt.rect.height + " anchors=" + rt.anchorMin + "/" + rt.anchorMax
                : "";
            HiddenStatsPlugin.Log.LogInfo("[HiddenStats][Hierarchy] " + indent + t.name + li + " components=" + ComponentNames(t.gameObject));
            for (int i = 0; i < t.childCount; i++)
                DumpHierarchy(t.GetChild(i), depth - 1);
        }

        private static string ComponentNames(GameObject go)
        {
            Component[] comps = go.GetComponents<Component>();
            string s = "";
            for (int i = 0; i < comps.Length; i++)
                if (comps[i] != null) s += comps[i].GetType().Name + ",";
            return s;
        }
    }
}
