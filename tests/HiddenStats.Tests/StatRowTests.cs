/*
 * Tests the five hidden stat rows the plug-in adds to the unit editor's Stats page. It covers
 * their labels, reading a loaded unit, writing back through SetStats, handling of NaN, infinity
 * and zero, the delayed preview respawn, the reset buttons, and widened melee attack speed. Open
 * builds the page, loads the unit, runs half a second and zeroes respawnCount, so only respawns
 * the test itself causes are counted. Row k is the cell at stats.Length + k, in the order
 * animation, step, arm limit, targeting priority, turn speed. Settings are static entries, so each
 * test that changes one sets it back in finally.
 */
using System.Linq;
using BrabeRen.TabsHiddenStats;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace HiddenStats.Tests
{
    /// <summary>Jobs 2-5: hidden stat rows, their values and live preview, reset buttons, melee attack speed.</summary>
    public class StatRowTests : System.IDisposable
    {
        // Lets a preview that a test asked for run out here, so it lands on no other test's editor.
        public void Dispose() => EngineLoop.Run(0.5f);

        /// <summary>
        /// Each call gives a new blueprint, so the target of SetStats carries no values from the
        /// unit loaded in the editor.
        /// </summary>
        private static UnitBlueprint Unit() => ScriptableObject.CreateInstance<UnitBlueprint>();

        /// <summary>Opens the editor on a unit the way the game does: Stats page spawned, unit loaded, frames run.</summary>
        private static UnitEditorScene Open(UnitBlueprint unit)
        {
            Host.Load();
            var s = UnitEditorScene.Build();
            s.statsPage.SpawnStats(s.manager.stats);
            s.manager.LoadUnit(unit);
            // Half a second lets any preview that loading requested fire before the counter is
            // zeroed.
            EngineLoop.Run(0.5f);
            s.manager.respawnCount = 0;
            return s;
        }

        /// <summary>
        /// With k from 0 to 4, this picks the k-th hidden row after the native stat cells.
        /// </summary>
        private static UnitEditorStatCell Row(UnitEditorScene s, int k) => s.statsPage.cells[s.manager.stats.Length + k];

        /// <summary>
        /// A typed edit is simulated by setting the field text and committing it through
        /// UpdateValue(false).
        /// </summary>
        private static void Type(UnitEditorStatCell cell, string text) { cell.m_InputField.text = text; cell.UpdateValue(false); }

        /// <summary>
        /// Only direct children named HiddenStatsReset are counted, so a duplicate button would
        /// show up as 2.
        /// </summary>
        private static int ResetButtons(UnitEditorStatCell cell) =>
            Enumerable.Range(0, cell.transform.childCount).Count(i => cell.transform.GetChild(i).name == "HiddenStatsReset");

        [Fact]
        public void StatsPageGetsFiveNamedHiddenRowsOnceAndWideSizeWeight()
        {
            Host.Load();
            var s = UnitEditorScene.Build();
            int native = s.manager.stats.Length;
            s.statsPage.SpawnStats(s.manager.stats);
            Assert.Equal(native + 5, s.statsPage.cells.Count);
            for (int k = 0; k < 5; k++)
            {
                var cell = s.statsPage.cells[native + k];
                Assert.Equal(ExtraStats.Name(k), cell.m_NameText.LocaleID);
                // Localized false means the label and description are shown as given, not looked
                // up as localization keys.
                Assert.False(cell.m_NameText.Localized);
                Assert.Equal(ExtraStats.Desc(k), cell.m_DescriptionText.LocaleID);
                Assert.False(cell.m_DescriptionText.Localized);
            }
            // Every stat after index 0 is widened to plus or minus 9999999, while stat 0 keeps a
            // maximum of 100000.
            Assert.All(s.manager.stats.Skip(1), w => Assert.Equal((-9999999f, 9999999f), (w.minValue, w.maxValue)));
            Assert.Equal(100000f, s.manager.stats[0].maxValue);

            // An array that already holds the hidden rows gets none appended again.
            s.statsPage.SpawnStats(s.manager.stats.Concat(ExtraStats.Wrappers).ToArray());
            Assert.Equal(native + 5, s.statsPage.cells.Count);
        }

        [Theory]
        [InlineData(false, true)]   // Enabled off: the page as the game made it
        [InlineData(true, false)]   // UnlimitSizeWeight off: rows added, Size/Weight keep their limits
        public void SettingsOffLeaveRowsOrLimitsAlone(bool enabled, bool unlimit)
        {
            Host.Load();
            try
            {
                HiddenStatsPlugin.CfgEnabled.Value = enabled;
                HiddenStatsPlugin.CfgSizeNoLimit.Value = unlimit;
                var s = UnitEditorScene.Build();
                s.statsPage.SpawnStats(s.manager.stats);
                Assert.Equal(s.manager.stats.Length + (enabled ? 5 : 0), s.statsPage.cells.Count);
                // Stat 1 keeps its 0.1 to 3 range in both cases: with the plug-in off, and with
                // only the size and weight limit setting off.
                Assert.Equal((0.1f, 3f), (s.manager.stats[1].minValue, s.manager.stats[1].maxValue));
            }
            finally { HiddenStatsPlugin.CfgEnabled.Value = true; HiddenStatsPlugin.CfgSizeNoLimit.Value = true; }
        }

        [Fact]
        public void RowsReadTheLoadedUnitAndSetStatsWritesThemBack()
        {
            var unit = Unit();
            unit.animationMultiplier = 1.5f; unit.stepMultiplier = 0.5f; unit.ArmLimitMultiplier = 2f;
            unit.targetingPriorityMultiplier = 3f; unit.turningData = new TurningData { TurnSpeed = 7f };
            var s = Open(unit);
            // Values are shown without trailing zeros, so 2f reads "2". The turn speed comes from
            // TurningData.TurnSpeed, which is 7.
            Assert.Equal(new[] { "1.5", "0.5", "2", "3", "7" }, Enumerable.Range(0, 5).Select(k => Row(s, k).m_InputField.text));

            Type(Row(s, 0), "4");
            var bp = Unit();
            // Only row 0 was typed (4). The other four rows write back what they read from the
            // loaded unit, and turn speed lands in bp.turnSpeed.
            s.manager.SetStats(bp);
            Assert.Equal((4f, 0.5f, 2f, 3f, 7f),
                (bp.animationMultiplier, bp.stepMultiplier, bp.ArmLimitMultiplier, bp.targetingPriorityMultiplier, bp.turnSpeed));
        }

        [Theory]
        [InlineData(10.03f, true)]  // within 0.05 of the typed 10: the asset stays
        [InlineData(7f, false)]     // differs: dropped so the typed speed counts
        public void SetStatsDropsADifferingTurningData(float assetSpeed, bool kept)
        {
            var s = Open(Unit());
            Type(Row(s, 4), "10");
            var bp = Unit();
            bp.turningData = new TurningData { TurnSpeed = assetSpeed };
            s.manager.SetStats(bp);
            // Whether the asset is kept or dropped, the typed 10 always ends up in turnSpeed.
            Assert.Equal(kept, bp.turningData != null);
            Assert.Equal(10f, bp.turnSpeed);
        }

        [Theory]
        [InlineData(true, true, float.NaN)]   // user typed 0, setting on
        [InlineData(true, false, 0f)]         // setting off
        [InlineData(false, true, 0f)]         // 0 only loaded from the unit, never typed
        public void TauntZeroBecomesNaNOnlyAfterTheUserTypedZero(bool typed, bool setting, float expected)
        {
            Host.Load();
            try
            {
                HiddenStatsPlugin.CfgTauntZeroNaN.Value = setting;
                var unit = Unit();
                // When typing, the unit loads with 1, so typing 0 is a real change; otherwise the
                // 0 comes only from the loaded unit.
                unit.targetingPriorityMultiplier = typed ? 1f : 0f;
                var s = Open(unit);
                if (typed) Type(Row(s, 3), "0");
                var bp = Unit();
                s.manager.SetStats(bp);
                Assert.Equal(expected, bp.targetingPriorityMultiplier);
            }
            finally { HiddenStatsPlugin.CfgTauntZeroNaN.Value = true; }
        }

        [Theory]
        [InlineData(0, true, "1.5")]    // a NaN falls back to the last good value
        [InlineData(3, false, "1.5")]   // taunt too, when TauntZeroBecomesNaN is off
        [InlineData(3, true, "NaN")]    // taunt keeps NaN when it is on
        public void TypedNaNFallsBackToTheLastGoodValue(int row, bool tauntNaN, string shown)
        {
            Host.Load();
            try
            {
                HiddenStatsPlugin.CfgTauntZeroNaN.Value = tauntNaN;
                var unit = Unit();
                unit.animationMultiplier = 1.5f; unit.targetingPriorityMultiplier = 1.5f;
                var s = Open(unit);
                Type(Row(s, row), "NaN");
                // A typed NaN on row 0 reverts to the loaded 1.5. On the taunt row it is shown as
                // NaN only while TauntZeroBecomesNaN is on.
                Assert.Equal(shown, Row(s, row).m_InputField.text);
            }
            finally { HiddenStatsPlugin.CfgTauntZeroNaN.Value = true; }
        }

        [Fact]
        public void NonFiniteBlueprintValueShowsTheLastGoodValue()
        {
            var good = Unit();
            good.animationMultiplier = 2f;
            var s = Open(good);
            var bad = Unit();
            bad.animationMultiplier = float.PositiveInfinity;
            // The second unit holds positive infinity, so the row keeps showing 2 from the unit
            // loaded before it.
            s.manager.LoadUnit(bad);
            Assert.Equal("2", Row(s, 0).m_InputField.text);
        }

        [Fact]
        public void ChangedValueRespawnsThePreviewOnceAfterAFifthOfASecond()
        {
            var s = Open(Unit());
            Type(Row(s, 1), "2");
            Type(Row(s, 1), "3");
            // After 0.15 s no respawn has happened. By 0.35 s exactly one has, for two edits,
            // which puts the delay between those two times.
            EngineLoop.Run(0.15f);
            Assert.Equal(0, s.manager.respawnCount);
            EngineLoop.Run(0.2f);
            Assert.Equal(1, s.manager.respawnCount);
        }

        [Theory]
        [InlineData(true, true)]    // while the user tests the unit
        [InlineData(false, false)]  // LivePreview off
        public void NoPreviewWhileTestingOrWithLivePreviewOff(bool testing, bool livePreview)
        {
            var s = Open(Unit());
            try
            {
                // isTestingUnit is a static flag, so it is cleared in finally along with
                // LivePreview.
                UnitEditorManager.isTestingUnit = testing;
                HiddenStatsPlugin.CfgLivePreview.Value = livePreview;
                Type(Row(s, 1), "2");
                EngineLoop.Run(0.5f);
                Assert.Equal(0, s.manager.respawnCount);
            }
            finally { UnitEditorManager.isTestingUnit = false; HiddenStatsPlugin.CfgLivePreview.Value = true; }
        }

        [Fact]
        public void ResetButtonRestoresTheRowsPresetAndAsksForAPreview()
        {
            var unit = Unit();
            unit.animationMultiplier = 1.5f;
            var s = Open(unit);
            // Every cell on the page, native rows included, gets exactly one reset button.
            Assert.All(s.statsPage.cells, c => Assert.Equal(1, ResetButtons(c)));

            var cell = Row(s, 0);
            var button = cell.transform.Find("HiddenStatsReset");
            // The label is accepted in either language once its line breaks are removed.
            Assert.Contains(button.GetComponentInChildren<TextMeshProUGUI>().text.Replace("\n", ""), new[] { "重置", "RESET" });
            button.GetComponent<Button>().onClick.Invoke();
            // Reset puts 1 in the row instead of the loaded 1.5. The change then leads to one
            // respawn within half a second.
            Assert.Equal("1", cell.m_InputField.text);
            EngineLoop.Run(0.5f);
            Assert.Equal(1, s.manager.respawnCount);
        }

        [Theory]
        [InlineData("Plus", true, 1)]   // no Plus: cloned from Minus
        [InlineData("", false, 0)]      // ResetButtons off
        public void ResetButtonComesFromMinusOrNotAtAll(string removed, bool setting, int buttons)
        {
            Host.Load();
            try
            {
                HiddenStatsPlugin.CfgResetButtons.Value = setting;
                var s = UnitEditorScene.Build();
                var template = s.statsPage.statsCell.transform.Find(removed);
                // With "Plus", the Plus child of the cell template is destroyed before spawning,
                // so a button can come only from Minus; the empty case destroys nothing.
                if (removed != "") Object.Destroy(template.gameObject);
                s.statsPage.SpawnStats(s.manager.stats);
                Assert.All(s.statsPage.cells, c => Assert.Equal(buttons, ResetButtons(c)));
            }
            finally { HiddenStatsPlugin.CfgResetButtons.Value = true; }
        }

        /// <summary>
        /// For melee with the setting on, the multiplier is (s+4)*0.2, clamped to [0.02, 20]. For
        /// 11: 15*0.2 = 3. For -10: -6*0.2 = -1.2, raised to 0.02. For 200: 204*0.2 = 40.8, cut to
        /// 20. Ranged weapons keep 5, and with the setting off melee 5 stays at the game's cap of
        /// 2.
        /// </summary>
        [Theory]
        [InlineData(false, true, 11f, 3f)]      // melee: (s+4)*0.2, past the game's 2x
        [InlineData(false, true, -10f, 0.02f)]  // lower bound
        [InlineData(false, true, 200f, 20f)]    // upper bound
        [InlineData(true, true, 5f, 5f)]        // ranged keeps the game's value
        [InlineData(false, false, 5f, 2f)]      // setting off keeps the game's 1x-2x
        public void MeleeAttackSpeedIsWidened(bool ranged, bool setting, float speed, float expected)
        {
            Host.Load();
            try
            {
                HiddenStatsPlugin.CfgWidenAttackSpeed.Value = setting;
                var weapon = new GameObject("Weapon").AddComponent<Weapon>();
                weapon.isRange = ranged;
                weapon.UpdateCounters(speed);
                // Comparing to 4 decimal places absorbs float rounding, since 0.2 is not exact in
                // binary.
                Assert.Equal(expected, weapon.attackSpeedM, 4);
            }
            finally { HiddenStatsPlugin.CfgWidenAttackSpeed.Value = true; }
        }
    }
}
