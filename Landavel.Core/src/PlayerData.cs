/*
 * Holds a player's whole save state as public serializable fields, together with the rules that
 * change it: stage clears, gear, weapons, companions, potentials, abilities, buffs, dungeons,
 * raids, the tower, the shop and daily missions. Most actions pair a Can… query with a method that
 * checks it, returns false on refusal and only then mutates counters. Rerolls first write into
 * pending arrays, which Accept… or Keep… then resolve; the auto helpers compare Power before and
 * after a pending result to choose between them. Total rebuilds one cached StatBonus from every
 * bonus source, and Attack, MaxHp and Power read through it. RollDay is meant to run on load or
 * foreground, and FitArrays after loading a save whose arrays have a different length.
 */
using System;
using System.Collections.Generic;

namespace Landavel.Core
{
    /// <summary>
    /// Every public field here is part of the saved state; only IgnoreBuffs and the cached total
    /// are kept out of it.
    /// </summary>
    [Serializable]
    public class PlayerData
    {
        /// <summary>
        /// Defaults to 1 for a new player; nothing in this class reads it.
        /// </summary>
        public int SaveVersion = 1;
        /// <summary>Latest patch-notes entry the player has opened.</summary>
        public int NoticeSeen;
        /// <summary>Ability rolls in a row without an upgrade; after ten the next one is guaranteed.</summary>
        public int AbilityFails;

        // Forward progress
        public int Level = 1;
        /// <summary>
        /// Current play position. RollGear uses it for drop level and grade, while unlocks and
        /// pricing use BestStage.
        /// </summary>
        public int Stage = 1;
        /// <summary>
        /// Spent by RollAbility and earned by ClearStage, ClearTowerFloor and medal rewards.
        /// </summary>
        public int Medals;   // ability reroll currency
        /// <summary>When set, buffs count as inactive (not persisted).</summary>
        [NonSerialized] public bool IgnoreBuffs;
        /// <summary>Companion-only summon tickets.</summary>
        public int CompanionTickets;
        /// <summary>Companion draws so far; every 50th is top tier.</summary>
        public int CompanionSummons;
        /// <summary>
        /// Base bonus object that Total copies from before the other sources are added on top.
        /// </summary>
        public StatBonus Bonus = new StatBonus();
        /// <summary>Day stamp (YYYYMMDD) the daily limits were last refreshed for.</summary>
        public int DailyDay;
        /// <summary>Raids entered today.</summary>
        public int RaidUsed;
        /// <summary>Best battle-tower floor ever cleared.</summary>
        public int TowerBest;
        /// <summary>Best floor this week (the weekly leaderboard entry).</summary>
        public int TowerWeekBest;
        /// <summary>Week index (Monday-based) the weekly tower board is for.</summary>
        public int TowerWeek;
        /// <summary>Best raid stage ever cleared.</summary>
        public int RaidBest;

        // Training
        public double Exp;
        /// <summary>
        /// Gold pays for training and for shop items. Exp carries the part of a level not yet
        /// consumed by AddExp.
        /// </summary>
        public double Gold;
        public int AttackTrain;
        public int DefenseTrain;
        /// <summary>
        /// Compared with Balance.KillsPerStage by StageReady; nothing in this class resets it.
        /// </summary>
        public int StageKills;        // kills toward current stage

        // Stat points
        public bool AutoPoints = true;
        /// <summary>
        /// Stat points stored as a double so fractional amounts can build up; SpendPoint deducts
        /// the cost returned by Balance.PointCost.
        /// </summary>
        public double Points;
        /// <summary>
        /// Each Point… counter is a purchase level. Total multiplies it by the matching
        /// Balance.Point… rate, and PointLevel and SpendPoint map PointStat values onto these
        /// fields.
        /// </summary>
        public int PointAttack;
        public int PointCritRate;
        public int PointCritDamage;
        public int PointSpeed;
        public int PointAccuracy;
        public int PointPenetration;
        public int PointSkill;
        public int PointRegen;
        public int PointCooldown;
        public int PointMaxMp;

        // Time tracking (for offline rewards)
        public long LastSeenTicks;

        // Gear
        public int[] GearLevels = new int[Balance.GearSlots.Length];
        /// <summary>
        /// The gear arrays are parallel and indexed by slot. A level of 0 means the slot is empty
        /// (see HasGear), while grades, stars and fail counters count misses toward the star pity.
        /// </summary>
        public int[] GearGrades = new int[Balance.GearSlots.Length];
        public int[] GearStars = new int[Balance.GearSlots.Length];
        public int[] GearFails = new int[Balance.GearSlots.Length];
        /// <summary>
        /// Pot… arrays hold each slot's accepted potential (kind, grade) and its pending roll. A
        /// pending grade of 0 means nothing is pending, and PotFails counts rolls in a row that did
        /// not raise the grade.
        /// </summary>
        public int[] PotKinds = new int[Balance.GearSlots.Length];
        public int[] PotGrades = new int[Balance.GearSlots.Length];
        public int[] PotPendKinds = new int[Balance.GearSlots.Length];
        public int[] PotPendGrades = new int[Balance.GearSlots.Length];
        /// <summary>
        /// Scrolls come from gear drops and raids and are spent on star attempts.
        /// </summary>
        public int[] PotFails = new int[Balance.GearSlots.Length];
        public int Scrolls;

        // Class path chosen at 60 (index into Balance.Jobs)
        public int JobPath;
        /// <summary>
        /// JobPath only matters once JobTier is above 0. JobName, HeroArt and AddJobBonus all read
        /// Job data at index JobTier - 1.
        /// </summary>
        public int JobTier;   // 0 = unclassed, K = K-th change done

        /// <summary>Highest stage unlocked (independent of play position).</summary>
        public int BestStage = 1;
        /// <summary>Potential (class) rerolls.</summary>
        public int Cubes;
        /// <summary>Weapon upgrade stones.</summary>
        public double Stones;

        // Weapons
        public int Tickets = Balance.StartTickets;      // free summons; more come from progress
        /// <summary>
        /// Total weapon draws made. SummonLevel derives from it, and the pity check uses it after
        /// it is incremented.
        /// </summary>
        public int SummonCount;
        /// <summary>
        /// Also used directly as an index by WeaponPct when non-negative; UpgradeCost and
        /// UpgradeMax clamp it to 0 so they can be read with no weapon.
        /// </summary>
        public int EquippedWeapon = -1;   // tier, -1 = none
        /// <summary>
        /// One weapon level shared by every tier: WeaponPct evaluates each owned tier at this same
        /// level.
        /// </summary>
        public int WeaponLevel;
        /// <summary>
        /// WeaponOwned flags a tier as ever obtained, and WeaponCounts holds the copies that
        /// MergeAll can still use.
        /// </summary>
        public bool[] WeaponOwned = new bool[Balance.WeaponTiers];
        public int[] WeaponCounts = new int[Balance.WeaponTiers];

        // --- notices ---

        public bool HasNewNotice => NoticeSeen < Notices.LatestPatch;

        /// <summary>
        /// Stores the latest patch number, so HasNewNotice turns false until Notices.LatestPatch
        /// grows.
        /// </summary>
        public void MarkNoticeSeen() =>
            NoticeSeen = Notices.LatestPatch;

        // --- miracle ability ---

        public int[] AbilityKinds = new int[Balance.AbilityLineStages.Length];
        /// <summary>
        /// The ability arrays are parallel, one entry per line in Balance.AbilityLineStages. Grade
        /// 0 means the line is empty or, in the pending arrays, that nothing is pending.
        /// </summary>
        public int[] AbilityGrades = new int[Balance.AbilityLineStages.Length];
        public int[] AbilityPendKinds = new int[Balance.AbilityLineStages.Length];
        public int[] AbilityPendGrades = new int[Balance.AbilityLineStages.Length];
        /// <summary>
        /// A locked line keeps its result: it is skipped by rolling and adds to AbilityCost.
        /// </summary>
        public bool[] AbilityLocks = new bool[Balance.AbilityLineStages.Length];

        /// <summary>Whether the line shows and rolls at all.</summary>
        public bool AbilityLineOpen(int line) =>
            BestStage >= Balance.AbilityLineStages[line];

        /// <summary>Whether any line is open.</summary>
        public bool AbilityUnlocked => AbilityLineOpen(0);

