/*
 * Draws a floating weapon stats card with IMGUI next to the mouse while it hovers a unit editor
 * weapon cell or slot. Each frame, Update raycasts the pointer through the scene EventSystem and
 * asks WeaponResolve for the hovered anchor and its data. It then runs a small hover state machine
 * with a 0.15 s grace period and a timeout, moves the alpha toward its fade target, and advances a
 * spring on the card height. OnGUI only reads that shared state: it places the card inside the
 * screen and draws each row, fading and clipping it by the current spring height. A change in the
 * localization revision or turning the feature off hides the card, and Hide resets every piece of
 * state.
 */
using System;
using UnityEngine;

namespace BrabeRen.TabsHiddenStats
{
    /// <summary>
    /// 武器伤害悬浮信息卡（IMGUI 绘制，无需场景 UI）。
    /// 卡片高度使用弹簧动画，并带淡入淡出。
    /// </summary>
    internal sealed class WeaponStatsTooltip : MonoBehaviour
    {
        // ---- 淡入淡出时间常数 ----
        private const float FadeInSeconds  = 0.3f;
        /// <summary>
        /// Alpha moves by deltaTime divided by these constants, so a full fade in takes 0.3 s and a
        /// full fade out takes 0.18 s.
        /// </summary>
        private const float FadeOutSeconds = 0.18f;

        // ---- 卡片几何常数 ----
        private const float CardWidth     = 340f;
        private const float PadTop        = 12f;
        private const float PadBottom     = 12f;
        private const float TitleH        = 24f;
        private const float RowH          = 23f;
        private const float LabelW        = 100f;
        private const float ValueX        = LabelW + 4f;   // 第一列之后

        // ---- 卡片高度弹簧常数 ----
        private const float HeightSpringK  = 55.0f;        // 刚度 k
        private const float HeightDamp     = 8.0f;         // 阻尼连续量
        /// <summary>
        /// This floor is 96 px, well below the smallest target height of 163 px (24 padding + 24
        /// title + five rows of 23 for name, type, speed, one damage and ammo), so it only catches
        /// large undershoots.
        /// </summary>
        private const float MinCardHeight  = TitleH * 4f;  // 高度下限
        /// <summary>
        /// This is in pixels per second, which caps how fast the spring can move the card's bottom
        /// edge.
        /// </summary>
        private const float MaxHeightSpeed = 260f;         // 速度上限保险

        /// <summary>
        /// While the config entry is not yet bound (null), the tooltip counts as enabled.
        /// </summary>
        internal static bool Enabled =>
            HiddenStatsPlugin.CfgWeaponTooltip == null || HiddenStatsPlugin.CfgWeaponTooltip.Value;

        // ---- 单例 ----
        private static WeaponStatsTooltip s_instance;

        // ---- 显示状态 ----
        private WeaponStatsData m_data;
        private Vector2 m_anchor;        // IMGUI 坐标系锚点（y 从屏幕顶部）
        private bool   m_visible;

        // ---- 卡片锚定状态机 ----
        private Component m_currentAnchor;   // 悬停的武器单元格（Component）
        /// <summary>
        /// m_lostTime counts the seconds the visible card has spent without a hovered anchor.
        /// m_hideAt is the Time.time deadline for the timeout.
        /// </summary>
        private float     m_lostTime;          // 多久未看到悬停锚点
        private float     m_hideAt;            // 超时隐藏时刻 = Time.time + seconds
        private bool      m_fadingOut;         // 淡出标志
        private float     m_alpha;             // 当前 alpha（0-1）
        /// <summary>
        /// This starts at -1, so the first Update records the current revision. Nothing is visible
        /// yet, so no Hide happens then.
        /// </summary>
        private int       m_lastLangRevision = -1;

        // ---- 高度弹簧状态 ----
        private float m_curHeight;    // 卡片当前高度（可过冲，跟随弹簧）
        private float m_heightVel;    // 卡片高度速度

        // ---- GUIStyle 缓存 ----
        private GUIStyle m_title;
        private GUIStyle m_label;
        private GUIStyle m_value;
        private GUIStyle m_sub;
        private GUIStyle m_note;
        private Texture2D m_bg;

        /// <summary>
        /// Keeps the latest instance in s_instance. OnDestroy clears it only when it still points
        /// at this object.
        /// </summary>
        private void Awake() { s_instance = this; }
        private void OnDestroy() { if (s_instance == this) s_instance = null; }

        // ===================== 对外显示接口 =====================

