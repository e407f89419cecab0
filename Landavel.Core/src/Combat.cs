/*
 * Converts summed stat bonuses into combat coefficients and rolls single attacks against a target.
 * Bonus inputs pass through NonNegative, so negative or NaN values count as zero, and rate-like
 * values are capped through ClampToMax. Roll reads the random source in a fixed order: the hit
 * check, then the crit check, then the damage variance. A miss returns after the first draw.
 * DamageTaken reuses the same defense formula for monster hits on the player.
 */
using System;

namespace Landavel.Core
{
    public static class Combat
    {
        public const double BaseCritRate = 0.05;
        public const double BaseCritDamage = 0.5;
        public const double BaseAccuracy = 100;
        public const double MaxCritRate = 1.0;
        public const double MaxPenetration = 0.8;
        public const double MinHitChance = 0.3;
        public const double MaxCooldownReduction = 0.4;
        public const double MinAttackInterval = 0.2;

        public const double VarianceRange = 0.05;   // 피해 분산 ±5%

        /// <summary>무효 입력이 피해나 계수에 번지지 않도록 음수와 NaN을 0으로 잘라냅니다.</summary>
        private static double NonNegative(double v)
        {
            return double.IsNaN(v) || v < 0 ? 0 : v;
        }

        /// <summary>
        /// NaN or negative input becomes 0 before the cap applies, so 1.3 with a max of 1.0 gives
        /// 1.0, and NaN gives 0.
        /// </summary>
        private static double ClampToMax(double v, double max)
        {
            return Math.Min(max, NonNegative(v));
        }

        /// <summary>치명 확률: 기본 5% + 치명타 확률 합산% (최대 100%)</summary>
        public static double CritRate(StatBonus b)
        {
            // The cap applies to the sum, so a bonus of 0.97 gives 1.0. A bonus of -0.02 lowers
            // the rate to 0.03, and anything at or below -0.05 gives 0.
            return ClampToMax(BaseCritRate + b.CritRate, MaxCritRate);
        }

        /// <summary>치명타 피해: 기본 50% + 치명타 피해 합산% (별도 곱연산)</summary>
        public static double CritDamage(StatBonus b)
        {
            // The result is never capped and is at least 0.5. BaseHit multiplies by 1 plus this
            // value, so a crit with no bonus deals 1.5 times normal damage.
            return BaseCritDamage + NonNegative(b.CritDamage);
        }

        /// <summary>방어 관통 상한 80%</summary>
        public static double Penetration(StatBonus b)
        {
            return ClampToMax(b.Penetration, MaxPenetration);
        }

        /// <summary>기본 명중 100 + 명중 합산%</summary>
        public static double Accuracy(StatBonus b)
        {
            return BaseAccuracy + NonNegative(b.Accuracy);
        }

        /// <summary>쿨감 합산 최대 40%</summary>
        public static double CooldownReduction(StatBonus b)
        {
            return ClampToMax(b.CooldownReduction, MaxCooldownReduction);
        }

        /// <summary>공격 속도는 합연산입니다. 공격 간격은 0.2초 밑으로 내려가지 않습니다.</summary>
        public static double AttackInterval(StatBonus b, double slow = 0)
        {
            // The 0.1 floor keeps a heavy slow from making the divisor zero or negative. For
            // example, AttackSpeed 0.5 with no slow gives a speed of 1.5, and the interval becomes
            // Balance.AttackInterval / 1.5, never below 0.2.
            double speed = Math.Max(0.1, 1.0 + NonNegative(b.AttackSpeed) - NonNegative(slow));
            return Math.Max(MinAttackInterval, Balance.AttackInterval / speed);
        }

        /// <summary>방어 계수. 방어 관통은 방어력 참조량만 낮춥니다.</summary>
        public static double DefenseFactor(double constant, double defense, double penetration)
        {
            // With constant 100, defense 200 and penetration 0.5, effective defense is 100 and the
            // factor is 0.5. Because penetration is capped at 0.8, at least 20% of defense always
            // counts.
            double effectiveDefense = NonNegative(defense) * (1.0 - ClampToMax(penetration, MaxPenetration));
            return constant / (constant + effectiveDefense);
        }

        /// <summary>명중 확률(최소 30%)</summary>
        public static double HitChance(double accuracy, double evasion)
        {
            // Zero or negative evasion always hits and skips the 30% floor. Accuracy 100 against
            // evasion 300 gives 0.25, which is raised to 0.3.
            if (evasion <= 0) return 1.0;
            return Math.Max(MinHitChance, accuracy / (accuracy + evasion));
        }

        /// <summary>분산 반영 전 기본 피해</summary>
        public static double BaseHit(double attack, double skillMultiplier, StatBonus b, bool boss, bool crit, double defenseFactor)
        {
            // Every bonus stacks as a separate multiplier. The boss flag chooses BossPct,
            // otherwise NormalPct is used.
            double dmg = attack * skillMultiplier * (1 + NonNegative(b.DamagePct))
                       * (1 + NonNegative(boss ? b.BossPct : b.NormalPct))
                       * (1 + NonNegative(b.FinalPct)) * defenseFactor;
            return crit ? dmg * (1 + CritDamage(b)) : dmg;
        }

        public static HitResult Roll(double attack, double skillMultiplier, StatBonus b, bool boss,
            double constant, double defense, double evasion, Random rng, double accuracyMul = 1.0)
        {
            double hit = HitChance(Accuracy(b) * accuracyMul, evasion);
            // NextDouble is below 1, so a hit chance of 1.0 never misses.
            if (rng.NextDouble() >= hit)
                return new HitResult(0, false, true);

            bool crit = rng.NextDouble() < CritRate(b);
            double factor = DefenseFactor(constant, defense, Penetration(b));
            // The variance multiplier is uniform in [0.95, 1.05).
            double variance = 1.0 - VarianceRange + rng.NextDouble() * VarianceRange * 2;
            return new HitResult(BaseHit(attack, skillMultiplier, b, boss, crit, factor) * variance, crit, false);
        }

        /// <summary>몬스터 공격이 플레이어에게 주는 실제 피해</summary>
        public static double DamageTaken(double monsterAttack, double constant, double defense, double monsterPenetration = 0)
        {
            return NonNegative(monsterAttack) * DefenseFactor(constant, defense, monsterPenetration);
        }

        /// <summary>이론상의 치명타 기대보정 (방어/회피 반영 전)</summary>
        public static double ExpectedCritFactor(StatBonus b)
        {
            // A crit rate of 0.25 with crit damage 0.5 gives 1.125.
            return 1.0 + CritRate(b) * CritDamage(b);
        }
    }
}
