/*
 * Loads the plug-in once for the whole test run into a BepInEx root under a fresh temporary
 * folder. Tests share that instance and its static config, so the assembly attribute runs them one
 * at a time.
 */
using System;
using System.IO;
using BepInEx;
using BrabeRen.TabsHiddenStats;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HiddenStats.Tests
{
    /// <summary>Does the loader's part once per test run: a fresh BepInEx root, the plug-in on a GameObject.</summary>
    internal static class Host
    {
        /// <summary>
        /// A new GUID for each run keeps .cfg files from earlier runs out.
        /// </summary>
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "hiddenstats-tests-" + Guid.NewGuid().ToString("N"), "BepInEx");
        internal static string CfgPath => Path.Combine(Root, "config", HiddenStatsPlugin.Guid + ".cfg");
        private static HiddenStatsPlugin s_plugin;

        internal static HiddenStatsPlugin Load()
        {
            if (s_plugin != null) return s_plugin;
            Paths.BepInExRootPath = Root;
            s_plugin = new GameObject("BepInEx_Manager").AddComponent<HiddenStatsPlugin>();
            return s_plugin;
        }
    }
}
