/*
 * Builds a WeaponStatsData summary for a weapon item: a display name, weapon type, attack speed,
 * cooldown, ammo names, burn flags and a list of damage entries. ReadFromItem first gathers root
 * GameObjects from the item and finds every Weapon beneath them, including sub-weapons reached
 * through weaponList. It then feeds each RangeWeapon's projectile and spawned-unit prefabs, and
 * afterwards the item roots, into CollectSubtree. CollectSubtree records known damage components,
 * scans other components by field name through CollectGeneric, and follows spawn references up to
 * depth 3. The entries are then labelled, de-duplicated and logged in that order. Reflection
 * lookups are cached in two static dictionaries, and the last logged signature persists between
 * calls.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using UnityEngine.UI;

namespace BrabeRen.TabsHiddenStats
{
    /// <summary>
    /// Has no instance state; the field caches and s_lastDiagSignature are static and are shared by
    /// every call for as long as the class is loaded.
    /// </summary>
    internal static class WeaponStatsReader
    {
        /// <summary>
        /// Values stored in DamageEntry.Source. FillDisplayNames treats any value other than
        /// SourceMelee or SourceProjectile as a spawned-unit entry.
        /// </summary>
        internal const int SourceMelee = 0;
        internal const int SourceProjectile = 1;
        internal const int SourceSpawnedUnit = 2;
        /// <summary>
        /// Signature of the last snapshot that DumpDiagnostics logged. A new dump is skipped when
        /// its signature equals this, so reading the same weapon twice in a row logs it only once.
        /// </summary>
        private static string s_lastDiagSignature;

        /// <summary>
        /// Looks up an instance field, public or non-public, keyed by "FullName::name". A miss is
        /// cached as null too, so a missing field costs one reflection call per type and name.
        /// Without the DeclaredOnly flag, Type.GetField still does not return private fields
        /// declared on a base class; EnumerateFields reaches those by walking BaseType.
        /// </summary>
        private static System.Reflection.FieldInfo GetField(Type type, string name)
        {
            string key = type.FullName + "::" + name;
            System.Reflection.FieldInfo cached;
            if (s_fieldCache.TryGetValue(key, out cached))
            {
                return cached;
            }
            cached = type.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            // Stores the result even when it is null, so later misses are answered from the cache.
            s_fieldCache[key] = cached;
            return cached;
        }

        /// <summary>
        /// Returns null in three cases: obj is null, the field does not exist on the runtime type,
        /// or GetValue throws. Callers cast the result with "as", so a value of an unexpected type
        /// also ends up as null.
        /// </summary>
        private static object GetFieldValue(object obj, string name)
        {
            if (obj == null)
            {
                return null;
            }
            System.Reflection.FieldInfo field = GetField(obj.GetType(), name);
            if (field == null)
            {
                return null;
            }
            try
            {
                return field.GetValue(obj);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Prefers wrapper.prop and falls back to spawnedProp when prop is null. A null wrapper
        /// returns null, whereas ReadFromItem with a null item returns an empty WeaponStatsData.
        /// </summary>
        public static WeaponStatsData ReadFromWrapper(UnitEditorManager.EquipedWeaponWrapper wrapper, string uiName)
        {
            if (wrapper == null)
            {
                return null;
            }
            Landfall.TABS.CharacterItem item = wrapper.prop;
            if (item == null)
            {
                item = wrapper.spawnedProp;
            }
            return ReadFromItem(item, uiName);
        }

        /// <summary>
        /// Resolves the name in a fixed order: the trimmed uiName, then the translated DisplayName,
        /// then the translated Entity.Name, then the cleaned GameObject name. Each step runs only
        /// while the name is still empty. After that it collects roots and weapons, gathers
        /// projectile and melee damage, and derives the range, ammo and burn fields.
        /// </summary>
        public static WeaponStatsData ReadFromItem(Landfall.TABS.CharacterItem item, string uiName)
        {
            WeaponStatsData data = new WeaponStatsData();
            // With no item, Name is set only when uiName is non-empty. uiName is used here as
            // given, not trimmed, unlike the Normalize call below.
            if (item == null)
            {
                if (!string.IsNullOrEmpty(uiName))
                {
                    data.Name = uiName;
                    data.HasAnyWeapon = false;
                }
                return data;
            }

            // Normalize turns a whitespace-only uiName into null, so that case falls through to
            // the item's own names.
            string name = Normalize(uiName);
            if (string.IsNullOrEmpty(name))
            {
                string rawDisplay = null;
                try
                {
                    // Property getters on game objects are wrapped in try/catch so a throwing
                    // getter only skips this naming step.
                    rawDisplay = item.DisplayName;
                }
                catch (Exception)
                {
                    rawDisplay = null;
                }
                // An empty translation leaves name empty, so the Entity.Name step below still
                // runs.
                name = LocalizedText.Translate(rawDisplay);
            }
            if (string.IsNullOrEmpty(name))
            {
                Landfall.TABS.DatabaseEntity entity = null;
                try
                {
                    entity = item.Entity;
                }
                catch (Exception)
                {
                    entity = null;
                }
                if (entity != null)
                {
                    string rawEntity = null;
                    try
                    {
                        rawEntity = entity.Name;
                    }
                    catch (Exception)
                    {
                        rawEntity = null;
                    }
                    name = LocalizedText.Translate(rawEntity);
                }
            }
            if (string.IsNullOrEmpty(name))
            {
                // CleanInternalName returns "—" for a null or empty name, so name is non-empty
                // after this line.
                name = CleanInternalName(item.gameObject != null ? item.gameObject.name : null);
            }
            // 最后防线：英文模式下绝不落中文名（CleanInternalName 只会给出内部名清洗结果）。
            if (!Localization.IsChinese() && Localization.HasCjk(name))
            {
                // Replaces even a successful translation that contains CJK. The cleaned GameObject
                // name can still contain CJK itself; FillDisplayNames strips any remainder later
                // with DeCjk.
                name = CleanInternalName(item.gameObject != null ? item.gameObject.name : null);
            }
            data.Name = name;

            // Roots are ordered as m_gameObjects entries, then m_extraObjects entries, then the
            // item's own GameObject, with nulls and duplicates skipped. This order decides which
            // Weapon becomes the primary one below.
            List<GameObject> roots = new List<GameObject>();
            // Both fields are read by reflection. If a field is missing or has another type, the
            // "as" cast gives null and that source of roots is skipped.
            GameObject[] rawGo = GetFieldValue(item, "m_gameObjects") as GameObject[];
            if (rawGo != null)
            {
                for (int i = 0; i < rawGo.Length; i++)
                {
                    if (rawGo[i] != null && !roots.Contains(rawGo[i]))
                    {
                        roots.Add(rawGo[i]);
                    }
                }
            }
            List<GameObject> extra = GetFieldValue(item, "m_extraObjects") as List<GameObject>;
            if (extra != null)
            {
                for (int i = 0; i < extra.Count; i++)
                {
                    if (extra[i] != null && !roots.Contains(extra[i]))
                    {
                        roots.Add(extra[i]);
                    }
                }
            }
            if (item.gameObject != null && !roots.Contains(item.gameObject))
            {
                roots.Add(item.gameObject);
            }

            List<Weapon> weapons = new List<Weapon>();
            for (int i = 0; i < roots.Count; i++)
            {
                if (roots[i] == null)
                {
                    continue;
                }
                // The true argument includes inactive children, so disabled weapon parts are also
                // found.
                Weapon[] w = roots[i].GetComponentsInChildren<Weapon>(true);
                for (int j = 0; j < w.Length; j++)
                {
                    if (w[j] != null && !weapons.Contains(w[j]))
                    {
                        weapons.Add(w[j]);
                    }
                }
            }
            // weapons grows while this loop runs, so sub-weapons appended from weaponList are
            // themselves scanned for their own weaponList. The Contains check keeps a cycle such
            // as A→B→A from adding entries forever. Sub-weapon GameObjects join roots so the melee
            // scan covers them, but no new GetComponentsInChildren<Weapon> pass is made over them.
            for (int i = 0; i < weapons.Count; i++)
            {
                Weapon w = weapons[i];
                if (w == null)
                {
                    continue;
                }
                Weapon[] subs = GetFieldValue(w, "weaponList") as Weapon[];
                if (subs == null)
                {
                    continue;
                }
                for (int j = 0; j < subs.Length; j++)
                {
                    Weapon sub = subs[j];
                    if (sub == null)
                    {
                        continue;
                    }
                    if (!weapons.Contains(sub))
                    {
                        weapons.Add(sub);
                    }
                    if (sub.gameObject != null && !roots.Contains(sub.gameObject))
                    {
                        roots.Add(sub.gameObject);
                    }
                }
            }

            // Without any Weapon the result carries only the name. HasAnyWeapon is left at its
            // default and Damages stays empty.
            if (weapons.Count == 0)
            {
                return data;
            }
            data.HasAnyWeapon = true;

            // The first weapon found, following root order, supplies the weapon type, attack speed
            // and cooldown for the whole item.
            Weapon primary = weapons[0];
            data.WeaponTypeName = primary.m_weaponType.ToString();
            data.AttackSpeedMultiplier = primary.attackSpeedM;
            data.CooldownSeconds = primary.internalCooldown;

            bool isRange = false;
            bool zh = Localization.IsChinese();
            List<string> ammoNames = new List<string>();
            for (int i = 0; i < weapons.Count; i++)
            {
                Weapon w = weapons[i];
                if (w == null)
                {
                    continue;
                }
                // A weapon counts as ranged if its isRange flag is set or it is a RangeWeapon. Any
                // single ranged weapon marks the whole item as ranged.
                bool weaponRange = w.isRange;
                if (!weaponRange && w is RangeWeapon)
                {
                    weaponRange = true;
                }
                if (weaponRange)
                {
                    isRange = true;
                }
                RangeWeapon range = w as RangeWeapon;
                if (range != null)
                {
                    // Each RangeWeapon gets fresh seen sets inside CollectProjectileDamages. Two
                    // weapons sharing one projectile prefab therefore add matching entries twice,
                    // and DedupEntries drops the copies later.
                    CollectProjectileDamages(range, data.Damages);
                    string ammo = ReadAmmoName(range);
                    // Ammo names are collected in first-seen order without repeats. For example,
                    // two crossbows firing the same bolt prefab contribute a single name.
                    if (!string.IsNullOrEmpty(ammo) && !ammoNames.Contains(ammo))
                    {
                        ammoNames.Add(ammo);
                    }
                }
            }

            bool hasMeleeHit;
            bool hasTrigger;
            bool outsideSwing;
            // Runs after projectile collection, so Damages holds projectile and spawned-unit
            // entries first and melee entries after them. The melee flags are derived only from
            // SourceMelee entries.
            CollectMeleeDamages(roots, data.Damages, out hasMeleeHit, out hasTrigger, out outsideSwing);

            data.IsRange = isRange;
            if (ammoNames.Count > 0)
            {
                // Several ammo names are joined with the Chinese enumeration comma in Chinese mode
                // and with ", " otherwise, e.g. "Arrow, Fireball".
                data.AmmoName = string.Join(zh ? "、" : ", ", ammoNames.ToArray());
            }
            // BurnMode is 0 when there is no melee damage at all. It is 2 when some MeleeWeapon
            // can deal damage outside its swing or a per-second melee entry exists, and 1
            // otherwise. For example, one blade hit with outsideSwing false and no trigger gives
            // CanBurn true and BurnMode 1.
            data.CanBurn = hasMeleeHit || hasTrigger;
            if (data.CanBurn)
            {
                data.BurnMode = (outsideSwing || hasTrigger) ? 2 : 1;
            }
            else
            {
                data.BurnMode = 0;
            }

            // The order matters. FillDisplayNames numbers entries before DedupEntries drops
            // repeats, so numbering reflects the pre-dedup counts. DumpDiagnostics runs last, so
            // it logs the kept entries together with their labels.
            FillDisplayNames(data);
            DedupEntries(data);
            DumpDiagnostics(data, roots, weapons, item);

            // Note is built after FillDisplayNames, directly in the current language. It is set
            // only when more than one Weapon was found, e.g. a main weapon plus one weaponList
            // sub-weapon gives a count of 2.
            if (weapons.Count > 1)
            {
                data.Note = zh ? "包含 " + weapons.Count + " 件武器" : "Includes " + weapons.Count + " weapons";
            }
            return data;
        }

        /// <summary>
        /// Records damage from known component types anywhere under root, including inactive
        /// children, then lets CollectGeneric scan root's own components. From depth below 3 it
        /// follows spawn references into other prefabs at depth + 1. seen stops a component from
        /// being recorded twice, and visitedGo stops a GameObject from being entered twice as a
        /// root. Both are shared across one collection pass. nameKey is copied into every typed
        /// entry.
        /// </summary>
        private static void CollectSubtree(GameObject root, int source, List<DamageEntry> output, string nameKey, HashSet<object> seen, HashSet<GameObject> visitedGo, int depth)
        {
            // Top-level callers pass depth 0, so at most four levels (0 to 3) are scanned. Any
            // deeper call returns at once.
            if (root == null || depth > 3)
            {
                return;
            }
            // HashSet.Add returns false for a root already entered. This prevents endless
            // recursion when prefabs spawn each other.
            if (!visitedGo.Add(root))
            {
                return;
            }

            CollisionWeapon[] colliders = SafeGetComponents<CollisionWeapon>(root);
            // Ends as the damage of the last positive CollisionWeapon in component order. It is
            // the base that multiplier points below are scaled from.
            float subtreeBaseDamage = 0f;
            for (int i = 0; i < colliders.Length; i++)
            {
                CollisionWeapon cw = colliders[i];
                if (cw == null)
                {
                    continue;
                }
                // Add returning false means another root or call already recorded this component
                // in the same pass.
                if (!seen.Add(cw))
                {
                    continue;
                }
                if (cw.damage > 0f)
                {
                    subtreeBaseDamage = cw.damage;
                    output.Add(new DamageEntry
                    {
                        PartName = ResolvePartName(cw.transform),
                        KeyName = nameKey,
                        Damage = cw.damage,
                        Source = source
                    });
                }
            }

            // With no direct hit damage in this subtree, the base is borrowed from the newest
            // earlier plain entry of the same source. A plain entry has no branch, no multiplier
            // and positive damage. That entry may come from an earlier root in the same pass.
            if (subtreeBaseDamage <= 0f)
            {
                for (int i = output.Count - 1; i >= 0; i--)
                {
                    DamageEntry prev = output[i];
                    if (prev.Source == source && string.IsNullOrEmpty(prev.Branch) && prev.Multiplier == 0f && prev.Damage > 0f)
                    {
                        subtreeBaseDamage = prev.Damage;
                        break;
                    }
                }
            }

            MeleeWeaponMultiplierPoint[] focusPoints = SafeGetComponents<MeleeWeaponMultiplierPoint>(root);
            for (int i = 0; i < focusPoints.Length; i++)
            {
                MeleeWeaponMultiplierPoint mult = focusPoints[i];
                if (mult == null)
                {
                    continue;
                }
                if (!seen.Add(mult))
                {
                    continue;
                }
                float m = ToFloat(GetFieldValue(mult, "multiplier"));
                // A multiplier that is zero or negative is skipped, and so is one within 0.001 of
                // 1, since a 1× point would only repeat the base entry.
                if (m <= 0f || Math.Abs(m - 1f) <= 0.001f)
                {
                    continue;
                }
                // Without a base no focus entry is made. The point is already in seen, so
                // CollectGeneric will not record it either.
                if (subtreeBaseDamage <= 0f)
                {
                    continue;
                }
                // For example, a base of 100 and a multiplier of 2.5 give an entry of 250, with
                // Multiplier stored as 2.5 for the label and dedup key.
                output.Add(new DamageEntry
                {
                    PartName = ResolvePartName(mult.transform),
                    KeyName = nameKey,
                    Branch = "focus",
                    Damage = subtreeBaseDamage * m,
                    Source = source,
                    Multiplier = m
                });
            }

            // The projectiles array is reused further down to follow each ProjectileHit's
            // objectsToSpawn. This includes hits already in seen, because that loop does not check
            // seen.
            ProjectileHit[] projectiles = SafeGetComponents<ProjectileHit>(root);
            for (int i = 0; i < projectiles.Length; i++)
            {
                ProjectileHit ph = projectiles[i];
                if (ph == null || !seen.Add(ph))
                {
                    continue;
                }
                if (ph.damage > 0f)
                {
                    output.Add(new DamageEntry
                    {
                        PartName = ResolvePartName(ph.transform),
                        KeyName = nameKey,
                        Damage = ph.damage,
                        Source = source
                    });
                }
            }

            ProjectileStickDamage[] sticks = SafeGetComponents<ProjectileStickDamage>(root);
            for (int i = 0; i < sticks.Length; i++)
            {
                ProjectileStickDamage s = sticks[i];
                if (s == null || !seen.Add(s))
                {
                    continue;
                }
                if (s.damage > 0f)
                {
                    output.Add(new DamageEntry
                    {
                        PartName = ResolvePartName(s.transform),
                        KeyName = nameKey,
                        Damage = s.damage,
                        Source = source
                    });
                }
            }

            DamageTrigger[] triggers = SafeGetComponents<DamageTrigger>(root);
            for (int i = 0; i < triggers.Length; i++)
            {
                DamageTrigger dt = triggers[i];
                if (dt == null || !seen.Add(dt))
                {
                    continue;
                }
                // Per-second entries also set hasTrigger in CollectMeleeDamages when their source
                // is melee.
                if (dt.damagePerSecond > 0f)
                {
                    output.Add(new DamageEntry
                    {
                        PartName = ResolvePartName(dt.transform),
                        KeyName = nameKey,
                        Branch = "dotzone",
                        Damage = dt.damagePerSecond,
                        Source = source,
                        IsPerSecond = true
                    });
                }
            }

            Explosion[] explosions = SafeGetComponents<Explosion>(root);
            for (int i = 0; i < explosions.Length; i++)
            {
                Explosion ex = explosions[i];
                // Each explosion is recorded once through seen, so CollectGeneric skips it too.
                if (ex == null || !seen.Add(ex))
                {
                    continue;
                }
                if (ex.damage > 0f)
                {
                    output.Add(new DamageEntry
                    {
                        PartName = ResolvePartName(ex.transform),
                        KeyName = nameKey,
                        Branch = "splash",
                        Damage = ex.damage,
                        Source = source
                    });
                }
                // One explosion can yield two splash entries: the flat damage and a separate
                // IsPercent entry for percentDamage.
                if (ex.percentDamage > 0f)
                {
                    output.Add(new DamageEntry
                    {
                        PartName = ResolvePartName(ex.transform),
                        KeyName = nameKey,
                        Branch = "splash",
                        Damage = ex.percentDamage,
                        Source = source,
                        IsPercent = true
                    });
                }
            }

            ParentSpell[] spells = SafeGetComponents<ParentSpell>(root);
            for (int i = 0; i < spells.Length; i++)
            {
                ParentSpell ps = spells[i];
                if (ps == null || !seen.Add(ps))
                {
                    continue;
                }
                if (ps.damage > 0f)
                {
                    output.Add(new DamageEntry
                    {
                        PartName = ResolvePartName(ps.transform),
                        KeyName = nameKey,
                        Branch = "spell",
                        Damage = ps.damage,
                        Source = source
                    });
                }
            }

            VapireBite[] bites = SafeGetComponents<VapireBite>(root);
            for (int i = 0; i < bites.Length; i++)
            {
                VapireBite vb = bites[i];
                if (vb == null || !seen.Add(vb))
                {
                    continue;
                }
                if (vb.damage > 0f)
                {
                    output.Add(new DamageEntry
                    {
                        PartName = ResolvePartName(vb.transform),
                        KeyName = nameKey,
                        Branch = "bite",
                        Damage = vb.damage,
                        Source = source
                    });
                }
            }

            // Receives the same seen set, so components recorded above are skipped there. It
            // inspects only root's own components, not its children.
            CollectGeneric(root, source, output, seen, visitedGo, depth);

            // At depth 3 the generic field scan has already run, but no further spawn references
            // are followed.
            if (depth >= 3)
            {
                return;
            }
            // Each spawn target is scanned as its own subtree at depth + 1 with the same source
            // and nameKey. A null target returns immediately inside CollectSubtree.
            for (int i = 0; i < projectiles.Length; i++)
            {
                if (projectiles[i] == null)
                {
                    continue;
                }
                ObjectToSpawn[] spawns = null;
                try
                {
                    spawns = projectiles[i].objectsToSpawn;
                }
                catch (Exception)
                {
                    spawns = null;
                }
                if (spawns == null)
                {
                    continue;
                }
                for (int j = 0; j < spawns.Length; j++)
                {
                    GameObject target = null;
                    try
                    {
                        target = spawns[j] != null ? spawns[j].objectToSpawn : null;
                    }
                    catch (Exception)
                    {
                        target = null;
                    }
                    CollectSubtree(target, source, output, nameKey, seen, visitedGo, depth + 1);
                }
            }
            MeleeWeaponSpawn[] meleeSpawns = SafeGetComponents<MeleeWeaponSpawn>(root);
            for (int i = 0; i < meleeSpawns.Length; i++)
            {
                MeleeWeaponSpawn s = meleeSpawns[i];
                if (s == null)
                {
                    continue;
                }
                GameObject target = null;
                try
                {
                    target = s.objectToSpawn;
                }
                catch (Exception)
                {
                    target = null;
                }
                CollectSubtree(target, source, output, nameKey, seen, visitedGo, depth + 1);
            }
            // The single objectToSpawn is wrapped in a one-element array so it can use the same
            // loop shape as objectsToSpawn.
            ProjectileHitSpawn[] phSpawns = SafeGetComponents<ProjectileHitSpawn>(root);
            for (int i = 0; i < phSpawns.Length; i++)
            {
                ProjectileHitSpawn s = phSpawns[i];
                if (s == null)
                {
                    continue;
                }
                ObjectToSpawn[] spawns = null;
                try
                {
                    spawns = new ObjectToSpawn[] { s.objectToSpawn };
                }
                catch (Exception)
                {
                    spawns = null;
                }
                if (spawns != null)
                {
                    for (int j = 0; j < spawns.Length; j++)
                    {
                        GameObject target = null;
                        try
                        {
                            target = spawns[j] != null ? spawns[j].objectToSpawn : null;
                        }
                        catch (Exception)
                        {
                            target = null;
                        }
                        CollectSubtree(target, source, output, nameKey, seen, visitedGo, depth + 1);
                    }
                }
            }
            ProjectileHitBalloon[] balloons = SafeGetComponents<ProjectileHitBalloon>(root);
            for (int i = 0; i < balloons.Length; i++)
            {
                ProjectileHitBalloon b = balloons[i];
                if (b == null)
                {
                    continue;
                }
                GameObject target = null;
                try
                {
                    target = b.objectToSpawn;
                }
                catch (Exception)
                {
                    target = null;
                }
                CollectSubtree(target, source, output, nameKey, seen, visitedGo, depth + 1);
            }
            // The shatter's pieceParent is treated as a spawned subtree, so damage on the pieces
            // counts toward this source.
            CollisionShatter[] shatters = SafeGetComponents<CollisionShatter>(root);
            for (int i = 0; i < shatters.Length; i++)
            {
                CollisionShatter s = shatters[i];
                if (s == null)
                {
                    continue;
                }
                GameObject target = null;
                try
                {
                    target = s.pieceParent;
                }
                catch (Exception)
                {
                    target = null;
                }
                CollectSubtree(target, source, output, nameKey, seen, visitedGo, depth + 1);
            }
            if (depth < 3)
            {
                Component[] anyComps = null;
                try
                {
                    // Components are matched by their simple type name "SpawnObject" rather than
                    // by a compiled type. objectToSpawn is read through reflection, so a missing
                    // field just gives a null target.
                    anyComps = root.GetComponentsInChildren<Component>(true);
                }
                catch (Exception)
                {
                    anyComps = null;
                }
                if (anyComps != null)
                {
                    for (int i = 0; i < anyComps.Length; i++)
                    {
                        Component comp = anyComps[i];
                        if (comp == null)
                        {
                            continue;
                        }
                        Type ct = comp.GetType();
                        if (ct == null || ct.Name != "SpawnObject")
                        {
                            continue;
                        }
                        GameObject target = GetFieldValue(comp, "objectToSpawn") as GameObject;
                        CollectSubtree(target, source, output, nameKey, seen, visitedGo, depth + 1);
                    }
                }
            }
        }

        /// <summary>
        /// Collects the instance fields of type and of every base class up to object, leaving out
        /// static and const fields. Walking BaseType is what exposes private fields declared on
        /// base classes. The array is cached per Type.
        /// </summary>
        private static System.Reflection.FieldInfo[] EnumerateFields(Type type)
        {
            System.Reflection.FieldInfo[] cached;
            if (s_fieldListCache.TryGetValue(type, out cached))
            {
                return cached;
            }
            List<System.Reflection.FieldInfo> list = new List<System.Reflection.FieldInfo>();
            System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            Type cur = type;
            while (cur != null && cur != typeof(object))
            {
                System.Reflection.FieldInfo[] fields = cur.GetFields(flags);
                for (int i = 0; i < fields.Length; i++)
                {
                    if (fields[i] == null || fields[i].IsStatic || fields[i].IsLiteral)
                    {
                        continue;
                    }
                    list.Add(fields[i]);
                }
                cur = cur.BaseType;
            }
            cached = list.ToArray();
            s_fieldListCache[type] = cached;
            return cached;
        }

        /// <summary>
        /// Returns null for a null field, a null object or a GetValue failure. CollectGeneric skips
        /// nulls and ToFloat turns them into 0.
        /// </summary>
        private static object TryGetFieldValue(System.Reflection.FieldInfo fi, object obj)
        {
            if (fi == null || obj == null)
            {
                return null;
            }
            try
            {
                return fi.GetValue(obj);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Unboxes float, double, int, long, decimal, short and byte to float. Anything else,
        /// including null, bool, uint and strings, gives 0. Values of long and decimal can lose
        /// precision in the conversion.
        /// </summary>
        private static float ToFloat(object v)
        {
            if (v == null)
            {
                return 0f;
            }
            try
            {
                if (v is float)
                {
                    return (float)v;
                }
                if (v is double)
                {
                    return (float)(double)v;
                }
                if (v is int)
                {
                    return (int)v;
                }
                if (v is long)
                {
                    return (long)v;
                }
                if (v is decimal)
                {
                    return (float)(decimal)v;
                }
                if (v is short)
                {
                    return (short)v;
                }
                if (v is byte)
                {
                    return (byte)v;
                }
            }
            catch (Exception)
            {
            }
            return 0f;
        }

        /// <summary>
        /// Lower-cases the name and rejects it when it contains any substring from the forbidden
        /// list. It then accepts only exact matches from the allowed set. For example,
        /// "damageMultiplier" fails on "multiplier", "percentDamage" passes as "percentdamage", and
        /// "baseDamage" fails because it is not an exact match.
        /// </summary>
        private static bool IsDamageFieldName(string n)
        {
            if (string.IsNullOrEmpty(n))
            {
                return false;
            }
            string l = n.ToLowerInvariant();
            string[] forbidden = new string[] { "multiplier", "selfdamage", "teamdamage", "impact", "enemymass", "masspow", "cooldown", "threshold", "dealt", "taken", "perlevel", "force", "armor", "shake", "knockback", "velocity", "radius", "range", "mass", "cap" };
            for (int i = 0; i < forbidden.Length; i++)
            {
                if (l.Contains(forbidden[i]))
                {
                    return false;
                }
            }
            return l == "damage" || l == "percentdamage" || l == "damagepersecond" || l == "damageperstack" || l == "dps" || l == "hurt" || l == "damagevalue" || l == "damageamount";
        }

        /// <summary>
        /// Checks substrings of the lower-cased type name in a fixed order, and the first hit wins.
        /// For example, "FireExplosionTrigger" gives "splash", not "dotzone", because "explosion"
        /// is tested first. No match gives null, which FillDisplayNames treats as having no branch.
        /// </summary>
        private static string GuessBranch(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }
            string l = typeName.ToLowerInvariant();
            if (l.Contains("explosion"))
            {
                return "splash";
            }
            if (l.Contains("spell"))
            {
                return "spell";
            }
            if (l.Contains("bite") || l.Contains("vampire"))
            {
                return "bite";
            }
            if (l.Contains("trigger") || l.Contains("area") || l.Contains("zone") || l.Contains("aura"))
            {
                return "dotzone";
            }
            if (l.Contains("damageovertime") || l.Contains("dot"))
            {
                return "dot";
            }
            if (l.Contains("assass"))
            {
                return "assass";
            }
            if (l.Contains("stun"))
            {
                return "stun";
            }
            return null;
        }

        /// <summary>
        /// For each component on root itself, and only at depth below 3, it follows spawn-like
        /// fields found by name. It then records at most one damage-like field per component not
        /// yet in seen. Subtrees reached from here get a null nameKey, and entries made here carry
        /// no KeyName, so their labels fall back to AmmoName, part names or numbering.
        /// </summary>
        private static void CollectGeneric(GameObject root, int source, List<DamageEntry> output, HashSet<object> seen, HashSet<GameObject> visitedGo, int depth)
        {
            if (root == null)
            {
                return;
            }
            Component[] comps;
            try
            {
                comps = root.GetComponents<Component>();
            }
            catch (Exception)
            {
                return;
            }
            for (int i = 0; i < comps.Length; i++)
            {
                Component c = comps[i];
                if (c == null)
                {
                    continue;
                }
                Type ct = c.GetType();
                if (ct == null || ct == typeof(Transform) || ct == typeof(RectTransform) || ct == typeof(GameObject))
                {
                    continue;
                }
                System.Reflection.FieldInfo[] fields;
                try
                {
                    fields = EnumerateFields(ct);
                }
                catch (Exception)
                {
                    continue;
                }
                if (depth < 3)
                {
                    // A RangeWeapon's own spawn fields are skipped because
                    // CollectProjectileDamages already scans them under the projectile and
                    // spawned-unit sources. Following them here would record the same prefabs
                    // again under the caller's source, such as SourceMelee.
                    bool isRangeComp = c is RangeWeapon;
                    for (int j = 0; j < fields.Length; j++)
                    {
                        string fn = fields[j].Name;
                        object fv = TryGetFieldValue(fields[j], c);
                        if (fv == null)
                        {
                            continue;
                        }
                        if (isRangeComp && (fn == "objectToSpawn" || fn == "unitToSpawn"))
                        {
                            continue;
                        }
                        // These fields may hold a GameObject or an ObjectToSpawn wrapper, so both
                        // forms are unwrapped before recursing.
                        if (fn == "objectToSpawn" || fn == "pieceParent" || fn == "objectToSpawns" || fn == "objectToSpawnAsChild")
                        {
                            GameObject go = fv as GameObject;
                            if (go != null)
                            {
                                CollectSubtree(go, source, output, null, seen, visitedGo, depth + 1);
                            }
                            else
                            {
                                ObjectToSpawn ots = fv as ObjectToSpawn;
                                if (ots != null)
                                {
                                    CollectSubtree(ots.objectToSpawn, source, output, null, seen, visitedGo, depth + 1);
                                }
                            }
                        }
                        else if (fn == "objectsToSpawn")
                        {
                            ObjectToSpawn[] arr = fv as ObjectToSpawn[];
                            if (arr != null)
                            {
                                for (int k = 0; k < arr.Length; k++)
                                {
                                    GameObject target = arr[k] != null ? arr[k].objectToSpawn : null;
                                    CollectSubtree(target, source, output, null, seen, visitedGo, depth + 1);
                                }
                            }
                        }
                        else if (fn == "EffectPrefab")
                        {
                            // EffectPrefab can be a Component or a GameObject. Any other type ends
                            // as null, which CollectSubtree ignores.
                            Component asComp = fv as Component;
                            GameObject go = asComp != null ? asComp.gameObject : fv as GameObject;
                            CollectSubtree(go, source, output, null, seen, visitedGo, depth + 1);
                        }
                    }
                }

                // Components already recorded by the typed scans in CollectSubtree are skipped.
                // This keeps a CollisionWeapon's damage field from being counted a second time.
                if (seen.Contains(c))
                {
                    continue;
                }
                for (int j = 0; j < fields.Length; j++)
                {
                    string fn = fields[j].Name;
                    if (!IsDamageFieldName(fn))
                    {
                        continue;
                    }
                    // Non-numeric or non-positive values are skipped, so a zeroed damage field
                    // adds nothing.
                    float v = ToFloat(TryGetFieldValue(fields[j], c));
                    if (v <= 0f)
                    {
                        continue;
                    }
                    string lower = fn.ToLowerInvariant();
                    // IsPercent and IsPerSecond come from the field name. For example,
                    // "damagePerSecond" sets IsPerSecond, and "dps" sets it as well.
                    output.Add(new DamageEntry
                    {
                        PartName = ResolvePartName(c.transform),
                        Damage = v,
                        Source = source,
                        Branch = GuessBranch(ct.Name),
                        IsPercent = lower.Contains("percent"),
                        IsPerSecond = lower.Contains("second") || lower.Contains("dps")
                    });
                    // The component joins seen, and break stops after the first qualifying field
                    // in EnumerateFields order. A component holding both "damage" and
                    // "percentDamage" therefore contributes only one of them.
                    seen.Add(c);
                    break;
                }
            }
        }

        /// <summary>
        /// All roots share one seen set and one visited set, so a component reachable from two
        /// roots is recorded once. The hit and trigger flags are read afterwards from every
        /// SourceMelee entry in output, including entries made by earlier roots.
        /// </summary>
        private static void CollectMeleeDamages(List<GameObject> roots, List<DamageEntry> output, out bool hasMeleeHit, out bool hasTrigger, out bool outsideSwing)
        {
            hasMeleeHit = false;
            hasTrigger = false;
            outsideSwing = false;
            HashSet<object> seen = new HashSet<object>();
            HashSet<GameObject> visited = new HashSet<GameObject>();
            HashSet<MeleeWeapon> metWeapons = new HashSet<MeleeWeapon>();
            for (int i = 0; i < roots.Count; i++)
            {
                GameObject root = roots[i];
                if (root == null)
                {
                    continue;
                }
                CollectSubtree(root, SourceMelee, output, null, seen, visited, 0);
                MeleeWeapon[] melees = SafeGetComponents<MeleeWeapon>(root);
                for (int j = 0; j < melees.Length; j++)
                {
                    MeleeWeapon mw = melees[j];
                    if (mw == null)
                    {
                        continue;
                    }
                    // A MeleeWeapon reached again through another root is skipped, since its flag
                    // has already been read.
                    if (!metWeapons.Add(mw))
                    {
                        continue;
                    }
                    try
                    {
                        // Any single MeleeWeapon with this flag set makes outsideSwing true for
                        // the whole item.
                        if (mw.canDealDamageOutSideOfSwing)
                        {
                            outsideSwing = true;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // output also holds earlier projectile entries, which the Source check leaves out. A
            // per-second melee entry sets hasTrigger. Any other melee entry sets hasMeleeHit,
            // including focus, splash and percent entries.
            for (int i = 0; i < output.Count; i++)
            {
                DamageEntry e = output[i];
                if (e.Source != SourceMelee)
                {
                    continue;
                }
                if (e.IsPerSecond)
                {
                    hasTrigger = true;
                }
                else
                {
                    hasMeleeHit = true;
                }
            }
        }

        /// <summary>
        /// The projectile prefab and the spawned unit's base, right weapon and left weapon share
        /// one seen set and one visited set. A prefab appearing in both is recorded once, under
        /// whichever source reaches it first. An exception stops the remaining scans, but entries
        /// already added stay in output.
        /// </summary>
        private static void CollectProjectileDamages(RangeWeapon range, List<DamageEntry> output)
        {
            try
            {
                HashSet<object> seen = new HashSet<object>();
                HashSet<GameObject> visited = new HashSet<GameObject>();
                GameObject projGo = range.ObjectToSpawn;
                if (projGo != null)
                {
                    // The raw entity key travels in every projectile entry's KeyName.
                    // FillDisplayNames translates it into the label.
                    string projKey = ReadEntityKey(projGo);
                    CollectSubtree(projGo, SourceProjectile, output, projKey, seen, visited, 0);
                }
                Landfall.TABS.UnitBlueprint unitBp = range.unitToSpawn;
                if (unitBp != null)
                {
                    string spawnKey = ReadBlueprintKey(unitBp);
                    // Each blueprint part is scanned as its own depth-0 root. A null part returns
                    // immediately in CollectSubtree.
                    CollectSubtree(unitBp.UnitBase, SourceSpawnedUnit, output, spawnKey, seen, visited, 0);
                    CollectSubtree(unitBp.RightWeapon, SourceSpawnedUnit, output, spawnKey, seen, visited, 0);
                    CollectSubtree(unitBp.LeftWeapon, SourceSpawnedUnit, output, spawnKey, seen, visited, 0);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Prefers the projectile prefab's name and uses the unit blueprint only when there is no
        /// projectile. Returns null when neither exists or reading throws.
        /// </summary>
        private static string ReadAmmoName(RangeWeapon range)
        {
            try
            {
                GameObject go = range.ObjectToSpawn;
                if (go != null)
                {
                    return NameFromGameObject(go);
                }
                Landfall.TABS.UnitBlueprint bp = range.unitToSpawn;
                if (bp != null)
                {
                    return NameFromBlueprint(bp);
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Returns a raw key, not a translated one. It takes the first non-empty Entity.Name from
        /// ProjectileEntity components, otherwise a CharacterItem's DisplayName, otherwise that
        /// item's Entity.Name. It returns null when none of these is found.
        /// </summary>
        private static string ReadEntityKey(GameObject go)
        {
            if (go == null)
            {
                return null;
            }
            Landfall.TABS.ProjectileEntity[] ents = SafeGetComponents<Landfall.TABS.ProjectileEntity>(go);
            for (int i = 0; i < ents.Length; i++)
            {
                if (ents[i] == null)
                {
                    continue;
                }
                Landfall.TABS.DatabaseEntity e = null;
                try
                {
                    e = ents[i].Entity;
                }
                catch (Exception)
                {
                    e = null;
                }
                if (e != null)
                {
                    string raw = SafeName(e);
                    if (!string.IsNullOrEmpty(raw))
                    {
                        return raw;
                    }
                }
            }
            Landfall.TABS.CharacterItem[] items = SafeGetComponents<Landfall.TABS.CharacterItem>(go);
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] == null)
                {
                    continue;
                }
                string name = null;
                try
                {
                    name = items[i].DisplayName;
                }
                catch (Exception)
                {
                    name = null;
                }
                if (!string.IsNullOrEmpty(name))
                {
                    return name;
                }
                Landfall.TABS.DatabaseEntity ent = null;
                try
                {
                    ent = items[i].Entity;
                }
                catch (Exception)
                {
                    ent = null;
                }
                if (ent != null)
                {
                    name = SafeName(ent);
                    if (!string.IsNullOrEmpty(name))
                    {
                        return name;
                    }
                }
            }
            return null;
        }

        private static string ReadBlueprintKey(Landfall.TABS.UnitBlueprint bp)
        {
            if (bp == null)
            {
                return null;
            }
            // The blueprint's entity is read from the m_entity field by reflection. A missing
            // field yields null, and SafeName then returns null.
            Landfall.TABS.DatabaseEntity ent = GetFieldValue(bp, "m_entity") as Landfall.TABS.DatabaseEntity;
            return SafeName(ent);
        }

        /// <summary>
        /// Wraps Entity.Name so a throwing getter gives null instead of aborting the caller.
        /// </summary>
        private static string SafeName(Landfall.TABS.DatabaseEntity entity)
        {
            if (entity == null)
            {
                return null;
            }
            try
            {
                return entity.Name;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// For a non-null go the result is never null: with no translation, CleanInternalName
        /// supplies a cleaned name, or "—" when the name is empty.
        /// </summary>
        private static string NameFromGameObject(GameObject go)
        {
            if (go == null)
            {
                return null;
            }
            string raw = ReadEntityKey(go);
            string display = LocalizedText.Translate(raw);
            if (!string.IsNullOrEmpty(display))
            {
                return display;
            }
            // 没有本地化条目时只给「清洗后的内部名」，绝不把原始 Entity.Name（英文）当成显示名 ——
            // 否则中文模式下会出现 "Arbalest" / "Arrow" 这种英文名。
            return CleanInternalName(go.name);
        }

        /// <summary>
        /// Returns the translated entity name, else the cleaned UnitBase name. It returns null only
        /// when both are unavailable.
        /// </summary>
        private static string NameFromBlueprint(Landfall.TABS.UnitBlueprint bp)
        {
            string raw = ReadBlueprintKey(bp);
            string display = LocalizedText.Translate(raw);
            if (!string.IsNullOrEmpty(display))
            {
                return display;
            }
            if (bp.UnitBase != null)
            {
                return CleanInternalName(bp.UnitBase.name);
            }
            return null;
        }

        /// <summary>
        /// Includes root's own components and inactive children. A null or destroyed root throws
        /// inside the try and yields an empty array, so callers can loop without null checks.
        /// </summary>
        private static T[] SafeGetComponents<T>(GameObject root) where T : Component
        {
            try
            {
                return root.GetComponentsInChildren<T>(true);
            }
            catch (Exception)
            {
                return new T[0];
            }
        }

        /// <summary>
        /// The signature combines name, entry count, language and each entry's source, branch and
        /// damage rounded to two decimals. Changing language, or switching to a weapon with a
        /// different signature, triggers a fresh dump. Alternating between two weapons therefore
        /// logs on every switch. Any exception discards the dump silently.
        /// </summary>
        private static void DumpDiagnostics(WeaponStatsData data, List<GameObject> roots, List<Weapon> weapons, Landfall.TABS.CharacterItem item)
        {
            try
            {
                System.Text.StringBuilder sigBuilder = new System.Text.StringBuilder();
                sigBuilder.Append(data.Name).Append('|').Append(data.Damages.Count);
                sigBuilder.Append('|').Append(Localization.IsChinese() ? "zh" : "en");
                for (int i = 0; i < data.Damages.Count; i++)
                {
                    DamageEntry de = data.Damages[i];
                    // A null Branch appends nothing, so a plain entry contributes only its source
                    // digit and damage, e.g. "|050".
                    sigBuilder.Append('|').Append(de.Source).Append(de.Branch).Append(de.Damage.ToString("0.##"));
                }
                string sig = sigBuilder.ToString();
                if (sig == s_lastDiagSignature)
                {
                    return;
                }
                s_lastDiagSignature = sig;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine("==== 武器快照：" + data.Name + " ====");
                sb.AppendLine("lang=" + Localization.ModeName() + " zh=" + Localization.IsChinese() + " locale=" + Localization.Locale() + " lastGood=" + Localization.LastGoodLocale());
                sb.AppendLine("roots=" + roots.Count + " weapons=" + weapons.Count);
                // Counts across the whole unit tree are logged next to the per-root counts below.
                // The comparison shows whether damage components sit outside the roots that were
                // scanned.
                if (item != null && item.transform != null)
                {
                    Transform unitRoot = null;
                    try
                    {
                        unitRoot = item.transform.root;
                    }
                    catch (Exception)
                    {
                        unitRoot = null;
                    }
                    if (unitRoot != null)
                    {
                        int subCW = 0, subPH = 0, subDT = 0, subEX = 0;
                        try
                        {
                            subCW = unitRoot.GetComponentsInChildren<CollisionWeapon>(true).Length;
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            subPH = unitRoot.GetComponentsInChildren<ProjectileHit>(true).Length;
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            subDT = unitRoot.GetComponentsInChildren<DamageTrigger>(true).Length;
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            subEX = unitRoot.GetComponentsInChildren<Explosion>(true).Length;
                        }
                        catch (Exception)
                        {
                        }
                        sb.AppendLine("  整棵单位树 root=" + unitRoot.name + " | CW=" + subCW + " PH=" + subPH + " DT=" + subDT + " EX=" + subEX);
                    }
                }
                for (int i = 0; i < roots.Count; i++)
                {
                    GameObject r = roots[i];
                    if (r == null)
                    {
                        continue;
                    }
                    int collisionCount = SafeGetComponents<CollisionWeapon>(r).Length;
                    int projectileHitCount = SafeGetComponents<ProjectileHit>(r).Length;
                    int stickCount = SafeGetComponents<ProjectileStickDamage>(r).Length;
                    int triggerCount = SafeGetComponents<DamageTrigger>(r).Length;
                    int explosionCount = SafeGetComponents<Explosion>(r).Length;
                    int spellCount = SafeGetComponents<ParentSpell>(r).Length;
                    int biteCount = SafeGetComponents<VapireBite>(r).Length;
                    sb.AppendLine("  root[" + i + "] " + r.name + " | CW=" + collisionCount + " PH=" + projectileHitCount + " PS=" + stickCount + " DT=" + triggerCount + " EX=" + explosionCount + " SP=" + spellCount + " VB=" + biteCount);
                    // Starts the indented tree at depth 2, which is four spaces, beneath this
                    // root's summary line.
                    WalkHierarchy(r.transform, 2, sb);
                }
                DumpSpawnTargets(roots, sb);
                sb.AppendLine("  伤害条目 " + data.Damages.Count + " 条：");
                for (int i = 0; i < data.Damages.Count; i++)
                {
                    DamageEntry e = data.Damages[i];
                    // Each line reads like "[src0] focus | Blade = 250 ×2.5 (part=Blade)", with
                    // "/s" and "%" appended for per-second and percent entries.
                    sb.AppendLine("    [src" + e.Source + "] " + (e.Branch ?? "") + " | " + e.DisplayText + " = " + e.Damage.ToString("0.##")
                        + (e.IsPerSecond ? "/s" : "") + (e.IsPercent ? "%" : "") + (e.Multiplier > 0f ? " ×" + e.Multiplier.ToString("0.##") : "") + " (part=" + e.PartName + ")");
                }
                // The finished text goes to HiddenStatsPlugin.Diag in one call.
                HiddenStatsPlugin.Diag(sb.ToString());
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Recursively writes one line per transform, with every child and no depth limit. Each
        /// line holds the component type names and inline damage values for CollisionWeapon,
        /// ProjectileHit, DamageTrigger and Explosion. Indentation is two spaces per depth level.
        /// </summary>
        private static void WalkHierarchy(Transform t, int depth, System.Text.StringBuilder sb)
        {
            if (t == null)
            {
                return;
            }
            string indent = new string(' ', depth * 2);
            List<string> brief = new List<string>();
            string extra = "";
            Component[] comps = null;
            try
            {
                comps = t.GetComponents<Component>();
            }
            catch (Exception)
            {
                comps = null;
            }
            if (comps != null)
            {
                for (int i = 0; i < comps.Length; i++)
                {
                    Component c = comps[i];
                    if (c == null)
                    {
                        continue;
                    }
                    string nm = c.GetType().Name;
                    if (nm == "Transform" || nm == "RectTransform")
                    {
                        continue;
                    }
                    brief.Add(nm);
                    CollisionWeapon asCw = c as CollisionWeapon;
                    if (asCw != null)
                    {
                        extra += " [CW dmg=" + asCw.damage.ToString("0.##") + "]";
                        continue;
                    }
                    ProjectileHit asPh = c as ProjectileHit;
                    if (asPh != null)
                    {
                        extra += " [PH dmg=" + asPh.damage.ToString("0.##") + "]";
                        continue;
                    }
                    DamageTrigger asDt = c as DamageTrigger;
                    if (asDt != null)
                    {
                        extra += " [DT dps=" + asDt.damagePerSecond.ToString("0.##") + "]";
                        continue;
                    }
                    Explosion asEx = c as Explosion;
                    if (asEx != null)
                    {
                        extra += " [EX dmg=" + asEx.damage.ToString("0.##") + " pct=" + asEx.percentDamage.ToString("0.##") + "]";
                        continue;
                    }
                }
            }
            sb.AppendLine(indent + t.name + (brief.Count > 0 ? " [" + string.Join(",", brief.ToArray()) + "]" : "") + extra);
            for (int i = 0; i < t.childCount; i++)
            {
                WalkHierarchy(t.GetChild(i), depth + 1, sb);
            }
        }

        private static void DumpSpawnTargets(List<GameObject> roots, System.Text.StringBuilder sb)
        {
            try
            {
                // Resolves SpawnObject by exact full name in the assembly that defines
                // CollisionWeapon, so only a type in the global namespace matches. If it is
                // absent, the section is left out.
                Type spawnObjType = typeof(CollisionWeapon).Assembly.GetType("SpawnObject");
                if (spawnObjType == null)
                {
                    return;
                }
                for (int i = 0; i < roots.Count; i++)
                {
                    GameObject r = roots[i];
                    if (r == null)
                    {
                        continue;
                    }
                    MonoBehaviour[] mbs;
                    try
                    {
                        mbs = r.GetComponentsInChildren<MonoBehaviour>(true);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    for (int j = 0; j < mbs.Length; j++)
                    {
                        Component c = mbs[j];
                        if (c == null || !spawnObjType.IsInstanceOfType(c))
                        {
                            continue;
                        }
                        GameObject target = GetFieldValue(c, "objectToSpawn") as GameObject;
                        sb.AppendLine("  [SpawnObject] objectToSpawn=" + (target != null ? target.name : "<null>"));
                        if (target != null)
                        {
                            WalkHierarchy(target.transform, 3, sb);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the section with its message, while the rest of the snapshot
                // is still logged.
                sb.AppendLine("  DumpSpawnTargets 异常：" + ex.Message);
            }
        }

        /// <summary>
        /// Joins the names from the scene root down to t with "/", e.g.
        /// "Unit/RightHand/Sword/Blade". A null transform gives "?".
        /// </summary>
        private static string PathOf(Transform t)
        {
            if (t == null)
            {
                return "?";
            }
            List<string> segs = new List<string>();
            Transform cur = t;
            while (cur != null)
            {
                segs.Insert(0, cur.name);
                cur = cur.parent;
            }
            return string.Join("/", segs.ToArray());
        }

        /// <summary>
        /// Uses the parent's name when the transform's own name is empty or contains
        /// "CollisionWeapon" or "Projectile", ignoring case. For example, a child named
        /// "CollisionWeapon" under "Blade" reports "Blade". t must not be null.
        /// </summary>
        private static string ResolvePartName(Transform t)
        {
            string n = t.name;
            if (string.IsNullOrEmpty(n) || n.IndexOf("CollisionWeapon", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("Projectile", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (t.parent != null)
                {
                    n = t.parent.name;
                }
            }
            return n;
        }

        /// <summary>
        /// First counts entries per source so that a lone entry gets an unnumbered label, while
        /// several entries get a 1-based index within their source. Each source then tries its own
        /// chain of label candidates, and the first non-empty one wins. For example, two melee hits
        /// with no branch and unknown part names become T("impact") followed by " 1" and " 2".
        /// </summary>
        private static void FillDisplayNames(WeaponStatsData data)
        {
            int meleeCount = 0, projCount = 0, spawnCount = 0;
            for (int i = 0; i < data.Damages.Count; i++)
            {
                if (data.Damages[i].Source == SourceMelee)
                {
                    meleeCount++;
                }
                else if (data.Damages[i].Source == SourceProjectile)
                {
                    projCount++;
                }
                else
                {
                    spawnCount++;
                }
            }
            int mi = 0, pi = 0, si = 0;
            bool zh = Localization.IsChinese();
            for (int i = 0; i < data.Damages.Count; i++)
            {
                DamageEntry e = data.Damages[i];
                // 分支词优先。
                string label = string.IsNullOrEmpty(e.Branch) ? null : Localization.T(e.Branch);
                // For melee entries the order is branch word, then part label, then a numbered
                // fallback. KeyName is not consulted for melee.
                if (e.Source == SourceMelee)
                {
                    mi++;
                    if (string.IsNullOrEmpty(label))
                    {
                        label = PartLabel(e.PartName, zh);
                    }
                    if (string.IsNullOrEmpty(label))
                    {
                        if (e.IsPerSecond)
                        {
                            label = meleeCount == 1 ? Localization.T("dotzone") : Localization.T("dotzone") + " " + mi;
                        }
                        else
                        {
                            // A single plain melee entry takes the weapon's own name as its label.
                            label = meleeCount == 1 ? data.Name : Localization.T("impact") + " " + mi;
                        }
                    }
                }
                else if (e.Source == SourceProjectile)
                {
                    pi++;
                    if (string.IsNullOrEmpty(label))
                    {
                        // Projectile entries try the translated entity key, then the shared
                        // AmmoName, then the part label, then numbering. Every projectile entry
                        // without a key can therefore show the same ammo label.
                        label = LocalizedText.Translate(e.KeyName);
                    }
                    if (string.IsNullOrEmpty(label))
                    {
                        label = data.AmmoName;
                    }
                    if (string.IsNullOrEmpty(label))
                    {
                        label = PartLabel(e.PartName, zh);
                    }
                    if (string.IsNullOrEmpty(label))
                    {
                        label = projCount == 1 ? Localization.T("projectile") : Localization.T("projectile") + " " + pi;
                    }
                }
                else
                {
                    si++;
                    if (string.IsNullOrEmpty(label))
                    {
                        // Spawned-unit entries skip AmmoName and go from the translated blueprint
                        // key straight to the part label and then numbering.
                        label = LocalizedText.Translate(e.KeyName);
                    }
                    if (string.IsNullOrEmpty(label))
                    {
                        label = PartLabel(e.PartName, zh);
                    }
                    if (string.IsNullOrEmpty(label))
                    {
                        label = spawnCount == 1 ? Localization.T("spawned") : Localization.T("spawned") + " " + si;
                    }
                }
                // 最后防线：英文模式下绝不落中文名。优先换成部件名 / Tip / Blade / Handle 等，实在没有才留「—」。
                if (!zh)
                {
                    if (Localization.HasCjk(label))
                    {
                        // In English mode, a CJK label is replaced by the English part label when
                        // one exists. DeCjk is then applied to every label either way.
                        string fix = PartLabel(e.PartName, false);
                        if (!string.IsNullOrEmpty(fix) && !Localization.HasCjk(fix))
                        {
                            label = fix;
                        }
                    }
                    label = Localization.DeCjk(label);
                }
                // 空标签统一显示为「—」。
                e.DisplayText = string.IsNullOrEmpty(label) ? "—" : label;
            }

            // 英文模式的最终防线：显示名里可能仍混着中文（武器名/弹药名/备注），把残余中文剥掉。
            if (!zh)
            {
                // ReadFromItem assigns Note only after this call, so in that path only Name and
                // AmmoName can be changed here.
                if (Localization.HasCjk(data.Name))
                {
                    data.Name = Localization.DeCjk(data.Name);
                }
                if (Localization.HasCjk(data.AmmoName))
                {
                    data.AmmoName = Localization.DeCjk(data.AmmoName);
                }
                if (Localization.HasCjk(data.Note))
                {
                    data.Note = Localization.DeCjk(data.Note);
                }
                // After CJK removal, an AmmoName or Note equal to the "—" placeholder is cleared
                // to null.
                if (data.AmmoName == "—")
                {
                    data.AmmoName = null;
                }
                if (data.Note == "—")
                {
                    data.Note = null;
                }
            }
        }

        /// <summary>
        /// Removes one trailing copy suffix: optional whitespace plus "(n)", or a single space,
        /// underscore or hyphen followed by digits. For example, "Blade (1)" and "Blade_2" both
        /// become "Blade", while "Blade2" stays unchanged.
        /// </summary>
        private static string StripCopySuffix(string n)
        {
            if (string.IsNullOrEmpty(n))
            {
                return n;
            }
            return System.Text.RegularExpressions.Regex.Replace(n, @"(?:\s*\(\d+\)|[ _-]\d+)$", "");
        }

        /// <summary>
        /// Keeps the first entry for each key and preserves order. The key is built from source,
        /// suffix-stripped part name, branch, damage rounded to two decimals, both flags,
        /// multiplier and KeyName. For example, melee hits of 50 on "Blade" and on "Blade (1)"
        /// collapse into one. Lists with fewer than two entries are left as they are.
        /// </summary>
        private static void DedupEntries(WeaponStatsData data)
        {
            if (data.Damages == null || data.Damages.Count <= 1)
            {
                return;
            }
            HashSet<string> seenKeys = new HashSet<string>();
            List<DamageEntry> kept = new List<DamageEntry>();
            for (int i = 0; i < data.Damages.Count; i++)
            {
                DamageEntry e = data.Damages[i];
                string core = StripCopySuffix(e.PartName);
                string key = e.Source + "|" + core + "|" + (e.Branch ?? "") + "|" + e.Damage.ToString("0.##") + "|" + e.IsPerSecond + "|" + e.IsPercent + "|" + e.Multiplier.ToString("0.##") + "|" + (e.KeyName ?? "");
                if (!seenKeys.Add(key))
                {
                    continue;
                }
                kept.Add(e);
            }
            // The list is replaced with a new one, so a reference to the old Damages list still
            // holds the duplicates.
            data.Damages = kept;
        }

        /// <summary>
        /// Replaces underscores with spaces, trims and lower-cases the name, then needs an exact
        /// match. "Spear_Tip" maps to the tip label, while "Blade (1)" or "Sword2" give null.
        /// Returns a Chinese or English label depending on zh.
        /// </summary>
        private static string PartLabel(string raw, bool zh)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return null;
            }
            string lower = raw.Replace('_', ' ').Trim().ToLowerInvariant();
            switch (lower)
            {
                case "handle":
                case "grip":
                case "shaft":
                case "rod":
                case "stick":
                case "butt":
                case "pole":
                    return zh ? "握柄" : "Handle";
                case "head":
                case "tip":
                case "point":
                case "spike":
                case "spear head":
                case "spearhead":
                case "spear tip":
                case "arrow head":
                    return zh ? "尖头" : "Tip";
                case "blade":
                case "edge":
                case "sword":
                case "axe head":
                case "sword blade":
                case "axe blade":
                    return zh ? "刃" : "Blade";
                case "body":
                case "base":
                case "core":
                    return zh ? "主体" : "Body";
                case "arrow":
                case "bolt":
                    return zh ? "箭" : "Arrow";
                case "spear":
                case "lance":
                    return zh ? "矛" : "Spear";
                case "axe":
                case "hatchet":
                    return zh ? "斧" : "Axe";
                case "mace":
                case "club":
                case "hammer":
                case "mallet":
                    return zh ? "锤" : "Hammer";
                case "rock":
                case "stone":
                case "boulder":
                    return zh ? "石块" : "Rock";
                case "fireball":
                case "fire ball":
                    return zh ? "火球" : "Fireball";
                case "ice arrow":
                    return zh ? "冰箭" : "Ice Arrow";
                case "shield":
                    return zh ? "盾" : "Shield";
                case "trigger":
                case "trigger area":
                case "damage trigger":
                    return zh ? "持续伤害区" : "DoT Zone";
            }
            return null;
        }

        /// <summary>
        /// Returns null for null, empty or whitespace-only text, otherwise the trimmed text.
        /// </summary>
        private static string Normalize(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return null;
            }
            s = s.Trim();
            return s.Length == 0 ? null : s;
        }

        /// <summary>
        /// Returns "—" for null or empty input. Otherwise it turns underscores into spaces and
        /// inserts a space before each uppercase letter that follows a non-uppercase character. For
        /// example, "IceArrow" becomes "Ice Arrow", while a run of capitals such as "HTMLArrow" is
        /// left whole.
        /// </summary>
        private static string CleanInternalName(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return "—";
            }
            string s = raw.Replace('_', ' ').Trim();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (i > 0 && char.IsUpper(ch) && !char.IsUpper(s[i - 1]))
                {
                    sb.Append(' ');
                }
                sb.Append(ch);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Keyed by type full name plus field name, and it stores null for fields that were not
        /// found. Neither cache is ever cleared.
        /// </summary>
        private static readonly Dictionary<string, System.Reflection.FieldInfo> s_fieldCache = new Dictionary<string, System.Reflection.FieldInfo>();
        /// <summary>
        /// Holds the full instance-field list per Type, base classes included, as built by
        /// EnumerateFields.
        /// </summary>
        private static readonly Dictionary<Type, System.Reflection.FieldInfo[]> s_fieldListCache = new Dictionary<Type, System.Reflection.FieldInfo[]>();
    }
}
