/*
 * Tests how the plug-in keeps unit costs beyond the game's range. Cost text from the save screen
 * is parsed, floored and clamped, then stored per manager in CustomCostLimit, written back into
 * the field and stamped on the blueprint. The game's ushort CustomCost only gets a copy clamped to
 * 0..65535. Each test loads the plug-in through Host.Load and builds a fresh UnitEditorScene, and
 * tests that change a shared config entry restore it afterwards.
 */
using System;
using BepInEx.Configuration;
using BrabeRen.TabsHiddenStats;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using Xunit;

namespace HiddenStats.Tests
{
    public class CostTests
    {
        private static UnitBlueprint Unit(int customCost)
        {
            var bp = ScriptableObject.CreateInstance<UnitBlueprint>();
            bp.useCustomCost = true;
            bp.customCost = customCost;
            return bp;
        }

        /// <summary>
        /// Restores the old value in finally, so a failing assertion does not leave the setting
        /// changed for later tests; nesting two calls sets both entries.
        /// </summary>
        private static void With<T>(ConfigEntry<T> entry, T value, Action body)
        {
            T old = entry.Value;
            entry.Value = value;
            try { body(); } finally { entry.Value = old; }
        }

        [Fact]
        public void SaveScreenAcceptsNegativeCostKeepsItAndStampsTheBlueprint()
        {
            Host.Load();
            var s = UnitEditorScene.Build();
            s.saveScreen.OnEnterSaveScreen();
            s.saveScreen.SetCustomCost("-100");

            Assert.Equal(-100, CustomCostLimit.Get(s.manager));
            Assert.Equal("-100", s.saveScreen.CostInputField.text);
            Assert.True(s.saveScreen.CostCheckmark.isOn);
            Assert.True(s.saveScreen.saveLegal);
            Assert.Equal("Cost", s.saveScreen.selectedTab);
            Assert.False(s.manager.AutoCost);
            var bp = s.manager.GetBlueprint();
            Assert.True(bp.useCustomCost);
            Assert.Equal(-100, bp.customCost);
            Assert.Equal(-100, (int)bp.GetUnitCost());

            // Empty text does not count as zero: the stored -100 stays and the field is rewritten
            // to it.
            s.saveScreen.SetCustomCost("");
            Assert.Equal(-100, CustomCostLimit.Get(s.manager));
            Assert.Equal("-100", s.saveScreen.CostInputField.text);
        }

        [Theory]
        [InlineData("250000", 250000)]
        [InlineData("3.7", 3)]
        [InlineData("-2.5", -3)]
        [InlineData("99999999999", int.MaxValue)]
        [InlineData("-5000000000", -1000000000)]
        [InlineData("1e12", int.MaxValue)]
        [InlineData("abc", 42)]
        public void CostTextParsesFloorsAndClampsToInt32(string text, int kept)
        {
            Host.Load();
            var s = UnitEditorScene.Build();
            // Seeds 42 as the value that unreadable text keeps. From the data, fractions floor
            // (3.7 to 3, -2.5 to -3), the top is int.MaxValue and the bottom is -1000000000.
            s.saveScreen.SetCustomCost("42");
            s.saveScreen.SetCustomCost(text);
            Assert.Equal(kept, CustomCostLimit.Get(s.manager));
            Assert.Equal(kept.ToString(), s.saveScreen.CostInputField.text);
            // The game's ushort copy is clamped, so 250000 becomes 65535 and -3 becomes 0.
            Assert.Equal((ushort)Math.Clamp(kept, 0, 65535), s.manager.CustomCost);
        }

        [Theory]
        [InlineData(1000, "5000", 1000)]
        [InlineData(0, "250000", 250000)]
        public void CappedRangeLimitsHighCosts(int max, string text, int kept)
        {
            Host.Load();
            var s = UnitEditorScene.Build();
            // With the range capped, a max of 1000 cuts 5000 to 1000, while a max of 0 lets 250000
            // through.
            With(HiddenStatsPlugin.CfgUnlimitedCostRange, false, () => With(HiddenStatsPlugin.CfgMaxCustomCost, max, () =>
            {
                s.saveScreen.SetCustomCost(text);
                Assert.Equal(kept, CustomCostLimit.Get(s.manager));
            }));
        }

        [Fact]
        public void WithUnlimitOffTheGameTakesOnlyItsOwnRange()
        {
            Host.Load();
            var s = UnitEditorScene.Build();
            With(HiddenStatsPlugin.CfgUnlimitCost, false, () =>
            {
                s.saveScreen.SetCustomCost("-100");
                // With unlimit off nothing is stored, -100 leaves the game's value at 0, and 300
                // passes through.
                Assert.False(CustomCostLimit.TryGet(s.manager, out _));
                Assert.Equal(0, s.manager.CustomCost);
                s.saveScreen.SetCustomCost("300");
                Assert.Equal(300, s.manager.CustomCost);
                Assert.Equal(300u, s.manager.GetBlueprint().GetUnitCost());
            });
        }

        [Fact]
        public void LoadedUnitCostIsKeptAndWrittenIntoTheSaveScreen()
        {
            Host.Load();
            var s = UnitEditorScene.Build();
            s.manager.LoadUnit(Unit(-250));
            s.saveScreen.OnEnterSaveScreen();
            Assert.Equal("-250", s.saveScreen.CostInputField.text);
            Assert.Equal(-250, s.manager.GetBlueprint().customCost);

            // Loading a blueprint without a custom cost clears the value kept from the previous
            // unit.
            s.manager.LoadUnit(ScriptableObject.CreateInstance<UnitBlueprint>());
            Assert.False(CustomCostLimit.TryGet(s.manager, out _));
        }

        [Theory]
        [InlineData(100000, 0u, 100000u)]
        [InlineData(500, 0u, 500u)]
        [InlineData(-100, 7u, 7u)]
        public void GetUnitCostReturnsTheCustomCostUnlessForced(int cost, uint force, uint expected)
        {
            Host.Load();
            var bp = Unit(cost);
            // forceCost is non-public, so it is set by reflection. A non-zero force wins (-100
            // with force 7 gives 7); otherwise 100000 comes back whole, above the ushort range.
            typeof(UnitBlueprint).GetField("forceCost", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(bp, force);
            Assert.Equal(expected, bp.GetUnitCost());
        }

        [Theory]
        [InlineData(true, "-100")]
        [InlineData(false, "4294967196")]
        public void NegativeCostLabelsShowTheSign(bool on, string shown)
        {
            Host.Load();
            var s = UnitEditorScene.Build();
            var bp = Unit(-100);
            With(HiddenStatsPlugin.CfgNegativeCostUI, on, () =>
            {
                s.infoBar.SetUnitInfo(bp);
                s.unitButton.SetupUnit(new UnitButton.UnitButtonData { unit = bp });
                s.radialButton.UpdateData(bp);
            });
            // Labels are read after the option is restored, so they keep what was written while it
            // was set. With the option off, -100 read as an unsigned 32-bit value shows 4294967296
            // - 100.
            Assert.Equal(shown, s.infoBar.unitCost.text);
            Assert.Equal(shown, s.unitButton.m_cost.text);
            Assert.Equal(shown, s.unitButton.m_customUnitCost.text);
            Assert.Equal(shown, s.radialButton.costLabel.text);
        }
    }
}
