/*
 * Declares two plain data records for weapon damage: DamageEntry describes one damage source on a
 * weapon part, and WeaponStatsData groups a weapon's attack timing, ammo and burn settings with a
 * list of such entries.
 */
using System.Collections.Generic;
using BepInEx;
using Landfall.TABS;
using UnityEngine;

namespace BrabeRen.TabsHiddenStats
{
    /// <summary>
    /// 武器伤害条目与武器属性数据。
    /// </summary>
    internal sealed class DamageEntry
    {
        public string PartName;
        public string KeyName;
        public string DisplayText;
        public string Branch;
        public float Damage;
        public int Source;
        public bool IsPerSecond;
        public bool IsPercent;
        public float Multiplier;
    }

    internal sealed class WeaponStatsData
    {
        public string Name;
        public string WeaponTypeName;
        public bool IsRange;
        public float AttackSpeedMultiplier;
        public float CooldownSeconds;
        public string AmmoName;
        public bool CanBurn;
        public int BurnMode;
        public string Note;
        public bool HasAnyWeapon;
        /// <summary>
        /// Starts as an empty list, so callers can add entries without first checking for null.
        /// </summary>
        public List<DamageEntry> Damages = new List<DamageEntry>();
    }
}
