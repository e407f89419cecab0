/*
 * Holds the game's tuning numbers and the pure formulas that turn a stage, level, tier or random
 * roll into stats, costs, chances and display text. A stage number runs through RegionOf and
 * ThemeOf to choose gimmicks, roles, deep rules and hints. Curve is the growth shape under monster
 * HP, attack, gold, experience and defense. Weapon summons, gear grades and companions each pair a
 * normalized geometric chance function with a Roll function that spends a caller-supplied roll
 * from 0 to 1 against those chances. No method keeps state between calls; every method reads only
 * constants and the static arrays below.
 */
using System.Collections.Generic;
using System.Numerics;

namespace Landavel.Core
{
    /// <summary>
    /// 밸런스 수치와 수식을 한 곳에 표로 둔다.
    /// 전투는 초단위 계산이라 공격 간격으로 공속이 생긴다.
    /// </summary>
    public static class Balance
    {
        // 초단위 전투.
        /// <summary>용사의 타격 간격 (초).</summary>
        public const double AttackInterval = 0.5;

        /// <summary>몬스터의 타격 간격 (초).</summary>
        public const double MonsterAttackInterval = 1.5;

        /// <summary>전멸 후 다시 나올 때까지 (초).</summary>
        public const double RespawnDelay = 3.5;

        /// <summary>필드에 동시에 선 몬스터 수.</summary>
        public const int FieldMonsters = 6;

        /// <summary>기본 공격의 동시 대상 수.</summary>
        public const int BasicTargets = 2;

        /// <summary>기본 공격이 닿는 거리 (몬스터 지름 단위).</summary>
        public const double BasicRange = 1.6;

        /// <summary>스킬·배틀스타일 판정 거리 (몬스터 지름 단위).</summary>
        public const double AggroRange = 1.5;

        /// <summary>잡은 직후 대상이 바뀔 때까지 (초).</summary>
        public const double RetargetDelay = 0.1;

        /// <summary>한 칸 걷기 시간 (초).</summary>
        public const double HeroMoveTime = 0.3;

        /// <summary>몬스터가 죽은 채 사라지기까지 시간 (초).</summary>
        public const double DeadDelay = 1.5;

        /// <summary>스테이지를 이만큼 잡으면 다음으로.</summary>
        public const int KillsPerStage = 20;

        /// <summary>정예를 이만큼 잡으면 다음으로.</summary>
        public const int KillsPerElite = 20;

        /// <summary>지역 하나의 스테이지 수: 10의 배수는 중간 보스, 30의 배수는 지역 보스.</summary>
        public const int StagesPerRegion = 30;

        /// <summary>도전에 졌을 때 다시 가기까지 기다림 (초).</summary>
        public const double ChallengeRetryDelay = 60d;

        /// <summary>1레벨의 공격력.</summary>
        public const double BaseAttack = 12;

        /// <summary>레벨당 공격력.</summary>
        public const double AttackPerLevel = 3;

        /// <summary>수련 한 번당 공격력.</summary>
        public const double AttackPerTrain = 2;

        /// <summary>1레벨의 방어력.</summary>
        public const double BaseDefense = 2;

        /// <summary>레벨당 방어력.</summary>
        public const double DefensePerLevel = 1.2;

        /// <summary>수련 한 번당 방어력.</summary>
        public const double DefensePerTrain = 1;

        /// <summary>1레벨의 최대 HP.</summary>
        public const double BaseHp = 150;

        /// <summary>레벨당 최대 HP.</summary>
        public const double HpPerLevel = 25;

        // 이 스테이지부터 몬스터 HP·공격력 곡선을 스테이지마다 조금씩 누그러뜨린다.
        public const int EaseStage = 150;
        /// <summary>
        /// Used as EaseHp^(stage − EaseStage) and EaseAttack^(stage − EaseStage). Stage 151
        /// multiplies by 0.945 (HP) or 0.96 (attack), stage 152 by the square, and stage 150 or
        /// below by 1 because the exponent is clamped at zero.
        /// </summary>
        public const double EaseHp = 0.945;
        public const double EaseAttack = 0.96;

        /// <summary>
        /// Equals the mean of the first value in the four Roles rows: (1 + 0.7 + 1 + 1.8) / 4 =
        /// 1.125.
        /// </summary>
        public const double AverageRoleHp = 1.125;

        // 몬스터 기믹.
        public const double ChargeMul = 2;
        public const double StickySlow = 0.15;
        public const double StickyTime = 3;
        public const int SplitCount = 2;
        public const double SplitHpRatio = 0.3;
        public const double SplitRewardRatio = 0.3;

        // 보스.
        public const int BossChargeEvery = 3;
        public const double BossChargeMul = 2;
        public const double BossSummonAt = 0.6;
        public const int BossSummons = 2;
        public const double BossEnrageAt = 0.3;
        public const double BossEnrageSpeed = 0.3;

        /// <summary>테마가 한 바퀴 도는 지역 수.</summary>
        private const int FirstRegions = 5;
        public const int RooftopRegion = 5;
        public const int FactoryRegion = 6;
        public const int LastBossRegion = 7;
        public const double LateBossEvery = 8;
        public const double RooftopGustBind = 1.5;
        public const double FactoryBlastMul = 1.5;
        public const double PalaceDrainMp = 0.25;
        public const double PalaceHeal = 0.03;
        public const double GustBind = 0.6;
        public const double PinchCooldown = 1;
        public const double ScorchHp = 0.05;
        public const double SteamTime = 3;
        public const double DrainMp = 0.1;

        // 깊은 구간 규칙.
        public const int DeepStart = 151;
        public const int DeepEnd = 300;
        public const double DeepRainMp = 0.5;
        public const double DeepWindCooldown = 1.3;
        public const double DeepSlipSlow = 0.2;
        public const double DeepFogPerSecond = 0.005;
        public const double DeepStormAttack = 1.3;