        /// <summary>
        /// True while any line has a pending grade. All lines are then blocked from rolling and
        /// from lock changes until AcceptAbility or KeepAbility clears them.
        /// </summary>
        public bool AbilityPending
        {
            get
            {
                foreach (var g in AbilityPendGrades)
                    if (g > 0) return true;
                return false;
            }
        }

        /// <summary>
        /// A line rolls only when it has been reached by BestStage and is not locked.
        /// </summary>
        private bool AbilityRolls(int line) =>
            AbilityLineOpen(line) && !AbilityLocks[line];

        /// <summary>Medals per reroll: 10 plus 10 per locked line.</summary>
        public int AbilityCost
        {
            // Locks are counted over every line, whether it is open or not.
            get
            {
                var locked = 0;
                foreach (var l in AbilityLocks) if (l) locked++;
                // Example: if the rate is 10 and two lines are locked, a reroll costs 10 × (1 + 2)
                // = 30 medals.
                return Balance.AbilityRollCost * (1 + locked);
            }
        }

        /// <summary>
        /// Refuses while a result is pending, without enough medals, or when no line can roll, so a
        /// fully locked set never spends medals.
        /// </summary>
        public bool CanRollAbility
        {
            get
            {
                // Pending is checked first, so an unresolved result blocks a new roll even with
                // enough medals.
                if (AbilityPending || Medals < AbilityCost) return false;
                for (var i = 0; i < AbilityGrades.Length; i++)
                    if (AbilityRolls(i)) return true;      // at least one unlocked line
                return false;
            }
        }

        /// <summary>
        /// A line with grade 0 cannot be locked, so only lines that hold a result can be locked.
        /// </summary>
        public bool ToggleAbilityLock(int line)          // refused while pending
        {
            // total lock is allowed: locked lines simply never roll
            if (AbilityPending || AbilityGrades[line] <= 0) return false;
            // Flips the lock, so the same call both locks and unlocks.
            AbilityLocks[line] = !AbilityLocks[line];
            return true;
        }

        /// <summary>
        /// Rolls every rolling line into the pending arrays. AbilityFails counts rerolls in which
        /// no line rose, and once it reaches Balance.PotentialPity the first line below the top
        /// grade is forced up one grade.
        /// </summary>
        public bool RollAbility(System.Random rng)       // one pending roll per unlocked line
        {
            // All refusal cases are covered by CanRollAbility, so the medals below are only taken
            // when a roll happens.
            if (!CanRollAbility) return false;
            Medals -= AbilityCost;
            var anyUp = false;
            // Pity state is read once before the loop. Later lines see the same guard value, but
            // only until one line has gone up.
            var guard = AbilityFails >= Balance.PotentialPity;
            for (var i = 0; i < AbilityGrades.Length; i++)
            {
                if (!AbilityRolls(i)) continue;      // locked lines roll nothing
                // Each rolling line draws a grade from one uniform sample; the kind is drawn
                // separately below.
                var roll = Balance.RollPotentialGrade(rng.NextDouble());
                // Forcing stops as soon as any earlier line has gone up (naturally or forced).
                // Lines already at the top grade are skipped, so if every rolling line is capped
                // no upgrade happens and the fail count still grows.
                if (guard && !anyUp &&
                    AbilityGrades[i] < Balance.PotentialGrades.Length)
                    roll = Math.Max(roll, AbilityGrades[i] + 1);
                // An upgrade means the pending grade beats the line's accepted grade, not its
                // previous pending value.
                anyUp |= roll > AbilityGrades[i];
                // The kind is chosen uniformly over all abilities, independently of the grade.
                AbilityPendKinds[i] = rng.Next(Balance.Abilities.Length);
                AbilityPendGrades[i] = roll;
            }
            // Any single improved line resets the streak; otherwise the streak grows by one.
            AbilityFails = anyUp ? 0 : AbilityFails + 1;
            return true;
        }

        /// <summary>
        /// Copies each pending line into the accepted arrays and clears its pending grade. Locked
        /// lines have no pending grade and are left as they were.
        /// </summary>
        public bool AcceptAbility()
        {
            if (!AbilityPending) return false;
            for (var i = 0; i < AbilityGrades.Length; i++)
            {
                // Lines with no pending grade keep their accepted kind and grade.
                if (AbilityPendGrades[i] <= 0) continue;
                AbilityKinds[i] = AbilityPendKinds[i];
                AbilityGrades[i] = AbilityPendGrades[i];
                AbilityPendGrades[i] = 0;
            }
            return true;
        }

        /// <summary>
        /// Drops every pending result, so the accepted lines stay as they were. The medals spent on
        /// the roll are not returned.
        /// </summary>
        public bool KeepAbility()
        {
            if (!AbilityPending) return false;
            // Clearing the grades alone is enough, since the pending kinds are ignored while their
            // grades are 0.
            Array.Clear(AbilityPendGrades, 0, AbilityPendGrades.Length);
            return true;
        }

        /// <summary>Power change if every pending line were accepted.</summary>
        public double AbilityPowerGain
        {
            // Works by swapping the pending results into the live arrays, reading Power, and then
            // putting saved copies back.
            get
            {
                if (!AbilityPending) return 0;
                // Power reads Total, which reads AbilityGrades, so the swap has to go into the
                // live fields for the gain to show.
                var before = Power;
                // Clone copies the arrays before they are overwritten. Assigning the copies back
                // afterward leaves the fields pointing at new array objects.
                var keptKinds = (int[])AbilityKinds.Clone();
                var keptGrades = (int[])AbilityGrades.Clone();
                for (var i = 0; i < AbilityGrades.Length; i++)
                {
                    if (AbilityPendGrades[i] <= 0) continue;
                    AbilityKinds[i] = AbilityPendKinds[i];
                    AbilityGrades[i] = AbilityPendGrades[i];
                }
                // Example: Power 1000 before and 1040 with the pending lines gives a gain of 40; a
                // negative result means the reroll is worse.
                var gain = Power - before;
                AbilityKinds = keptKinds;
                AbilityGrades = keptGrades;
                // Lines without a pending grade were never touched, so only the pending lines
                // change the result.
                return gain;
            }
        }

        /// <summary>Rerolls while medals allow, accepting each result that raises
        /// power and keeping the old lines otherwise. Returns how many results
        /// were accepted.</summary>
        public int RollAllAbilities(System.Random rng)
        {
            // A result left pending from an earlier manual roll is settled first; otherwise
            // RollAbility would refuse and the loop would never start.
            var changed = 0;
            // Each roll is settled right away, because AbilityPending would block the next
            // RollAbility.
            KeepAbilityIfWorse(ref changed);
            while (RollAbility(rng)) KeepAbilityIfWorse(ref changed);
            // The loop ends when RollAbility refuses, usually because medals run below
            // AbilityCost.
            return changed;
        }

        /// <summary>
        /// Accepts a pending result only when it strictly raises Power; a gain of zero or less is
        /// dropped.
        /// </summary>
        private void KeepAbilityIfWorse(ref int changed)
        {
            if (!AbilityPending) return;
            if (AbilityPowerGain > 0) { AcceptAbility(); changed++; return; }
            KeepAbility();
        }

        /// <summary>
        /// Adds each accepted line's value to its stat, reusing the potential stat mapping; lines
        /// with grade 0 add nothing.
        /// </summary>
        private void AddAbilityBonus(StatBonus t)
        {
            for (var i = 0; i < AbilityGrades.Length; i++)
                if (AbilityGrades[i] > 0)
                    AddPotentialStat(t, Balance.Abilities[AbilityKinds[i]].Stat,
                        Balance.AbilityValue(AbilityKinds[i], AbilityGrades[i]));
        }

        // --- consumable buffs ---

        public double[] BuffTime = new double[Balance.Buffs.Length];  // seconds left
        /// <summary>
        /// Daily use counters, cleared by RollDay. BuffTime holds the seconds left and is decreased
        /// by TickBuffs.
        /// </summary>
        public int[] BuffUsed = new int[Balance.Buffs.Length];        // uses today

        /// <summary>
        /// IgnoreBuffs is not saved, so after a load it is false until code sets it again.
        /// </summary>
        public bool BuffOn(Buff b) => !IgnoreBuffs && BuffTime[(int)b] > 0;

