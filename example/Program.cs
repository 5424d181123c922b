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
unit.name = "Knight";
unit.animationMultiplier = 1.5f;
ContentDatabase.Load(new[] { unit });

scene.statsPage.SpawnStats(scene.manager.stats);
scene.manager.LoadUnit(unit);
Console.WriteLine("Stats page rows: " + scene.statsPage.cells.Count + " (native " + scene.manager.stats.Length + ")");
foreach (var cell in scene.statsPage.cells)
    Console.WriteLine("  " + cell.m_NameText.LocaleID + " = " + cell.m_InputField.text);

var step = scene.statsPage.cells[scene.manager.stats.Length + 1];
step.m_InputField.text = "2.5";
step.UpdateValue(false);
EngineLoop.Run(0.5f);
var saved = scene.manager.GetBlueprint();
Console.WriteLine("Typed 2.5 into the step row: blueprint stepMultiplier = " + saved.stepMultiplier
    + ", preview rebuilt " + scene.manager.respawnCount + " time(s)");

scene.saveScreen.OnEnterSaveScreen();
scene.saveScreen.SetCustomCost("-100");
Console.WriteLine("Custom cost -100: saved unit cost reads " + (int)scene.manager.GetBlueprint().GetUnitCost());

Input.PressKey(KeyCode.F9);
EngineLoop.Step();
string export = Path.Combine(Paths.BepInExRootPath, "HiddenStats_weapon_inventory.log");
Console.WriteLine("F9 export: " + (File.Exists(export) ? export : "not written"));
