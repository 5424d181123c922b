/*
 * Tests the weapon stats card drawn while the pointer is over an editor item cell or weapon slot,
 * and the F9 export of blueprints to a log under the BepInEx root. The helpers build a sword whose
 * child blade deals 120 and a bow whose spawned arrow hits for 60, and register their names in
 * English and Chinese. Point puts the pointer on a cell's Icon child and runs engine time so the
 * card gets drawn; the assertions then read GUI.Drawn. The F9 tests load a small content database,
 * press the key, step once and read the inventory file.
 */
using System.IO;
using System.Reflection;
using BepInEx;
using BrabeRen.TabsHiddenStats;
using DM;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using Xunit;

namespace HiddenStats.Tests
{
    /// <summary>Jobs 10 (weapon stats card) and 11 (F9 weapon inventory export).</summary>
    public class WeaponTests
    {
        private static string InventoryPath => Path.Combine(Paths.BepInExRootPath, "HiddenStats_weapon_inventory.log");

        /// <summary>
        /// This matches substrings across all drawn strings, while Assert.Contains on GUI.Drawn
        /// needs one whole string to be equal.
        /// </summary>
        private static bool Shows(string text) => GUI.Drawn.Exists(t => t.Contains(text));

        private static CharacterItem Item(string name, string key)
        {
            var item = new GameObject(name).AddComponent<CharacterItem>();
            item.DisplayName = key;
            // Only the English name is registered here; Sword and Bow add their Chinese names
            // themselves.
            Localizer.AddPhrase(Localizer.LanguageType.EN_US, key, name);
            return item;
        }

        private static CharacterItem Sword()
        {
            var item = Item("Sword", "WEAPON_SWORD");
            Localizer.AddPhrase(Localizer.LanguageType.CH, "WEAPON_SWORD", "长剑");
            var w = item.gameObject.AddComponent<MeleeWeapon>();
            w.attackSpeedM = 1.5f; w.internalCooldown = 0.8f;
            var blade = new GameObject("Blade");
            blade.transform.SetParent(item.transform);
            // The damage is on a child object, so the card must look below the item root; it lists
            // the blade as "Blade: 120".
            blade.AddComponent<CollisionWeapon>().damage = 120f;
            return item;
        }

        private static CharacterItem Bow()
        {
            var arrow = new GameObject("Arrow");
            // The arrow's entity name is a localization key, shown as "Arrow" or "箭矢" depending on
            // locale.
            arrow.AddComponent<ProjectileEntity>().Entity.Name = "PROJ_ARROW";
            arrow.AddComponent<ProjectileHit>().damage = 60f;
            Localizer.AddPhrase(Localizer.LanguageType.EN_US, "PROJ_ARROW", "Arrow");
            Localizer.AddPhrase(Localizer.LanguageType.CH, "PROJ_ARROW", "箭矢");
            var item = Item("Bow", "WEAPON_BOW");
            Localizer.AddPhrase(Localizer.LanguageType.CH, "WEAPON_BOW", "长弓");
            var w = item.gameObject.AddComponent<RangeWeapon>();
            w.isRange = true; w.m_weaponType = Weapon.WeaponType.Bullet;
            w.attackSpeedM = 1f; w.internalCooldown = 2f; w.objectToSpawn = arrow;
            return item;
        }

        /// <summary>Puts the pointer over the icon of a cell or slot.</summary>
        private static void Point(UnitEditorScene scene, Component cellOrSlot)
        {
            scene.eventSystem.objectsUnderPointer.Clear();
            // The cell or slot must have a child named Icon; if it does not, Find returns null and
            // the test throws here.
            scene.eventSystem.objectsUnderPointer.Add(cellOrSlot.transform.Find("Icon").gameObject);
            EngineLoop.Run(0.3f);
        }

        /// <summary>
        /// Each array lists strings the card must show for that weapon. A cooldown of 0.8 reads
        /// "0.8s cd", a speed of 1 reads "1x", and the sword, which has no projectile, shows "N/A".
        /// </summary>
        [Theory]
        [InlineData(Localizer.LanguageType.EN_US,
            new[] { "Sword", "Melee", "1.5x  ·  0.8s cd", "Blade: 120", "N/A" },
            new[] { "Bow", "Ranged · Bullet", "1x  ·  2s cd", "[Projectile] Arrow: 60", "Arrow" })]
        [InlineData(Localizer.LanguageType.CH,
            new[] { "长剑", "近战", "1.5 倍  ·  0.8 秒/次", "刃：120", "不适用" },
            new[] { "长弓", "远程 · 弹道", "1 倍  ·  2 秒/次", "[弹药] 箭矢：60", "箭矢" })]
        public void CardShowsTheListedOrEquippedWeaponsOwnStats(Localizer.LanguageType locale, string[] sword, string[] bow)
        {
            Host.Load();
            var old = Localizer.Locale;
            try
            {
                Localizer.Locale = locale;
                var scene = UnitEditorScene.Build();
                scene.itemCell.Item = Sword();
                scene.weaponSlot.UpdateUI(new UnitEditorManager.EquipedWeaponWrapper { prop = Bow() });

                Point(scene, scene.itemCell);
                foreach (var s in sword) Assert.Contains(s, GUI.Drawn);
                Point(scene, scene.weaponSlot);
                foreach (var s in bow) Assert.Contains(s, GUI.Drawn);
                // After the pointer moves to the slot, the sword's 120 is gone, so the card shows
                // only the weapon under the pointer.
                Assert.False(Shows("120"));
            }
            finally { Localizer.Locale = old; EngineLoop.Run(0.5f); }
        }