        /// <summary>
        /// Can go negative only if BuffUsed is set above the daily limit elsewhere; UseBuff stops
        /// at zero.
        /// </summary>
        public int BuffLeft(Buff b) => Balance.BuffDailyUses - BuffUsed[(int)b];

        /// <summary>
        /// A buff can be stacked while its remaining time is below the cap, even if it is still
        /// running.
        /// </summary>
        public bool CanUseBuff(Buff b) =>
            BuffLeft(b) > 0 && BuffTime[(int)b] < Balance.BuffCapSeconds;

        /// <summary>
        /// Uses one daily charge and adds Balance.BuffSeconds. The total is cut at the cap, so
        /// stacking near the cap can waste part of the added time.
        /// </summary>
        public bool UseBuff(Buff b)
        {
            if (!CanUseBuff(b)) return false;
            var i = (int)b;
            BuffUsed[i]++;
            // Example: if BuffSeconds is 600 and the cap is 1800, using the buff at 1500 seconds
            // left sets it to 1800, not 2100.
            BuffTime[i] = Math.Min(Balance.BuffCapSeconds,
                BuffTime[i] + Balance.BuffSeconds);
            return true;
        }

        /// <summary>
        /// Counts every buff down by the elapsed seconds, stopping at 0 so BuffOn turns false and
        /// never sees negative time.
        /// </summary>
        public void TickBuffs(double dt)
        {
            for (var i = 0; i < BuffTime.Length; i++)
                BuffTime[i] = Math.Max(0, BuffTime[i] - dt);
        }

        /// <summary>Buff multipliers, so Combat stays free of save data.</summary>
        public double BuffAttackMul => BuffOn(Buff.Power) ? Balance.BuffAttackMul : 1;
        /// <summary>
        /// Each multiplier is 1 when its buff is off or IgnoreBuffs is set, so it can be multiplied
        /// in unconditionally.
        /// </summary>
        public double BuffMoveMul => BuffOn(Buff.Swift) ? Balance.BuffMoveMul : 1;
        public double BuffRewardMul => BuffOn(Buff.Bounty) ? Balance.BuffRewardMul : 1;

        private void AddBuffBonus(StatBonus t)
        {
            // Swift both scales movement through BuffMoveMul and adds attack speed to Total here.
            if (BuffOn(Buff.Swift)) t.AttackSpeed += Balance.BuffAttackSpeed;
        }

        // --- companions ---

        public int MainCompanion = -1;
        /// <summary>
        /// Parallel per-companion arrays. A level of 0 means not owned, copies are duplicates kept
        /// for levelling, and Subs flags the support slots.
        /// </summary>
        public int[] CompanionLevels = new int[Balance.Companions.Length];
        public int[] CompanionCopies = new int[Balance.Companions.Length];
        public bool[] CompanionSubs = new bool[Balance.Companions.Length];
        /// <summary>
        /// Tickets given by the most recent stage clear, set by GrantCompanionTickets; it is not
        /// saved and is 0 when no tickets were given.
        /// </summary>
        public int LastCompanionTickets { get; private set; }

        public bool CompanionsUnlocked =>
            BestStage >= Balance.CompanionUnlockStage;

        public int CompanionSummonLevel => Balance.CompanionSummonLevel(CompanionSummons);

        /// <summary>
        /// The number of sub slots grows with companion summon level, so it depends on how many
        /// draws have been made.
        /// </summary>
        public int CompanionSlots => Balance.CompanionSlots(CompanionSummonLevel);

        public bool HasCompanion(int id) => CompanionLevels[id] > 0;

        /// <summary>
        /// Counts flagged subs; SetMainCompanion clears the flag on the new main, so the main is
        /// not counted.
        /// </summary>
        public int SubCount
        {
            get
            {
                var n = 0;
                foreach (var s in CompanionSubs) if (s) n++;
                return n;
            }
        }

        /// <summary>
        /// Adds each owned companion's effect to one stat. The full value applies to the main and
        /// to subs; every other owned companion adds the reduced share.
        /// </summary>
        private void AddCompanionBonus(StatBonus b)
        {
            for (var i = 0; i < CompanionLevels.Length; i++)
            {
                if (!HasCompanion(i)) continue;
                var d = Balance.Companions[i];
                // Value is taken at the companion's current level before the ownership ratio is
                // applied.
                var value = Balance.CompanionEffect(i, CompanionLevels[i]);
                // A companion that is neither main nor sub keeps 20% of its stat.
                if (i != MainCompanion && !CompanionSubs[i]) value *= Balance.CompanionOwnedRatio;
                // Any stat not listed falls through to FinalPct.
                switch (d.Stat)
                {
                    case CompanionStat.Normal: b.NormalPct += value; break;
                    case CompanionStat.CritRate: b.CritRate += value; break;
                    case CompanionStat.Hp: b.HpPct += value; break;
                    case CompanionStat.Speed: b.AttackSpeed += value; break;
                    case CompanionStat.Damage: b.DamagePct += value; break;
                    case CompanionStat.Boss: b.BossPct += value; break;
                    case CompanionStat.CritDamage: b.CritDamage += value; break;
                    default: b.FinalPct += value; break;
                }
            }
        }

        /// <summary>Companion-ticket gacha; every 50th draw is top tier.</summary>
        public List<int> SummonCompanions(int times, System.Random rng)
        {
            // Needs all requested tickets up front; a short balance or times of 0 or less returns
            // an empty list with nothing spent.
            var drawn = new List<int>();
            if (times <= 0 || CompanionTickets < times) return drawn;
            CompanionTickets -= times;
            // Companion draws count toward the same Summon mission as weapon draws.
            CountMission(Mission.Summon, times);
            for (var i = 0; i < times; i++)
            {
                // Level is read before the counter goes up, so a draw that raises the summon level
                // affects only the draws after it in the batch.
                var level = CompanionSummonLevel;
                CompanionSummons++;
                // Every 50th draw is the current level's top companion;
                // otherwise the level's rate table decides.
                var id = CompanionSummons % Balance.PityEvery == 0
                    ? Balance.CompanionMaxId(level) : Balance.RollCompanion(level, rng.NextDouble());
                // A first copy sets level 1 and adds no copy; duplicates go to the copy pool that
                // LevelCompanion spends.
                if (HasCompanion(id)) CompanionCopies[id]++;
                else CompanionLevels[id] = 1;
                // The first companion ever drawn becomes main automatically.
                if (MainCompanion < 0) MainCompanion = id;
                drawn.Add(id);
            }
            return drawn;
        }

        /// <summary>
        /// Levelling needs an owned companion below Balance.CompanionMaxLevel and enough copies for
        /// its current level.
        /// </summary>
        public bool CanLevelCompanion(int id) =>
            HasCompanion(id) && CompanionLevels[id] < Balance.CompanionMaxLevel &&
            CompanionCopies[id] >= Balance.CompanionCopiesNeed(CompanionLevels[id]);

        public bool LevelCompanion(int id)
        {
            if (!CanLevelCompanion(id)) return false;
            // Cost is read at the old level before the increment. Example: needing 3 copies at
            // level 2 with 5 held leaves 2 copies and level 3.
            CompanionCopies[id] -= Balance.CompanionCopiesNeed(CompanionLevels[id]);
            CompanionLevels[id]++;
            return true;
        }

        /// <summary>
        /// The new main loses its sub flag. The former main is not turned into a sub and drops to
        /// the owned-only share.
        /// </summary>
        public bool SetMainCompanion(int id)
        {
            if (!HasCompanion(id)) return false;
            CompanionSubs[id] = false;
            MainCompanion = id;
            return true;
        }

        /// <summary>
        /// Removing a sub is always allowed. Adding one needs a free slot, and the main cannot
        /// become a sub.
        /// </summary>
        public bool ToggleSubCompanion(int id)
        {
            if (!HasCompanion(id) || id == MainCompanion) return false;
            if (CompanionSubs[id]) { CompanionSubs[id] = false; return true; }
            if (SubCount >= CompanionSlots) return false;
            CompanionSubs[id] = true;
            return true;
        }