        public const double EvadeEvasion = 60;
        public const double BiteDefense = 0.2;
        public const double BiteTime = 4;
        public const double RegenPerSecond = 0.03;
        public const double WetMpRegen = 0.5;
        public const double WetTime = 5;
        public const double ClosetThrowMul = 1.5;
        public const double ClosetBindAt = 0.6;
        public const double ClosetBindTime = 3;
        public const double ClosetBindEvery = 10;
        public const double ClosetEvadeAt = 0.3;
        public const double ClosetEvasion = 43;
        public const double PointAccuracy = 2;
        public const double PointPenetration = 0.002;
        public const double PointSkill = 0.01;
        public const double ShieldRatio = 0.2;
        public const double ShieldEvery = 10;
        public const double ShieldSkillMul = 2;
        public const double HealEvery = 5;
        public const double HealRatio = 0.1;
        public const double HealRange = 3;
        public const double ThornRatio = 0.03;
        public const double ThornCap = 0.05;
        public const double GolemDefense = 0.9;
        public const double DragonBreathStack = 0.1;
        public const int DragonBreathMax = 10;
        public const double DragonShieldAt = 0.6;
        public const double DragonShieldRatio = 0.3;
        public const double DragonStunTime = 3;
        public const double DragonBreathAt = 0.3;
        public const double DragonBreathMul = 2;
        public const int SwampRegion = 3;
        public const double SwampEvasion = 60;
        public const double DarkAccuracy = 0.25;
        public const double DarkTime = 4;
        public const double PoisonPerSecond = 0.02;
        public const double PoisonTime = 3;
        public const double GuardEvery = 8;
        public const double GuardTime = 2;
        public const double GuardReduce = 0.7;
        public const double SporeDelay = 2;
        public const double SporeMaxDelay = 4;
        public const double PointRegen = 0.0002;
        public const double PointCooldown = 0.001;
        public const double OctopusInk = 0.3;
        public const double OctopusLegsAt = 0.6;
        public const int OctopusLegHits = 3;
        public const double OctopusLegMul = 0.6;
        public const double OctopusRegenAt = 0.3;
        public const double OctopusRegen = 0.01;
        public const int StormRegion = 4;
        public const double MarkDelay = 5;
        public const double MarkMul = 3;
        public const int BurnMax = 5;
        public const double BurnTime = 6;
        public const double BurnBlastMul = 3;
        public const double ReviveHp = 0.3;
        public const double DischargeMp = 30;
        public const double RobotSpinMul = 1.3;
        public const double RobotArmorAt = 0.6;
        public const double RobotArmorDefense = 0.9;
        public const double RobotArmorTime = 8;
        public const double RobotHeatAt = 0.3;
        public const double RobotHeatMul = 2;
        public const double RobotHeatDefense = 0.2;

        // 던전.
        public const int DungeonEntries = 3;
        public const double DungeonTime = 30;
        public const double DungeonHpMul = 10;

        // 직업.
        public const string StartJobName = "세탁 기사";
        public const string StartJobArt = "warrior";
        public const int JobMaxTier = 3;
        public const int JobThirdStage = 391;
        public const double JobSkillThirdMul = 2.25;
        public const int JobFirstStage = 61;
        public const int JobSecondStage = 121;
        public const double JobSkillSecondMul = 1.5;
        public const int SkillSlots = 4;

        // 레이드.
        public const int RaidUnlockStage = 91;
        public const int RaidEntries = 2;
        public const double RaidTime = 60;
        public const int RaidStageStep = 5;
        public const double RaidHpMul = 3;
        public const int RaidRegion = 100;
        public const double RaidCloudAt = 0.6;
        public const double RaidCloudEvery = 15;
        public const double RaidStormAt = 0.3;
        public const double RaidStormPerSecond = 0.03;
        public const double RaidLossShare = 0.5;

        // 잠재능력·어빌리티.
        public const int PotentialUnlockStage = 91;
        public const int PotentialPity = 10;
        public const int AbilityRollCost = 10;
        public const int MedalsMidBoss = 5;
        public const int MedalsRegionBoss = 20;

        // 탑.
        public const int TowerUnlockStage = 121;
        public const int TowerMonsters = 3;
        public const double TowerTime = 45;
        public const int TowerMedals = 3;
        public const int TowerCubes = 2;
        public const int TowerCubeEvery = 10;

        // 포인트.
        public const double PointsPerKill = 1;
        public const double PointAttackPct = 0.02;
        public const double PointCritRate = 0.002;
        public const double PointCritDamage = 0.004;
        public const double PointAttackSpeed = 0.002;

        // 무기.
        public const int WeaponTiers = 32;
        public const int WeaponsPerGrade = 4;
        public const int WeaponsUnlockStage = 6;
        public const double WeaponBasePct = 0.4;
        public const double WeaponTierGrowth = 1.32;
        public const double WeaponLevelPct = 0.05;
        public const double WeaponOwnedRatio = 0.1;
        public const int MergeCount = 5;
        public const double SummonWeight = 0.4;
        public const int PityEvery = 50;
        public const int StartTickets = 10;
        public const double StonesPerKill = 0.2;

        // 장비.
        public const int GearUnlockStage = 21;
        public const double GearGradeGrowth = 1.6;
        public const double GearStarPct = 0.04;
        public const int GearMaxStar = 30;
        public const int GearStarPity = 5;
        public const double GearGradeWeight = 0.35;
        public const double GearDropChance = 0.1;

        // 동료.
        public const int CompanionUnlockStage = 31;
        public const int CompanionStartTickets = 20;
        public const int CompanionMaxLevel = 12;
        public const double CompanionOwnedRatio = 0.2;
        public const double CompanionLevelPct = 0.15;
        public const double CompanionAttackInterval = 1.5;
        public const double CompanionPowerPerLevel = 0.1;
        public const double CompanionWeight = 0.55;

        // MP.
        public const double BaseMp = 60;
        public const double MpPerLevel = 4;
        public const double MpRegenPerSecond = 3;
        public const double MpRegenOfExtra = 0.003;
        public const double PointMaxMp = 4;

