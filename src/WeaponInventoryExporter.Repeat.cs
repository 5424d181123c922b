/*
 * Writes a text report that lists every unit blueprint using two or more kinds of damage. The
 * content database is reached through reflection, and all unit blueprints are enumerated. Each
 * blueprint's UnitBase, RightWeapon and LeftWeapon objects are read as properties or fields. Scan
 * sorts their components, inactive ones included, into damage categories by type name or by a
 * damage-named field. Blueprints with at least two categories are listed under a localized or
 * cleaned-up name. The report is written to a file in the BepInEx root, including early-exit and
 * error paths.
 */
using System;
using System.Collections;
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
    /// 一次性清单导出：遍历数据库里的全部单位蓝图，
    /// 扫描 UnitBase 与左右武器上的伤害组件，列出含两种以上伤害方式的蓝图，
    /// 写入 BepInEx 根目录下的日志文件。
    /// </summary>
    internal static class WeaponInventoryExporter
    {
        public static void Export()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("==== 全武器多伤害方法清单 ====");
            // Uses the local time of the machine.
            sb.AppendLine("生成时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            // total counts every non-null blueprint, including those with no usable objects. multi
            // counts the lines written.
            int total = 0;
            int multi = 0;
            try
            {
                // 通过反射取 DM.ContentDatabase 实例
                Assembly asm = typeof(UnitBlueprint).Assembly;
                Type dbType = asm.GetType("DM.ContentDatabase");
                object db = null;
                if (dbType != null)
                {
                    // Instance is called as a static method with no arguments, not read as a
                    // property.
                    MethodInfo miInstance = dbType.GetMethod("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    if (miInstance != null) db = miInstance.Invoke(null, null);
                }
                // The report is still written, holding only the header and this message. The
                // summary Diag line is not logged.
                if (db == null)
                {
                    sb.AppendLine("找不到 DM.ContentDatabase 实例（数据库尚未加载？）。");
                    Write(sb);
                    return;
                }

                MethodInfo miGet = dbType.GetMethod("GetAllUnitBlueprints", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                IEnumerable blueprints = null;
                // A result that isn't IEnumerable counts as unavailable.
                if (miGet != null) blueprints = miGet.Invoke(db, null) as IEnumerable;
                if (blueprints == null)
                {
                    sb.AppendLine("GetAllUnitBlueprints 不可用。");
                    Write(sb);
                    return;
                }

                foreach (object bpObj in blueprints)
                {
                    object bp = bpObj;
                    if (bp == null) continue;
                    total++;

                    // 取 UnitBase / RightWeapon / LeftWeapon（属性或字段）
                    object unitBase = GetMember(bp, "UnitBase");
                    object right = GetMember(bp, "RightWeapon");
                    object left = GetMember(bp, "LeftWeapon");

                    List<GameObject> roots = new List<GameObject>();
                    AddRoot(roots, unitBase);
                    AddRoot(roots, right);
                    AddRoot(roots, left);
                    // A blueprint none of whose three slots holds a GameObject is counted in total
                    // but never scanned.
                    if (roots.Count == 0) continue;

                    // Categories from all roots share one set, so duplicates count once. A
                    // CollisionWeapon on the right and an Explosion on the left give {撞击, 溅射},
                    // which is two categories, so the blueprint is listed.
                    HashSet<string> branches = new HashSet<string>();
                    for (int r = 0; r < roots.Count; r++) Scan(roots[r], branches);
                    if (branches.Count < 2) continue;

                    multi++;
                    string[] sorted = Sort(branches);
                    sb.AppendLine(BlueprintName(bp) + "  [" + string.Join(", ", sorted) + "]");
                }

                sb.AppendLine("---- 共扫描 " + total + " 个蓝图，其中多伤害方法 " + multi + " 个 ----");
            }
            catch (Exception ex)
            {
                // Lines already added are kept and the full exception text is appended. The
                // closing summary line is skipped.
                sb.AppendLine("导出异常：" + ex);
            }

            // The Diag summary is logged only after a successful write.
            if (!Write(sb)) return;
            HiddenStatsPlugin.Diag("[清单] 全武器多伤害方法清单已导出，蓝图 " + total + " 个，多伤害 " + multi + " 个。");
        }

        private static void AddRoot(List<GameObject> roots, object go)
        {
            GameObject g = go as GameObject;
            // Skips the same prefab in a second slot, so it is scanned only once.
            if (g != null && !roots.Contains(g)) roots.Add(g);
        }

        private static void Scan(GameObject root, HashSet<string> branches)
        {
            if (root == null) return;
            Component[] cs = null;
            // true includes inactive children. A failure here drops the whole root.
            try { cs = root.GetComponentsInChildren<Component>(true); }
            catch (Exception) { return; }
            for (int i = 0; i < cs.Length; i++)
            {
                Component c = cs[i];
                if (c == null) continue;
                // Matched on the simple type name, so classes with the same name in any namespace
                // fall into the same category.
                string name = c.GetType().Name;
                switch (name)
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
                        // Any other component falls into the catch-all category if it has a
                        // damage-like field.
                        if (HasDamageField(c)) branches.Add("其他伤害");
                        break;
                }
            }
        }

        private static bool HasDamageField(Component c)
        {
            try
            {
                Type t = c.GetType();
                FieldInfo[] fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < fields.Length; i++)
                {
                    // Names must match exactly, ignoring case. "Damage" and "DPS" qualify, while
                    // "baseDamage" doesn't. Private fields declared only in a base class aren't
                    // returned by GetFields.
                    string n = fields[i].Name.ToLowerInvariant();
                    if (n == "damage" || n == "percentdamage" || n == "damagepersecond" || n == "dps") return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        private static object GetMember(object obj, string name)
        {
            if (obj == null) return null;
            Type t = obj.GetType();
            // A property is tried before a field with the same name. A getter that throws falls
            // through to the field lookup.
            PropertyInfo pi = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (pi != null)
            {
                try { return pi.GetValue(obj, null); } catch (Exception) { }
            }
            FieldInfo fi = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (fi != null)
            {
                try { return fi.GetValue(obj); } catch (Exception) { }
            }
            return null;
        }

        private static string BlueprintName(object bp)
        {
            // 优先走 DatabaseEntity.Name → LocalizedText.Translate（拿到本地化显示名）
            try
            {
                // Tries the property name, then the backing-field name.
                object entity = GetMember(bp, "Entity");
                if (entity == null) entity = GetMember(bp, "m_entity");
                DatabaseEntity dbe = entity as DatabaseEntity;
                if (dbe != null)
                {
                    string key = null;
                    try { key = dbe.Name; } catch (Exception) { }
                    string loc = LocalizedText.Translate(key);
                    // An empty translation falls through to the object-name fallback.
                    if (!string.IsNullOrEmpty(loc)) return StripTags(loc);
                }
            }
            catch (Exception) { }

            // 兜底：用 UnitBase 挂的 GameObject 名（内部 ID），然后剥 Unity rich-text 标签
            GameObject go = GetMember(bp, "UnitBase") as GameObject;
            // The object name goes through Clean and then StripTags. Without a UnitBase, the
            // placeholder name is returned.
            if (go != null) return StripTags(Clean(go.name));
            return "未命名";
        }

        private static string StripTags(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return raw;
            StringBuilder sb = new StringBuilder();
            bool inTag = false;
            for (int i = 0; i < raw.Length; i++)
            {
                char ch = raw[i];
                // Everything from '<' through '>' is dropped, so "<b>Knight</b>" becomes "Knight".
                // An unclosed '<' drops the rest of the string.
                if (ch == '<') { inTag = true; continue; }
                if (ch == '>') { inTag = false; continue; }
                if (!inTag) sb.Append(ch);
            }
            return sb.ToString().Trim();
        }

        private static string Clean(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "未命名";
            // 把下划线和 " Weapons" / " Prefabs" 后缀去掉得到可读名（兜底用）
            string n = raw.Replace('_', ' ').Trim();
            int weaponsAt = n.IndexOf(" Weapons", StringComparison.OrdinalIgnoreCase);
            if (weaponsAt > 0) n = n.Substring(0, weaponsAt);
            int prefabsAt = n.IndexOf(" Prefabs", StringComparison.OrdinalIgnoreCase);
            if (prefabsAt > 0) n = n.Substring(0, prefabsAt);
            return n;
        }

        private static string[] Sort(HashSet<string> set)
        {
            List<string> list = new List<string>(set);
            // Ordinal sorting gives the same order on every run, whatever the culture.
            list.Sort(StringComparer.Ordinal);
            return list.ToArray();
        }

        private static bool Write(StringBuilder sb)
        {
            try
            {
                // The same file name is used every time, so each export replaces the previous
                // report.
                string path = Path.Combine(Paths.BepInExRootPath, "HiddenStats_weapon_inventory.log");
                // Encoding.UTF8 writes a byte-order mark. A write failure is logged and returns false.
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                return true;
            }
            catch (Exception e) { HiddenStatsPlugin.Diag("[清单] 清单写入失败：" + e.Message); return false; }
        }
    }
}
