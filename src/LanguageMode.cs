/*
 * Declares the three language modes, Auto, Chinese and English, as an internal enum.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace BrabeRen.TabsHiddenStats
{
    internal enum LanguageMode { Auto, Chinese, English }
}