        /// <summary>이 스테이지를 넘으면 몬스터 HP가 스테이지마다 LateHpGrowth배 곱해진다 (1.03ⁿ).</summary>
        public const int LateHpStage = 90;

        public const double LateHpGrowth = 1.03;

        /// <summary>버프 지속 기본 시간 (초).</summary>
        public const double BuffSeconds = 1800;

        /// <summary>버프 남은 시간의 합이 이 초를 넘으면 못 켠다.</summary>
        public const double BuffCapSeconds = 7200;

        /// <summary>하루 버프 사용 횟수.</summary>
        public const int BuffDailyUses = 3;

        /// <summary>힘 버프: 공격력 배수.</summary>
        public const double BuffAttackMul = 2;

        /// <summary>바람 버프: 공격 속도 보너스.</summary>
        public const double BuffAttackSpeed = 0.5;

        /// <summary>바람 버프: 이동 시간 곱.</summary>
        public const double BuffMoveMul = 0.5;

        /// <summary>풍요 버프: 골드·경험치 곱.</summary>
        public const double BuffRewardMul = 2;

        /// <summary>버스트: 이만큼 처치할 때마다 전투 버프가 켜진다.</summary>
        public const int BurstKills = 60;

        /// <summary>버스트의 전투 버프 지속 (초).</summary>
        public const double BurstSeconds = 10;

        /// <summary>버스트의 전투 버프: 공격력 곱.</summary>
        public const double BurstDamageMul = 1.5;

        /// <summary>버스트의 전투 버프: 공격 속도 곱.</summary>
        public const double BurstSpeedMul = 1.5;

        /// <summary>n레벨에서 n+1레벨까지 필요한 경험치.</summary>
        public static double ExpToNext(int level)
        {
            // An exponential term plus a linear one, not rounded: level 1 needs 20 + 6 = 26, and
            // level 2 needs 20 × 1.115 + 12 = 34.3.
            const double PerLevel = 6;
            return 20d * System.Math.Pow(1.115, level - 1) + level * PerLevel;
        }

        /// <summary>n번째 수련의 골드 비용.</summary>
        public static double TrainCost(int trained)
        {
            // Rounded up to whole gold: trained 0 costs 10, and trained 1 costs ceil(10.85) = 11.
            return System.Math.Ceiling(10d * System.Math.Pow(1.085, trained));
        }

        /// <summary>stage에 선 몬스터의 HP.</summary>
        public static double MonsterHp(int stage)
        {
            // Three factors multiply: the base Curve, 1.03 per stage past 90, and 0.945 per stage
            // past 150. Max(0, …) keeps each extra factor at 1 before its threshold, so stage 1
            // gives exactly 60.
            return 60 * Curve(stage, 1.15, 1.082, 30)
                       * System.Math.Pow(LateHpGrowth, System.Math.Max(0, stage - LateHpStage))
                       * System.Math.Pow(EaseHp, System.Math.Max(0, stage - EaseStage));
        }

        /// <summary>stage에 선 몬스터의 공격력.</summary>
        public static double MonsterAttack(int stage)
        {
            // Uses the same easing as HP but has no late-growth factor, so attack follows Curve
            // alone up to stage 150. Stage 1 gives 8.
            return 8 * Curve(stage, 1.12, 1.07, 30)
                     * System.Math.Pow(EaseAttack, System.Math.Max(0, stage - EaseStage));
        }

        /// <summary>stage의 몬스터를 잡을 때 골드.</summary>
        public static double MonsterGold(int stage)
        {
            // Gold grows more slowly than HP's base curve on both sides of the knee (1.11 then
            // 1.075, against 1.15 then 1.082). Gold per point of monster HP therefore falls as
            // stages rise.
            return 6 * Curve(stage, 1.11, 1.075, 30);
        }

        /// <summary>stage의 몬스터를 잡을 때 경험치.</summary>
        public static double MonsterExp(int stage)
        {
            // Stage 1 gives 5 experience, against the 26 that ExpToNext asks for level 2.
            return 5 * Curve(stage, 1.09, 1.07, 30);
        }

        public static GradeDef GradeOf(MonsterGrade grade)
        {
            // Indexes Grades by the enum's underlying value, so the Grades row order must follow
            // MonsterGrade. A value outside 0 to 4 throws IndexOutOfRangeException.
            return Grades[(int)grade];
        }

        /// <summary>stage의 도전 상대: 30의 배수는 지역 보스, 10의 배수는 중간 보스, 나머지는 수호자.</summary>
        public static MonsterGrade ChallengeGrade(int stage)
        {
            // The region-boss test has to come first, because every multiple of 30 is also a
            // multiple of 10. Stage 30 gives RegionBoss, 20 gives MidBoss and 25 gives Guardian.
            if (stage % StagesPerRegion == 0) return MonsterGrade.RegionBoss;
            if (stage % 10 == 0) return MonsterGrade.MidBoss;
            return MonsterGrade.Guardian;
        }

        public static int RegionOf(int stage)
        {
            // Zero-based: stages 1 to 30 are region 0 and 31 to 60 are region 1. The minus one
            // keeps stage 30, a region boss, inside its own region.
            return (stage - 1) / StagesPerRegion;
        }

        public static bool IsDeep(int stage)
        {
            // Both ends are inclusive, so stages 151 and 300 are both deep.
            return stage >= DeepStart && stage <= DeepEnd;
        }

        /// <summary>지역의 테마 — 처음 다섯 지역 뒤로는 다시 처음부터 돈다.</summary>
        public static int ThemeOf(int stage)
        {
            int region = RegionOf(stage);
            // Subtracts five only once. Regions 0 to 4 keep their index and 5 to 9 become 0 to 4.
            // Region 10 onward yields 5 and above, which is the only way RegionGimmicks rows 5 to
            // 7 and RegionHint's default are reached.
            return region < FirstRegions ? region : region - FirstRegions;
        }