        /// <summary>Auto button: level up everything the copies allow, then pick
        /// main and subs from the highest id down.</summary>
        public void AutoCompanions()
        {
            // Each companion is levelled repeatedly until it runs out of copies or reaches the max
            // level.
            for (var i = 0; i < CompanionLevels.Length; i++) while (LevelCompanion(i)) { }
            // Clears all sub flags and the main before choosing again, so earlier picks carry no
            // weight.
            for (var i = 0; i < CompanionSubs.Length; i++) CompanionSubs[i] = false;
            MainCompanion = -1;
            // Walking from the highest id down, the first owned companion becomes main and the
            // next ones fill sub slots until CompanionSlots is reached.
            for (var i = CompanionLevels.Length - 1; i >= 0; i--)
            {
                if (!HasCompanion(i)) continue;
                if (MainCompanion < 0) MainCompanion = i;
                else if (SubCount < CompanionSlots) CompanionSubs[i] = true;
            }
        }

        /// <summary>
        /// Called with the cleared stage. stage + 1 is the newly reached stage, and nothing is
        /// given before it reaches the companion unlock stage.
        /// </summary>
        private void GrantCompanionTickets(int stage)
        {
            LastCompanionTickets = 0;
            if (stage + 1 < Balance.CompanionUnlockStage) return;
            // Reaching the unlock stage exactly pays the starting grant; each later clear pays
            // half the weapon-ticket amount, rounded down by integer division.
            LastCompanionTickets = stage + 1 == Balance.CompanionUnlockStage
                ? Balance.CompanionStartTickets : Balance.ClearTickets(stage) / 2;
            CompanionTickets += LastCompanionTickets;
        }

        // --- dungeons ---

        public int[] DungeonUsed = new int[Balance.Dungeons.Length];
        /// <summary>
        /// Highest level beaten per dungeon. A value above 0 enables CanSweep, and Sweep replays at
        /// this level.
        /// </summary>
        public int[] DungeonBest = new int[Balance.Dungeons.Length];   // highest level beaten

        /// <summary>Daily limits refresh at midnight (call on load/foreground).</summary>
        public bool RollDay(DateTime now)
        {
            // Encodes the date as one increasing integer, for example a day of month 5 in month 3
            // adds 305 to Year × 10000, so later days compare greater.
            var day = now.Year * 10000 + now.Month * 100 + now.Day;
            // An equal or earlier day is ignored, so repeated calls on the same day and a clock
            // set back do not reset anything.
            if (day <= DailyDay) return false;
            DailyDay = day;
            Array.Clear(DungeonUsed, 0, DungeonUsed.Length);
            RaidUsed = 0;
            // The tower board resets every Monday.
            var week = (now.Date - new DateTime(2024, 1, 1)).Days / 7;
            if (week != TowerWeek) { TowerWeek = week; TowerWeekBest = 0; }
            Array.Clear(ShopUsed, 0, ShopUsed.Length);
            Array.Clear(BuffUsed, 0, BuffUsed.Length);
            Array.Clear(MissionProgress, 0, MissionProgress.Length);
            Array.Clear(MissionClaimed, 0, MissionClaimed.Length);
            // Login is counted after the mission arrays are cleared, so each new day starts with
            // the Login mission at 1.
            CountMission(Mission.Login);
            return true;
        }

        public bool DungeonUnlocked(int kind) =>
            BestStage >= Balance.Dungeons[kind].UnlockStage;

        /// <summary>
        /// Balance.DungeonEntries is the shared daily limit per kind, with use counted in
        /// DungeonUsed.
        /// </summary>
        public int DungeonLeft(int kind) => Balance.DungeonEntries - DungeonUsed[kind];

        public bool CanEnterDungeon(int kind) => DungeonUnlocked(kind) && DungeonLeft(kind) > 0;

        /// <summary>
        /// Sweeping also needs a free entry and at least one prior clear.
        /// </summary>
        public bool CanSweep(int kind) => CanEnterDungeon(kind) && DungeonBest[kind] > 0;

        /// <summary>Highest level (capped at the best stage) whose HP this damage can beat.</summary>
        public int DungeonLevelOf(double damage)
        {
            // Starts at 1 and raises the level while the next level's HP is within the damage,
            // never going past BestStage. A damage too low for any level still returns 1.
            var level = 1;
            // Example: if HP for level 2 is 1000 and for level 3 is 2000, damage 1500 gives level
            // 2.
            for (var l = 2; l <= BestStage && Balance.DungeonHp(l) <= damage; l++) level = l;
            return level;
        }

        /// <summary>
        /// Entry use is counted separately from rewards, so callers pair it with GrantDungeon for a
        /// manual run; Sweep does both.
        /// </summary>
        public void UseDungeon(int kind) => DungeonUsed[kind]++;

        /// <summary>Credit a beaten dungeon. Returns the awarded amount.</summary>
        public int GrantDungeon(int kind, int level)
        {
            // Best level only ever rises, so a lower replay keeps the earlier record.
            DungeonBest[kind] = Math.Max(DungeonBest[kind], level);
            var amount = Balance.DungeonReward(kind, level);
            // The reward kind comes from the dungeon's definition and goes through AddReward.
            AddReward(Balance.Dungeons[kind].Reward, amount);
            CountMission(Mission.Dungeon);
            return amount;
        }

        /// <summary>Instantly clears the dungeon at its best cleared level.</summary>
        public int Sweep(int kind)
        {
            // Refuses without a free entry or a previous clear, and returns 0 in that case.
            if (!CanSweep(kind)) return 0;
            UseDungeon(kind);
            return GrantDungeon(kind, DungeonBest[kind]);
        }

        // --- raid ---

        public bool RaidUnlocked => BestStage >= Balance.RaidUnlockStage;

        /// <summary>
        /// RaidUsed is cleared by RollDay. GrantRaid does not change it, so a manual raid must
        /// count its own entry.
        /// </summary>
        public int RaidLeft => Balance.RaidEntries - RaidUsed;

        public bool CanEnterRaid => RaidUnlocked && RaidLeft > 0;

        public bool CanSweepRaid => CanEnterRaid && RaidBest > 0;

        /// <summary>Credit a raid; a defeat pays half of the share dealt.</summary>
        public RaidResult GrantRaid(int level, double dealt, bool won)
        {
            // Only a win can raise RaidBest; a defeat still pays a share.
            if (won) RaidBest = Math.Max(RaidBest, level);
            // The ternary binds last: a win gives 1, and a loss gives dealt clamped to 0..1 times
            // Balance.RaidLossShare. Example: dealt 0.6 with a share of 0.5 gives 0.3.
            var mul = won ? 1.0 : Math.Max(0.0, Math.Min(1.0, dealt))
                * Balance.RaidLossShare;
            // Scrolls round up, so any positive product pays at least one; tickets and cubes round
            // down and can come out as 0.
            var scrolls = (int)Math.Ceiling(Balance.RaidScrolls(level) * mul);
            var tickets = (int)Math.Floor(Balance.RaidCompanionTickets(level) * mul);
            var cubes = (int)Math.Floor(Balance.RaidCubes(level) * mul);
            Scrolls += scrolls;
            CompanionTickets += tickets;
            Cubes += cubes;
            return new RaidResult(level, won, scrolls, tickets, cubes);
        }

        /// <summary>One daily raid, won instantly at the best cleared level.</summary>
        public RaidResult? SweepRaid()
        {
            // Returns null instead of a result when there is no entry left or no raid has been won
            // yet.
            if (!CanSweepRaid) return null;
            RaidUsed++;
            // Passing 1 as the dealt share together with won means the sweep pays the full amount
            // at the best level.
            return GrantRaid(RaidBest, 1, true);
        }

        // --- battle tower (floors open from stage 121) ---

        public bool TowerUnlocked => BestStage >= Balance.TowerUnlockStage;

        /// <summary>Any floor is open to play; only a new best floor pays,
        /// and every tenth such floor adds cubes.</summary>
        public void ClearTowerFloor(int floor)
        {
            // The weekly best follows every clear, reruns included, while payouts below depend on
            // the all-time best.
            TowerWeekBest = Math.Max(TowerWeekBest, floor);
            // Only a floor above TowerBest pays. A skipped floor is never paid, since reaching a
            // higher one moves TowerBest past it.
            if (floor <= TowerBest) return;     // rerun pays nothing: no farming
            TowerBest = floor;
            Medals += Balance.TowerMedals;
            // Cubes are added only on a new best floor that is a multiple of
            // Balance.TowerCubeEvery.
            if (floor % Balance.TowerCubeEvery == 0) Cubes += Balance.TowerCubes;
        }

