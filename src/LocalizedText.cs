/*
 * Wraps the game's phrase lookup: a blank key gives null, and a lookup that throws or comes back
 * blank gives the key itself.
 */
using System;

namespace BrabeRen.TabsHiddenStats
{
    /// <summary>
    /// 游戏自带词条（Localizer.GetSinglePhrase）的读取入口。
    /// </summary>
    internal static class LocalizedText
    {
        /// <summary>
        /// 向游戏词条表取词条；词条表本身就按当前语言给出文本。
        /// 取不到时返回键本身；英文模式下词条含 CJK 时返回 null。
        /// </summary>
        public static string Translate(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            string v;
            try { v = Localizer.GetSinglePhrase(key, null); }
            catch (Exception) { return key; }
            if (string.IsNullOrWhiteSpace(v)) return key;
            // In English mode, a phrase containing CJK text gives null, so the caller falls back
            // to its own English text.
            if (!Localization.IsChinese() && Localization.HasCjk(v)) return null; // 英文模式下不用中文词条 → 让调用方走英文
            return v;
        }
    }
}