        public static DeepRule DeepRuleOf(int stage)
        {
            // Deep stages lie in regions 5 to 9, so ThemeOf returns 0 to 4 here and the cast
            // produces underlying values 1 to 5. Stage 151 gives 1 and stage 300 gives 5.
            if (!IsDeep(stage)) return DeepRule.None;
            return (DeepRule)(ThemeOf(stage) + 1);
        }

        public static string DeepRuleDesc(DeepRule rule)
        {
            // The percentages come from the deep-rule constants. Wind and Storm store multipliers,
            // so one is subtracted: 1.3 shows as +30%. Fog keeps one decimal because 0.005 must
            // show as 0.5%. Any other rule returns an empty string.
            switch (rule)
            {
                case DeepRule.Rain:  return string.Format("비 오는 날: MP 회복 -{0:0}%", DeepRainMp * 100);
                case DeepRule.Wind:  return string.Format("강풍: 스킬 재사용 시간 +{0:0}%", (DeepWindCooldown - 1) * 100);
                case DeepRule.Slip:  return string.Format("미끄러운 바닥: 공격 속도 -{0:0}%", DeepSlipSlow * 100);
                case DeepRule.Fog:   return string.Format("독 안개: 초당 최대 HP -{0:0.#}%", DeepFogPerSecond * 100);
                case DeepRule.Storm: return string.Format("폭풍: 몬스터 공격력 +{0:0}%", (DeepStormAttack - 1) * 100);
                default: return "";
            }
        }

        public static Gimmick GimmickOf(int stage, int kind)
        {
            int theme = ThemeOf(stage);
            // Themes at or past the eighth row return None. kind indexes a four-entry row, so it
            // must be 0 to 3.
            if (theme >= RegionGimmicks.Length) return Gimmick.None;
            return RegionGimmicks[theme][kind];
        }

        public static RoleDef RoleOf(int stage, int kind)
        {
            int theme = ThemeOf(stage);
            // Themes 1 and 4 swap kinds 2 and 3, so kind 2 reads Roles[3]. Theme 2 swaps kinds 1
            // and 2, and theme 3 remaps every kind through SwampRoles. All other themes read
            // Roles[kind]. SwampRegion and StormRegion are compared against the theme here, not
            // the region.
            if (theme == 1 && kind >= 2) return Roles[5 - kind];
            if (theme == 2 && (kind == 1 || kind == 2)) return Roles[3 - kind];
            if (theme == SwampRegion) return Roles[SwampRoles[kind]];
            if (theme == StormRegion && kind >= 2) return Roles[5 - kind];
            return Roles[kind];
        }

        public static string RegionHint(int stage)
        {
            // Theme 5 and above fall through to the default hint.
            switch (ThemeOf(stage))
            {
                case 0: return "공격력과 방어력";
                case 1: return "명중과 체력";
                case 2: return "스킬 피해와 관통";
                case 3: return "명중과 체력 재생";
                case 4: return "체력과 방어력";
                default: return "공격력과 체력";
            }
        }

        public static double JobSkillMul(int tier)
        {
            // Tier 3 or more gives 2.25 and tier 2 gives 1.5. Tier 1, 0 or a negative tier gives
            // 1.
            if (tier >= JobMaxTier) return JobSkillThirdMul;
            if (tier == 2) return JobSkillSecondMul;
            return 1;
        }

        public static string JobDesc(int path, int tier)
        {
            // tier is one-based, so tier 1 reads Bonuses[0]. Tier 0 would index −1 and throw.
            StatBonus bonus = Jobs[path].Bonuses[tier - 1];
            var parts = new List<string>();

            // Skips zero and negative values, so only the stats a job raises are shown. Values are
            // fractions printed as whole percents, so 0.3 becomes +30%.
            void Add(string name, double value)
            {
                if (value > 0) parts.Add(string.Format("{0} +{1:0}%", name, value * 100));
            }

            // Only these seven StatBonus fields are ever listed, in this fixed order and joined
            // with commas. A bonus with none of them positive yields an empty string.
            Add("최대 HP", bonus.HpPct);
            Add("모든 피해", bonus.DamagePct);
            Add("스킬 피해", bonus.SkillPct);
            Add("재사용 감소", bonus.CooldownReduction);
            Add("치명타 확률", bonus.CritRate);
            Add("치명타 피해", bonus.CritDamage);
            Add("공격 속도", bonus.AttackSpeed);
            return string.Join(", ", parts);
        }

        public static int RaidStage(int level)
        {
            // Level 1 is stage 91 and each level adds 5, so level 3 is stage 101.
            return RaidUnlockStage + (level - 1) * RaidStageStep;
        }

        public static int RaidScrolls(int level)
        {
            // Level 1 gives 10 scrolls, and each level adds 2.
            return 8 + level * 2;
        }

        public static int RaidCompanionTickets(int level)
        {
            // Uses integer division: levels 1 to 4 give 1 ticket and 5 to 9 give 2.
            return 1 + level / 5;
        }

        public static int RaidCubes(int level)
        {
            // Levels 1 and 2 give 1 cube, and 3 to 5 give 2.
            return 1 + level / 3;
        }

        public static double PotentialValue(int kind, int grade)
        {
            // grade is a one-based index into PotentialGradeMul. If Potentials[kind].Value is
            // 0.02, grade 4 gives 0.02 × 6 = 0.12.
            return Potentials[kind].Value * PotentialGradeMul[grade - 1];
        }

        public static string PotentialDesc(int kind, int grade)
        {
            // The format keeps one decimal, so 0.12 prints as +12% and 0.005 prints as +0.5%.
            return string.Format("{0} {1} +{2:0.#}%", PotentialGrades[grade - 1], Potentials[kind].Name, PotentialValue(kind, grade) * 100);
        }

        public static int ClearMedals(int stage)
        {
            // Uses the same test order as ChallengeGrade. Guardian stages give no medals.
            if (stage % StagesPerRegion == 0) return MedalsRegionBoss;
            if (stage % 10 == 0) return MedalsMidBoss;
            return 0;
        }

        public static double AbilityValue(int kind, int grade)
        {
            // Shares PotentialGradeMul and PotentialGrades with potentials, so both systems use
            // the same four grades and multipliers.
            return Abilities[kind].Value * PotentialGradeMul[grade - 1];
        }

