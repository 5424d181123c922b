// Does the loader's part (BepInEx creates the plug-in on a GameObject, Unity steps frames) and
// plays one short unit-editor session through the stand-in game, printing what the plug-in changed.
using System;
using System.IO;
using BepInEx;
using BrabeRen.TabsHiddenStats;
using DM;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

Console.WriteLine("BepInEx root: " + Paths.BepInExRootPath);
new GameObject("BepInEx_Manager").AddComponent<HiddenStatsPlugin>();
EngineLoop.Step();

var scene = UnitEditorScene.Build();
var unit = ScriptableObject.CreateInstance<UnitBlueprint>();
// Sets both the asset name and the database entity name, so either lookup finds "Knight".
unit.name = unit.Entity.Name = "Knight";
unit.animationMultiplier = 1.5f;
unit.RightWeapon = new GameObject("Flail");
unit.RightWeapon.AddComponent<MeleeWeapon>();
unit.RightWeapon.AddComponent<CollisionWeapon>().damage = 80f;
unit.RightWeapon.AddComponent<Explosion>().damage = 30f;
// Load replaces the static database instance, so only this one blueprint is listed from here on.
ContentDatabase.Load(new[] { unit });

// SpawnStats must run before LoadUnit: LoadUnit refreshes the page through uiManager only when one
// is set, and only the cells that already exist are refreshed.
scene.statsPage.SpawnStats(scene.manager.stats);
scene.manager.LoadUnit(unit);
Console.WriteLine("Stats page rows: " + scene.statsPage.cells.Count + " (native " + scene.manager.stats.Length + ")");
foreach (var cell in scene.statsPage.cells)
    Console.WriteLine("  " + cell.m_NameText.LocaleID + " = " + cell.m_InputField.text);

EngineLoop.Step(); // the scroller measures the page on its first frame
Input.mousePosition = Vector3.zero; // the Stats page sits at the centre of the canvas
Input.mouseScrollDelta = new Vector2(0f, -3f);
EngineLoop.Step();
Console.WriteLine("Wheel 3 notches down over the Stats page: rows moved by "
    + ((RectTransform)scene.statsPage.contentParent).anchoredPosition.y);

// Rows past the first stats.Length are not native stats; with three native stats this is index 4,
// the second extra row, which the printed text treats as the step row.
var step = scene.statsPage.cells[scene.manager.stats.Length + 1];
step.m_InputField.text = "2.5";
step.UpdateValue(false);
EngineLoop.Run(0.5f);
// GetBlueprint builds a fresh blueprint from loadedUnit plus the editor's values, so
// stepMultiplier only shows 2.5 if the edit reached loadedUnit.
var saved = scene.manager.GetBlueprint();
Console.WriteLine("Typed 2.5 into the step row: blueprint stepMultiplier = " + saved.stepMultiplier
    + ", preview rebuilt " + scene.manager.respawnCount + " time(s)");

var anim = scene.statsPage.cells[scene.manager.stats.Length];
// Find gives null when no "HiddenStatsReset" child exists, and GetComponent then throws.
anim.transform.Find("HiddenStatsReset").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
EngineLoop.Run(0.5f);
Console.WriteLine("RESET on the animation row: " + anim.m_InputField.text + ", preview rebuilt "
    + scene.manager.respawnCount + " time(s)");

scene.saveScreen.OnEnterSaveScreen();
// ushort.TryParse rejects "-100", so SetCustomCost by itself returns before changing anything.
scene.saveScreen.SetCustomCost("-100");
var savedUnit = scene.manager.GetBlueprint();
Console.WriteLine("Custom cost -100: saved unit cost reads " + (int)savedUnit.GetUnitCost());
scene.infoBar.SetUnitInfo(savedUnit);
Console.WriteLine("Info bar shows the cost as " + scene.infoBar.GetComponentInChildren<TMPro.TextMeshProUGUI>().text
    + " (the game alone would show " + savedUnit.GetUnitCost() + ")");

var sword = new GameObject("Sword").AddComponent<CharacterItem>();
sword.gameObject.AddComponent<MeleeWeapon>();
sword.gameObject.AddComponent<CollisionWeapon>().damage = 120f;
scene.itemCell.Item = sword;
scene.eventSystem.objectsUnderPointer.Add(scene.itemCell.transform.Find("Icon").gameObject);
EngineLoop.Run(0.3f);
Console.WriteLine("Weapon card: " + string.Join(" | ", GUI.Drawn));
scene.eventSystem.objectsUnderPointer.Clear();

Input.PressKey(KeyCode.F9);
EngineLoop.Step();
string export = Path.Combine(Paths.BepInExRootPath, "HiddenStats_weapon_inventory.log");
Console.WriteLine("F9 export " + export + ":");
// ReadAllText throws if the F9 export did not write the file during the single step.
Console.WriteLine(File.ReadAllText(export));

string cfgPath = Path.Combine(Paths.ConfigPath, HiddenStatsPlugin.Guid + ".cfg");
Console.WriteLine("Settings file " + cfgPath + " (" + File.ReadAllLines(cfgPath).Length + " lines), diagnostics in "
    + Path.Combine(Paths.BepInExRootPath, "HiddenStats_diag.log"));