        // --- dungeon shop ---

        public int[] ShopUsed = new int[Balance.Shop.Length];

        /// <summary>
        /// ShopUsed is cleared daily by RollDay, so each Limit is a per-day cap.
        /// </summary>
        public bool ShopUnlocked(int i) => BestStage >= Balance.Shop[i].UnlockStage;

        public int ShopLeft(int i) => Balance.Shop[i].Limit - ShopUsed[i];

        /// <summary>Gold price: the listed kills at the player's best stage.</summary>
        public double ShopCost(int i) =>
            Math.Ceiling(Balance.Shop[i].GoldKills * Balance.MonsterGold(BestStage));

        public bool CanBuyShop(int i) =>
            ShopUnlocked(i) && ShopLeft(i) > 0 && Gold >= ShopCost(i);

        /// <summary>
        /// Deducts the price computed at call time, counts the purchase and grants the item's
        /// reward kind and amount.
        /// </summary>
        public bool BuyShop(int i)
        {
            if (!CanBuyShop(i)) return false;
            Gold -= ShopCost(i);
            ShopUsed[i]++;
            AddReward(Balance.Shop[i].Reward, Balance.Shop[i].Amount);
            return true;
        }

        /// <summary>Any gold-free offer still up (tab notification).</summary>
        public bool AnyShopFree
        {
            get
            {
                for (var i = 0; i < Balance.Shop.Length; i++)
                    if (Balance.Shop[i].GoldKills <= 0 && CanBuyShop(i)) return true;
                return false;
            }
        }

        /// <summary>
        /// Routes a reward amount to its balance. Any kind not listed, including stones, falls into
        /// Stones through the default branch.
        /// </summary>
        public void AddReward(RewardKind kind, int amount)
        {
            switch (kind)
            {
                case RewardKind.Tickets: Tickets += amount; break;
                case RewardKind.CompanionTickets: CompanionTickets += amount; break;
                case RewardKind.Scrolls: Scrolls += amount; break;
                case RewardKind.Medals: Medals += amount; break;
                case RewardKind.Cubes: Cubes += amount; break;
                default: Stones += amount; break;
            }
        }

        // --- daily missions ---

        public int[] MissionProgress = new int[Balance.Missions.Length];
        /// <summary>
        /// Both mission arrays are indexed by the Mission enum value and cleared by RollDay.
        /// </summary>
        public bool[] MissionClaimed = new bool[Balance.Missions.Length];

        /// <summary>
        /// Progress is capped at the goal, so extra counts after completion are discarded.
        /// </summary>
        public void CountMission(Mission mission, int amount = 1)
        {
            var i = (int)mission;
            MissionProgress[i] = Math.Min(
                Balance.Missions[i].Goal, MissionProgress[i] + amount);
        }

        /// <summary>Weapon and dungeon missions wait for their unlock.</summary>
        public bool MissionActive(int i)
        {
            // Only the Summon and Dungeon missions depend on unlocks. Summon is gated on weapons,
            // although companion draws also count toward it.
            switch ((Mission)i)
            {
                case Mission.Summon: return WeaponsUnlocked;
                case Mission.Dungeon: return DungeonUnlocked(0);
                default: return true;
            }
        }

        /// <summary>The guaranteed daily mission: all the others.</summary>
        private bool AllOthersClaimed()
        {
            // Inactive missions are skipped, so early players can finish the all-rewards mission
            // without the locked ones.
            for (var i = 0; i < Balance.Missions.Length; i++)
                if (i != (int)Mission.AllRewards && MissionActive(i) && !MissionClaimed[i]) return false;
            return true;
        }

        /// <summary>
        /// The all-rewards mission has no progress counter; it is done once every other active
        /// mission has been claimed.
        /// </summary>
        public bool MissionDone(int i) => i == (int)Mission.AllRewards
            ? AllOthersClaimed()
            : MissionProgress[i] >= Balance.Missions[i].Goal;

        public bool CanClaimMission(int i) =>
            MissionActive(i) && !MissionClaimed[i] && MissionDone(i);

        /// <summary>
        /// Marks the mission claimed before granting its reward, so it can be claimed once per day.
        /// </summary>
        public bool ClaimMission(int i)
        {
            if (!CanClaimMission(i)) return false;
            MissionClaimed[i] = true;
            AddReward(Balance.Missions[i].Reward, Balance.Missions[i].Amount);
            return true;
        }

        /// <summary>Claims every finished mission in order. Returns the number claimed.</summary>
        public int ClaimAllMissions()
        {
            // Claims in index order. The all-rewards mission is picked up in the same pass only if
            // its index comes after the missions it waits for.
            var claimed = 0;
            for (var i = 0; i < Balance.Missions.Length; i++)
                if (ClaimMission(i)) claimed++;
            return claimed;
        }

        public bool AnyMissionClaimable
        {
            get
            {
                for (var i = 0; i < Balance.Missions.Length; i++)
                    if (CanClaimMission(i)) return true;
                return false;
            }
        }

        // ---------------------------------------------------------------- derived

        private StatBonus total;

        /// <summary>Combined multipliers: bonus + derived point effects.</summary>
        public StatBonus Total
        {
            // Reuses one StatBonus and rewrites every field on each read, so a reference kept from
            // an earlier read changes when Total is read again.
            get
            {
                if (total == null) total = new StatBonus();
                // Attack also includes WeaponPct, which is computed live from owned and equipped
                // weapons.
                total.AttackPct = Bonus.AttackPct + PointAttack * Balance.PointAttackPct + WeaponPct;
                // Stats with no point counterpart copy Bonus directly and then receive additions
                // only from the helpers below.
                total.HpPct = Bonus.HpPct;
                total.DamagePct = Bonus.DamagePct;
                total.BossPct = Bonus.BossPct;
                total.NormalPct = Bonus.NormalPct;
                total.FinalPct = Bonus.FinalPct;
                total.CritRate = Bonus.CritRate + PointCritRate * Balance.PointCritRate;
                total.CritDamage = Bonus.CritDamage + PointCritDamage * Balance.PointCritDamage;
                total.Penetration = Bonus.Penetration + PointPenetration * Balance.PointPenetration;
                total.SkillPct = Bonus.SkillPct + PointSkill * Balance.PointSkill;
                total.AttackSpeed = Bonus.AttackSpeed + PointSpeed * Balance.PointAttackSpeed;
                total.Accuracy = Bonus.Accuracy + PointAccuracy * Balance.PointAccuracy;
                total.HpRegen = Bonus.HpRegen + PointRegen * Balance.PointRegen;
                total.CooldownReduction = Bonus.CooldownReduction + PointCooldown * Balance.PointCooldown;
                // Each helper adds on top of the values just set, so the order of the adders does
                // not change the sums.
                AddCompanionBonus(total);
                AddJobBonus(total);
                AddPotentialBonus(total);
                AddAbilityBonus(total);
                AddBuffBonus(total);
                return total;
            }
        }

        /// <summary>Resize array fields after loading an old save that lacks new stats.</summary>
        public void FitArrays()
        {
            // Each array is resized to the current table length: a missing array is created empty,
            // a shorter one is padded with default values and a longer one is cut.
            AbilityKinds = Fit(AbilityKinds, Balance.AbilityLineStages.Length);
            AbilityGrades = Fit(AbilityGrades, Balance.AbilityLineStages.Length);
            AbilityPendKinds = Fit(AbilityPendKinds, Balance.AbilityLineStages.Length);
            AbilityPendGrades = Fit(AbilityPendGrades, Balance.AbilityLineStages.Length);
            AbilityLocks = Fit(AbilityLocks, Balance.AbilityLineStages.Length);
            DungeonUsed = Fit(DungeonUsed, Balance.Dungeons.Length);
            DungeonBest = Fit(DungeonBest, Balance.Dungeons.Length);
            MissionProgress = Fit(MissionProgress, Balance.Missions.Length);
            MissionClaimed = Fit(MissionClaimed, Balance.Missions.Length);
            ShopUsed = Fit(ShopUsed, Balance.Shop.Length);
            GearLevels = Fit(GearLevels, Balance.GearSlots.Length);
            GearGrades = Fit(GearGrades, Balance.GearSlots.Length);
            GearStars = Fit(GearStars, Balance.GearSlots.Length);
            GearFails = Fit(GearFails, Balance.GearSlots.Length);
            PotKinds = Fit(PotKinds, Balance.GearSlots.Length);
            PotGrades = Fit(PotGrades, Balance.GearSlots.Length);
            PotPendKinds = Fit(PotPendKinds, Balance.GearSlots.Length);
            PotPendGrades = Fit(PotPendGrades, Balance.GearSlots.Length);
            PotFails = Fit(PotFails, Balance.GearSlots.Length);
            BuffTime = Fit(BuffTime, Balance.Buffs.Length);
            BuffUsed = Fit(BuffUsed, Balance.Buffs.Length);
            CompanionLevels = Fit(CompanionLevels, Balance.Companions.Length);
            CompanionCopies = Fit(CompanionCopies, Balance.Companions.Length);
            CompanionSubs = Fit(CompanionSubs, Balance.Companions.Length);
        }

