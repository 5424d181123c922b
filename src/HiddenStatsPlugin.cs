/*
 * Sets up a BepInEx plugin: it binds the settings, applies every Harmony patch in this assembly
 * plus ScrollKeep, and creates a persistent object carrying the weapon tooltip component. Each
 * setup step runs in its own try, so one failure is logged without stopping the rest. Every frame,
 * Update runs the language sync, the F9 export key and the cost, scroll and scroll-keep ticks.
 * Config descriptions are rewritten by reflection from two parallel text arrays, whose order must
 * match the entry list in ApplyConfigDescriptions.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BrabeRen.TabsHiddenStats
{
    /// <summary>
    /// The attribute reads the three constants below, and Guid is also used as the Harmony instance
    /// id in Awake.
    /// </summary>
    [BepInPlugin(Guid, PluginName, PluginVersion)]
    public class HiddenStatsPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.braberen.tabs.hiddenunitstats";
        public const string PluginName = "Hidden Stats Editor";
        public const string PluginVersion = "1.9.0";

        /// <summary>
        /// Both are null until the start of Awake. Diag checks Log before using it.
        /// </summary>
        internal static HiddenStatsPlugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// Every entry stays null until Awake binds it, so code that may run earlier must
        /// null-check, as DiagEnabled and Verbose do.
        /// </summary>
        internal static ConfigEntry<bool>  CfgEnabled;
        internal static ConfigEntry<bool>  CfgLivePreview;
        internal static ConfigEntry<bool>  CfgFixScroll;
        internal static ConfigEntry<bool>  CfgClampListScroll;
        internal static ConfigEntry<bool>  CfgWidenAttackSpeed;
        internal static ConfigEntry<bool>  CfgVerbose;

        internal static ConfigEntry<float> CfgScrollSensitivity;
        internal static ConfigEntry<bool>  CfgTauntZeroNaN;
        internal static ConfigEntry<bool>  CfgSizeNoLimit;
        internal static ConfigEntry<bool>  CfgResetButtons;
        internal static ConfigEntry<bool>  CfgUnlimitCost;
        internal static ConfigEntry<bool>  CfgUnlimitedCostRange;
        /// <summary>
        /// Defaults to int.MaxValue, the largest value the entry can hold.
        /// </summary>
        internal static ConfigEntry<int>   CfgMaxCustomCost;
        internal static ConfigEntry<bool>  CfgNegativeCostUI;
        internal static ConfigEntry<bool>  CfgWeaponTooltip;
        internal static ConfigEntry<float> CfgWeaponTooltipSeconds;
        /// <summary>
        /// Its value is handed to Localization.SetMode once in Awake, right after Harmony is
        /// created.
        /// </summary>
        internal static ConfigEntry<LanguageMode> CfgLanguage;
        internal static ConfigEntry<bool>  CfgUnlimitDesc;
        internal static ConfigEntry<bool>  CfgShowTagsOnEdit;

        // 额外诊断日志的开关，跟随 VerboseLog。
        internal static bool DiagEnabled => CfgVerbose != null && CfgVerbose.Value;

        /// <summary>
        /// Created with the plugin Guid in Awake, then passed to PatchAll's caller scope and to
        /// ScrollKeep.Attach.
        /// </summary>
        private static Harmony harmony;

        // 武器属性悬浮卡片宿主（常驻、休眠等待右键点击）。
        private static GameObject m_tooltipHost;

        // ConfigEntryBase 没有公开 API 能事后改 description，只能反射写它类型为
        // ConfigDescription 的非公开实例字段。
        private static FieldInfo s_descField;
        /// <summary>
        /// Resolved on the first Diag call and cached after that; null means it has not been built
        /// yet.
        /// </summary>
        internal static string DiagPath;

        /// <summary>
        /// Instance and Log are set first so anything that logs during setup has a logger. All
        /// entries are bound before SetMode reads CfgLanguage and before ApplyConfigDescriptions
        /// reads the whole set.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Bind returns the value saved in the config file, or this default if none is saved.
            // The Chinese description given here is replaced later by ApplyConfigDescriptions in
            // the active language.
            CfgEnabled           = Config.Bind("General", "Enabled", true,
                "是否在兵种编辑器「属性」页追加隐藏属性行。");
            CfgLivePreview       = Config.Bind("General", "LivePreview", true,
                "修改数值后是否自动重建预览兵种（关闭则需重新载入兵种才能看到效果）。");
            CfgFixScroll         = Config.Bind("General", "FixOverflowScroll", true,
                "属性页行数变多后是否自动加上下滚动条。");
            CfgWidenAttackSpeed  = Config.Bind("General", "WidenMeleeAttackSpeedRange", true,
                "放宽近战武器攻速钳制（原版近战攻速只能 1x-2x，放宽后才能真正把双手武器改慢/改快）。");
            CfgVerbose           = Config.Bind("General", "VerboseLog", false,
                "输出详细调试日志（排查问题用）。");

            CfgScrollSensitivity = Config.Bind("General", "ScrollSensitivity", 35f,
                "属性页滚轮灵敏度（像素/格）。");
            CfgTauntZeroNaN      = Config.Bind("General", "TauntZeroBecomesNaN", true,
                "「嘲讽值」填 0 时，把兵种蓝图里的 targetingPriorityMultiplier 写成 NaN（配置文件中会保存为 NaN）。");
            CfgSizeNoLimit       = Config.Bind("General", "UnlimitSizeWeight", true,
                "解除原生「尺寸」「重量」两行的数值限制（原版有上下限，开启后可以输入任意数字，包括负数和小数）。");
            CfgResetButtons      = Config.Bind("General", "ResetButtons", true,
                "在每一行数值框左边加一个「重置」按钮，点一下恢复成最开始的那份预设值。");
            CfgUnlimitCost       = Config.Bind("General", "UnlimitCustomCost", true,
                "解除兵种「自定义价格」的数值限制：正数、负数都能填，保存时按真实数字写进蓝图。");
            CfgUnlimitedCostRange = Config.Bind("General", "UnlimitedCostRange", true,
                "彻底不设上限，只受兵种文件本身 Int32 边界的限制（约 ±21 亿）。关掉它才会启用下面的 MaxCustomCost。");
            CfgMaxCustomCost     = Config.Bind("General", "MaxCustomCost", int.MaxValue,
                "仅在 UnlimitedCostRange=false 时生效的正价格上限。");
            CfgNegativeCostUI    = Config.Bind("General", "NegativeCostUI", true,
                "负价格在界面上显示成 -100，而不是 uint 补码 4294967196。");

            CfgWeaponTooltip     = Config.Bind("WeaponTooltip", "Enabled", true,
                "在武器栏里右键一件武器时，弹出只读属性卡片（名称 / 武器种类 / 攻击速度 / 伤害 / 弹药）。");
            CfgWeaponTooltipSeconds = Config.Bind("WeaponTooltip", "AutoHideSeconds", 8.0f,
                "武器属性卡片在右键之后停留多少秒自动关闭（0 = 不自动关闭）。");

            CfgLanguage = Config.Bind("General", "Language", LanguageMode.Auto,
                "界面语言：Auto=跟随游戏语言；Chinese=强制中文；English=强制英文。");
            CfgUnlimitDesc = Config.Bind("General", "UnlimitedDescription", true,
                "解除兵种编辑器「简介」描述输入框的字数上限，可以填写任意长度的完整简介。");
            // This is one of only two toggles that default to off; VerboseLog is the other.
            CfgClampListScroll = Config.Bind("General", "ClampListScroll", false,
                "把服装/技能等候选列表的滚动钳制在视口边界内（实验性：可能影响超长列表拖拽，默认关闭）。");
            CfgShowTagsOnEdit = Config.Bind("General", "ShowTagsOnEdit", true,
                "编辑价格/简介输入框时把富文本标签显示成原文，失焦后恢复渲染。");

            harmony = new Harmony(Guid);
            // Runs before ApplyConfigDescriptions, which asks Localization.IsChinese to choose the
            // text set.
            Localization.SetMode(CfgLanguage.Value);

            // 打补丁、挂载武器卡片、改写配置说明各自独立 try，一处失败不拖累其余。
            try
            {
                // PatchAll and ScrollKeep.Attach share one try, so if PatchAll throws, Attach is
                // skipped as well.
                harmony.PatchAll(typeof(HiddenStatsPlugin).Assembly);
                // 把会「刷新整页」的按钮对应的列表滚动钉回原位。
                ScrollKeep.Attach(harmony);
                if (CfgVerbose.Value) Log.LogInfo("[HiddenStats] Harmony 补丁已全部应用。");
            }
            catch (Exception e) { Log.LogError("[HiddenStats] 打补丁失败：" + e); }

            // 武器属性悬浮卡片宿主：DontDestroyOnLoad 让它跨场景存在。
            try
            {
                m_tooltipHost = new GameObject("TabsHiddenStats_WeaponTooltip");
                // DontDestroyOnLoad keeps the host and its WeaponStatsTooltip alive across scene
                // loads. One host is made per Awake.
                UnityEngine.Object.DontDestroyOnLoad(m_tooltipHost);
                m_tooltipHost.AddComponent<WeaponStatsTooltip>();
            }
            catch (Exception e) { Log.LogError("[HiddenStats] 武器属性浮层挂载失败：" + e); }

            // 按当前语言改写各配置项的说明。
            try { ApplyConfigDescriptions(); } catch (Exception) { }
        }

        /// <summary>
        /// Index i here and in CfgDescEn describes entry i of the list in ApplyConfigDescriptions.
        /// A new setting needs its text at the same position in both arrays and in that list,
        /// otherwise every later description lands on the wrong entry.
        /// </summary>
        private static readonly string[] CfgDescZh = new string[]
        {
            "是否在兵种编辑器「属性」页追加隐藏属性行。",
            "修改数值后是否自动重建预览兵种（关闭则需重新载入兵种才能看到效果）。",
            "属性页行数变多后是否自动加上下滚动条。",
            "放宽近战武器攻速钳制（原版近战攻速只能 1x-2x，放宽后才能真正把双手武器改慢/改快）。",
            "输出详细调试日志（排查问题用）。",
            "属性页滚轮灵敏度（像素/格）。",
            "「嘲讽值」填 0 时，把兵种蓝图里的 targetingPriorityMultiplier 写成 NaN（配置文件中会保存为 NaN）。",
            "解除原生「尺寸」「重量」两行的数值限制（原版有上下限，开启后可以输入任意数字，包括负数和小数）。",
            "在每一行数值框左边加一个「重置」按钮，点一下恢复成最开始的那份预设值。",
            "解除兵种「自定义价格」的数值限制：正数、负数都能填，保存时按真实数字写进蓝图。",
            "彻底不设上限，只受兵种文件本身 Int32 边界的限制（约 ±21 亿）。关掉它才会启用下面的 MaxCustomCost。",
            "仅在 UnlimitedCostRange=false 时生效的正价格上限。",
            "负价格在界面上显示成 -100，而不是 uint 补码 4294967196。",
            "在武器栏里右键一件武器时，弹出只读属性卡片（名称 / 武器种类 / 攻击速度 / 伤害 / 弹药）。",
            "武器属性卡片在右键之后停留多少秒自动关闭（0 = 不自动关闭）。",
            "界面语言：Auto=跟随游戏语言；Chinese=强制中文；English=强制英文。",
            "解除兵种编辑器「简介」描述输入框的字数上限，可以填写任意长度的完整简介。",
            "把服装/技能等候选列表的滚动钳制在视口边界内（实验性：可能影响超长列表拖拽，默认关闭）。",
            "编辑价格/简介输入框时把富文本标签显示成原文，失焦后恢复渲染。",
        };

        /// <summary>
        /// Must keep the same length and order as CfgDescZh.
        /// </summary>
        private static readonly string[] CfgDescEn = new string[]
        {
            "Adds hidden stat rows to the unit editor's Stats page.",
            "Rebuild the preview unit automatically after editing a value (otherwise reload the unit to see changes).",
            "Add a scroll area to the Stats page when it has too many rows.",
            "Loosen the vanilla melee attack-speed clamp (vanilla melee attack speed is limited to 1x-2x).",
            "Write detailed diagnostic logs (for troubleshooting).",
            "Scroll wheel sensitivity on the Stats page (pixels per notch).",
            "When Taunt Value is set to 0, write NaN into targetingPriorityMultiplier in the unit blueprint (NaN is saved in the config file).",
            "Remove the vanilla limits on Size and Weight (allows any number, including negatives and decimals).",
            "Add a Reset button to the left of each value field; click it to restore the initial preset value.",
            "Remove the limits on the unit's Custom Cost: positive and negative values are saved as-is.",
            "Remove any upper bound; limited only by the blueprint's Int32 range (about +/-2.1 billion). Disable to use MaxCustomCost.",
            "Positive cost cap that only applies when UnlimitedCostRange=false.",
            "Show a negative cost as -100 instead of the uint two's-complement 4294967196.",
            "Right-click a weapon in the weapon list to show a read-only stats card (name / type / attack speed / damage / ammo).",
            "How many seconds the weapon stats card stays open after right-click (0 = never auto-close).",
            "UI language: Auto = follow the game language; Chinese = force Chinese; English = force English.",
            "Removes the character limit on the unit editor's Description field so you can write a full-length description.",
            "Clamp the scroll of the clothes/abilities candidate lists to the viewport (experimental: may affect dragging very long lists, off by default).",
            "While editing the cost/description fields, show rich-text tags as plain text; they render again on leaving the field.",
        };

        /// <summary>
        /// 按当前语言（中文 / 英文）反射改写各配置项的说明文字。
        /// </summary>
        internal static void ApplyConfigDescriptions()
        {
            // The language is checked on each call, so calling this again after a language change
            // rewrites the descriptions in the new language.
            bool cn = Localization.IsChinese();
            string[] texts = cn ? CfgDescZh : CfgDescEn;

            // 顺序与 CfgDescZh / CfgDescEn 数组一致。
            ConfigEntryBase[] all = new ConfigEntryBase[]
            {
                CfgEnabled, CfgLivePreview, CfgFixScroll, CfgWidenAttackSpeed, CfgVerbose,
                CfgScrollSensitivity, CfgTauntZeroNaN, CfgSizeNoLimit, CfgResetButtons,
                CfgUnlimitCost, CfgUnlimitedCostRange, CfgMaxCustomCost, CfgNegativeCostUI,
                CfgWeaponTooltip, CfgWeaponTooltipSeconds, CfgLanguage, CfgUnlimitDesc, CfgClampListScroll,
                CfgShowTagsOnEdit,
            };

            // The reflective lookup runs only while s_descField is null. Once a field is found, it
            // is reused on later calls.
            if (s_descField == null)
            {
                try
                {
                    Type baseType = typeof(ConfigEntryBase);
                    // Takes the first non-public instance field on ConfigEntryBase whose type is
                    // ConfigDescription.
                    FieldInfo[] fs = baseType.GetFields(BindingFlags.NonPublic | BindingFlags.Instance);
                    for (int i = 0; i < fs.Length; i++)
                        if (fs[i].FieldType == typeof(ConfigDescription)) { s_descField = fs[i]; break; }
                }
                catch (Exception) { s_descField = null; }
            }
            // If no such field exists, the descriptions bound in Awake stay in place and the
            // method returns quietly.
            if (s_descField == null) return;

            // The loop stops at the shorter of the two lengths, so a count mismatch skips the
            // extra entries instead of throwing.
            for (int i = 0; i < all.Length && i < texts.Length; i++)
            {
                // An entry is null here if Awake has not bound it yet.
                if (all[i] == null) continue;
                try
                {
                    // Passes null for the acceptable-value range. None of the entries were bound
                    // with a range.
                    s_descField.SetValue(all[i], new ConfigDescription(texts[i], null));
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Runs every frame. LocalizationSync.Tick is the only unguarded call, so an exception
        /// there skips the rest of this frame's work. Each later step has its own try.
        /// </summary>
        private void Update()
        {
            // 语言轮询：探测游戏语言是否切换，据此更新说明/标签文字。
            LocalizationSync.Tick();
            // F9 导出全部武器清单。
            try
            {
                // GetKeyDown is true only on the frame the key goes down, so holding F9 exports
                // once.
                if (Input.GetKeyDown(KeyCode.F9)) WeaponInventoryExporter.Export();
            }
            catch (Exception e) { Diag("[清单] 导出失败：" + e); }
            // Both cost-patch ticks share one try, so an exception in the first skips the second
            // for that frame.
            try { Patch_SetCustomCost.TickDescriptionLimit(); Patch_SetCustomCost.TickMouseScroll(); }
            catch (Exception) { }
            try { ScrollKeep.Tick(); } catch (Exception) { }
        }

        internal static void Verbose(string msg)
        {
            // Before Awake binds VerboseLog this writes nothing, because a null entry counts as
            // off.
            if (CfgVerbose != null && CfgVerbose.Value) Log.LogInfo(msg);
        }

        // 独立日志文件：不依赖 BepInEx 日志通道，同时也写进 BepInEx 日志。
        internal static void Diag(string msg)
        {
            try
            {
                // The file sits in the BepInEx root, and AppendAllText creates it on the first
                // write.
                if (DiagPath == null) DiagPath = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "HiddenStats_diag.log");
                // Each line is the time of day, two spaces and the message, ending in CRLF. Write
                // errors are swallowed so Diag never throws into its caller.
                System.IO.File.AppendAllText(DiagPath, DateTime.Now.ToString("HH:mm:ss") + "  " + msg + "\r\n");
            }
            catch (Exception) { }
            // The BepInEx copy is written even when the file write failed, but only once Awake has
            // set Log.
            if (Log != null) Log.LogInfo(msg);
        }
    }
}