        public static string AbilityDesc(int kind, int grade)
        {
            return string.Format("{0} {1} +{2:0.#}%", PotentialGrades[grade - 1], Abilities[kind].Name, AbilityValue(kind, grade) * 100);
        }

        /// <summary>0~1의 roll로 잠재능력 등급(1부터)을 뽑는다.</summary>
        public static int RollPotentialGrade(double roll)
        {
            // Walks the table cumulatively. Roll 0.5 stops at grade 1. Roll 0.8 leaves 0.1, then
            // −0.12, and returns grade 2. The last chance is never subtracted, so any remainder
            // lands on grade 4, including a roll of 0.99 or more and any rounding drift.
            for (int i = 0; i < PotentialChances.Length - 1; i++)
            {
                roll -= PotentialChances[i];
                if (roll < 0) return i + 1;
            }
            return PotentialChances.Length;
        }

        public static double DungeonHp(int level)
        {
            // The dungeon level is passed as the stage, so a level-L dungeon monster has ten times
            // the HP of stage L's field monster.
            return MonsterHp(level) * DungeonHpMul;
        }

        public static int DungeonReward(int kind, int level)
        {
            // Stone dungeons pay 20 + 3 × level, so level 5 gives 35. Every other reward kind pays
            // 3 + level / 10 with integer division, so levels 1 to 9 give 3.
            if (Dungeons[kind].Reward == RewardKind.Stones) return 20 + level * 3;
            return 3 + level / 10;
        }

        public static string FormatDamage(double damage)
        {
            // Negative damage clamps to 0 and fractions are floored. BigInteger prints very large
            // doubles as full integers, with no exponent notation. NaN passes through Max and
            // makes the BigInteger constructor throw OverflowException.
            return new BigInteger(System.Math.Floor(System.Math.Max(0, damage))).ToString();
        }

        public static int TowerStage(int floor)
        {
            // Floor 1 is stage 92, and each floor adds 2.
            return 90 + floor * 2;
        }

        public static int TowerThemeStage(int floor, int i)
        {
            // step is floor % 4 + 1, giving 1 to 4, and each step is coprime with 5, so i = 0 to 4
            // visits five different themes before repeating. The result is the first stage of that
            // theme's region. For floor 3, step is 4, so i = 0, 1, 2 give themes 3, 2, 1 and
            // stages 91, 61, 31.
            int themes = FirstRegions;
            int step = floor % (themes - 1) + 1;
            return (floor + i * step) % themes * StagesPerRegion + 1;
        }

        public static double PointCost(int level)
        {
            // Level 0 costs 5, and each level adds 1.
            return 5 + level;
        }

        public static double WeaponEffect(int tier, int level)
        {
            // Tier 0 at level 0 gives 0.4. Each tier multiplies by 1.32, and each level adds 5% of
            // that tier's base, so level 20 doubles it.
            return WeaponBasePct * System.Math.Pow(WeaponTierGrowth, tier) * (1 + level * WeaponLevelPct);
        }

        public static string WeaponName(int tier)
        {
            // Four tiers share a grade name. Tiers 0 to 3 use WeaponGrades[0] and count down 4, 3,
            // 2, 1, and tier 4 starts the next name at 4. Eight names × 4 cover WeaponTiers = 32.
            return string.Format("{0} 검 {1}", WeaponGrades[tier / WeaponsPerGrade], WeaponsPerGrade - tier % WeaponsPerGrade);
        }

        public static double WeaponUpgradeCost(int tier, int level)
        {
            // Tier 0 at level 0 costs 5. Tier 1 at level 0 costs ceil(5.5) = 6.
            return System.Math.Ceiling((5 + level * 3) * System.Math.Pow(1.1, tier));
        }

        public static int WeaponMaxLevel(int tier)
        {
            // Tier 0 caps at level 100 and tier 31 at 348.
            return 100 + tier * 8;
        }

        public static int SummonLevel(int summons)
        {
            // Inverse of NextSummonLevelAt: 0 to 9 summons give level 1, 10 to 39 give level 2,
            // and 40 to 89 give level 3.
            return 1 + (int)System.Math.Floor(System.Math.Sqrt(summons / 10d));
        }

        public static int NextSummonLevelAt(int level)
        {
            // Level 1 returns 10, the summon count at which SummonLevel first reaches 2.
            return level * level * 10;
        }

        public static int SummonMaxTier(int level)
        {
            // Level L unlocks tiers 0 to L, capped at tier 31.
            return System.Math.Min(WeaponTiers - 1, level);
        }

        public static double SummonChance(int level, int tier)
        {
            // Weights fall by a factor of 0.4 per tier and are divided by their closed-form
            // geometric sum over tiers 0 to maxTier, so the allowed tiers' chances add to 1. At
            // level 1 the total is 1.4, giving tier 0 about 71.4% and tier 1 about 28.6%.
            int maxTier = SummonMaxTier(level);
            if (tier < 0 || tier > maxTier) return 0;
            double total = (1 - System.Math.Pow(SummonWeight, maxTier + 1)) / (1 - SummonWeight);
            return System.Math.Pow(SummonWeight, tier) / total;
        }

        public static int RollTier(int level, double roll)
        {
            // Subtracts each lower tier's chance in turn, and any remainder goes to maxTier. At
            // level 1, roll 0.8 minus 0.714 stays positive, so the result is tier 1.
            int maxTier = SummonMaxTier(level);
            for (int tier = 0; tier < maxTier; tier++)
            {
                roll -= SummonChance(level, tier);
                if (roll < 0) return tier;
            }
            return maxTier;
        }

        public static int ClearTickets(int stage)
        {
            // Stage 30 pays 30 tickets, stage 20 pays 12 and stage 25 pays 4.
            switch (ChallengeGrade(stage))
            {
                case MonsterGrade.RegionBoss: return 30;
                case MonsterGrade.MidBoss: return 12;
                default: return 4;
            }
        }

