using System.Collections.Generic;

namespace BrabeRen.TabsHiddenStats
{
    /// <summary>
    /// 一条伤害来源：名称、显示文本与数值。
    /// </summary>
    internal sealed class DamageEntry
    {
        public string PartName;     // 名称，如 "刀刃" "弹丸" "命中" "溅射" "持续" "法术"
        public string KeyName;      // 方法唯一键，如 "blade.collision"
        public string DisplayText;  // 显示文本，如 "140" / "95.0"
        /// <summary>
        /// The strings 撞击, 投射物命中, 持续伤害区, 溅射 and 法术 are the same labels the inventory export writes.
        /// </summary>
        public string Branch;       // 界面分支：撞击/投射物命中/持续伤害区/溅射/法术/武器/其他
        public float Damage;        // 绝对数值
        public int Source;
        public bool IsPerSecond;    // 是不是持续伤害 /s
        public bool IsPercent;      // 是不是百分比伤害字段
        public float Multiplier;    // 倍率 / 百分比值
    }

    internal sealed class WeaponStatsData
    {
        /// <summary>
        /// One record per weapon. Damages is created empty with the object, so it is never null
        /// unless reassigned.
        /// </summary>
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
        // 各伤害来源
        public List<DamageEntry> Damages = new List<DamageEntry>();
    }
}