        private void Show(WeaponStatsData data, Vector2 screenPos, bool fromHidden)
        {
            // Update calls this only when the hovered anchor changes. If fromHidden is true, alpha
            // restarts at 0; otherwise a card that is already showing keeps its alpha while it
            // jumps to the new weapon.
            m_data = data;
            // Unity 屏幕坐标 y 从底部算起，IMGUI 从顶部算起，取反
            float ix = screenPos.x;
            float iy = UnityEngine.Screen.height - screenPos.y;
            m_anchor = new Vector2(ix, iy);

            // The lifetime defaults to 8 s while the config is unbound. A lifetime of zero or less
            // means no timeout. For example, lifetime 8 at Time.time 100 gives m_hideAt 108.
            float lifetime = HiddenStatsPlugin.CfgWeaponTooltipSeconds == null
                ? 8f
                : HiddenStatsPlugin.CfgWeaponTooltipSeconds.Value;
            m_hideAt = lifetime > 0f ? Time.time + lifetime : float.MaxValue;
            m_visible = true;
            m_fadingOut = false;
            if (fromHidden)
            {
                m_alpha = 0f;   // 从不可见起淡入
            }
        }

        private void Hide()
        {
            // Clearing the anchor makes the next hovered cell, even the same one, count as a
            // change and go through Show with fromHidden true. The one exception is when Update
            // restores the anchor right after a faded-out Hide.
            m_visible = false;
            m_data    = null;
            m_currentAnchor = null;
            m_lostTime      = 0f;
            m_fadingOut     = false;
            m_alpha         = 0f;
            m_curHeight     = 0f;
            m_heightVel     = 0f;
        }

        // ===================== Update：纯解析 + 卡片生命周期 =====================

        private void Update()
        {
            // When the feature is off, a visible card is dropped at once with no fade, and no
            // raycast is done.
            if (!Enabled)
            {
                if (m_visible) Hide();
                return;
            }

            // When Localization.Revision changes, a visible card is hidden. Because Hide clears
            // the anchor, a cell that is still hovered shows again on the next frame through Show,
            // with a new fade-in.
            int langRev = Localization.Revision;
            if (langRev != m_lastLangRevision)
            {
                m_lastLangRevision = langRev;
                if (m_visible) Hide();
            }

            // ---- 射线命中检测（使用场景 EventSystem）----
            Component hitAnchor = null;
            WeaponStatsData hitData = null;
            bool hovering = false;
            // Without a current EventSystem, hovering stays false and the card follows the
            // not-hovering path.
            UnityEngine.EventSystems.EventSystem es = UnityEngine.EventSystems.EventSystem.current;
            if (es != null)
            {
                var ped = new UnityEngine.EventSystems.PointerEventData(es);
                ped.position = UnityEngine.Input.mousePosition;
                var results = new System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult>();
                es.RaycastAll(ped, results);
                if (results.Count > 0)
                {
                    // Only the topmost raycast result is checked, so a cell covered by another UI
                    // graphic is not found.
                    GameObject topGo = results[0].gameObject;
                    hitAnchor = WeaponResolve.ResolveAnchor(topGo);
                    // Hovering needs both an anchor and successfully resolved data. An anchor
                    // whose weapon data fails to resolve counts as not hovering.
                    if (hitAnchor != null && WeaponResolve.TryResolve(topGo, out hitData))
                    {
                        hovering = true;
                    }
                }
            }

            // ---- 卡片锚定状态机 ----
            if (hovering)
            {
                m_lostTime  = 0f;
                m_fadingOut = false;
                // The card is re-shown only when the hovered component changes. The same cell
                // takes the data re-resolved every frame, so a weapon swapped in it shows.
                if (!ReferenceEquals(hitAnchor, m_currentAnchor))
                {
                    m_currentAnchor = hitAnchor;
                    m_data = hitData;
                    // This must be read before Show, because Show sets m_visible to true.
                    bool wasHidden = !m_visible;
                    // Runs only when the hovered component changes, so the timeout deadline in
                    // m_hideAt counts from when this weapon's card appeared.
                    Show(m_data, UnityEngine.Input.mousePosition, wasHidden);
                }
                else m_data = hitData;
            }
            else
            {
                // Dropping the anchor here makes a return to the same cell count as a change,
                // which calls Show again and resets the timeout.
                m_currentAnchor = null;
                if (m_visible)
                {
                    m_lostTime += UnityEngine.Time.deltaTime;
                    // The grace period keeps brief gaps between cells from starting a fade. At 60
                    // fps it takes about nine or ten frames off target.
                    if (m_lostTime > 0.15f)
                        m_fadingOut = true;
                }
            }

            // ---- 超时自动隐藏 ----
            if (m_visible && Time.time >= m_hideAt)
            {
                // This is checked after the hover branch, which clears m_fadingOut. Past the
                // deadline it sets the flag again every frame, so the card fades out even while
                // the pointer stays on the cell.
                m_fadingOut = true;
            }

            // ---- alpha 淡入/淡出 ----
            if (m_fadingOut)
                m_alpha -= UnityEngine.Time.deltaTime / FadeOutSeconds;
            else
                m_alpha += UnityEngine.Time.deltaTime / FadeInSeconds;
            // At dt 0.016, fading in adds about 0.053 per frame, so alpha goes from 0 to 1 in
            // roughly 19 frames.
            m_alpha = UnityEngine.Mathf.Clamp01(m_alpha);
            // Hide zeroes the height and velocity, so the next appearance snaps to full size
            // again. A card that timed out keeps its anchor, so it stays hidden until the pointer
            // leaves or moves to another weapon.
            if (m_fadingOut && m_alpha <= 0f) { Hide(); if (hovering) m_currentAnchor = hitAnchor; }

            // ---- 高度弹簧（仅可见时推进）----
            if (m_visible && m_data != null)
            {
                // The target is recomputed every frame from the current data. A weapon with more
                // damage rows therefore grows the card through the spring rather than jumping.
                float target = ComputeTargetHeight(m_data);
                // Right after Hide the height is 0. Snapping to the target lets a newly shown card
                // appear at full size.
                if (m_curHeight <= 0f) m_curHeight = target;

                float dt = UnityEngine.Time.deltaTime;
                // 略过阻尼出现期望的非零过冲（"弹出"）
                m_heightVel += (target - m_curHeight) * HeightSpringK * dt;
                m_heightVel *= UnityEngine.Mathf.Exp(-HeightDamp * dt);
                m_heightVel = UnityEngine.Mathf.Clamp(m_heightVel, -MaxHeightSpeed, MaxHeightSpeed);
                m_curHeight += m_heightVel * dt;

                if (m_curHeight < MinCardHeight)
                {
                    m_curHeight = MinCardHeight;
                    m_heightVel = 0f;
                }
            }
        }