        public static double GearAttack(int level, int grade, int star)
        {
            // Level adds a linear base, each grade multiplies by 1.6, and each star adds 4%. Level
            // 0, grade 0, star 0 gives 4, and 30 stars multiply the result by 2.2.
            return (4 + 1.5 * level) * System.Math.Pow(GearGradeGrowth, grade) * (1 + star * GearStarPct);
        }

        public static double GearHp(int level, int grade, int star)
        {
            // Same shape as GearAttack with a base of 30 + 10 × level, so level 0, grade 0, star 0
            // gives 30.
            return (30 + 10 * level) * System.Math.Pow(GearGradeGrowth, grade) * (1 + star * GearStarPct);
        }

        public static int GearStarCost(int star)
        {
            // Stars 0 to 2 cost 1 and stars 3 to 5 cost 2.
            return 1 + star / 3;
        }

        public static double GearStarChance(int star)
        {
            // Falls 2.5 points per star from 90% and holds at 25% from star 26 on (0.9 − 0.65 =
            // 0.25).
            return System.Math.Max(0.25, 0.9 - star * 0.025);
        }

        public static int GearMaxGrade(int stage)
        {
            // Stages 1 to 24 allow grades up to 1, and every 25 stages add one more. The cap is 7,
            // the last GearGrades index, reached at stage 150.
            return System.Math.Min(GearGrades.Length - 1, stage / 25 + 1);
        }

        public static double GearGradeChance(int stage, int grade)
        {
            int maxGrade = GearMaxGrade(stage);
            if (grade < 0 || grade > maxGrade) return 0;
            // Uses the same normalized geometric weighting as SummonChance, with 0.35 per grade.
            // At stage 1 (max grade 1) the total is 1.35, giving grade 0 about 74.1%.
            double total = (1 - System.Math.Pow(GearGradeWeight, maxGrade + 1)) / (1 - GearGradeWeight);
            return System.Math.Pow(GearGradeWeight, grade) / total;
        }

        public static int RollGearGrade(int stage, double roll)
        {
            // Follows the same leftover rule as RollTier: any remainder returns maxGrade.
            int maxGrade = GearMaxGrade(stage);
            for (int grade = 0; grade < maxGrade; grade++)
            {
                roll -= GearGradeChance(stage, grade);
                if (roll < 0) return grade;
            }
            return maxGrade;
        }

        public static double CompanionEffect(int id, int level)
        {
            // Level 1 gives the base Value, and each level above adds 15% of it, so level 12 gives
            // 2.65 × Value.
            return Companions[id].Value * (1 + (level - 1) * CompanionLevelPct);
        }

        public static double CompanionPower(int id, int level)
        {
            // Unlike CompanionEffect, this counts from level 0, so level 1 already gives 1.1 ×
            // Power.
            return Companions[id].Power * (1 + level * CompanionPowerPerLevel);
        }

        public static int CompanionCopiesNeed(int level)
        {
            // Level 1 needs 2 copies, and each level adds one.
            return 1 + level;
        }

        public static int CompanionSummonLevel(int summons)
        {
            // Inverse of NextCompanionLevelAt in steps of five: 0 to 4 summons give level 1 and 5
            // to 19 give level 2.
            return 1 + (int)System.Math.Floor(System.Math.Sqrt(summons / 5d));
        }

        public static int NextCompanionLevelAt(int level)
        {
            return level * level * 5;
        }

        public static int CompanionMaxId(int level)
        {
            // Level 1 unlocks ids 0 to 2. The cap is 7, the last Companions index, reached from
            // level 6.
            return System.Math.Min(Companions.Length - 1, 1 + level);
        }

        public static int CompanionSlots(int level)
        {
            // Levels 1 and 2 give one slot, 3 to 5 give two, and 9 or more give four.
            return System.Math.Min(4, 1 + level / 3);
        }

        public static double CompanionChance(int level, int id)
        {
            int maxId = CompanionMaxId(level);
            if (id < 0 || id > maxId) return 0;
            // Uses a weight of 0.55 per id. At level 1 (ids 0 to 2) the total is 1 + 0.55 + 0.3025
            // = 1.8525, so id 0 gets about 54%.
            double total = (1 - System.Math.Pow(CompanionWeight, maxId + 1)) / (1 - CompanionWeight);
            return System.Math.Pow(CompanionWeight, id) / total;
        }

        public static int RollCompanion(int level, double roll)
        {
            // Any roll left after the lower ids returns maxId.
            int maxId = CompanionMaxId(level);
            for (int id = 0; id < maxId; id++)
            {
                roll -= CompanionChance(level, id);
                if (roll < 0) return id;
            }
            return maxId;
        }

        /// <summary>knee까지는 early, 그 뒤로는 late 비율로 자라는 곡선 (1스테이지 = 1).</summary>
        public static double Curve(int stage, double early, double late, int knee = 30)
        {
            // Stage 1 gives exactly 1 because both exponents are 0. Up to the knee only early
            // grows. Past it, early stays at early^(knee − 1) and late takes over, so stage 31
            // with 1.15 and 1.082 gives 1.15^29 × 1.082.
            return System.Math.Pow(early, System.Math.Min(stage, knee) - 1)
                 * System.Math.Pow(late, System.Math.Max(0, stage - knee));
        }

        public static double DefenseConstant(int stage)
        {
            // Stage 1 gives 40, so MonsterDefense at stage 1 is 12.
            return 40 * Curve(stage, 1.08, 1.05, 30);
        }

        public static double MonsterDefense(int stage)
        {
            return 0.3 * DefenseConstant(stage);
        }

