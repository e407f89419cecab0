/*
 * Checks the Landavel.Core rules without the engine: combat caps, balance formulas and the
 * PlayerData progress systems, plus offline rewards, music and volume. Fixed pins every random
 * draw, so each chance roll has a known outcome.
 */
using System;
using System.Linq;
using Landavel.Core;
using Xunit;

namespace Landavel.Tests
{
    /// <summary>The rules in Landavel.Core that the jobs rest on.</summary>
    public class CoreRulesTests
    {
        /// <summary>A Random whose every draw is the same value.</summary>
        class Fixed : Random
        {
            readonly double value;
            public Fixed(double value) { this.value = value; }
            /// <summary>
            /// Here a draw of 0 wins the chance rolls, while 0.5 and 0.99 lose them. Next(int)
            /// always picks index 0.
            /// </summary>
            public override double NextDouble() => value;
            public override int Next(int maxValue) => 0;
        }

        [Fact]
        public void CombatCapsAndFloors()
        {
            var b = new StatBonus { CritRate = 3, Penetration = 5, AttackSpeed = 10, CooldownReduction = 1, Accuracy = double.NaN };
            // Bonuses are clamped: crit rate 3 to 1.0, penetration 5 to 0.8, attack speed 10 to a
            // 0.2 interval and cooldown reduction 1 to 0.4. A NaN accuracy becomes 100.
            Assert.Equal((1.0, 0.8, 0.2, 0.4, 100.0), (Combat.CritRate(b), Combat.Penetration(b), Combat.AttackInterval(b), Combat.CooldownReduction(b), Combat.Accuracy(b)));
            Assert.Equal(100 / 150.0, Combat.DefenseFactor(100, 100, 0.5), 9);
            Assert.Equal((0.3, 1.0), (Combat.HitChance(100, 300), Combat.HitChance(100, 0)));
            // A 0.3 hit chance against a 0.5 draw misses. A draw of 0 crits, and 285 damage is
            // expected.
            Assert.True(Combat.Roll(100, 1, new StatBonus(), false, 1, 1, 300, new Fixed(0.5)).Miss);
            var crit = Combat.Roll(100, 2, new StatBonus(), false, 1, 0, 0, new Fixed(0.0));
            Assert.True(crit.Crit);
            Assert.Equal(100 * 2 * 1.5 * 0.95, crit.Damage, 9);
        }

        [Fact]
        public void BalanceFormulas()
        {
            Assert.Equal((26.0, 23.0), (Balance.ExpToNext(1), Balance.TrainCost(10)));
            // 123456 is 12.3456 만 (ten thousand) and keeps one decimal, while 12345678 is
            // 1234.5678 만 and keeps none. NaN shows 0.
            Assert.Equal(new[] { "9999", "12.3만", "1235만", "0" }, new[] { 9999.0, 123456, 12345678, double.NaN }.Select(Balance.Format));
            Assert.Equal(new[] { MonsterGrade.RegionBoss, MonsterGrade.MidBoss, MonsterGrade.Guardian },
                new[] { 30, 20, 21 }.Select(Balance.ChallengeGrade));
            Assert.Equal((0, 1), (Balance.RegionOf(30), Balance.RegionOf(31)));
            Assert.Equal(60, Balance.MonsterHp(1), 9);
        }

        [Fact]
        public void ExpGainsSeveralLevelsAndKeepsTheRest()
        {
            var p = new PlayerData();
            // 61.3 exp pays 26 for level 1 and 34.3 for level 2, leaving 1.0 at level 3. Rounding
            // hides floating-point noise.
            Assert.Equal(2, p.AddExp(26 + 34.3 + 1));
            Assert.Equal((3, 1.0), (p.Level, Math.Round(p.Exp, 6)));
            Assert.Throws<ArgumentOutOfRangeException>(() => p.AddExp(-1));
            Assert.False(new PlayerData { Gold = 9 }.TrainAttack());
            Assert.False(new PlayerData { Points = 4 }.SpendPoint(PointStat.Skill));
        }

