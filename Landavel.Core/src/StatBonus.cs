/*
 * Bundles stat bonus fields that default to zero; Balance.JobDesc prints seven positive ones as
 * percentages.
 */
using System;

namespace Landavel.Core
{
    /// <summary>능력치 보너스 묶음.</summary>
    [Serializable]
    public class StatBonus
    {
        public double AttackPct, HpPct, DamagePct, BossPct, NormalPct, FinalPct, SkillPct;
        public double CritRate, CritDamage, Penetration, AttackSpeed, Accuracy, HpRegen, CooldownReduction;
    }
}
