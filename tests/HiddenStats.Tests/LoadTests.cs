/*
 * Checks that loading the plug-in writes its .cfg with the expected defaults, and that the patched
 * stats page spawns five cells beyond the manager's stats.
 */
using System.IO;
using BrabeRen.TabsHiddenStats;
using Landfall.TABS.UnitEditor;
using Xunit;

namespace HiddenStats.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadingBindsSettingsWritesCfgAndPatchesTheEditor()
        {
            Host.Load();
            Assert.True(File.Exists(Host.CfgPath));
            string cfg = File.ReadAllText(Host.CfgPath);
            Assert.Contains("ShowTagsOnEdit = True", cfg);
            Assert.Contains("ClampListScroll = False", cfg);

            var scene = UnitEditorScene.Build();
            scene.statsPage.SpawnStats(scene.manager.stats);
            Assert.Equal(scene.manager.stats.Length + 5, scene.statsPage.cells.Count);
        }
    }
}