        [Fact]
        public void GearDropsAndStarsWithTheirPity()
        {
            var p = new PlayerData { Scrolls = 10 };
            p.GearLevels[0] = 1;
            // Five fails at a 0.99 draw raise the chance to 1.0. The sixth try then succeeds,
            // clears the fails and leaves 4 of the 10 scrolls, one spent per try.
            for (int i = 0; i < 5; i++) Assert.False(p.Star(0, new Fixed(0.99)));
            Assert.Equal(1.0, p.StarChance(0));
            Assert.True(p.Star(0, new Fixed(0.99)));
            Assert.Equal((1, 0, 4), (p.GearStars[0], p.GearFails[0], p.Scrolls));
            Assert.False(p.CanStar(1));

            // A drop is worn only when it beats the piece in its slot; a worse one pays two scrolls.
            var drop = new PlayerData { Stage = 30, Scrolls = 0 }.RollGear(new Fixed(0));
            Assert.True(drop.Equipped);
            var worse = new PlayerData { Stage = 30, Scrolls = 0, GearLevels = Enumerable.Repeat(200, 8).ToArray() };
            Assert.False(worse.RollGear(new Fixed(0)).Equipped);
            Assert.Equal(2, worse.Scrolls);
        }

        [Fact]
        public void SummonsAreAllOrNothingWithPityAndMergeCascades()
        {
            var p = new PlayerData { Tickets = 9 };
            // Nine tickets cannot pay for ten, so nothing is summoned.
            Assert.Empty(p.Summon(10, new Fixed(0)));
            p.Tickets = 50;
            var got = p.Summon(50, new Fixed(0));
            // With every draw 0, the fiftieth pull still reaches the top tier for its summon
            // level. IndexOf expects Summon to be the first mission at exactly 10.
            Assert.Equal(Balance.SummonMaxTier(Balance.SummonLevel(49)), got[49]);
            Assert.Equal(Mission.Summon, (Mission)Array.IndexOf(p.MissionProgress, 10));
            p.WeaponCounts[0] = 25;
            p.WeaponCounts[1] = 0;
            // 25 tier-0 copies end as one tier-2 after six merges. This fits five making one: five
            // tier-1 from the 25, then one tier-2 from those five.
            Assert.Equal(6, p.MergeAll());
            Assert.Equal((0, 0, 1), (p.WeaponCounts[0], p.WeaponCounts[1], p.WeaponCounts[2]));
        }

        [Fact]
        public void CompanionsLevelWithCopiesAndSubsNeedFreeSlots()
        {
            var p = new PlayerData { CompanionTickets = 2 };
            p.SummonCompanions(2, new Fixed(0));
            // Both draws of 0 give companion 0, made main at level 1 with one copy. Leveling fails
            // on one copy and works on two.
            Assert.Equal((0, 1, 1), (p.MainCompanion, p.CompanionLevels[0], p.CompanionCopies[0]));
            Assert.False(p.LevelCompanion(0));
            p.CompanionCopies[0] = 2;
            Assert.True(p.LevelCompanion(0));
            p.CompanionLevels[1] = p.CompanionLevels[2] = 1;
            Assert.True(p.ToggleSubCompanion(1));
            // Companion 1 fills the free sub slot and companion 2 is refused. Making 1 the main
            // companion takes it out of the subs.
            Assert.False(p.ToggleSubCompanion(2));
            Assert.True(p.SetMainCompanion(1));
            Assert.False(p.CompanionSubs[1]);
        }

