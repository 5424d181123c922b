using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace BrabeRen.TabsHiddenStats
{
    /// <summary>
    /// 插件自身文案的多语言表。
    ///
    /// 注意：这里的字符串字面量源码是 UTF-8 编码。编译后它们就是 Unicode 字符串，
    /// 与 Unity 是否能把这些码位渲染成字形无关 —— 渲染由游戏自己的中文字体负责。
    /// </summary>
    internal static class Localization
    {
        /// <summary>
        /// The name and description arrays are read by the same index, so all four must keep the
        /// same order. Name and Desc check bounds against the Chinese arrays only, so the English
        /// arrays must be at least as long.
        /// </summary>
        internal static readonly string[] NamesZh = new string[]
        {
            "动画速度",
            "步伐速度",
            "手臂抬起幅度",
            "嘲讽值",
            "转向速度"
        };

        internal static readonly string[] NamesEn = new string[]
        {
            "Animation Speed",
            "Stride Speed",
            "Arm Raise Height",
            "Taunt Value",
            "Turn Speed"
        };

        internal static readonly string[] DescriptionsZh = new string[]
        {
            "单位整体动画的播放速度。1.00 = 原速。",
            "步行时腿脚摆动的频率。1.00 = 原速。",
            "手臂可以抬起的最大幅度。",
            "被 AI 优先锁定攻击的程度。越大越容易被围攻。",
            "单位转身的角速度。越大转身越快。",
        };

        internal static readonly string[] DescriptionsEn = new string[]
        {
            "Animation playback speed of the whole unit. 1.00 = normal.",
            "How fast the legs swing while walking. 1.00 = normal.",
            "Maximum height the arms can be raised.",
            "How strongly the AI targets this unit first. Higher = more likely to be swarmed.",
            "Rotation speed of the unit. Higher = turns faster.",
        };

        /// <summary>清单里那几个「攻击 · 触发类型」，按当前语言翻译。</summary>
        internal static string T(string key)
        {
            // The language is read on every call, so a forced mode or an in-game language switch
            // applies to the next text built.
            bool cn = IsChinese();
            switch (key)
            {
                case "focus":    return cn ? "重点部位"   : "Weak Point";
                case "dotzone":  return cn ? "持续伤害区" : "DoT Zone";
                case "splash":   return cn ? "溅射"       : "Splash";
                case "spell":    return cn ? "法术"       : "Spell";
                case "bite":     return cn ? "撕咬"       : "Bite";
                case "dot":      return cn ? "持续伤害"   : "DoT";
                case "impact":   return cn ? "撞击"       : "Impact";
                case "projectile": return cn ? "投射物"   : "Projectile";
                case "spawned":  return cn ? "召唤单位"   : "Spawned";
                // This key, "assass", is a literal match, as are the other cases.
                case "assass":   return cn ? "刺杀"      : "Assassinate";
                case "stun":     return cn ? "眩晕"       : "Stun";
            }
            // An unknown key comes back unchanged, in either language.
            return key;
        }

        // ------------------------------------------------------------------
        //  语言可在游戏里切换，文案一律按当前状态现算。
        // ------------------------------------------------------------------

        // 游戏里 Localizer.LanguageType 枚举的取值：EN_US=0、CH（简体中文）=7。
        private const int LANG_EN_US = 0;
        private const int LANG_CH    = 7;

        /// <summary>
        /// This stays null after a failed lookup, so the reflection lookup is retried on every
        /// Locale call until it succeeds.
        /// </summary>
        private static FieldInfo _localeField;
        private static FieldInfo _settingsField;

        // ------ 探测游戏当前语言 ------
        // 读 Localizer 的静态字段 m_locale；读不到时退回最近一次确知的值，从未读到则按中文处理。
        internal static int Locale()
        {
            if (_localeField == null)
            {
                try
                {
                    _localeField = AccessTools.Field(typeof(Localizer), "m_locale");
                    _settingsField = AccessTools.Field(typeof(Localizer), "m_settings");
                }
                catch (Exception) { _localeField = null; _settingsField = null; }
            }

            if (_localeField == null)
            {
                // 字段读不到时退回最近一次确知的值。
                if (_lastGoodLocale != -9999) return _lastGoodLocale;
                return LANG_CH;
            }

            try
            {
                object v = _localeField.GetValue(null);
                // A null value is not a reading, so it does not overwrite the last good locale.
                if (v == null) return _lastGoodLocale == -9999 ? LANG_CH : _lastGoodLocale;
                // The enum value arrives boxed, and Convert.ToInt32 turns it into its underlying
                // number (EN_US gives 0).
                int locale = Convert.ToInt32(v);
                // Only a successful read updates this. Every fallback path reuses it, so one good
                // reading outlives later failures.
                _lastGoodLocale = locale;
                return locale;
            }
            catch (Exception) { return _lastGoodLocale == -9999 ? LANG_CH : _lastGoodLocale; }
        }

        // ------ 语言偏好 ------
        // Auto = 插件自身文案跟随游戏语言（游戏切 locale 时由 Poll 检测）；
        // Chinese / English = 强制覆盖，忽略游戏语言变化。
        // 值来自 HiddenStatsPlugin.CfgLanguage，插件加载时设置。
        internal static void SetMode(LanguageMode mode)
        {
            _mode = mode;
        }

        internal static bool IsChinese()
        {
            // Forced modes return before any reflection, so they work even when the game field
            // cannot be read.
            if (_mode == LanguageMode.Chinese) return true;
            if (_mode == LanguageMode.English) return false;
            return Locale() == LANG_CH;
        }

        // ------ 状态 ------
        private static int _lastLocale = -9999;
        private static LanguageMode _mode = LanguageMode.Auto;
        private static int _lastGoodLocale = -9999;
        /// <summary>
        /// This starts at 0, so the first Poll call probes at once.
        /// </summary>
        private static float _nextProbe;

        // Poll：每 0.4 秒探测一次 locale；返回是否应当本轮强制把弹窗/说明文案重算一次。
        internal static bool Poll()
        {
            // Real time keeps polling while the game is paused or slowed.
            float now = Time.realtimeSinceStartup;
            if (now < _nextProbe) return false;
            _nextProbe = now + 0.4f;

            int current = Locale();
            // This compares the game locale, not the plugin's mode. With Chinese or English
            // forced, a game switch still returns true and bumps the revision, even though the
            // plugin text does not change.
            if (current == _lastLocale) return false;

            // The -9999 sentinel makes the first successful probe count as a change. Text cached
            // before it is rebuilt once.
            bool isFirst = (_lastLocale == -9999);
            _lastLocale = current;
            if (isFirst)
            {
                HiddenStatsPlugin.Diag("[语言] 初始语言 locale=" + current + "（0=英文 7=中文），插件文案按此选择");
                _revision++;
                return true;
            }
            _revision++;
            HiddenStatsPlugin.Diag("[语言] 检测到语言切换 → locale=" + current + "（0=英文 7=中文），插件文案改用" + (current == LANG_CH ? "中文" : "英文"));
            return true;
        }

        // 语言世代计数：每检测到一次语言变化就 +1。缓存了插件文案的地方可据此判断是否需要重建。
        private static int _revision;
        /// <summary>
        /// Callers keep the value they built against and rebuild when it differs.
        /// </summary>
        internal static int Revision { get { return _revision; } }

        internal static string Name(int index)
        {
            if (index < 0 || index >= NamesZh.Length) return string.Empty;
            return UseChinese() ? NamesZh[index] : NamesEn[index];
        }

        internal static string Desc(int index)
        {
            if (index < 0 || index >= DescriptionsZh.Length) return string.Empty;
            return UseChinese() ? DescriptionsZh[index] : DescriptionsEn[index];
        }

        // 重置按钮的标签：中文一个汉字一行，英文一个字母一行（名字更长，字号相应调小）。
        internal static string ResetLabel()
        {
            // One letter per line gives a narrow vertical label. The longer word is why it uses
            // the smaller size below.
            if (!UseChinese()) return "R\nE\nS\nE\nT";
            // U+91CD 重 / U+7F6E 置
            return "重\n置";
        }

        internal static float ResetLabelSize()
        {
            return UseChinese() ? 26f : 15f;
        }

        // ------ 字符串检查 ------

        internal static bool HasCjk(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // These ranges are CJK Unified Ideographs, Extension A, Compatibility Ideographs,
                // CJK Symbols and Punctuation, and Halfwidth/Fullwidth Forms. They test single
                // UTF-16 chars, so characters stored as surrogate pairs are not matched. The em
                // dash used as the fallback is outside every range.
                if ((c >= '\u4E00' && c <= '\u9FFF') || (c >= '\u3400' && c <= '\u4DBF') ||
                    (c >= '\uF900' && c <= '\uFAFF') || (c >= '\u3000' && c <= '\u303F') ||
                    (c >= '\uFF00' && c <= '\uFFEF'))
                    return true;
            }
            return false;
        }

        // 英文模式下不显示含 CJK 的文本：含 CJK 时改用不含 CJK 的备选，否则显示「—」。
        // 中文模式原样返回。
        internal static string En(string s, string fallback)
        {
            if (IsChinese()) return s;                      // 中文模式：全部中文
            // An empty input returns the fallback unchecked, even if it is null or contains CJK.
            if (string.IsNullOrEmpty(s)) return fallback;   // 空走预备
            if (!HasCjk(s)) return s;                      // 英文
            // A fallback that itself has CJK is skipped.
            if (!string.IsNullOrEmpty(fallback) && !HasCjk(fallback)) return fallback;
            return "—";
        }

        /// <summary>
        /// 把字符串里的 CJK 去掉：先把已知词组译成英文，仍含 CJK 时返回「—」。
        /// </summary>
        internal static string DeCjk(string s)
        {
            // Null or empty input is returned as is.
            if (string.IsNullOrEmpty(s)) return s;
            if (!HasCjk(s)) return s;

            // 先按已知词组做中译英：替换只影响 CJK 串本身，Latin 字段不受影响。
            s = s.Replace("持续伤害区",       "DoT Zone");
            s = s.Replace("投射物命中",       "Projectile Hit");
            s = s.Replace("重点部位",         "Weak Point");
            s = s.Replace("持续伤害",         "DoT");
            s = s.Replace("召唤单位",         "Spawned");
            s = s.Replace("生成单位",         "Spawned");
            s = s.Replace("投射物",           "Projectile");
            s = s.Replace("撞击",             "Impact");
            s = s.Replace("溅射",             "Splash");
            s = s.Replace("法术",             "Spell");
            s = s.Replace("撕咬",             "Bite");
            s = s.Replace("刺杀",             "Assassinate");
            s = s.Replace("眩晕",             "Stun");
            s = s.Replace("弹药",             "Ammo");
            s = s.Replace("未命名",           "Unnamed");
            s = s.Replace("包含 ",            "Includes ");
            // The spaced form goes first so the space before the count is consumed along with it.
            s = s.Replace(" 件武器",          " weapons");
            s = s.Replace("件武器",           "weapons");
            // The fullwidth colon falls in the FF00–FFEF range. If it were left in place, the
            // whole string would count as CJK.
            s = s.Replace("：",               ": ");
            s = s.Replace("/秒",              "/s");

            // If any CJK is left, the whole string is discarded; it is not partly kept.
            if (HasCjk(s)) return "—";
            return s;
        }

        /// <summary>游戏当前语言对应的字体。</summary>
        internal static TMP_FontAsset CurrentFont()
        {
            if (!_fontProbed)
            {
                // This is set before the lookup, so unlike Locale the lookup is tried only once,
                // even if it fails.
                _fontProbed = true;
                try
                {
                    _fontMethod = AccessTools.Method(typeof(Localizer), "GetCurrentFont");
                }
                catch (Exception) { _fontMethod = null; }
            }

            if (_fontMethod == null) return null;
            try
            {
                // Any failure, including a result that is not a TMP_FontAsset, gives null. Callers
                // must handle a null font.
                return _fontMethod.Invoke(null, new object[] { 0 }) as TMP_FontAsset;
            }
            catch (Exception) { return null; }
        }

        internal static bool UseChinese() { return IsChinese(); }

        private static System.Reflection.MethodInfo _fontMethod;
        private static bool _fontProbed;

            // 模式名（给日志看用）。
        internal static string ModeName()
        {
            if (_mode == LanguageMode.Chinese) return "Chinese";
            if (_mode == LanguageMode.English) return "English";
            return "Auto";
        }

        // 最近一次确知的 locale（供日志用）；-9999 表示从未探测成功。
        internal static int LastGoodLocale() { return _lastGoodLocale; }

        internal static bool UseEnglish() { return !IsChinese(); }
    }
}