        /// <summary>큰 수를 만·억·조… 단위로 줄여 보인다.</summary>
        public static string Format(double v)
        {
            // NaN and infinities print as 0 rather than entering the division loop.
            if (double.IsNaN(v) || double.IsInfinity(v)) return "0";
            // Values under 10000, negatives included, print rounded to a whole number with no
            // unit.
            if (v < 10000) return v.ToString("0");

            string[] units = { "", "만", "억", "조", "경", "해", "자", "양" };
            int unit = 0;
            // Each pass divides by 10000 and moves up one unit, stopping at the last unit. Values
            // beyond that unit keep a mantissa of 10000 or more.
            while (v >= 10000 && unit < units.Length - 1)
            {
                v /= 10000;
                unit++;
            }
            // Keeps one decimal below 1000 and none from 1000 up. 123,456,789 becomes 1.23… with 억
            // and prints 1.2억. 12,345,678 becomes 1234.57… with 만 and prints 1235만.
            return v.ToString(v >= 1000 ? "0" : "0.#") + units[unit];
        }

        /// <summary>
        /// Five rows whose order matches MonsterGrade's underlying values, as GradeOf reads them.
        /// </summary>
        private static readonly GradeDef[] Grades =
        {
            new GradeDef("일반", 1, 1, 1, 0.3, 0, false),
            new GradeDef("엘리트", 5, 1.5, 4, 0.3, 0, false),
            new GradeDef("수호자", 3, 1.5, 3, 0.3, 15, false),
            new GradeDef("중간 보스", 18, 2.2, 10, 0.5, 30, true),
            new GradeDef("지역 보스", 22, 2.5, 20, 0.5, 60, true),
        };

        /// <summary>
        /// Read through RoleOf by kind 0 to 3, with some kinds remapped per theme.
        /// </summary>
        public static readonly RoleDef[] Roles =
        {
            new RoleDef(1, 1, 1.5),
            new RoleDef(0.7, 1.4, 1),
            new RoleDef(1, 0.8, 1.5),
            new RoleDef(1.8, 0.7, 2),
        };

        /// <summary>
        /// Eight rows of four: one row per theme from ThemeOf and one column per kind. GimmickOf
        /// checks only the row bound.
        /// </summary>
        private static readonly Gimmick[][] RegionGimmicks =
        {
            new[] { Gimmick.None, Gimmick.Charge, Gimmick.Sticky, Gimmick.Split },
            new[] { Gimmick.Evade, Gimmick.Bite, Gimmick.Regen, Gimmick.Wet },
            new[] { Gimmick.Shield, Gimmick.Heal, Gimmick.Thorn, Gimmick.Hard },
            new[] { Gimmick.Dark, Gimmick.Poison, Gimmick.Guard, Gimmick.Spore },
            new[] { Gimmick.Mark, Gimmick.Burn, Gimmick.Revive, Gimmick.Discharge },
            new[] { Gimmick.Pinch, Gimmick.Wet, Gimmick.Sticky, Gimmick.Gust },
            new[] { Gimmick.Hard, Gimmick.Scorch, Gimmick.Thorn, Gimmick.Steam },
            new[] { Gimmick.Lull, Gimmick.Mark, Gimmick.Revive, Gimmick.Drain },
        };

        /// <summary>
        /// A permutation of 0 to 3 that RoleOf uses for theme 3: kind 0 reads Roles[2] and kind 3
        /// reads Roles[0].
        /// </summary>
        private static readonly int[] SwampRoles = { 2, 1, 3, 0 };

        /// <summary>
        /// Indexed by kind in DungeonReward, where only the Reward field picks the formula.
        /// </summary>
        public static readonly DungeonDef[] Dungeons =
        {
            new DungeonDef("강화석 던전", "강화석", 31, RewardKind.Stones),
            new DungeonDef("주문서 던전", "주문서", 61, RewardKind.Scrolls),
        };

        /// <summary>
        /// Indexed by path in JobDesc.
        /// </summary>
        public static readonly JobDef[] Jobs =
        {
            new JobDef("거품 기사", "순백 기사", "구름 성기사", "warrior", "Sprites/icon/s3",
                new StatBonus { HpPct = 0.3, DamagePct = 0.15 },
                new StatBonus { HpPct = 0.7, DamagePct = 0.35 },
                new StatBonus { HpPct = 1.2, DamagePct = 0.6 },
                new SkillDef("다리미 돌격", "뜨겁게 달려들어 베고 체력을 회복합니다.", 0, 15, 40, 8, 3, 4, 0.2)),
            new JobDef("집게 궁수", "바람 궁수", "폭풍 궁수", "archer", "Sprites/icon/s5",
                new StatBonus { CritRate = 0.05, CritDamage = 0.2, AttackSpeed = 0.1 },
                new StatBonus { CritRate = 0.1, CritDamage = 0.5, AttackSpeed = 0.2 },
                new StatBonus { CritRate = 0.15, CritDamage = 0.9, AttackSpeed = 0.3 },
                new SkillDef("번개 화살", "대상 하나에 번개를 꽂습니다.", 0, 12, 35, 16, 1, 1, 0)),
            new JobDef("비누 마법사", "무지개 마법사", "일곱빛 대마법사", "mage", "Sprites/icon/s4",
                new StatBonus { SkillPct = 0.3, CooldownReduction = 0.05 },
                new StatBonus { SkillPct = 0.7, CooldownReduction = 0.1 },
                new StatBonus { SkillPct = 1.2, CooldownReduction = 0.15 },
                new SkillDef("무지개 비눗방울", "필드 전체를 비눗방울로 터뜨립니다.", 0, 15, 60, 12, 8, 100, 0)),
        };

        /// <summary>
        /// These three grade tables run in parallel by grade − 1: names, roll chances that sum to
        /// 1, and value multipliers.
        /// </summary>
        public static readonly string[] PotentialGrades = { "희귀", "영웅", "유일", "전설" };

        public static readonly double[] PotentialChances = { 0.7, 0.22, 0.07, 0.01 };

        private static readonly double[] PotentialGradeMul = { 1, 2, 3.5, 6 };

