/*
 * Checks that the plug-in's config file and editor UI follow the game language. The first theory
 * finds every bound setting by reflection, forces a save, and checks that the .cfg text holds each
 * key with its value and its description in the active language. The second starts the example
 * project as a separate process on a temp BepInEx root with an edited cfg. The third switches
 * locale on a built editor scene and checks that row labels, the reset label and the weapon card
 * change. The fourth checks that diagnostics go to both the diag log and the console. Locale and
 * config entries are static, so finally blocks put them back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BrabeRen.TabsHiddenStats;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;
using Xunit;

namespace HiddenStats.Tests
{
    public class SettingsLanguageTests
    {
        /// <summary>
        /// A description counts as Chinese if it holds at least one character from the CJK Unified
        /// Ideographs block, U+4E00 to U+9FFF.
        /// </summary>
        private static readonly Regex Cjk = new Regex("[\u4E00-\u9FFF]");

        /// <summary>Switches the game's locale and steps past the plug-in's 0.4 s poll.</summary>
        private static void SetLocale(Localizer.LanguageType lang)
        {
            Localizer.Locale = lang;
            // Half a second is longer than the poll interval, so at least one poll tick falls
            // inside the run and sees the new locale.
            EngineLoop.Run(0.5f);
        }

        /// <summary>
        /// Every static non-public field whose type derives from ConfigEntryBase counts, so a newly
        /// bound setting is checked without editing the loop below, and the count assertion fails
        /// until it is updated.
        /// </summary>
        private static ConfigEntryBase[] Entries() => typeof(HiddenStatsPlugin)
            .GetFields(BindingFlags.Static | BindingFlags.NonPublic)
            .Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType))
            .Select(f => (ConfigEntryBase)f.GetValue(null)).ToArray();

        [Theory]
        [InlineData(Localizer.LanguageType.EN_US, false)]
        [InlineData(Localizer.LanguageType.CH, true)]
        public void EveryBoundSettingIsInTheCfgWithItsValueAndDescriptionInTheCurrentLanguage(Localizer.LanguageType lang, bool chinese)
        {
            Host.Load();
            try
            {
                SetLocale(lang);
                // The next save writes the rewritten descriptions.
                HiddenStatsPlugin.CfgVerbose.Value = true;
                // Two changes in a row trigger the save, and the setting ends up off.
                HiddenStatsPlugin.CfgVerbose.Value = false;
                // Carriage returns are stripped so the pattern's \n line endings also match a file
                // written with CRLF.
                string cfg = File.ReadAllText(Host.CfgPath).Replace("\r", "");
                var entries = Entries();
                Assert.Equal(19, entries.Length);
                foreach (var e in entries)
                {
                    string desc = e.Description.Description;
                    // With English every description must be free of ideographs, and with Chinese
                    // every one must contain some.
                    Assert.Equal(chinese, Cjk.IsMatch(desc));
                    // The invariant culture formats a float as "1.5" and not "1,5", so the pattern
                    // matches whatever the machine's culture is.
                    string value = Convert.ToString(e.BoxedValue, System.Globalization.CultureInfo.InvariantCulture);
                    // The pattern needs the section header, then text with no '[' (so no other
                    // section starts in between), then a "## " line equal to the whole
                    // description, then any number of '#' lines, then "Key = value". For example,
                    // a value of 35 must appear as "ScrollSensitivity = 35". The description must
                    // therefore fit on a single line.
                    Assert.Matches(@"\[" + e.Section + @"\][^\[]*## " + Regex.Escape(desc) + @"\n(#.*\n)*" + e.Key + " = " + Regex.Escape(value) + "\n", cfg);
                }
            }
            finally { SetLocale(Localizer.LanguageType.EN_US); }
        }

        [Fact]
        public void AnEditedCfgIsHonouredOnTheNextStartAndChineseIsForcedOverAnEnglishGame()
        {
            Host.Load();
            // A fresh GUID directory gives the second start its own BepInEx root, away from the
            // host's cfg and from other runs.
            string root = Path.Combine(Path.GetTempPath(), "hiddenstats-next-" + Guid.NewGuid().ToString("N"));
            string cfgPath = Path.Combine(root, "config", HiddenStatsPlugin.Guid + ".cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(cfgPath));
            // Both Replace calls only work if the host's cfg holds exactly these lines; otherwise
            // the file is copied unchanged and the final assertions fail.
            string cfg = File.ReadAllText(Host.CfgPath)
                .Replace("Language = Auto", "Language = Chinese")
                .Replace("ScrollSensitivity = 35", "ScrollSensitivity = 50");
            File.WriteAllText(cfgPath, cfg);

            // A second start: the example, run as the loader would, on the edited BepInEx root.
            string repo = AppContext.BaseDirectory.Substring(0, AppContext.BaseDirectory.IndexOf(Path.Combine("tests", "HiddenStats.Tests")));
            // The repository root is the part of the test binary path before
            // tests/HiddenStats.Tests, and the example project is run from there with dotnet run.
            var psi = new ProcessStartInfo("dotnet", "run --project \"" + Path.Combine(repo, "example") + "\"")
            {
                RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8, UseShellExecute = false,
                WorkingDirectory = root,
            };
            // The test relies on the example reading BEPINEX_ROOT, so that it loads the edited cfg
            // under the temp root.
            psi.Environment["BEPINEX_ROOT"] = root;
            using var p = Process.Start(psi);
            // All output is read before WaitForExit, so the child cannot stall on a full stdout
            // pipe while the test waits.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();

            // The game runs in English (locale 0); the forced language names the hidden rows in Chinese.
            Assert.Contains("动画速度 = 1.5", output);
            // After the second start has written its config, both edits must still be there rather
            // than reset.
            string after = File.ReadAllText(cfgPath);
            Assert.Contains("Language = Chinese", after);
            Assert.Contains("ScrollSensitivity = 50", after);
        }

        [Fact]
        public void SwitchingTheGameLocaleRelabelsRowsResetButtonsAndTheWeaponCard()
        {
            Host.Load();
            var scene = UnitEditorScene.Build();
            scene.statsPage.SpawnStats(scene.manager.stats);
            // The first hidden row comes right after the native stats, at index stats.Length.
            var row = scene.statsPage.cells[scene.manager.stats.Length];
            var label = row.GetComponentInChildren<HiddenStatsResetButton>().GetComponentInChildren<TextMeshProUGUI>();

            // The sword's name is registered in both languages so the card's title can be checked
            // before and after the switch.
            Localizer.AddPhrase(Localizer.LanguageType.EN_US, "WEAPON_SWORD", "Sword");
            Localizer.AddPhrase(Localizer.LanguageType.CH, "WEAPON_SWORD", "长剑");
            var sword = new GameObject("Sword_W").AddComponent<CharacterItem>();
            sword.DisplayName = "WEAPON_SWORD";
            sword.gameObject.AddComponent<MeleeWeapon>();
            var cell = new GameObject("ItemCell", typeof(RectTransform)).AddComponent<UnitEditorItemCell>();
            cell.Item = sword;
            // With the item cell under the pointer, the next step draws the weapon card into
            // GUI.Drawn.
            scene.eventSystem.objectsUnderPointer.Add(cell.gameObject);
            try
            {
                EngineLoop.Step();
                Assert.Equal("Animation Speed", row.m_NameText.LocaleID);
                // The English reset label is stacked one letter per line.
                Assert.Equal("R\nE\nS\nE\nT", label.text);
                Assert.Contains("Name", GUI.Drawn);
                Assert.Contains("Sword", GUI.Drawn);

                SetLocale(Localizer.LanguageType.CH);
                Assert.Equal("动画速度", row.m_NameText.LocaleID);
                // The Chinese description of hidden row 0 is entry 0 of
                // Localization.DescriptionsZh.
                Assert.Equal(Localization.DescriptionsZh[0], row.m_DescriptionText.LocaleID);
                // The name text must use exactly the font object that Localizer.GetCurrentFont(0)
                // returns after the switch.
                Assert.Same(Localizer.GetCurrentFont(0), row.m_NameText.Text.font);
                Assert.Equal("重\n置", label.text);
                Assert.Contains("名称", GUI.Drawn);
                Assert.Contains("长剑", GUI.Drawn);
            }
            finally
            {
                // The pointer is cleared so the card stops drawing and cannot leak strings into
                // later tests.
                scene.eventSystem.objectsUnderPointer.Clear();
                SetLocale(Localizer.LanguageType.EN_US);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DiagWritesTheBepInExRootLogAndTheLogAndVerboseAddsDetail(bool verbose)
        {
            Host.Load();
            string diag = Path.Combine(Host.Root, "HiddenStats_diag.log");
            // The diag log persists between tests, so only the text appended after this offset is
            // examined.
            int before = File.Exists(diag) ? File.ReadAllText(diag).Length : 0;
            var console = Console.Out;
            var log = new StringWriter();
            HiddenStatsPlugin.CfgVerbose.Value = verbose;
            Console.SetOut(log);
            try
            {
                var scene = UnitEditorScene.Build();
                scene.statsPage.SpawnStats(scene.manager.stats);
                scene.manager.EquipNewProp(new GameObject("Hat").AddComponent<CharacterItem>());
                string file = File.ReadAllText(diag).Substring(before);
                // The line is keyed by this page's instance ID, so text left by an earlier test's
                // page cannot satisfy the check.
                string line = "SpawnStats 完成：页面 " + scene.statsPage.GetInstanceID() + "，";
                Assert.Contains(line, file);
                Assert.Contains(line, log.ToString());
                // Assert.Equal on the boolean checks both directions: the verbose-only lines
                // appear when Verbose is on and are absent when it is off.
                Assert.Equal(verbose, file.Contains("[滚动] 装卸钩子"));
                Assert.Equal(verbose, log.ToString().Contains("已设置隐藏行文案"));
            }
            finally
            {
                Console.SetOut(console);
                HiddenStatsPlugin.CfgVerbose.Value = false;
            }
        }
    }
}