        /// <summary>
        /// GUI.skin can only be read inside OnGUI, so the styles are built lazily there. The
        /// m_title check makes the build happen only once. m_bg is a 1×1 dark texture with 0.95
        /// alpha that gets stretched over the card.
        /// </summary>
        private void EnsureStyles()
        {
            if (m_title != null) return;
            m_bg = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            m_bg.SetPixel(0, 0, new Color(0.10f, 0.10f, 0.12f, 0.95f));
            m_bg.Apply();

            m_title = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Normal };
            m_title.normal.textColor = Color.white;

            m_label = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Normal };
            m_label.normal.textColor = new Color(0.78f, 0.78f, 0.82f);

            m_value = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Normal };
            m_value.normal.textColor = Color.white;

            m_sub = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Normal };
            m_sub.normal.textColor = new Color(0.86f, 0.86f, 0.90f);

            m_note = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Normal };
            m_note.normal.textColor = new Color(0.62f, 0.62f, 0.66f);
        }

        private void OnGUI()
        {
            // Nothing is drawn while the card is hidden or has no data. After Hide, this stays
            // true until the next Show.
            if (!m_visible || m_data == null) return;
            EnsureStyles();

            Color prevColor = GUI.color;
            // GUI.color's alpha multiplies everything drawn after it, which applies the fade to
            // the whole card. The previous color is restored at the end.
            GUI.color = new Color(1f, 1f, 1f, m_alpha);

            bool zh = Localization.UseChinese();
            WeaponStatsData d = m_data;

            // 内容字符串
            string titleText  = zh ? "武器属性"     : "Weapon Stats";
            string nameLabel  = zh ? "名称"         : "Name";
            string typeLabel  = zh ? "武器类型"     : "Type";
            string speedLabel = zh ? "攻击速度"     : "Attack Speed";
            string dmgLabel   = zh ? "武器伤害"     : "Damage";
            string ammoLabel  = zh ? "弹药"         : "Ammo";
            string typeStr    = FormatType(d, zh);
            string speedStr   = FormatSpeed(d, zh);
            string ammoStr    = FormatAmmo(d, zh);
            int dmgCount = d.Damages == null ? 0 : d.Damages.Count;

            // 目标高度（弹簧跟随）
            float targetH = ComputeTargetHeight(d);
            // The target height is only a fallback for a frame where OnGUI runs before Update has
            // set the spring height.
            float h = m_curHeight > 0f ? m_curHeight : targetH;

            // 屏幕定位——将卡片完全限制在屏幕内
            float tx = m_anchor.x + 20f;
            float ty = m_anchor.y + 14f;
            if (tx + CardWidth > UnityEngine.Screen.width - 8f) tx = m_anchor.x - CardWidth - 20f;
            if (ty + targetH > UnityEngine.Screen.height - 8f) ty = UnityEngine.Screen.height - targetH - 8f;
            tx = UnityEngine.Mathf.Clamp(tx, 8f, UnityEngine.Screen.width - CardWidth - 8f);
            ty = UnityEngine.Mathf.Clamp(ty, 8f, UnityEngine.Screen.height - targetH - 8f);

            // 单一矩形卡片（弹簧主体）
            var cardRect = new Rect(tx, ty, CardWidth, h);
            // The bare style has only the background set, so the single pixel stretches over the
            // card at the spring height h.
            GUI.Box(cardRect, GUIContent.none, new GUIStyle { normal = { background = m_bg } });

            // 仅在裁剪组内绘制文字——每行通过 RowVisibility 单独淡入/裁剪
            GUI.BeginGroup(cardRect);
            float cy = PadTop;   // 起始 Y（组内坐标）

            // 行可见性 = clamp((height − cy) / RowH, 0, 1)
            DrawClippedRow(cy, TitleH, h, null, titleText, m_title, fullWidth: true);
            cy += TitleH;
            DrawClippedRow(cy, RowH, h, nameLabel, d.Name, m_label, m_value);
            cy += RowH;
            DrawClippedRow(cy, RowH, h, typeLabel, typeStr, m_label, m_value);
            cy += RowH;
            DrawClippedRow(cy, RowH, h, speedLabel, speedStr, m_label, m_value);
            cy += RowH;

            // 伤害行：第一行有标签，后续行仅缩进内容
            if (dmgCount > 0)
            {
                // The label row gets a null value, so only "Damage" is drawn. The first entry is
                // then drawn on the same row in the value column.
                DrawClippedRow(cy, RowH, h, dmgLabel, null, m_label, m_value);
                DrawClippedDamage(cy, RowH, h, FormatDamageEntry(d.Damages[0], zh), m_sub);
                cy += RowH;
                for (int i = 1; i < dmgCount; i++)
                {
                    DrawClippedDamage(cy, RowH, h, FormatDamageEntry(d.Damages[i], zh), m_sub);
                    cy += RowH;
                }
            }
            else
            {
                // The dash row keeps the row count equal to the Math.Max(1, dmgCount) used in
                // ComputeTargetHeight.
                DrawClippedRow(cy, RowH, h, dmgLabel, "—", m_label, m_value);
                cy += RowH;
            }

            DrawClippedRow(cy, RowH, h, ammoLabel, ammoStr, m_label, m_value);
            cy += RowH;

            // The note row is added under the same condition that ComputeTargetHeight uses, so the
            // drawn rows fill exactly the target height.
            if (!string.IsNullOrEmpty(d.Note))
            {
                DrawClippedRow(cy, RowH, h, null, d.Note, m_note, fullWidth: false);
                cy += RowH;
            }

            GUI.EndGroup();
            GUI.color = prevColor;
        }


        /// <summary>
        /// Example: with height 150, a row at localY 139 gets (150 − 139) / 23 ≈ 0.48 alpha. A row
        /// at 127 or above is fully opaque, and one at 150 or below is skipped.
        /// </summary>
        private static float RowVisibility(float localY, float rowH, float height)
        {
            return UnityEngine.Mathf.Clamp01((height - localY) / rowH);
        }

        private void DrawClippedRow(float localY, float rowH, float height,
            string label, string value, GUIStyle labelStyle, GUIStyle valueStyle)
        {
            float vis = RowVisibility(localY, rowH, height);
            if (vis <= 0.001f) return;

            Color prev = GUI.color;
            // The row alpha multiplies the card's fade alpha, which is already in GUI.color. The
            // previous color is restored afterward so later rows are unaffected.
            GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * vis);
            if (!string.IsNullOrEmpty(label))
                GUI.Label(new Rect(14f, localY, LabelW, rowH), label, labelStyle);
            if (!string.IsNullOrEmpty(value))
                GUI.Label(new Rect(ValueX, localY, CardWidth - ValueX - 14f, rowH), value, valueStyle);
            GUI.color = prev;
        }

        /// <summary>
        /// This overload draws only value, from x 14 across CardWidth − 28, whatever label or
        /// fullWidth hold.
        /// </summary>
        private void DrawClippedRow(float localY, float rowH, float height,
            string label, string value, GUIStyle style, bool fullWidth)
        {
            float vis = RowVisibility(localY, rowH, height);
            if (vis <= 0.001f) return;

            Color prev = GUI.color;
            GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * vis);
            GUI.Label(new Rect(14f, localY, CardWidth - 28f, rowH), value, style);
            GUI.color = prev;
        }

        /// <summary>
        /// This draws a damage line in the value column with no label, so extra entries line up
        /// under the first one.
        /// </summary>
        private void DrawClippedDamage(float localY, float rowH, float height,
            string line, GUIStyle style)
        {
            float vis = RowVisibility(localY, rowH, height);
            if (vis <= 0.001f) return;

            Color prev = GUI.color;
            GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * vis);
            GUI.Label(new Rect(ValueX, localY, CardWidth - ValueX - 14f, rowH), line, style);
            GUI.color = prev;
        }

        // ===================== 排版工具 =====================

        /// <summary>用已有数据估算卡片目标高度。</summary>
        private static float ComputeTargetHeight(WeaponStatsData data)
        {
            // Examples: no damages and no note give 163. Three damages plus a note give 163 + 2·23
            // + 23 = 232.
            int dmgCount = data.Damages == null ? 0 : data.Damages.Count;
            float h = PadTop + PadBottom;
            h += TitleH;                           // 武器属性
            h += RowH;                             // Name
            h += RowH;                             // Type
            h += RowH;                             // Attack Speed
            h += Math.Max(1, dmgCount) * RowH;     // Damage 行（无数据也有 "—"）
            h += RowH;                             // Ammo
            if (!string.IsNullOrEmpty(data.Note)) h += RowH;
            return h;
        }

        private static string FormatType(WeaponStatsData data, bool zh)
        {
            // Any weapon whose IsRange is false is shown as melee, whatever its type name. Ranged
            // weapons with a name not listed here fall back to plain "Ranged".
            if (!data.IsRange) return zh ? "近战" : "Melee";
            switch (data.WeaponTypeName)
            {
                case "Bullet": return zh ? "远程 · 弹道" : "Ranged · Bullet";
                case "Magic":  return zh ? "远程 · 魔法" : "Ranged · Magic";
                case "Etc":    return zh ? "远程 · 其他" : "Ranged · Other";
                default:       return zh ? "远程" : "Ranged";
            }
        }

        private static string FormatSpeed(WeaponStatsData data, bool zh)
        {
            // Example: multiplier 1.5 and cooldown 0.75 give "1.5x  ·  0.75s cd" in English. A
            // cooldown of 0.0001 or less is left out.
            string mult = data.AttackSpeedMultiplier.ToString("0.##") + (zh ? " 倍" : "x");
            if (data.CooldownSeconds > 0.0001f)
                mult += "  ·  " + data.CooldownSeconds.ToString("0.##") + (zh ? " 秒/次" : "s cd");
            return mult;
        }

        private static string FormatAmmo(WeaponStatsData data, bool zh)
        {
            if (string.IsNullOrEmpty(data.AmmoName)) return zh ? "不适用" : "N/A";
            return data.AmmoName;
        }

        private static string FormatDamageEntry(DamageEntry entry, bool zh)
        {
            // A missing text becomes a dash. In English mode the text is passed through
            // Localization.DeCjk.
            string text = string.IsNullOrEmpty(entry.DisplayText) ? "—" : entry.DisplayText;
            if (!zh) text = Localization.DeCjk(text);

            string prefix = "";
            // Entries from a projectile or a spawned unit get a bracketed source prefix. Other
            // sources get none.
            if (entry.Source == WeaponStatsReader.SourceProjectile) prefix = zh ? "[弹药] " : "[Projectile] ";
            else if (entry.Source == WeaponStatsReader.SourceSpawnedUnit) prefix = zh ? "[生成单位] " : "[Spawned] ";

            string number;
            // Percent damage is scaled by 100, for example 0.25 becomes "25%". A full example:
            // projectile, "Fire", 12.5, per second, multiplier 3 gives "[Projectile] Fire: 12.5/s
            // ×3".
            if (entry.IsPercent)
                number = (entry.Damage * 100f).ToString("0.##") + "%";
            else
            {
                number = entry.Damage.ToString("0.##");
                if (entry.IsPerSecond) number += (zh ? "/秒" : "/s");
            }
            if (entry.Multiplier > 0f)
                number += "  ×" + entry.Multiplier.ToString("0.##");

            return prefix + text + (zh ? "：" : ": ") + number;
        }
    }
}