        [Fact]
        public void PotentialGuaranteesAnUpgradeAfterTenMisses()
        {
            var p = new PlayerData { BestStage = 91, Cubes = 20 };
            p.GearLevels[0] = 1;
            p.PotGrades[0] = 2;
            p.PotFails[0] = 10;
            // Ten misses force the next roll from grade 2 to a pending 3 and clear the count.
            // Another roll is then refused, and Keep holds grade 2.
            Assert.True(p.RollPotential(0, new Fixed(0)));
            Assert.Equal((3, 0), (p.PotPendGrades[0], p.PotFails[0]));
            Assert.False(p.RollPotential(0, new Fixed(0)));
            Assert.True(p.KeepPotential(0));
            Assert.Equal(2, p.PotGrades[0]);
            Assert.False(new PlayerData { BestStage = 90, Cubes = 1, GearLevels = Enumerable.Repeat(1, 8).ToArray() }.CanRollPotential(0));
        }

        [Fact]
        public void AbilityLocksRaiseTheCostAndFreezeWhilePending()
        {
            var p = new PlayerData { BestStage = 400, Medals = 100 };
            // Locking needs an accepted result: it fails before the first roll and while a result
            // is pending. One lock raises the cost to 20 medals.
            Assert.False(p.ToggleAbilityLock(0));
            Assert.True(p.RollAbility(new Fixed(0)));
            Assert.False(p.ToggleAbilityLock(0));
            Assert.True(p.AcceptAbility());
            Assert.True(p.ToggleAbilityLock(0));
            Assert.Equal(20, p.AbilityCost);
            int before = p.AbilityGrades[0];
            Assert.True(p.RollAbility(new Fixed(0)));
            Assert.Equal(0, p.AbilityPendGrades[0]);
            Assert.Equal(before, p.AbilityGrades[0]);
        }

        [Fact]
        public void TheAllRewardsMissionWaitsForEveryActiveMission()
        {
            var p = new PlayerData();
            p.RollDay(new DateTime(2026, 12, 14));
            // 1000 kills count only up to 300. The all-rewards mission opens only after the other
            // active missions are claimed.
            p.CountMission(Mission.Kill, 1000);
            Assert.Equal(300, p.MissionProgress[(int)Mission.Kill]);
            Assert.False(p.CanClaimMission((int)Mission.AllRewards));
            Assert.Equal(2, p.ClaimAllMissions());
            p.CountMission(Mission.Clear, 3);
            Assert.Equal(2, p.ClaimAllMissions());
            Assert.True(p.MissionClaimed[(int)Mission.AllRewards]);
            Assert.False(p.RollDay(new DateTime(2026, 12, 13)));
            Assert.True(p.RollDay(new DateTime(2026, 12, 15)));
            Assert.False(p.MissionClaimed[(int)Mission.AllRewards]);
        }

        [Fact]
        public void ShopHasDailyLimitsUnlocksAndGoldPrices()
        {
            // Gold starts at 300 monster drops at stage 6. Items 0 and 1 spend exactly that for 20
            // tickets, item 0 sells only once, and item 3 stays locked.
            var p = new PlayerData { BestStage = 6, Gold = Math.Ceiling(300 * Balance.MonsterGold(6)) };
            Assert.True(p.BuyShop(0));
            Assert.False(p.BuyShop(0));
            Assert.True(p.BuyShop(1));
            Assert.Equal((20, 0.0), (p.Tickets, p.Gold));
            Assert.False(p.ShopUnlocked(3));
        }

        [Fact]
        public void BuffsStackToTwoHoursThreeTimesADay()
        {
            var p = new PlayerData();
            // A use doubles rewards. From 7000 seconds, a second use stops at the 7200 cap, and a
            // use at the cap is refused. After a reset the third use works and none is left. 1801
            // seconds then ends it, so one use adds at most 1800.
            Assert.True(p.UseBuff(Buff.Bounty));
            Assert.Equal(2.0, p.BuffRewardMul);
            p.BuffTime[(int)Buff.Bounty] = 7000;
            Assert.True(p.UseBuff(Buff.Bounty));
            Assert.Equal(7200, p.BuffTime[(int)Buff.Bounty]);
            Assert.False(p.UseBuff(Buff.Bounty));
            p.BuffTime[(int)Buff.Bounty] = 0;
            Assert.True(p.UseBuff(Buff.Bounty));
            Assert.False(p.CanUseBuff(Buff.Bounty));
            p.TickBuffs(1801);
            Assert.False(p.BuffOn(Buff.Bounty));
        }

