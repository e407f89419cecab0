namespace Landavel.Core
{
    /// <summary>Offline gains shown in the collect modal.</summary>
    public readonly struct OfflineReward
    {
        public readonly double Seconds, Kills, Gold, Exp, Points, Stones, Drops;
        public OfflineReward(double seconds, double kills, double gold, double exp,
            double points, double stones, double drops)
        {
            Seconds = seconds; Kills = kills; Gold = gold; Exp = exp;
            Points = points; Stones = stones; Drops = drops;
        }
        /// <summary>
        /// Default reward has zero kills, so a reward refused by Calculate reports false here.
        /// </summary>
        public bool Any => Kills >= 1;
    }

    /// <summary>
    /// Offline progress. After 1 minute away the player keeps hunting:
    /// 12h cap, kills = floor(seconds*0.6/kill time). Pays gold, exp,
    /// points, stones and gear rolls.
    /// </summary>
    public static class Offline
    {
        public const double MaxSeconds = 43200;   // 12h
        public const double MinSeconds = 60;      // 1min
        public const double Efficiency = 0.6;

        /// <summary>
        /// Seconds to clear a stage without buffs: ceil(hp*1.125/hit)*interval,
        /// +0.1s transition and +0.3s spawn delay, / 2.
        /// </summary>
        public static double KillTime(PlayerData p)
        {
            // Reset in finally so an exception inside the estimate never leaves buffs ignored for
            // live play.
            p.IgnoreBuffs = true;
            try { return KillTimeNoBuff(p); }
            finally { p.IgnoreBuffs = false; }
        }
        static double KillTimeNoBuff(PlayerData p)
        {
            var t = p.Total;
            double def = Balance.DefenseConstant(p.Stage);
            // Expected hit on a normal-grade monster, crits averaged in.
            double hit = Combat.BaseHit(p.Attack, 1, t, false, false,
                             Combat.DefenseFactor(def,
                                 def * Balance.GradeOf(MonsterGrade.Normal).DefenseRatio,
                                 Combat.Penetration(t))) *
                         Combat.ExpectedCritFactor(t);
            double hp = Balance.MonsterHp(p.Stage) * Balance.AverageRoleHp;
            double hits = System.Math.Ceiling(hp / hit);
            double interval = Combat.AttackInterval(t, 0);
            // The floor caps output: 43200 s * 0.6 / 0.5833... gives at most 44434 kills.
            return System.Math.Max((hits * interval + 0.1 + 0.3) / 2, 0.5833333333333334);
        }

        public static OfflineReward Calculate(PlayerData p, double seconds)
        {
            // NaN fails every comparison, so it needs its own check; otherwise min and floor would
            // carry NaN into the reward.
            if (double.IsNaN(seconds) || seconds < MinSeconds)
                return default;
            double s = System.Math.Min(seconds, MaxSeconds);
            // Example: 3600 s away and kill time 2 s give floor(2160 / 2) = 1080 kills.
            double kills = System.Math.Floor(s * Efficiency / KillTime(p));
            return new OfflineReward(s, kills,
                kills * Balance.MonsterGold(p.Stage),
                kills * Balance.MonsterExp(p.Stage),
                kills,
                kills * Balance.StonesPerKill,
                p.GearUnlocked ? System.Math.Floor(kills / Balance.KillsPerElite * Balance.GearDropChance) : 0);
        }

        /// <summary>Pays the reward and resolves level-ups; returns levels gained.</summary>
        public static int Apply(PlayerData p, OfflineReward r, System.Random rng = null)
        {
            if (rng == null) rng = new System.Random();
            // Drops is a whole number from Calculate, so this rolls exactly that many times.
            for (int i = 0; i < r.Drops; i++)
                p.RollGear(rng);
            p.Gold += r.Gold;
            // Clamped before the cast so the conversion to int stays in range.
            p.CountMission(Mission.Kill, (int)System.Math.Min(int.MaxValue, r.Kills));
            p.Points += r.Points;
            p.Stones += r.Stones;
            // Stage progress stays capped at 20 kills however long the player was away.
            p.StageKills = (int)System.Math.Min(Balance.KillsPerStage, p.StageKills + r.Kills);
            int levels = p.AddExp(r.Exp);
            // Runs last, after this reward's points were added.
            if (p.AutoPoints) p.SpendPointsEvenly();
            return levels;
        }
    }
}
