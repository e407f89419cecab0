namespace Landavel.Core
{
    /// <summary>Monster grade: gold mult / exp mult / drop mult / defense ratio.</summary>
    public enum MonsterGrade { Normal, Elite, Guardian, MidBoss, RegionBoss }

    /// <summary>Sunshine buff types.</summary>
    public enum Buff { Power, Swift, Bounty }

    /// <summary>Mission types.</summary>
    public enum Mission { Login, Kill, Clear, Summon, Dungeon, AllRewards }

    /// <summary>Point-distribution stats, display order.</summary>
    public enum PointStat
    {
        /// <summary>
        /// Members are listed in display order, so reordering them changes what players see.
        /// </summary>
        Attack, CritRate, CritDamage, AttackSpeed, Accuracy,
        Penetration, Skill, Regen, Cooldown, MaxMp
    }

    /// <summary>Monster gimmicks, index 0..25.</summary>
    public enum Gimmick
    {
        /// <summary>
        /// The documented range 0..25 matches these 26 members in declaration order.
        /// </summary>
        None, Charge, Sticky, Split, Evade, Bite, Regen,
        Wet, Shield, Heal, Thorn, Hard, Dark, Poison,
        Guard, Spore, Mark, Burn, Revive, Discharge,
        Gust, Steam, Drain, Pinch, Scorch, Lull
    }

    /// <summary>Rules of the deep stages.</summary>
    public enum DeepRule { None, Rain, Wind, Slip, Fog, Storm }

    /// <summary>Companion bonus stat, index 0..7.</summary>
    public enum CompanionStat
    {
        /// <summary>
        /// The documented range 0..7 matches these 8 members in declaration order.
        /// </summary>
        Normal, CritRate, Hp, Speed, Damage, Boss, CritDamage, Final
    }

    /// <summary>Reward kinds of dungeons, missions and the shop.</summary>
    public enum RewardKind { Tickets, CompanionTickets, Scrolls, Stones, Medals, Cubes }

    /// <summary>Character-level potential stats.</summary>
    public enum PotentialStat
    {
        /// <summary>
        /// Each member maps to its declaration index, so reordering changes stored meanings.
        /// </summary>
        Attack, Hp, Damage, Boss, Skill, CritRate,
        CritDamage, Speed, Cooldown, Normal, Penetration, Regen
    }
}