        [Fact]
        public void CardListsAPercentSplashOnce()
        {
            Host.Load();
            var scene = UnitEditorScene.Build();
            var bow = Bow();
            var blast = bow.GetComponent<RangeWeapon>().objectToSpawn.AddComponent<Explosion>();
            // A percentDamage of 0.25 is shown as "25%", and it must appear in exactly one drawn
            // string.
            blast.percentDamage = 0.25f;
            scene.itemCell.Item = bow;
            Point(scene, scene.itemCell);
            Assert.Single(GUI.Drawn.FindAll(t => t.Contains("25%")));
        }

        [Theory]
        [InlineData(1f, false)]
        [InlineData(0f, true)]
        public void CardHidesAfterAutoHideSecondsEvenWhilePointedAt(float seconds, bool stillShown)
        {
            Host.Load();
            float old = HiddenStatsPlugin.CfgWeaponTooltipSeconds.Value;
            try
            {
                // With 1 s, the card is gone after 3 s even though the pointer stays put; with 0
                // it is still drawn.
                HiddenStatsPlugin.CfgWeaponTooltipSeconds.Value = seconds;
                var scene = UnitEditorScene.Build();
                scene.itemCell.Item = Sword();
                Point(scene, scene.itemCell);
                Assert.True(Shows("120"));
                EngineLoop.Run(3f);
                Assert.Equal(stillShown, Shows("120"));
            }
            finally { HiddenStatsPlugin.CfgWeaponTooltipSeconds.Value = old; }
        }

        [Fact]
        public void NoCardOffTheWeaponForAnItemWithoutWeaponOrWhenDisabled()
        {
            Host.Load();
            var scene = UnitEditorScene.Build();
            scene.itemCell.Item = Sword();
            Point(scene, scene.itemCell);
            Assert.True(Shows("120"));
            scene.eventSystem.objectsUnderPointer.Clear();
            // Within half a second of the pointer leaving, nothing is drawn at all.
            EngineLoop.Run(0.5f);
            Assert.Empty(GUI.Drawn);

            // An item with no weapon component gives no card.
            scene.itemCell.Item = Item("Hat", "PROP_HAT");
            Point(scene, scene.itemCell);
            Assert.Empty(GUI.Drawn);

            scene.itemCell.Item = Sword();
            HiddenStatsPlugin.CfgWeaponTooltip.Value = false;
            try
            {
                Point(scene, scene.itemCell);
                Assert.Empty(GUI.Drawn);
            }
            finally { HiddenStatsPlugin.CfgWeaponTooltip.Value = true; }
        }

        [Fact]
        public void F9ListsOnlyBlueprintsWithTwoOrMoreDamageKinds()
        {
            Host.Load();
            var knight = ScriptableObject.CreateInstance<UnitBlueprint>();
            knight.Entity.Name = "Knight";
            // The knight's flail carries a collision weapon, and its child ball carries an
            // explosion, so the two kinds are found across parent and child.
            knight.RightWeapon = new GameObject("Flail");
            knight.RightWeapon.AddComponent<CollisionWeapon>().damage = 80f;
            var ball = new GameObject("Ball");
            ball.transform.SetParent(knight.RightWeapon.transform);
            ball.AddComponent<Explosion>().damage = 30f;
            var archer = ScriptableObject.CreateInstance<UnitBlueprint>();
            archer.Entity.Name = "Archer";
            archer.UnitBase = new GameObject("Archer_Base");
            // The archer's base and dart damage are expected not to count as two kinds, so the
            // archer is left out of the export.
            archer.UnitBase.AddComponent<ProjectileHit>().damage = 40f;
            archer.LeftWeapon = new GameObject("Dart");
            archer.LeftWeapon.AddComponent<ProjectileStickDamage>().damage = 10f;
            ContentDatabase.Load(new[] { knight, archer });

            Input.PressKey(KeyCode.F9);
            EngineLoop.Step();

            string log = File.ReadAllText(InventoryPath);
            Assert.Contains("Knight  [撞击, 溅射]", log);
            Assert.DoesNotContain("Archer", log);
            // The summary counts both scanned blueprints and the single one that is listed.
            Assert.Contains("---- 共扫描 2 个蓝图，其中多伤害方法 1 个 ----", log);
        }

        [Fact]
        public void F9WithoutDatabaseSaysSo()
        {
            Host.Load();
            // The database singleton is read by reflection, set to null for the test and restored
            // in finally so later tests see it again.
            FieldInfo instance = typeof(ContentDatabase).GetField("s_instance", BindingFlags.NonPublic | BindingFlags.Static);
            object old = instance.GetValue(null);
            try
            {
                instance.SetValue(null, null);
                Input.PressKey(KeyCode.F9);
                EngineLoop.Step();
                Assert.Contains("找不到 DM.ContentDatabase", File.ReadAllText(InventoryPath));
            }
            finally { instance.SetValue(null, old); }
        }
    }
}