        private static T[] Fit<T>(T[] array, int length)
        {
            // A save without the field loads it as null, so this makes a new zeroed array.
            if (array == null) return new T[length];
            // Array.Resize copies into a new array and pads with default values, so new slots
            // start at 0 or false.
            if (array.Length != length) Array.Resize(ref array, length);
            return array;
        }

        /// <summary>
        /// Maps a PointStat to its counter; any value not listed reads PointMaxMp.
        /// </summary>
        public int PointLevel(PointStat stat)
        {
            switch (stat)
            {
                case PointStat.Attack: return PointAttack;
                case PointStat.CritRate: return PointCritRate;
                case PointStat.CritDamage: return PointCritDamage;
                case PointStat.AttackSpeed: return PointSpeed;
                case PointStat.Accuracy: return PointAccuracy;
                case PointStat.Penetration: return PointPenetration;
                case PointStat.Skill: return PointSkill;
                case PointStat.Regen: return PointRegen;
                case PointStat.Cooldown: return PointCooldown;
                default: return PointMaxMp;
            }
        }

        /// <summary>
        /// The cost is based on the stat's current level, so each purchase can change the price of
        /// the next one.
        /// </summary>
        public bool SpendPoint(PointStat stat)
        {
            // On refusal nothing changes. Example: with cost 3 and 2.5 points, no point is spent.
            var cost = Balance.PointCost(PointLevel(stat));
            if (Points < cost) return false;
            Points -= cost;
            switch (stat)
            {
                case PointStat.Attack: PointAttack++; break;
                case PointStat.CritRate: PointCritRate++; break;
                case PointStat.CritDamage: PointCritDamage++; break;
                case PointStat.AttackSpeed: PointSpeed++; break;
                case PointStat.Accuracy: PointAccuracy++; break;
                case PointStat.Penetration: PointPenetration++; break;
                case PointStat.Skill: PointSkill++; break;
                case PointStat.Regen: PointRegen++; break;
                case PointStat.Cooldown: PointCooldown++; break;
                default: PointMaxMp++; break;
            }
            return true;
        }

        /// <summary>Auto: invest into whichever unlocked stat is currently lowest.</summary>
        public void SpendPointsEvenly()
        {
            // Each pass picks one stat and buys one level, repeating until the chosen stat cannot
            // be paid for, even if another stat would still be affordable.
            while (true)
            {
                // Attack starts as the pick and is never gated. A strict less-than keeps the
                // earliest enum value among equal levels.
                var pick = PointStat.Attack;
                foreach (PointStat stat in Enum.GetValues(typeof(PointStat)))
                {
                    // Accuracy and MaxMp are skipped below region 1, Penetration and Skill below
                    // region 2, and Regen and Cooldown below region 3, based on BestStage.
                    if ((stat == PointStat.Accuracy || stat == PointStat.MaxMp) &&
                        Balance.RegionOf(BestStage) < 1) continue;
                    if ((stat == PointStat.Penetration || stat == PointStat.Skill) &&
                        Balance.RegionOf(BestStage) < 2) continue;
                    if ((stat == PointStat.Regen || stat == PointStat.Cooldown) &&
                        Balance.RegionOf(BestStage) < 3) continue;
                    if (PointLevel(stat) < PointLevel(pick)) pick = stat;
                }
                // A failed purchase ends the loop, so it terminates once points run below the
                // cost.
                if (!SpendPoint(pick)) break;
            }
        }

        /// <summary>Effective attack.</summary>
        public double Attack =>
            (Balance.BaseAttack
                + (Level - 1) * Balance.AttackPerLevel
                + AttackTrain * Balance.AttackPerTrain
                + GearAttackTotal)
            * (1 + Total.AttackPct) * BuffAttackMul;
        /// <summary>
        /// Defense grows only with level and training; no percentage bonus or buff applies to it.
        /// </summary>
        public double Defense => Balance.BaseDefense
            + (Level - 1) * Balance.DefensePerLevel
            + DefenseTrain * Balance.DefensePerTrain;
        /// <summary>
        /// Gear HP is added to the flat base before the HP percentage multiplies the sum.
        /// </summary>
        public double MaxHp => (Balance.BaseHp
            + (Level - 1) * Balance.HpPerLevel + GearHpTotal) * (1 + Total.HpPct);
        public double MaxMp => Balance.BaseMp
            + (Level - 1) * Balance.MpPerLevel + PointMaxMp * Balance.PointMaxMp;
        /// <summary>
        /// Regen grows with MP above the base, such as MP from levels and MaxMp points, at
        /// Balance.MpRegenOfExtra per point of extra MP.
        /// </summary>
        public double MpRegen => Balance.MpRegenPerSecond + (MaxMp - Balance.BaseMp) * Balance.MpRegenOfExtra;

        /// <summary>Overall power score from offense, defense, HP, MP and
        /// accuracy.</summary>
        public double Power => Attack * Combat.ExpectedCritFactor(Total)
            * (1 + Total.AttackSpeed) * (1 + Total.DamagePct)
            * (1 + Total.FinalPct) * (1 + (Total.BossPct + Total.NormalPct) / 2)
            * (1 + Total.Penetration) * (1 + Total.SkillPct * 0.5)
            * (1 + Combat.CooldownReduction(Total) * 0.5)
            * 10 + Defense * 5 + MaxHp * (1 + Total.HpRegen * 10)
            + MaxMp + Total.Accuracy * 5;

        /// <summary>
        /// Kills needed for the stage come from Balance.KillsPerStage.
        /// </summary>
        public bool StageReady => StageKills >= Balance.KillsPerStage;

        public double ExpToNext => Balance.ExpToNext(Level);
        /// <summary>
        /// Clamped so a bar never shows more than full.
        /// </summary>
        public double ExpRatio => Math.Min(1, Exp / ExpToNext);

        /// <summary>Add exp; returns how many level-ups resulted.</summary>
        public int AddExp(double amount)
        {
            // Negative exp is rejected with an exception instead of being subtracted.
            if (amount < 0) throw new ArgumentOutOfRangeException("amount");
            Exp += amount;
            var ups = 0;
            // ExpToNext is read again after each level-up, so one large gain can cross several
            // levels. Example: needs of 100 then 120 and a gain of 250 leave 30 exp, two levels
            // higher.
            while (Exp >= ExpToNext) { Exp -= ExpToNext; Level++; ups++; }
            return ups;
        }

        /// <summary>
        /// Each training cost depends on how often that stat has been trained.
        /// </summary>
        public double AttackTrainCost => Balance.TrainCost(AttackTrain);
        public double DefenseTrainCost => Balance.TrainCost(DefenseTrain);

        public bool TrainAttack()
        {
            // Both training methods check gold against the current cost, then pay it and raise the
            // count; gold can never go negative here.
            if (Gold < AttackTrainCost) return false;
            Gold -= AttackTrainCost; AttackTrain++;
            return true;
        }

        public bool TrainDefense()
        {
            if (Gold < DefenseTrainCost) return false;
            Gold -= DefenseTrainCost; DefenseTrain++;
            return true;
        }

        /// <summary>
        /// Pays only when stage + 1 is a new best. Replaying an older stage returns 0 and grants
        /// nothing.
        /// </summary>
        public int ClearStage(int stage)
        {
            var next = stage + 1;
            if (next <= BestStage) return 0;
            BestStage = next;
            // Companion tickets, medals and weapon tickets are all keyed on the stage just
            // cleared; only the weapon ticket count is returned.
            GrantCompanionTickets(stage);
            Medals += Balance.ClearMedals(stage);
            var earned = Balance.ClearTickets(stage);
            Tickets += earned;
            return earned;
        }