        public static readonly PotentialDef[] Potentials =
        {
            new PotentialDef("공격력", PotentialStat.Attack, 0.02),
            new PotentialDef("최대 HP", PotentialStat.Hp, 0.03),
            new PotentialDef("모든 피해", PotentialStat.Damage, 0.02),
            new PotentialDef("보스 피해", PotentialStat.Boss, 0.03),
            new PotentialDef("스킬 피해", PotentialStat.Skill, 0.03),
            new PotentialDef("치명타 확률", PotentialStat.CritRate, 0.01),
            new PotentialDef("치명타 피해", PotentialStat.CritDamage, 0.03),
            new PotentialDef("공격 속도", PotentialStat.Speed, 0.01),
            new PotentialDef("재사용 감소", PotentialStat.Cooldown, 0.005),
        };

        /// <summary>
        /// Its first entry is passed into the medal item of Shop below.
        /// </summary>
        public static readonly int[] AbilityLineStages = { 61, 91, 121 };

        public static readonly PotentialDef[] Abilities =
        {
            new PotentialDef("공격력", PotentialStat.Attack, 0.03),
            new PotentialDef("최대 HP", PotentialStat.Hp, 0.04),
            new PotentialDef("모든 피해", PotentialStat.Damage, 0.02),
            new PotentialDef("보스 피해", PotentialStat.Boss, 0.03),
            new PotentialDef("일반 몬스터 피해", PotentialStat.Normal, 0.03),
            new PotentialDef("치명타 확률", PotentialStat.CritRate, 0.01),
            new PotentialDef("치명타 피해", PotentialStat.CritDamage, 0.03),
            new PotentialDef("공격 속도", PotentialStat.Speed, 0.01),
            new PotentialDef("방어 관통", PotentialStat.Penetration, 0.01),
            new PotentialDef("체력 재생", PotentialStat.Regen, 0.001),
        };

        public static readonly MissionDef[] Missions =
        {
            new MissionDef("출석하기", 1, RewardKind.Medals, "명예 훈장", 10),
            new MissionDef("몬스터 처치", 300, RewardKind.Tickets, "소환권", 5),
            new MissionDef("도전 승리", 3, RewardKind.Stones, "강화석", 50),
            new MissionDef("무기·동료 소환", 10, RewardKind.Tickets, "소환권", 5),
            new MissionDef("던전 입장", 2, RewardKind.CompanionTickets, "동료 소환권", 3),
            new MissionDef("오늘 임무 모두 완료", 1, RewardKind.Scrolls, "주문서", 10),
        };

        /// <summary>
        /// Reads AbilityLineStages[0] during static initialization. This works because static field
        /// initializers run in textual order and that array is declared above.
        /// </summary>
        public static readonly ShopDef[] Shop =
        {
            new ShopDef("오늘의 선물: 소환권", RewardKind.Tickets, 5, 1, 0, 1),
            new ShopDef("소환권", RewardKind.Tickets, 5, 1, 300, 6),
            new ShopDef("강화석", RewardKind.Stones, 100, 1, 300, 6),
            new ShopDef("주문서", RewardKind.Scrolls, 5, 1, 500, 21),
            new ShopDef("동료 소환권", RewardKind.CompanionTickets, 2, 1, 600, 31),
            new ShopDef("명예 훈장", RewardKind.Medals, 5, 1, 800, AbilityLineStages[0]),
            new ShopDef("큐브", RewardKind.Cubes, 1, 1, 1200, 91),
        };

        /// <summary>
        /// Eight names, one for each group of four weapon tiers, matching WeaponName's division by
        /// WeaponsPerGrade.
        /// </summary>
        public static readonly string[] WeaponGrades = { "낡은", "깨끗한", "뽀얀", "반짝이는", "향긋한", "눈부신", "별빛", "전설의" };

        public static readonly string[] GearSlots = { "모자", "옷", "장갑", "신발", "망토", "벨트", "반지", "목걸이" };

        /// <summary>
        /// Its length caps GearMaxGrade at index 7.
        /// </summary>
        public static readonly string[] GearGrades = { "일반", "고급", "희귀", "영웅", "전설", "신화", "고대", "뽀송" };

        /// <summary>
        /// Its length caps CompanionMaxId, and CompanionEffect and CompanionPower read Value and
        /// Power from these rows.
        /// </summary>
        public static readonly CompanionDef[] Companions =
        {
            new CompanionDef("거품 토끼", 0, CompanionStat.Normal, "일반 몬스터 피해", 0.08, 0.6),
            new CompanionDef("단검 여우", 0, CompanionStat.CritRate, "치명타 확률", 0.02, 0.7),
            new CompanionDef("방패 곰", 2, CompanionStat.Hp, "최대 HP", 0.15, 0.9),
            new CompanionDef("활 병아리", 2, CompanionStat.Speed, "공격 속도", 0.05, 1.1),
            new CompanionDef("지팡이 판다", 3, CompanionStat.Damage, "모든 피해", 0.12, 1.5),
            new CompanionDef("기사 펭귄", 3, CompanionStat.Boss, "보스 피해", 0.12, 1.7),
            new CompanionDef("황금 사자", 4, CompanionStat.CritDamage, "치명타 피해", 0.25, 2.6),
            new CompanionDef("무지개 유니콘", 5, CompanionStat.Final, "최종 피해", 0.12, 4),
        };

        public static readonly SkillDef[] Skills =
        {
            new SkillDef("뽀송 베기", "앞의 적들을 크게 벱니다.", 1, 5, 12, 2.5, 3, 2.6, 0),
            new SkillDef("회오리 탈수", "회오리로 주변 적을 휘감습니다.", 5, 9, 25, 4.5, 5, 4, 0),
            new SkillDef("별빛 건조", "필드 전체에 별빛을 떨어뜨립니다.", 15, 20, 50, 10, 8, 100, 0),
        };

        /// <summary>
        /// The descriptions restate BuffAttackMul, BuffAttackSpeed, BuffMoveMul and BuffRewardMul
        /// as fixed text, so changing a constant does not update them.
        /// </summary>
        public static readonly BuffDef[] Buffs =
        {
            new BuffDef("힘의 햇살", "공격력 2배"),
            new BuffDef("바람의 햇살", "공격 속도 +50%, 이동 시간 절반"),
            new BuffDef("풍요의 햇살", "골드·경험치 2배"),
        };
    }
}
