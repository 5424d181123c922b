/*
 * Adds five extra rows to the unit editor's stat list and ties them to five blueprint fields:
 * animation, step and arm-limit multipliers, targeting priority (taunt) and turn speed. The rows
 * are StatsWrapper objects that EnsureWrappers creates once and that are matched by reference.
 * SyncFromLoaded reads the loaded blueprint into the wrappers and remembers the editor manager.
 * ApplyToBlueprint writes the wrapper values back, swapping NaN or Infinity for the last accepted
 * value and optionally turning a zero taunt into NaN. Each row can get a reset button cloned from
 * the native +/- button; resets request a debounced preview respawn through reflection. Size and
 * weight limits can also be widened, and a scroll bar installed on the stats page.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;

namespace BrabeRen.TabsHiddenStats
{
    /// <summary>
    /// Static holder for shared state. EnsureWrappers must run before Wrappers is indexed, and
    /// SyncFromLoaded must run before a preview can find a manager.
    /// </summary>
    internal static class ExtraStats
    {
        // 本 Mod 各行对应的 UnitStat 编号
        internal static readonly int[] Ids = { 101, 102, 103, 104, 105 };
        /// <summary>
        /// Loop bound for Ids, Defaults, Mins, Maxs, UseMultiplierMode and LastValues, so each of
        /// those arrays needs at least this many entries in the same row order.
        /// </summary>
        internal const int Count = 5;

        // 预设值：蓝图自身默认值（动画/步伐/格挡=1, 嘲讽·关注度=1, 转向速度=10）
        internal static readonly float[] Defaults = { 1f, 1f, 1f, 1f, 10f };
        /// <summary>
        /// These bounds are the same ±9999999 that WidenNativeRanges writes onto the native size
        /// and weight rows.
        /// </summary>
        internal static readonly float[] Mins = { -9999999f, -9999999f, -9999999f, -9999999f, -9999999f };
        internal static readonly float[] Maxs = { 9999999f, 9999999f, 9999999f, 9999999f, 9999999f };
        // 每行的 statsMode 选择（true=倍率模式）
        internal static readonly bool[] UseMultiplierMode = { true, true, true, true, false };

        /// <summary>
        /// Null until EnsureWrappers runs. IndexOf matches by reference, so the cells must hold
        /// these exact instances to be recognised as rows of this mod.
        /// </summary>
        internal static Landfall.TABS.UnitEditor.UnitEditorManager.StatsWrapper[] Wrappers;
        /// <summary>
        /// Last accepted value per row, which ClampToRange returns when it gets NaN or Infinity.
        /// EnsureWrappers and SyncFromLoaded refresh it, and ResetCell sets it to the row's
        /// default.
        /// </summary>
        internal static readonly float[] LastValues = { 1f, 1f, 1f, 1f, 10f };

        // 语言改变后刷新本 Mod 创建的 wrapper 名称/描述
        private static int _syncedRevision = -9999;

        internal static string Name(int index) { return Localization.Name(index); }
        internal static string Desc(int index) { return Localization.Desc(index); }

        /// <summary>
        /// Does nothing before the wrappers exist. The loop stops at the shorter of Wrappers.Length
        /// and Count, and it skips null slots.
        /// </summary>
        internal static void SyncText()
        {
            if (Wrappers == null) return;
            if (_syncedRevision == Localization.Revision) return;
            _syncedRevision = Localization.Revision;
            for (int k = 0; k < Wrappers.Length && k < Count; k++)
            {
                if (Wrappers[k] == null) continue;
                Wrappers[k].name = Name(k);
                Wrappers[k].description = Desc(k);
            }
        }

        /// <summary>
        /// Builds the rows once; later calls return at once. The enum cast accepts any int, so each
        /// wrapper carries this mod's own id from Ids. The loop also resets LastValues to Defaults.
        /// </summary>
        internal static void EnsureWrappers()
        {
            if (Wrappers != null) return;
            var arr = new Landfall.TABS.UnitEditor.UnitEditorManager.StatsWrapper[Count];
            for (int k = 0; k < Count; k++)
            {
                var stat = new Landfall.TABS.UnitEditor.UnitEditorManager.StatsWrapper();
                stat.name = Name(k);
                stat.unitStat = (Landfall.TABS.UnitEditor.UnitEditorManager.StatsWrapper.UnitStat)Ids[k];
                stat.description = Desc(k);
                stat.defaultValue = Defaults[k];
                stat.minValue = Mins[k];
                stat.maxValue = Maxs[k];
                stat.statsMode = UseMultiplierMode[k]
                    ? UnitEditorManager.StatMode.Multiplier
                    : UnitEditorManager.StatMode.Auto;
                stat.Initialize();
                arr[k] = stat;
                LastValues[k] = Defaults[k];
            }
            Wrappers = arr;
        }

        /// <summary>
        /// Identity lookup: returns 0–4 for one of this mod's wrappers and -1 for null, for a
        /// native wrapper, or when no wrappers exist yet. For example, passing Wrappers[3] gives 3.
        /// </summary>
        internal static int IndexOf(Landfall.TABS.UnitEditor.UnitEditorManager.StatsWrapper stat)
        {
            if (stat == null || Wrappers == null) return -1;
            for (int k = 0; k < Wrappers.Length; k++)
                if (ReferenceEquals(Wrappers[k], stat)) return k;
            return -1;
        }

        // =================================================================
        // 每行「重置为预设值」按钮的点击逻辑。
        //
        // 点击流程：
        //   1) 读本格的 stat 拿到 wrapper；
        //   2) 把它的 CurrentValue 直接写成 defaultValue；
        //   3) 同步 LastValues；
        //   4) 调 UnitEditorStatCell.UpdateValue(true) 刷新输入框显示；
        //   5) 请求实时预览（RequestLivePreview）。
        // =================================================================
        internal static Landfall.TABS.UnitEditor.UnitEditorManager.StatsWrapper GetCellStat(
            Landfall.TABS.UnitEditor.UnitEditorStatCell cell)
        {
            // Reads the cell's non-public "stat" field by reflection. It yields null when the
            // field lookup failed or the value is not a StatsWrapper.
            if (cell == null || CellStatField == null) return null;
            return CellStatField.GetValue(cell)
                as Landfall.TABS.UnitEditor.UnitEditorManager.StatsWrapper;
        }

        /// <summary>
        /// Also works on native rows. There idx is -1, so only CurrentValue changes and LastValues
        /// is left alone. A default that is NaN or Infinity stops the reset before anything is
        /// written.
        /// </summary>
        internal static void ResetCell(Landfall.TABS.UnitEditor.UnitEditorStatCell cell)
        {
            if (cell == null) return;

            var stat = GetCellStat(cell);
            if (stat == null) return;

            int idx = IndexOf(stat);
            float def = stat.defaultValue;
            if (float.IsNaN(def) || float.IsInfinity(def)) return;

            stat.CurrentValue = def;
            if (idx >= 0)
            {
                LastValues[idx] = def;
                // Row 3 is taunt. Clearing the flag keeps a reset-to-default value from being
                // turned into NaN by TauntForBlueprint.
                if (idx == 3) TauntTouchedByUser = false;
            }

            // 立刻刷新文本框当前值。
            if (cell != null) cell.UpdateValue(true);

            // Respawns the preview unit so the reset value shows up without any further edit.
            RequestLivePreview();

            HiddenStatsPlugin.Verbose("[HiddenStats] 已重置为预设值：" +
                (idx >= 0 ? Name(idx) : stat.name) + " = " + def);
        }

        // 复制原生 +/- 按钮，作为本行的「重置」按钮挂到格子上。
        internal static void AttachResetButton(Landfall.TABS.UnitEditor.UnitEditorStatCell cell)
        {
            if (cell == null) return;
            // The button is added only when the config entry exists and is switched on.
            if (HiddenStatsPlugin.CfgResetButtons == null
                || !HiddenStatsPlugin.CfgResetButtons.Value) return;
            if (cell.GetComponent<HiddenStatsResetButton>() != null) return;

            var inputRect = cell.m_InputField != null
                ? cell.m_InputField.transform as RectTransform
                : null;
            if (inputRect == null) return;

            // The Plus button is the clone source, with Minus as the fallback. Its size and look
            // carry over to the reset button.
            Transform source = cell.transform.Find("Plus");
            if (source == null) source = cell.transform.Find("Minus");
            if (source == null)
            {
                HiddenStatsPlugin.Verbose("[HiddenStats] 没找到原生 +/- 按钮，跳过重置按钮。");
                return;
            }

            var buttonGo = UnityEngine.Object.Instantiate(source.gameObject);
            if (buttonGo == null) return;
            buttonGo.name = "HiddenStatsReset";
            // Passing false keeps the clone's local layout values under the new parent. Making it
            // the last sibling draws it above the other children of the cell.
            buttonGo.transform.SetParent(cell.transform, false);
            buttonGo.SetActive(true);
            buttonGo.transform.SetAsLastSibling();

            var button = buttonGo.GetComponent<Button>();
            // If the clone has no Button, one is added that uses the clone's Image as its target.
            // That Image must take raycasts to get clicks. Without any Image the clone is
            // destroyed and no button is added.
            if (button == null)
            {
                var image = buttonGo.GetComponent<Image>();
                if (image == null) image = buttonGo.GetComponentInChildren<Image>(true);
                if (image == null)
                {
                    UnityEngine.Object.Destroy(buttonGo);
                    HiddenStatsPlugin.Verbose("[HiddenStats] 原生按钮既无 Button 也无 Image，跳过重置按钮。");
                    return;
                }
                image.raycastTarget = true;
                button = buttonGo.AddComponent<Button>();
                button.targetGraphic = image;
            }
            // Clears runtime listeners before wiring the reset. The lambda captures this cell, so
            // each button resets only its own row.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => ResetCell(cell));

            // 去掉复制来的子物体（原生 +/- 图标），换成「重置」文字
            for (int i = buttonGo.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(buttonGo.transform.GetChild(i).gameObject);
            // The old children are destroyed only at the end of the frame. The label is added
            // after the loop has captured its child count, so it is not among the destroyed
            // children.
            BuildResetLabel(buttonGo, cell);

            // The marker component goes on the button object and gets the owning cell.
            var marker = buttonGo.AddComponent<HiddenStatsResetButton>();
            marker.Setup(cell);
            HiddenStatsPlugin.Diag("[HiddenStats] 重置按钮已挂上：" + cell.name);
        }

        // 按本格名称文字的字体/颜色生成「重置」文字
        private static void BuildResetLabel(GameObject buttonGo,
            Landfall.TABS.UnitEditor.UnitEditorStatCell cell)
        {
            // The font is looked up in the name text, then its children, then a child called
            // "Text"; with none found, TextMeshPro defaults apply. Any exception is logged and not
            // rethrown, which leaves the button without a label.
            try
            {
                TextMeshProUGUI source = null;
                if (cell.m_NameText != null)
                {
                    source = cell.m_NameText.GetComponent<TextMeshProUGUI>();
                    if (source == null)
                        source = cell.m_NameText.GetComponentInChildren<TextMeshProUGUI>(true);
                }
                if (source == null)
                {
                    Transform textTransform = cell.transform.Find("Text");
                    if (textTransform != null)
                        source = textTransform.GetComponent<TextMeshProUGUI>();
                }

                var labelGo = new GameObject("ResetLabel", typeof(RectTransform));
                labelGo.transform.SetParent(buttonGo.transform, false);
                var label = labelGo.AddComponent<TextMeshProUGUI>();
                if (source != null)
                {
                    label.font = source.font;
                    if (source.fontSharedMaterial != null)
                        label.fontSharedMaterial = source.fontSharedMaterial;
                    label.color = source.color;
                }
                label.enableAutoSizing = false;
                // Size and text come from Localization rather than from the source text, since the
                // name text's size may not fit the button.
                label.fontSize = Localization.ResetLabelSize();
                label.enableWordWrapping = false;
                label.overflowMode = TextOverflowModes.Overflow;
                label.alignment = TextAlignmentOptions.Center;
                label.raycastTarget = false;
                label.text = Localization.ResetLabel();

                // Zero offsets with full-stretch anchors make the label fill the whole button
                // rect.
                var rect = labelGo.GetComponent<RectTransform>();
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                rect.localScale = Vector3.one;
                rect.localRotation = Quaternion.identity;
            }
            catch (Exception e)
            {
                HiddenStatsPlugin.Log.LogError("[HiddenStats] 生成「重置」文字失败：" + e);
            }
        }

        /// <summary>
        /// True as soon as any element is one of this mod's wrappers. A null array gives false.
        /// </summary>
        internal static bool ContainsOurs(
            Landfall.TABS.UnitEditor.UnitEditorManager.StatsWrapper[] stats)
        {
            if (stats == null) return false;
            for (int i = 0; i < stats.Length; i++)
                if (IndexOf(stats[i]) >= 0) return true;
            return false;
        }

        // 实时预览 ==========================================================
        //   - UnitEditorManager.loadedUnit：当前编辑中的 UnitBlueprint；
        //   - UnitEditorStatCell.stat：格子对应的 wrapper；
        //   - RespawnUnit()：编辑器的「重生预览单位」入口。
        internal static readonly FieldInfo LoadedUnitField =
            AccessTools.Field(typeof(Landfall.TABS.UnitEditor.UnitEditorManager), "loadedUnit");
        /// <summary>
        /// If this lookup fails, GetCellStat returns null and ResetCell does nothing.
        /// </summary>
        internal static readonly FieldInfo CellStatField =
            AccessTools.Field(typeof(Landfall.TABS.UnitEditor.UnitEditorStatCell), "stat");
        /// <summary>
        /// Called with no arguments by PreviewRoutine on LastManager.
        /// </summary>
        internal static readonly MethodInfo RespawnUnitMethod =
            AccessTools.Method(typeof(Landfall.TABS.UnitEditor.UnitEditorManager), "RespawnUnit");

        // 最近一次回读时的 UnitEditorManager，用于重建预览。
        internal static Landfall.TABS.UnitEditor.UnitEditorManager LastManager;

        // 只对尺寸/重量（原生属性）放开上下限。
        internal static readonly int[] UnlockedNativeStats = { 1, 2 };
        /// <summary>
        /// Makes the info and diagnostic messages appear only the first time any row is widened.
        /// </summary>
        private static bool _nativeRangeLogged = false;

        // 把尺寸/重量原本的取值上下限放开，让输入框能写入任意数值。
        internal static void WidenNativeRanges(
            Landfall.TABS.UnitEditor.UnitEditorManager.StatsWrapper[] stats)
        {
            // Only wrappers whose unitStat id is in UnlockedNativeStats are changed. Rows already
            // at ±9999999 are skipped and not counted. For example, a size row ranged 0.1–10
            // becomes ±9999999 and counts as one touched row.
            if (stats == null) return;
            if (HiddenStatsPlugin.CfgSizeNoLimit == null
                || !HiddenStatsPlugin.CfgSizeNoLimit.Value) return;
            int touched = 0;
            for (int i = 0; i < stats.Length; i++)
            {
                var w = stats[i];
                if (w == null) continue;
                int id = (int)w.unitStat;
                bool found = false;
                for (int p = 0; p < UnlockedNativeStats.Length; p++)
                    if (UnlockedNativeStats[p] == id) { found = true; break; }
                if (!found) continue;
                if (w.minValue == -9999999f && w.maxValue == 9999999f) continue;
                w.minValue = -9999999f;
                w.maxValue = 9999999f;
                touched++;
            }
            if (touched > 0 && !_nativeRangeLogged)
            {
                _nativeRangeLogged = true;
                HiddenStatsPlugin.Log.LogInfo(
                    "[HiddenStats] 已解除「尺寸」「重量」的数值上下限，可输入任意数字。");
                HiddenStatsPlugin.Diag("[HiddenStats] 已解除 尺寸/重量 上下限（" +
                    touched + " 行）。");
            }
        }

        // 钳位：把奇怪的输入（NaN/Infinity）统一换成上一次合法值，
        // 这里也是「输入非法数字不会带坏蓝图」的兜底。
        internal static float ClampToRange(int index, float value)
        {
            // Replaces only NaN and Infinity; it does not enforce Mins or Maxs. For example, row 4
            // given Infinity with LastValues[4] = 10 returns 10. A NaN taunt passes through
            // unchanged when the NaN option is on, so a NaN that TauntForBlueprint wrote can be
            // read back.
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                // 开启「嘲讽设 0 时写入 NaN」时，嘲讽的 NaN 原样放行。
                if (index == 3 && float.IsNaN(value) && HiddenStatsPlugin.CfgTauntZeroNaN != null
                    && HiddenStatsPlugin.CfgTauntZeroNaN.Value)
                    return value;
                HiddenStatsPlugin.Diag("[HiddenStats] " + Name(index) + " 收到非法数值（" +
                    value + "），已回退到 " + LastValues[index]);
                return LastValues[index];
            }
            return value;
        }

        // 嘲讽：记录用户是否主动把嘲讽设为 0；换单位或重置时清除。
        internal static bool TauntTouchedByUser = false;

        /// <summary>
        /// Compared by reference in SyncFromLoaded to tell when a different unit has been loaded.
        /// </summary>
        internal static Landfall.TABS.UnitBlueprint LastSyncedBp;

        // 嘲讽仅在写入蓝图时做 0→NaN 转换：只有用户主动把嘲讽设为 0
        // （TauntTouchedByUser）且开启了对应配置时才写 NaN。
        internal static float TauntForBlueprint(float value)
        {
            // Only an exact 0 becomes NaN, and only when both the user flag and the config option
            // are set. Every other value passes through.
            if (value == 0f && TauntTouchedByUser
                && HiddenStatsPlugin.CfgTauntZeroNaN != null
                && HiddenStatsPlugin.CfgTauntZeroNaN.Value)
            {
                HiddenStatsPlugin.Diag("[HiddenStats] 嘲讽值被设为 0，写回蓝图时改为 NaN");
                return float.NaN;
            }
            return value;
        }

        // 把当前单位 blueprint 里的隐藏字段拉回来写进 wrapper，
        // 避免输入框残留上一单位的值。
        internal static void SyncFromLoaded(
            Landfall.TABS.UnitEditor.UnitEditorUIManager uiManager)
        {
            // EnsureWrappers runs before the null checks, so the rows exist even when there is no
            // blueprint. The manager is saved for PreviewRoutine. Exceptions are logged, not
            // rethrown.
            try
            {
                if (!HiddenStatsPlugin.CfgEnabled.Value) return;

                EnsureWrappers();
                if (uiManager == null) return;
                var mgr = uiManager.unitEditorManager;
                if (mgr == null) return;
                LastManager = mgr;

                Landfall.TABS.UnitBlueprint bp = null;
                if (LoadedUnitField != null)
                    bp = LoadedUnitField.GetValue(mgr) as Landfall.TABS.UnitBlueprint;
                if (bp == null) return;

                float turn = bp.TurnSpeed;
                // A turn speed of zero or less reads back as the default 10. For example, a
                // blueprint value of 0 shows as 10.
                if (turn <= 0f) turn = Defaults[4];

                float[] vals = {
                    bp.animationMultiplier,
                    bp.stepMultiplier,
                    bp.ArmLimitMultiplier,
                    bp.targetingPriorityMultiplier,
                    turn,
                };

                // 换了单位时，清除用户主动设为 0 的记录。
                if (LastSyncedBp != null && LastSyncedBp != bp)
                    TauntTouchedByUser = false;
                LastSyncedBp = bp;

                // A NaN or Infinity in the new blueprint falls back to LastValues, which may still
                // hold the previous unit's value. The log below prints the raw blueprint values
                // from before this fallback.
                for (int k = 0; k < Count; k++)
                {
                    float v = ClampToRange(k, vals[k]);
                    Wrappers[k].CurrentValue = v;
                    LastValues[k] = v;
                }

                HiddenStatsPlugin.Verbose("[HiddenStats] 已从蓝图回读隐藏属性：" +
                    "anim=" + vals[0] + " step=" + vals[1] +
                    " arm=" + vals[2] + " taunt=" + vals[3] + " turn=" + vals[4]);
            }
            catch (Exception e)
            {
                HiddenStatsPlugin.Log.LogError(
                    "[HiddenStats] SyncFromLoaded 异常：" + e);
            }
        }

        /// <summary>
        /// Does not update LastValues. Taunt is first checked for NaN or Infinity and then passed
        /// through the zero-to-NaN conversion.
        /// </summary>
        internal static void ApplyToBlueprint(Landfall.TABS.UnitBlueprint bp)
        {
            if (!HiddenStatsPlugin.CfgEnabled.Value) return;
            if (bp == null) return;
            EnsureWrappers();
            bp.animationMultiplier  = ClampToRange(0, Wrappers[0].CurrentValue);
            bp.stepMultiplier       = ClampToRange(1, Wrappers[1].CurrentValue);
            bp.ArmLimitMultiplier   = ClampToRange(2, Wrappers[2].CurrentValue);
            bp.targetingPriorityMultiplier =
                TauntForBlueprint(ClampToRange(3, Wrappers[3].CurrentValue));
            float turn = ClampToRange(4, Wrappers[4].CurrentValue);
            bp.turnSpeed = turn;

            // 蓝图里若有 turningData（TurningData 资产），
            // 它的 TurnSpeed 会覆盖用户填在表格里的值。
            // 两者不一致时把这条引用摘掉，转向速度就能吃到用户的值。
            var td = bp.turningData;
            // The 0.05 tolerance allows small float differences. For example, asset 10 against
            // user 10.02 keeps the asset, while user 15 drops the reference.
            if (td != null && Mathf.Abs(td.TurnSpeed - turn) > 0.05f)
            {
                bp.turningData = null;
                HiddenStatsPlugin.Verbose(
                    "[HiddenStats] 已解除 turningData 资产覆盖，转向速度改用 " + turn);
            }

            HiddenStatsPlugin.Verbose("[HiddenStats] 已写入蓝图：anim=" + bp.animationMultiplier +
                " step=" + bp.stepMultiplier + " arm=" + bp.ArmLimitMultiplier +
                " taunt=" + bp.targetingPriorityMultiplier + " turn=" + bp.turnSpeed);
        }

        /// <summary>
        /// Skips the preview when it is disabled, during test play, while a respawn is already
        /// scheduled, or when no plugin instance exists to run the coroutine.
        /// </summary>
        internal static void RequestLivePreview()
        {
            if (!HiddenStatsPlugin.CfgLivePreview.Value) return;
            // 勿在用户试玩时并发重生预览
            if (Landfall.TABS.UnitEditor.UnitEditorManager.isTestingUnit) return;
            // 连点时只维持一个重生协程
            if (previewPending) return;
            if (HiddenStatsPlugin.Instance == null) return;
            HiddenStatsPlugin.Instance.StartCoroutine(PreviewRoutine());
        }

        private static bool previewPending = false;
        /// <summary>
        /// Requests that arrive within the 0.2 s wait find previewPending set and merge into this
        /// single respawn. The flag is cleared before the respawn, so a later change can schedule
        /// another. Nothing happens until SyncFromLoaded has stored a manager.
        /// </summary>
        private static IEnumerator PreviewRoutine()
        {
            previewPending = true;
            // 短暂合并快速连点；过长会让预览明显迟钝
            yield return new WaitForSeconds(0.2f);
            previewPending = false;
            try
            {
                if (LastManager != null && RespawnUnitMethod != null)
                    RespawnUnitMethod.Invoke(LastManager, null);
            }
            catch (Exception e)
            {
                HiddenStatsPlugin.Log.LogWarning(
                    "[HiddenStats] 重建预览失败：" + e.Message);
            }
        }

        // =================================================================
        // 滚动条（试验）。对原生统计格子所在滚动容器追加一条垂直滚动条
        // =================================================================
        private static int scrollBuiltForInstanceId = 0;
        /// <summary>
        /// The hierarchy is reported on every call. The scroll bar is built once per page instance,
        /// matched by instance id, so a new page instance gets its own build. Errors while building
        /// are logged.
        /// </summary>
        internal static void SetupScroll(Landfall.TABS.UnitEditor.UnitEditorStatsPageUI page)
        {
            if (page == null) return;
            StatsScroll.ReportHierarchy(page);
            // 未开启时只报告层级，不构建滚动条；同一页面只构建一次。
            if (!HiddenStatsPlugin.CfgFixScroll.Value) return;
            if (scrollBuiltForInstanceId == page.GetInstanceID()) return;
            scrollBuiltForInstanceId = page.GetInstanceID();
            try { StatsScroll.Install(page); }
            catch (Exception e) { HiddenStatsPlugin.Log.LogError("[HiddenStats] 构建滚动条失败：" + e); }
        }
    }
}