        /// <summary>Gear opens from stage 21.</summary>
        public bool GearUnlocked => BestStage >= Balance.GearUnlockStage;

        public bool HasGear(int slot) => GearLevels[slot] > 0;

        /// <summary>
        /// Empty slots add 0 attack and HP; filled ones use level, grade and stars through Balance.
        /// </summary>
        public double GearAttackOf(int slot) => HasGear(slot)
            ? Balance.GearAttack(GearLevels[slot], GearGrades[slot], GearStars[slot]) : 0;

        public double GearHpOf(int slot) => HasGear(slot)
            ? Balance.GearHp(GearLevels[slot], GearGrades[slot], GearStars[slot]) : 0;

        public double GearAttackTotal
        {
            get { double s = 0; for (var i = 0; i < GearLevels.Length; i++) s += GearAttackOf(i); return s; }
        }

        public double GearHpTotal
        {
            get { double s = 0; for (var i = 0; i < GearLevels.Length; i++) s += GearHpOf(i); return s; }
        }

        /// <summary>One gear drop at the current stage: random slot and grade; auto-equip
        /// only when it lifts that slot's attack from its current piece.</summary>
        public GearDrop RollGear(System.Random rng)
        {
            // Slot is uniform over all slots, and the grade comes from the current play stage.
            var slot = rng.Next(GearLevels.Length);
            var grade = Balance.RollGearGrade(Stage, rng.NextDouble());
            // Compared at 0 stars on both sides, so stars on the existing piece do not protect it
            // from replacement.
            var better = !HasGear(slot)
                || Balance.GearAttack(Stage, grade, 0) > Balance.GearAttack(GearLevels[slot], GearGrades[slot], 0);
            // A worse drop is turned into two scrolls, a better one into one scroll.
            Scrolls += better
                ? 1
                : 2;
            // Replacing a piece changes level and grade only; the slot's stars and star fail count
            // carry over to the new piece.
            if (better) { GearLevels[slot] = Stage; GearGrades[slot] = grade; }
            return new GearDrop(slot, grade, Stage, better);
        }

        /// <summary>
        /// Needs a piece in the slot, stars below the max and enough scrolls for the next star.
        /// </summary>
        public bool CanStar(int slot) => HasGear(slot) && GearStars[slot] < Balance.GearMaxStar &&
            Scrolls >= Balance.GearStarCost(GearStars[slot]);

        /// <summary>
        /// After Balance.GearStarPity failed attempts in a row the chance becomes 1, so the next
        /// star is certain.
        /// </summary>
        public double StarChance(int slot) =>
            GearFails[slot] >= Balance.GearStarPity
                ? 1.0 : Balance.GearStarChance(GearStars[slot]);

        public bool Star(int slot, System.Random rng)
        {
            if (!CanStar(slot)) return false;
            // Scrolls are paid before the roll and are not returned on a miss.
            Scrolls -= Balance.GearStarCost(GearStars[slot]);
            // A sample at or above the chance is a miss and adds to the fail count; a success
            // resets the count to 0.
            if (rng.NextDouble() >= StarChance(slot)) { GearFails[slot]++; return false; }
            GearStars[slot]++; GearFails[slot] = 0; return true;
        }

        /// <summary>Upgrades the weakest improvable slot until stuck; returns count.</summary>
        public int StarAll(System.Random rng)
        {
            var done = 0;
            while (true)
            {
                // Picks the slot with the fewest stars among those that can still star, preferring
                // the lowest index on ties, and stops when none remain.
                var pick = -1;
                for (var i = 0; i < GearLevels.Length; i++)
                    if (CanStar(i) && (pick < 0 || GearStars[i] < GearStars[pick])) pick = i;
                if (pick < 0) return done;
                // Failed attempts still use scrolls, so the loop moves toward its end even when
                // nothing succeeds.
                if (Star(pick, rng)) done++;
            }
        }

        public JobDef Job => Balance.Jobs[JobPath];

        /// <summary>
        /// JobTier 0 uses the starting name; tier K reads the path's name at index K - 1.
        /// </summary>
        public string JobName => JobTier == 0 ? Balance.StartJobName : Job.Names[JobTier - 1];

        /// <summary>
        /// At the max tier the path's art name gets "3" appended; other tiers use the base art.
        /// </summary>
        public string HeroArt => JobTier == 0 ? Balance.StartJobArt
            : JobTier < Balance.JobMaxTier ? Job.Art : Job.Art + "3";

        /// <summary>
        /// Any tier of 2 or more uses the third-change stage; CanPromote stops the maximum tier
        /// from promoting again.
        /// </summary>
        public int NextJobStage => JobTier == 0 ? Balance.JobFirstStage
            : JobTier == 1 ? Balance.JobSecondStage : Balance.JobThirdStage;

        public bool CanPromote =>
            JobTier < Balance.JobMaxTier && BestStage >= NextJobStage;

        private static bool ValidJob(int path) =>
            path >= 0 && path < Balance.Jobs.Length;

        /// <summary>First change picks a path; later changes continue it.</summary>
        public bool Promote(int path)
        {
            // A path other than the current one is refused once classed, so only the first
            // promotion chooses the path.
            if (!CanPromote || !ValidJob(path) || (JobTier > 0 && path != JobPath)) return false;
            JobPath = path;
            JobTier++;
            return true;
        }

        /// <summary>Switch to another class path, keeping tier and potentials.</summary>
        public bool ChangeJob(int path)
        {
            // Only a classed player can switch, and only to a different valid path. The tier is
            // kept, so the new path's bonuses apply at the same tier.
            if (JobTier == 0 || !ValidJob(path) || path == JobPath) return false;
            JobPath = path;
            return true;
        }

        /// <summary>
        /// Indexes past the shared skill table fall through to the current path's skill.
        /// </summary>
        public SkillDef SkillAt(int i) =>
            i < Balance.Skills.Length ? Balance.Skills[i] : Job.Skill;

        /// <summary>
        /// Only the job skill is scaled by tier through Balance.JobSkillMul; shared skills keep
        /// their own multiplier.
        /// </summary>
        public double SkillMultiplier(int i) => SkillAt(i).DamageMultiplier
            * (i >= Balance.Skills.Length ? Balance.JobSkillMul(JobTier) : 1);

        private void AddJobBonus(StatBonus t)
        {
            if (JobTier == 0) return;
            // Only the current tier's entry is applied, so the bonuses of earlier tiers are not
            // added on top.
            var b = Job.Bonuses[JobTier - 1];
            t.HpPct += b.HpPct;
            t.DamagePct += b.DamagePct;
            t.SkillPct += b.SkillPct;
            t.CritRate += b.CritRate;
            t.CritDamage += b.CritDamage;
            t.AttackSpeed += b.AttackSpeed;
            t.CooldownReduction += b.CooldownReduction;
        }

        // --- potential (class effects, unlocked at stage 91) ---

        public bool PotentialUnlocked => BestStage >= Balance.PotentialUnlockStage;

        public bool HasPending(int slot) => PotPendGrades[slot] > 0;

        /// <summary>
        /// One cube per roll, and a slot's pending result has to be settled before it can roll
        /// again.
        /// </summary>
        public bool CanRollPotential(int slot) =>
            PotentialUnlocked && HasGear(slot) && Cubes > 0 && !HasPending(slot);

        /// <summary>After ten straight misses on a slot the next roll is guaranteed to upgrade.</summary>
        public bool RollPotential(int slot, System.Random rng)
        {
            if (!CanRollPotential(slot)) return false;
            Cubes--;
            // The grade uses the same table as abilities. Pity is per slot here, unlike the single
            // AbilityFails streak.
            var grade = Balance.RollPotentialGrade(rng.NextDouble());
            // A slot at the top grade cannot be forced higher, and its fail streak is reset.
            var capped = PotGrades[slot] >= Balance.PotentialGrades.Length;
            if (!capped && PotFails[slot] >= Balance.PotentialPity)
                grade = Math.Max(grade, PotGrades[slot] + 1);
            // The streak resets on any improvement or at the cap; a roll equal to or below the
            // current grade counts as a miss.
            PotFails[slot] = capped || grade > PotGrades[slot] ? 0 : PotFails[slot] + 1;
            // The kind is uniform over all potentials, so even an upgraded grade can come with a
            // less useful stat.
            PotPendKinds[slot] = rng.Next(Balance.Potentials.Length);
            PotPendGrades[slot] = grade;
            return true;
        }

