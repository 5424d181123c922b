/*
 * Builds a text inventory of unit blueprints whose base or weapons carry more than one kind of
 * damage component. Export reaches the content database by reflection and gathers each blueprint's
 * UnitBase, RightWeapon and LeftWeapon objects. Scan maps every component under those objects to a
 * category label, and the labels are collected in one set per blueprint. Blueprints with at least
 * two labels get one line with their readable name and sorted labels, followed by a summary line.
 * Write saves the text as UTF-8 in the BepInEx root folder, and errors end up as text in that file
 * instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using Landfall.TABS;
using UnityEngine;

namespace BrabeRen.TabsHiddenStats
{
    /// <summary>
    /// 临时功能：把词典里所有武器的多伤害方法统计成清单。
    /// 直接读词典里全部蓝图，把每个单位本体与左右武器上挂载的组件逐个统计出来，
    /// 一次就能看到全武器盘点。词典在进游戏时才加载，部署后必须进一次游戏才能用。
    /// </summary>
    internal static class WeaponInventoryExporter
    {
        public static void Export()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("==== 全武器多伤害方法清单 ====");
            sb.AppendLine("生成时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            int blueprintCount = 0;
            int multiBranchCount = 0;
            try
            {
                // The database type is looked up in the same assembly that defines UnitBlueprint.
                Assembly asm = typeof(UnitBlueprint).Assembly;
                Type dbType = asm.GetType("DM.ContentDatabase");
                object db = null;
                if (dbType != null)
                {
                    // Instance is looked up as a static method of any visibility, not as a
                    // property.
                    MethodInfo inst = dbType.GetMethod("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (inst != null) db = inst.Invoke(null, null);
                }
                // When the type, its Instance method or the returned instance is missing, the file
                // is still written with only the header and this note. The early return also skips
                // the summary Diag call at the end.
                if (db == null) { sb.AppendLine("找不到 DM.ContentDatabase 实例（数据库尚未加载？）。"); Write(sb); return; }
                MethodInfo getAll = dbType.GetMethod("GetAllUnitBlueprints", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                System.Collections.IEnumerable list = null;
                // A result that is not an IEnumerable is treated the same as a missing method.
                if (getAll != null) list = getAll.Invoke(db, null) as System.Collections.IEnumerable;
                if (list == null) { sb.AppendLine("GetAllUnitBlueprints 不可用。"); Write(sb); return; }

                foreach (object bp in list)
                {
                    if (bp == null) continue;
                    blueprintCount++;
                    // AddRoot skips nulls and duplicates, so a weapon object shared by both hands
                    // is scanned once.
                    List<GameObject> roots = new List<GameObject>();
                    AddRoot(roots, GetMember(bp, "UnitBase"));
                    AddRoot(roots, GetMember(bp, "RightWeapon"));
                    AddRoot(roots, GetMember(bp, "LeftWeapon"));
                    // Blueprints with none of the three objects still count in blueprintCount but
                    // are never listed.
                    if (roots.Count == 0) continue;

                    HashSet<string> branches = new HashSet<string>();
                    for (int i = 0; i < roots.Count; i++)
                    {
                        WeaponInventoryExporter.Scan(roots[i], branches);
                    }
                    // Example: a weapon with a CollisionWeapon and an Explosion gives {撞击, 溅射} and
                    // is listed. A unit with two ProjectileHit components gives only one label and
                    // is skipped.
                    if (branches.Count < 2) continue;

                    multiBranchCount++;
                    string[] sorted = WeaponInventoryExporter.Sort(branches);
                    sb.AppendLine(BlueprintName(bp) + "  [" + string.Join(", ", sorted) + "]");
                }
                sb.AppendLine("---- 共扫描 " + blueprintCount + " 个蓝图，其中多伤害方法 " + multiBranchCount + " 个 ----");
            }
            catch (Exception e)
            {
                // An exception mid-loop keeps the lines already appended but drops the summary
                // line. The Diag message then reports the counts reached so far.
                sb.AppendLine("导出异常：" + e);
            }
            if (!WeaponInventoryExporter.Write(sb)) return;
            HiddenStatsPlugin.Diag("[清单] 全武器多伤害方法清单已导出，蓝图 " + blueprintCount + " 个，多伤害 " + multiBranchCount + " 个。");
        }

        private static void AddRoot(List<GameObject> roots, object go)
        {
            GameObject g = go as GameObject;
            if (g != null && !roots.Contains(g)) roots.Add(g);
        }

        private static void Scan(GameObject root, HashSet<string> branches)
        {
            if (root == null) return;
            Component[] comps = null;
            try
            {
                // Passing true includes inactive children, so disabled damage parts are counted
                // too.
                comps = root.GetComponentsInChildren<Component>(true);
            }
            catch (Exception)
            {
                return;
            }
            for (int i = 0; i < comps.Length; i++)
            {
                Component c = comps[i];
                if (c == null) continue;
                string typeName = c.GetType().Name;
                // Matching uses the exact short type name, so a subclass with a different name
                // falls through to the field check below.
                switch (typeName)
                {
                    case "CollisionWeapon":
                        branches.Add("撞击");
                        break;
                    case "ProjectileHit":
                    case "ProjectileStickDamage":
                        branches.Add("投射物命中");
                        break;
                    case "DamageTrigger":
                        branches.Add("持续伤害区");
                        break;
                    case "Explosion":
                        branches.Add("溅射");
                        break;
                    case "ParentSpell":
                        branches.Add("法术");
                        break;
                    case "VapireBite":
                        branches.Add("撕咬");
                        break;
                    default:
                        // Any other component that declares a field named like a damage value is
                        // grouped under a single catch-all label.
                        if (WeaponInventoryExporter.HasDamageField(c))
                        {
                            branches.Add("其他伤害");
                        }
                        break;
                }
            }
        }

        private static bool HasDamageField(Component c)
        {
            try
            {
                Type t = c.GetType();
                // Private fields declared on base classes are not returned by this lookup, so only
                // the component's own type and its inherited non-private fields are inspected.
                FieldInfo[] fs = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                for (int i = 0; i < fs.Length; i++)
                {
                    string n = fs[i].Name.ToLowerInvariant();
                    // The comparison is case-insensitive and exact, so "Damage" matches but
                    // "baseDamage" does not.
                    if (n == "damage" || n == "percentdamage" || n == "damagepersecond" || n == "dps") return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// A property is tried before a field of the same name. If the getter throws, the field is
        /// tried, and null is returned when neither yields a value.
        /// </summary>
        private static object GetMember(object obj, string name)
        {
            if (obj == null) return null;
            Type t = obj.GetType();
            PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (p != null) { try { return p.GetValue(obj, null); } catch (Exception) { } }
            FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (f != null) { try { return f.GetValue(obj); } catch (Exception) { } }
            return null;
        }

        private static string BlueprintName(object bp)
        {
            // 优先：蓝图 → DatabaseEntity → 本地化键 → 译好的名称。
            try
            {
                // The entity is read from an Entity member first, then from an m_entity member.
                object ent = GetMember(bp, "Entity");
                if (ent == null) ent = GetMember(bp, "m_entity");
                DatabaseEntity entity = ent as DatabaseEntity;
                if (entity != null)
                {
                    string key = null;
                    try { key = entity.Name; } catch (Exception) { }
                    // A null or empty translation falls through to the prefab-name fallback below.
                    string translated = LocalizedText.Translate(key);
                    if (!string.IsNullOrEmpty(translated)) return StripTags(translated);
                }
            }
            catch (Exception) { }

            GameObject root = GetMember(bp, "UnitBase") as GameObject;
            if (root != null) return StripTags(Clean(root.name));
            return "未命名";
        }

        /// <summary>
        /// Drops everything from each '&lt;' through the next '&gt;', then trims. For example,
        /// "&lt;b&gt;Knight&lt;/b&gt; " becomes "Knight". A stray '&gt;' is dropped on its own.
        /// </summary>
        private static string StripTags(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return raw;
            StringBuilder sb = new StringBuilder();
            bool inTag = false;
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == '<') { inTag = true; continue; }
                if (c == '>') { inTag = false; continue; }
                if (!inTag) sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Example: "Knight_Weapons_Prefab" becomes "Knight Weapons Prefab", and " Weapons" is
        /// found at index 6, giving "Knight". A match at index 0 is not cut because pos must be
        /// above 0.
        /// </summary>
        private static string Clean(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "未命名";
            string s = raw.Replace('_', ' ').Trim();
            int pos = s.IndexOf(" Weapons", StringComparison.OrdinalIgnoreCase);
            if (pos > 0) s = s.Substring(0, pos);
            pos = s.IndexOf(" Prefabs", StringComparison.OrdinalIgnoreCase);
            if (pos > 0) s = s.Substring(0, pos);
            return s;
        }

        private static string[] Sort(HashSet<string> set)
        {
            List<string> list = new List<string>(set);
            // Ordinal sorting keeps the label order the same from run to run.
            list.Sort(StringComparer.Ordinal);
            return list.ToArray();
        }

        private static bool Write(StringBuilder sb)
        {
            try
            {
                // A fixed file name is used, so each export overwrites the previous file. A write
                // failure is logged and returns false.
                string path = Path.Combine(Paths.BepInExRootPath, "HiddenStats_weapon_inventory.log");
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                return true;
            }
            catch (Exception e)
            {
                HiddenStatsPlugin.Diag("[清单] 清单写入失败：" + e.Message);
                return false;
            }
        }
    }
}