        [Fact]
        public void DungeonRaidAndTowerRewards()
        {
            var p = new PlayerData { BestStage = 150 };
            // The level is held between 1 and the best stage of 150. Sweeping needs a cleared
            // level, pays its reward and takes an entry.
            Assert.Equal(1, p.DungeonLevelOf(0));
            Assert.Equal(150, p.DungeonLevelOf(double.MaxValue));
            Assert.Equal(0, p.Sweep(0));
            p.GrantDungeon(0, 5);
            Assert.Equal(Balance.DungeonReward(0, 5), p.Sweep(0));
            Assert.Equal(1, p.DungeonUsed[0]);

            // A lost raid still pays 3 scrolls but sets no best, so there is nothing to sweep
            // until a won raid at level 2.
            var lost = p.GrantRaid(1, 0.6, false);
            Assert.Equal((3, 0, 0, 0), (lost.Scrolls, lost.CompanionTickets, lost.Cubes, p.RaidBest));
            Assert.Null(p.SweepRaid());
            p.GrantRaid(2, 1, true);
            Assert.Equal(2, p.SweepRaid().Value.Level);

            int cubes = p.Cubes;
            p.ClearTowerFloor(10);
            p.ClearTowerFloor(10);
            Assert.Equal((3, cubes + 2, 10), (p.Medals, p.Cubes, p.TowerWeekBest));
        }

        [Fact]
        public void OfflineNeedsAMinuteAndStopsAtTwelveHours()
        {
            var p = new PlayerData { Stage = 5, Level = 10 };
            // Under a minute, or NaN, gives nothing, and 100000 seconds is cut to 43200, twelve
            // hours.
            Assert.False(Offline.Calculate(p, 59).Any);
            Assert.False(Offline.Calculate(p, double.NaN).Any);
            var capped = Offline.Calculate(p, 100000);
            Assert.Equal(43200, capped.Seconds);
            var r = Offline.Calculate(p, 7200);
            Assert.True(r.Kills >= 1 && r.Gold == r.Kills * Balance.MonsterGold(5));
            Offline.Apply(p, r, new Random(1));
            Assert.Equal(r.Gold, p.Gold, 6);
            Assert.False(p.IgnoreBuffs);
        }

        [Fact]
        public void NoticesMusicAndVolume()
        {
            var p = new PlayerData();
            Assert.True(p.HasNewNotice);
            p.MarkNoticeSeen();
            Assert.False(p.HasNewNotice);

            // Seed -1 plays as seed 4. Notes past the sixtieth rest, and each note is an octave
            // above one in scale 4.
            var plan = new MusicPlan(-1);
            Assert.Equal(new MusicPlan(4).Bpm, plan.Bpm);
            Assert.Equal(new MusicPlan(4).Melody, plan.Melody);
            Assert.All(plan.Melody.Skip(60), m => Assert.Equal(MusicPlan.Rest, m));
            Assert.All(plan.Melody.Where(m => m != MusicPlan.Rest), m => Assert.Contains(m - 12, MusicPlan.ScaleOf(4)));

            // Volume steps by 0.1, so 0.5 up two gives 0.7. It rounds off float noise such as
            // 0.30000000000000004 and stays within 0 to 1.
            Assert.Equal(0.7, SoundSettings.StepVolume(0.5, 2), 9);
            Assert.Equal(0.4, SoundSettings.StepVolume(0.30000000000000004, 1), 9);
            Assert.Equal((0.0, 1.0), (SoundSettings.StepVolume(0.1, -5), SoundSettings.StepVolume(0.9, 5)));
        }
    }
}