        public bool AcceptPotential(int slot)
        {
            // Accept and Keep both refuse when nothing is pending, and either one frees the slot
            // for another roll.
            if (!HasPending(slot)) return false;
            PotKinds[slot] = PotPendKinds[slot];
            PotGrades[slot] = PotPendGrades[slot];
            PotPendGrades[slot] = 0;
            return true;
        }

        public bool KeepPotential(int slot)
        {
            if (!HasPending(slot)) return false;
            PotPendGrades[slot] = 0;
            return true;
        }

        /// <summary>Power change if the pending roll were accepted.</summary>
        public double PendingPowerGain(int slot)
        {
            // Swaps the pending kind and grade in, reads Power, then restores the old values. The
            // result is the power difference.
            if (!HasPending(slot)) return 0;
            var before = Power;
            var keptKinds = PotKinds[slot];
            var keptGrades = PotGrades[slot];
            PotKinds[slot] = PotPendKinds[slot];
            PotGrades[slot] = PotPendGrades[slot];
            var after = Power;
            PotKinds[slot] = keptKinds;
            PotGrades[slot] = keptGrades;
            return after - before;
        }

        /// <summary>Spends cubes on the weakest slot each time until none can roll.
        /// A pending that would not raise power is dropped instead of accepted.
        /// Returns how many results were accepted.</summary>
        public int RollAllPotentials(System.Random rng)
        {
            // Pending results left from manual rolls are settled first; otherwise those slots
            // could never be picked again.
            var changed = 0;
            for (var slot = 0; slot < PotGrades.Length; slot++)
                KeepPendingIfWorse(slot, ref changed);
            while (true)
            {
                var pick = -1;
                for (var slot = 0; slot < PotGrades.Length; slot++)
                    if (CanRollPotential(slot) && (pick < 0 || PotGrades[slot] < PotGrades[pick])) pick = slot;
                if (pick < 0) return changed;
                RollPotential(pick, rng);
                // Each result is settled right away, so the slot can roll again on a later pass.
                KeepPendingIfWorse(pick, ref changed);
            }
        }

        private void KeepPendingIfWorse(int slot, ref int changed)
        {
            if (!HasPending(slot)) return;
            if (PendingPowerGain(slot) > 0) { AcceptPotential(slot); changed++; return; }
            KeepPotential(slot);
        }

        private void AddPotentialBonus(StatBonus t)
        {
            for (var i = 0; i < PotGrades.Length; i++)
            {
                // Slots with grade 0 have no potential and are skipped, whatever their kind value.
                if (PotGrades[i] <= 0) continue;
                AddPotentialStat(t, Balance.Potentials[PotKinds[i]].Stat, Balance.PotentialValue(PotKinds[i], PotGrades[i]));
            }
        }

        /// <summary>
        /// Shared mapping for potentials and abilities; any stat not listed adds to
        /// CooldownReduction.
        /// </summary>
        private static void AddPotentialStat(StatBonus t, PotentialStat stat, double value)
        {
            switch (stat)
            {
                case PotentialStat.Attack: t.AttackPct += value; break;
                case PotentialStat.Hp: t.HpPct += value; break;
                case PotentialStat.Damage: t.DamagePct += value; break;
                case PotentialStat.Boss: t.BossPct += value; break;
                case PotentialStat.Normal: t.NormalPct += value; break;
                case PotentialStat.Skill: t.SkillPct += value; break;
                case PotentialStat.CritRate: t.CritRate += value; break;
                case PotentialStat.CritDamage: t.CritDamage += value; break;
                case PotentialStat.Speed: t.AttackSpeed += value; break;
                case PotentialStat.Penetration: t.Penetration += value; break;
                case PotentialStat.Regen: t.HpRegen += value; break;
                default: t.CooldownReduction += value; break;
            }
        }

        // ---------------------------------------------------------------- weapons

        /// <summary>Weapon summons open from stage 6.</summary>
        public bool WeaponsUnlocked => BestStage >= Balance.WeaponsUnlockStage;

        /// <summary>Summon level derived from the total draw count.</summary>
        public int SummonLevel => Balance.SummonLevel(SummonCount);

        /// <summary>Every owned weapon gives 10% of its effect; the equipped one gives 100%.</summary>
        public double WeaponPct
        {
            get
            {
                var pct = 0d;
                for (var i = 0; i < Balance.WeaponTiers; i++)
                    if (WeaponOwned[i]) pct += Balance.WeaponEffect(i, WeaponLevel) * Balance.WeaponOwnedRatio;
                if (EquippedWeapon >= 0) pct += Balance.WeaponEffect(EquippedWeapon, WeaponLevel);
                return pct;
            }
        }

        /// <summary>Ticket draws; nothing is drawn without enough tickets.</summary>
        public List<int> Summon(int times, System.Random rng)
        {
            var drawn = new List<int>();
            // Needs all requested tickets at once; otherwise nothing is spent or drawn.
            if (times <= 0 || Tickets < times) return drawn;
            Tickets -= times;
            CountMission(Mission.Summon, times);
            for (var i = 0; i < times; i++)
            {
                // Level is read before the counter rises, as with companions, so level changes
                // take effect on the next draw.
                var level = SummonLevel;
                SummonCount++;
                // Every 50th draw is the level's top tier; otherwise the
                // level-affected odds pick the tier.
                var tier = SummonCount % Balance.PityEvery == 0
                    ? Balance.SummonMaxTier(level) : Balance.RollTier(level, rng.NextDouble());
                WeaponOwned[tier] = true;
                WeaponCounts[tier]++;
                drawn.Add(tier);
            }
            return drawn;
        }

        /// <summary>Five of a tier merge into one of the next, cascading upward.</summary>
        public int MergeAll()
        {
            var made = 0;
            // Runs from the lowest tier upward, so weapons made in one step can merge again in the
            // next. The top tier never merges.
            for (var tier = 0; tier < Balance.WeaponTiers - 1; tier++)
            {
                // Example with a merge count of 5: 12 at tier 0 makes 2 at tier 1 and leaves 2; if
                // tier 1 then holds 5, it makes 1 at tier 2.
                var n = WeaponCounts[tier] / Balance.MergeCount;
                if (n == 0) continue;
                WeaponCounts[tier] -= n * Balance.MergeCount;
                WeaponCounts[tier + 1] += n;
                // Ownership flags are only set here, never cleared, so a tier merged down to zero
                // copies keeps its owned share in WeaponPct.
                WeaponOwned[tier + 1] = true;
                made += n;
            }
            return made;
        }

        public bool Equip(int tier)
        {
            // Refuses out-of-range tiers and tiers never owned. Equipping does not reset
            // WeaponLevel, since the level is shared.
            if (tier < 0 || tier >= Balance.WeaponTiers || !WeaponOwned[tier]) return false;
            EquippedWeapon = tier;
            return true;
        }

        /// <summary>Highest owned tier (auto-equip after merging / first unlock).</summary>
        public void EquipBest()
        {
            // Scans from the top tier down and leaves the equipped weapon unchanged when nothing
            // is owned.
            for (var t = Balance.WeaponTiers - 1; t >= 0; t--)
                if (WeaponOwned[t]) { EquippedWeapon = t; return; }
        }

        public double UpgradeCost => Balance.WeaponUpgradeCost(
            Math.Max(0, EquippedWeapon), WeaponLevel);

        public int UpgradeMax => Balance.WeaponMaxLevel(Math.Max(0, EquippedWeapon));

        /// <summary>
        /// UpgradeCost and UpgradeMax fall back to tier 0 when nothing is equipped, and this check
        /// then refuses.
        /// </summary>
        public bool CanUpgrade => EquippedWeapon >= 0 &&
            WeaponLevel < UpgradeMax && Stones >= UpgradeCost;

        public bool Upgrade()
        {
            // Cost is read before the level rises, so each upgrade pays the price for the current
            // level.
            if (!CanUpgrade) return false;
            Stones -= UpgradeCost;
            WeaponLevel++;
            return true;
        }
    }
}
