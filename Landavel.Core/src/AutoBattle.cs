/*
 * Runs one hero's automatic battle as a time-stepped simulation, so the same calls give the same
 * outcome whether they drive the screen or an offline settlement. Tick(dt) advances buffs,
 * cooldowns, regeneration and mode timers, then the hero's attacks and skills, the companion, boss
 * patterns, field gimmicks, pending ailment damage and monster attacks, in that order. The field,
 * a stage challenge, a dungeon, a raid and the tower exclude one another, because every entry
 * method refuses while another mode is active. Damage flows from Strike through RollHit to
 * ApplyDamage, which pays rewards, queues respawns and moves between modes, while events report
 * each step to the screen.
 */
using System;
using System.Collections.Generic;

namespace Landavel.Core
{
    /// <summary>
    /// 전투의 시간 모형. 스프라이트와 수치를 시간 순서로 엮어
    /// 화면과 오프라인 정산이 같은 결과를 내게 한다.
    /// </summary>
    public class AutoBattle
    {
        /// <summary>
        /// Persistent progress (stage, gold, levels, entry counts) lives here, and the battle
        /// writes to it directly on kills, clears and deaths.
        /// </summary>
        public readonly PlayerData Player;
        /// <summary>
        /// Current hero health, kept at or below Player.MaxHp by regeneration; Die sets it to 0 and
        /// revival restores it to full.
        /// </summary>
        public double Hp;
        public double Mp;
        /// <summary>
        /// Seconds left per skill slot. Tick counts them down to 0, CastSkill sets them to
        /// CooldownOf, and the pinch and spore gimmicks push running ones back.
        /// </summary>
        public readonly double[] SkillCooldowns = new double[Balance.SkillSlots];
        public bool AutoSkill = true;
        /// <summary>준비되면 자동으로 다음 관문에 도전</summary>
        public bool AutoChallenge = true;
        public readonly List<Monster> Monsters = new List<Monster>();
        /// <summary>
        /// Target of the hero's and the companion's attacks. It becomes null when it dies and stays
        /// null until RetargetDelay runs out and PickTarget chooses again.
        /// </summary>
        public Monster Primary { get; private set; }
        public double HeroX { get; private set; }
        public double HeroY { get; private set; } = Field.FloorY;
        public MonsterGrade Grade { get; private set; }
        public bool InChallenge { get; private set; }
        public double ChallengeTime { get; private set; }
        public double ChallengeRetry { get; private set; }

        /// <summary>-1이면 던전 밖, 그 외에는 던전 종류</summary>
        public int DungeonKind { get; private set; } = -1;
        public bool InDungeon => DungeonKind >= 0;
        public double DungeonTime { get; private set; }
        public double DungeonDamage { get; private set; }
        public bool InRaid { get; private set; }
        public event Action<RaidResult> RaidFinished;
        public bool InTower { get; private set; }
        public int TowerFloor { get; private set; }
        public double TowerTime { get; private set; }
        public event Action<int> TowerFinished;
        public bool InFight => InChallenge || InDungeon || InRaid || InTower;
        /// <summary>지금 싸우는 적의 단계</summary>
        private int FightStage => InTower ? Balance.TowerStage(TowerFloor)
            : InRaid ? Balance.RaidStage(RaidLevel)
            : Player.Stage;
        public int RaidLevel { get; private set; }
        public double RaidTime { get; private set; }
        /// <summary>레이드 보스의 남은 체력 비율</summary>
        public double RaidHpRatio
        {
            get
            {
                // Finds the raid boss in the monster list. Once the boss has been removed this
                // returns 0, so 1 - RaidHpRatio then reads as the whole bar dealt; a boss at 40%
                // gives 0.6.
                Monster b = Monsters.Find(m => m.Raid);
                return b == null ? 0 : Math.Max(0, b.Hp / b.MaxHp);
            }
        }

        /// <summary>던전, 레이드, 탑 밖에서만 관문 규칙이 적용된다</summary>
        public DeepRule ActiveRule => InRaid || InDungeon || InTower ? DeepRule.None : Balance.DeepRuleOf(Player.Stage);

        /// <summary>
        /// Hero attacks, skills and the companion all require this, which is what lets Strike use
        /// Primary without a null check.
        /// </summary>
        public bool MonsterAlive => Primary != null && Primary.Alive;
        public bool PlayerDead => deadTimer > 0;
        /// <summary>
        /// With no target the getter returns 0 and the setter does nothing.
        /// </summary>
        public double MonsterHp { get => Primary?.Hp ?? 0; set { if (Primary != null) Primary.Hp = value; } }
        /// <summary>
        /// Returns 1 with no target, so the ratio MonsterHp / MonsterMaxHp reads 0 instead of
        /// dividing by zero.
        /// </summary>
        public double MonsterMaxHp { get => Primary?.MaxHp ?? 1; set { if (Primary != null) Primary.MaxHp = value; } }

        /// <summary>
        /// A seed of 0 gives an unseeded Random; any other seed repeats the same spawns and rolls.
        /// The hero starts at full health and mana on a freshly built field.
        /// </summary>
        public AutoBattle(PlayerData player, int seed = 0)
        {
            Player = player;
            rng = seed == 0 ? new Random() : new Random(seed);
            Hp = player.MaxHp;
            Mp = player.MaxMp;
            RebuildField();
            // RebuildField may already have started a move through PickTarget; clearing the timer
            // lets the hero attack on the first tick.
            moveTimer = 0;
        }

        /// <summary>
        /// Base cooldown scaled down by cooldown reduction and, under the Wind rule, by the wind
        /// factor. A 10 s skill with 20% reduction and no Wind waits 8 s.
        /// </summary>
        public double CooldownOf(int i) => Player.SkillAt(i).Cooldown * (1 - Combat.CooldownReduction(Player.Total)) * (ActiveRule == DeepRule.Wind ? Balance.DeepWindCooldown : 1);

        /// <summary>
        /// Slots past the end of Balance.Skills unlock with the first job tier; earlier slots
        /// unlock by level.
        /// </summary>
        public bool SkillUnlocked(int i) => i >= Balance.Skills.Length ? Player.JobTier > 0 : Player.Level >= Balance.Skills[i].UnlockLevel;

        /// <summary>이동 중이거나 묶였으면 시전하지 않는다</summary>
        public bool CanCast(int i) => SkillUnlocked(i) && !PlayerDead && MonsterAlive && moveTimer <= 0 && BindTime <= 0 && SkillCooldowns[i] <= 0 && Mp >= Player.SkillAt(i).MpCost;

        /// <summary>
        /// Mana is paid and the cooldown started before the strike. The multiplier is the skill's
        /// own times one plus SkillPct, so 3.0 with 0.2 gives 3.6. The heal adds a fraction of
        /// MaxHp and is capped at MaxHp.
        /// </summary>
        public bool CastSkill(int i)
        {
            if (!CanCast(i)) return false;
            var s = Player.SkillAt(i);
            Mp -= s.MpCost;
            SkillCooldowns[i] = CooldownOf(i);
            if (s.Heal > 0) Hp = Math.Min(Player.MaxHp, Hp + Player.MaxHp * s.Heal);
            Strike(i, Player.SkillMultiplier(i) * (1 + Player.Total.SkillPct), s.Targets, s.Range);
            return true;
        }

        /// <summary>아직 남은 관문에 도전하고 싶을 때 직접 부른다</summary>
        public bool ChallengeNextStage()
        {
            // Requires the stage to be ready and no other mode running. Unlike arenas, a challenge
            // keeps current mana and cooldowns and refills only health.
            if (!Player.StageReady || PlayerDead || InChallenge || InDungeon || InRaid || InTower) return false;
            ClearField();
            ClearAilments();
            InChallenge = true;
            var grade = Balance.ChallengeGrade(Player.Stage);
            // The time limit depends on the challenge grade; running out calls FailChallenge(true)
            // from Tick.
            ChallengeTime = Balance.GradeOf(grade).TimeLimit;
            ChallengeRetry = 0;
            Hp = Player.MaxHp;
            attackTimer = 0;
            // 지역 보스만 지역별 패턴을 쓴다
            Primary = NewMonster(-1, Field.ChallengeX, Field.FloorY, grade, -1, m =>
            {
                m.IsChallenger = true;
                m.BossRegion = Balance.ThemeOf(Player.Stage);
                if (ActiveRule == DeepRule.Storm) m.AtkMul *= Balance.DeepStormAttack;
                m.BossPattern = grade == MonsterGrade.RegionBoss && m.BossRegion <= Balance.LastBossRegion;
                if (m.BossRegion > Balance.StormRegion) m.BindTimer = Balance.LateBossEvery;
                if (m.BossPattern && m.BossRegion == Balance.SwampRegion) m.Evasion = Balance.SwampEvasion;
            });
            Grade = grade;
            // The hero stands at a fixed spot opposite the boss, and the move time delays the
            // first attack.
            MoveHero(0.55, Field.FloorY);
            return true;
        }

        /// <summary>
        /// The entry is consumed and EntryUsed raised before the fight starts. The dungeon target
        /// is a dummy whose attack interval of 1e12 seconds means it never swings, and all damage
        /// dealt to it adds to DungeonDamage.
        /// </summary>
        public bool EnterDungeon(int kind)
        {
            if (!Player.CanEnterDungeon(kind) || PlayerDead || InChallenge || InDungeon || InRaid || InTower) return false;
            ClearField();
            Player.UseDungeon(kind);
            EntryUsed?.Invoke();
            DungeonKind = kind;
            DungeonTime = Balance.DungeonTime;
            DungeonDamage = 0;
            ResetForArena();
            Primary = NewMonster(-1, Field.ChallengeX, Field.FloorY, MonsterGrade.MidBoss, 0, m => { m.Dummy = true; m.AttackInterval = 1e12; });
            Grade = MonsterGrade.MidBoss;
            MoveHero(0.55, Field.FloorY);
            return true;
        }

        /// <summary>던전, 레이드, 탑 안에서는 소탕하지 않는다</summary>
        public int SweepDungeon(int kind) => InDungeon || InRaid || InTower ? 0 : Player.Sweep(kind);
        /// <summary>
        /// Returns null instead of a result while any arena mode is running.
        /// </summary>
        public RaidResult? SweepRaid() => InDungeon || InRaid || InTower ? null : Player.SweepRaid();

        /// <summary>
        /// Raids start one level above the player's best. stormTick starts at 1 so that, once the
        /// queen enrages, the first storm damage lands a second later.
        /// </summary>
        public bool EnterRaid()
        {
            if (!Player.CanEnterRaid || PlayerDead || InChallenge || InDungeon || InRaid || InTower) return false;
            ClearField();
            Player.RaidUsed++;
            EntryUsed?.Invoke();
            InRaid = true;
            RaidLevel = Player.RaidBest + 1;
            RaidTime = Balance.RaidTime;
            stormTick = 1;
            ResetForArena();
            Primary = NewMonster(-1, Field.ChallengeX, Field.FloorY, MonsterGrade.RegionBoss, 0, m =>
            {
                m.Raid = m.BossPattern = true;
                m.BossRegion = Balance.RaidRegion; // 여왕 패턴용
                // Chained assignment: MaxHp is scaled first and Hp is set to the new maximum, so
                // the boss starts full.
                m.Hp = m.MaxHp *= Balance.RaidHpMul;  // 체력 세 배
            });
            Grade = MonsterGrade.RegionBoss;
            MoveHero(0.55, Field.FloorY);
            return true;
        }

        /// <summary>이번 주 기록 다음 층부터 오른다</summary>
        public bool EnterTower()
        {
            // The tower does not raise EntryUsed and starts one floor above this week's best.
            if (!Player.TowerUnlocked || PlayerDead || InChallenge || InDungeon || InRaid || InTower) return false;
            InTower = true;
            TowerFloor = Player.TowerWeekBest + 1;
            SpawnTowerFloor();
            return true;
        }

        /// <summary>
        /// Each floor starts from a reset arena with a fresh time limit. Monster i stands on spot
        /// i, and kinds rotate with the floor: with four roles, floor 5 gives kinds 1, 2, 3 and 0
        /// for i = 0 to 3.
        /// </summary>
        private void SpawnTowerFloor()
        {
            ClearField();
            ResetForArena();
            TowerTime = Balance.TowerTime;
            for (int i = 0; i < Balance.TowerMonsters; i++)
            {
                // Set before each NewMonster so that monster's gimmick comes from its own theme
                // stage; reset to 0 afterwards so later spawns use FightStage again.
                towerThemeStage = Balance.TowerThemeStage(TowerFloor, i);
                NewMonster(i, Field.Spots[i].X, Field.Spots[i].Y, MonsterGrade.Normal,
                    (TowerFloor + i) % Balance.Roles.Length);
            }
            towerThemeStage = 0;
            PickTarget();
        }

        private void FinishTower()
        {
            // TowerFloor is the floor still in progress, so the last cleared floor is one below
            // it.
            int floor = TowerFloor - 1;
            InTower = false;
            ClearAilments();
            // After a death the refill is skipped; Die has already started the revival timer,
            // which restores health and mana when it ends.
            if (!PlayerDead) { Hp = Player.MaxHp; Mp = Player.MaxMp; }
            RebuildField();
            TowerFinished?.Invoke(floor);
        }

        /// <summary>
        /// dealt is the fraction of the boss bar removed, 0 to 1, and is passed with won to
        /// GrantRaid.
        /// </summary>
        private void FinishRaid(double dealt, bool won)
        {
            int level = RaidLevel;
            InRaid = false;
            ClearAilments();
            var r = Player.GrantRaid(level, dealt, won);
            if (!PlayerDead) { Hp = Player.MaxHp; Mp = Player.MaxMp; }
            RebuildField();
            RaidFinished?.Invoke(r);
        }

        private void ClearAilments()
        {
            // darkAmount, poisonTick, markDamage and burnTimer are left as they are because they
            // are only read while their matching timer or stack is active, and each is set again
            // when that ailment is next applied.
            PoisonTime = MarkTime = DarkTime = BindTime = WetTime = BiteTime = SlowTime = 0;
            BurnStacks = 0;
            pendingReflect = 0;
        }

        /// <summary>입장할 때는 상태를 처음으로 돌린다. 도전은 현재 상태로 싸운다.</summary>
        private void ResetForArena()
        {
            // Arenas start from a clean state: no ailments, no cooldowns, full health and mana,
            // and no partial attack progress.
            ClearAilments();
            Array.Clear(SkillCooldowns, 0, SkillCooldowns.Length);
            Hp = Player.MaxHp; Mp = Player.MaxMp;
            attackTimer = 0;
        }

        private void FinishDungeon()
        {
            // The level is computed from the total damage before DungeonKind is cleared.
            int kind = DungeonKind, level = Player.DungeonLevelOf(DungeonDamage);
            // Cleared before RebuildField so InDungeon is false and the field monsters are built
            // with the stage's own rule and stage.
            DungeonKind = -1;
            int amount = Player.GrantDungeon(kind, level);
            RebuildField();
            DungeonFinished?.Invoke(kind, level, amount);
        }

        /// <summary>
        /// Spawns FieldMonsters normals on random free spots and picks a target; SpawnNormal skips
        /// silently when every spot is taken.
        /// </summary>
        public void RebuildField()
        {
            ClearField();
            for (int i = 0; i < Balance.FieldMonsters; i++) SpawnNormal();
            PickTarget();
        }

        public event Action PlayerDied;
        public event Action<int> StageCleared;
        public event Action<bool> ChallengeFailed;
        public event Action<int, HitResult> SkillCast;
        public event Action<HitResult> PlayerAttacked;
        /// <summary>
        /// Arguments are the monster, the roll, and the skill slot: -1 for a basic attack,
        /// CompanionHit for the companion.
        /// </summary>
        public event Action<Monster, HitResult, int> MonsterHit;
        public event Action<double> MonsterAttacked;
        /// <summary>
        /// Carries the gold and experience paid for a field kill.
        /// </summary>
        public event Action<double, double> MonsterKilled;
        public event Action<int> LeveledUp;
        public event Action<Monster> MonsterSpawned;
        /// <summary>
        /// The amount is the gold paid; removals without a reward, such as clearing the field or
        /// tower and raid kills, report 0.
        /// </summary>
        public event Action<Monster, double> MonsterRemoved;
        public event Action<GearDrop> GearDropped;
        public event Action<int> TicketsGained;
        /// <summary>던전 종류, 달성 단계, 받은 보상 수</summary>
        public event Action<int, int, int> DungeonFinished;
        public event Action HeroMoved;
        public event Action CompanionAttacked;
        public event Action EntryUsed;
        /// <summary>알림 문구와 발동한 적. 화면에서 말로 알리는 데 쓴다</summary>
        public event Action<string, Monster> GimmickFired;
        public event Action BurstStarted;
        /// <summary>
        /// Counts kills made while not bursting; reaching BurstKills starts a burst and resets it.
        /// </summary>
        public int BurstGauge { get; private set; }
        public double BurstTime { get; private set; }
        public bool Bursting => BurstTime > 0;

        /// <summary>시험용으로 폭주를 바로 10초 시작한다</summary>
        public void StartBurstForTest() { BurstGauge = 0; BurstTime = Balance.BurstSeconds; BurstStarted?.Invoke(); }
        /// <summary>
        /// Bursting shortens moves to two thirds, so a 0.6 s move at a buff factor of 1 takes 0.4
        /// s.
        /// </summary>
        public double MoveDuration => Balance.HeroMoveTime * Player.BuffMoveMul * (Bursting ? 2.0 / 3 : 1);

        /// <summary>동료의 타격을 나타내는 스킬 번호</summary>
        public const int CompanionHit = -2;
        private readonly Random rng;
        /// <summary>
        /// attackTimer counts up toward the attack interval, retargetTimer counts down while there
        /// is no target, moveTimer blocks attacks while the hero walks, and deadTimer above 0 is
        /// the dead state.
        /// </summary>
        private double attackTimer, retargetTimer, moveTimer, deadTimer;
        /// <summary>
        /// Normal kills raise it, and SpawnNormal turns the next spawn into an elite when it
        /// reaches KillsPerElite, resetting it.
        /// </summary>
        private int killsSinceElite;
        private double companionTimer;
        public double SlowTime { get; private set; }
        /// <summary>물린 시간. 방어력이 줄어든다</summary>
        public double BiteTime { get; private set; }
        /// <summary>젖은 시간. 마나 회복이 절반이다</summary>
        public double WetTime { get; private set; }
        public double BindTime { get; private set; }
        /// <summary>명중률이 떨어지는 시간</summary>
        public double DarkTime { get; private set; }
        /// <summary>
        /// Fraction of accuracy removed while DarkTime runs; RollHit passes 1 - darkAmount.
        /// </summary>
        private double darkAmount;
        /// <summary>독. 3초 동안 1초마다 깎인다</summary>
        public double PoisonTime { get; private set; }
        /// <summary>
        /// Seconds until the next poison hit; set to 1 when a fresh poison starts.
        /// </summary>
        private double poisonTick;
        /// <summary>표시. 5초 뒤 터진다</summary>
        public double MarkTime { get; private set; }
        /// <summary>이글이글. 6초 동안 다섯 번 맞으면 터진다</summary>
        public int BurnStacks { get; private set; }
        /// <summary>
        /// Each burn hit refreshes this window; when it runs out BurnStacks drops back to 0.
        /// </summary>
        private double burnTimer;
        /// <summary>가시 몬스터가 되돌려 줄 피해. 그 몬스터가 죽어도 남는다.</summary>
        private double pendingReflect;
        /// <summary>
        /// Seconds until the queen's next storm hit once she is enraged.
        /// </summary>
        private double stormTick;
        /// <summary>
        /// One countdown per pending field respawn, added for each normal field kill.
        /// </summary>
        private readonly List<double> respawns = new List<double>();
        /// <summary>
        /// Raises a removal with zero gold for every monster, then drops the respawn queue and the
        /// target, so nothing from the old field lingers.
        /// </summary>
        private void ClearField() { foreach (var m in Monsters.ToArray()) MonsterRemoved?.Invoke(m, 0); Monsters.Clear(); respawns.Clear(); Primary = null; retargetTimer = 0; }

        private void SpawnNormal()
        {
            var empty = new List<int>();
            for (int i = 0; i < Field.Spots.Length; i++)
                if (!Monsters.Exists(m => m.Spot == i)) empty.Add(i);
            if (empty.Count == 0) return;

            // A random free spot; the grade turns elite once enough normal kills have passed.
            int spot = empty[rng.Next(empty.Count)];
            var grade = MonsterGrade.Normal;
            if (killsSinceElite >= Balance.KillsPerElite) { grade = MonsterGrade.Elite; killsSinceElite = 0; }
            NewMonster(spot, Field.Spots[spot].X, Field.Spots[spot].Y, grade);
        }

        /// <summary>
        /// A negative kind picks a random role. Health is the stage's base times the grade
        /// multiplier, and for normals and elites also the role multiplier: base 100, grade 1 and
        /// role 1.5 gives 150.
        /// </summary>
        private Monster NewMonster(int spot, double x, double y, MonsterGrade grade, int kind = -1, Action<Monster> setup = null)
        {
            if (kind < 0) kind = rng.Next(Balance.Roles.Length);
            double hp = Balance.MonsterHp(FightStage) * Balance.GradeOf(grade).HpMul;
            var m = new Monster { Spot = spot, X = x, Y = y, Grade = grade,
                Kind = kind, Hp = hp, MaxHp = hp };
            if (grade == MonsterGrade.Normal || grade == MonsterGrade.Elite)
            {
                // 역할에 따라 체력, 공격, 공격 간격이 달라진다
                var r = Balance.RoleOf(FightStage, kind);
                m.Hp = m.MaxHp = hp * r.HpMul;
                m.AtkMul = r.AtkMul * (ActiveRule == DeepRule.Storm ? Balance.DeepStormAttack : 1);
                m.AttackInterval = r.Interval;
                // 탑에서는 몬스터마다 정한 테마로 기믹을 고른다
                int theme = towerThemeStage > 0 ? towerThemeStage : FightStage;
                m.Gimmick = Balance.GimmickOf(theme, kind);
                if (m.Gimmick == Gimmick.Evade) m.Evasion = Balance.EvadeEvasion;
                // The swamp theme sets its evasion after the evade gimmick, so in the swamp the
                // swamp value wins.
                if (Balance.ThemeOf(theme) == Balance.SwampRegion) m.Evasion = Balance.SwampEvasion;
                if (m.Gimmick == Gimmick.Guard) m.GuardTimer = Balance.GuardEvery;
                if (m.Gimmick == Gimmick.Hard) m.DefenseRatio = Balance.GolemDefense;
                if (m.Gimmick == Gimmick.Heal) m.HealTimer = Balance.HealEvery;
                if (m.Gimmick == Gimmick.Shield) { m.Shield = m.MaxHp * Balance.ShieldRatio; m.ShieldTimer = Balance.ShieldEvery; }
            }
            // Runs after all default stats, so callers can override anything, including
            // AttackInterval.
            setup?.Invoke(m);
            // A new monster waits one full interval before its first swing.
            m.AttackTimer = m.AttackInterval;
            Monsters.Add(m);
            MonsterSpawned?.Invoke(m);
            return m;
        }

        /// <summary>탑에서 지금 만드는 몬스터의 테마 단계. 0이면 쓰지 않는다</summary>
        private int towerThemeStage;

        /// <summary>
        /// Lower key wins: distance, plus 1.5 when on another floor, minus 100 for elites and 50
        /// for healers. An elite 3 away on another floor scores -95.5 and beats a normal 0.5 away
        /// on the hero's floor. Ties keep the earlier monster.
        /// </summary>
        public void PickTarget()
        {
            Monster best = null;
            double bestKey = double.MaxValue;
            foreach (var m in Monsters)
            {
                double key = m.DistanceTo(HeroX, HeroY) + (Math.Abs(m.Y - HeroY) < 1e-6 ? 0 : 1.5)
                    - (m.Grade == MonsterGrade.Elite ? 100 : 0) - (m.Gimmick == Gimmick.Heal ? 50 : 0);
                if (key >= bestKey)
                    continue;
                bestKey = key;
                best = m;
            }
            // Attack progress is reset on every retarget.
            Primary = best; attackTimer = 0;
            if (best == null) return;
            Grade = best.Grade;
            // Already on the target's floor and within aggro range: the hero attacks from where it
            // stands.
            if (Math.Abs(best.Y - HeroY) < 1e-6 && Math.Abs(best.X - HeroX) <= Balance.AggroRange)
                return;
            // The hero stands StandOff away on its own side of the target and uses the far side
            // when that spot is out of bounds or not on a surface.
            int side = HeroX <= best.X ? -1 : +1;
            double spotX = best.X + side * Field.StandOff;
            if (Math.Abs(spotX) > Field.MaxHeroX || !Field.OnSurface(spotX, best.Y))
                spotX = best.X - side * Field.StandOff;
            MoveHero(spotX, best.Y);
        }

        private void MoveHero(double x, double y)
        {
            HeroX = x; HeroY = y; moveTimer = MoveDuration;
            HeroMoved?.Invoke();
        }

        /// <summary>
        /// Buffs, burst, cooldowns, mana and ailment timers run even while dead; everything after
        /// the death check, including mode time limits, pauses until revival.
        /// </summary>
        public void Tick(double dt)
        {
            Player.TickBuffs(dt);
            BurstTime = Math.Max(0, BurstTime - dt);
            for (int i = 0; i < SkillCooldowns.Length; i++) SkillCooldowns[i] = Math.Max(0, SkillCooldowns[i] - dt);
            // Regeneration per second is scaled by the wet and rain factors: 2 per second while
            // wet at 0.5 gives 1 per second.
            Mp = Math.Min(Player.MaxMp, Mp + Player.MpRegen * (WetTime > 0 ? Balance.WetMpRegen : 1) * (ActiveRule == DeepRule.Rain ? Balance.DeepRainMp : 1) * dt);
            ChallengeRetry = Math.Max(0, ChallengeRetry - dt);
            SlowTime = Math.Max(0, SlowTime - dt);
            BiteTime = Math.Max(0, BiteTime - dt);
            WetTime = Math.Max(0, WetTime - dt);
            BindTime = Math.Max(0, BindTime - dt);
            DarkTime = Math.Max(0, DarkTime - dt);
            burnTimer = Math.Max(0, burnTimer - dt);
            if (burnTimer <= 0) BurnStacks = 0;
            if (deadTimer > 0)
            {
                deadTimer -= dt;
                // Revival refills health and mana and picks a target if the field has none.
                if (deadTimer <= 0) { Hp = Player.MaxHp; Mp = Player.MaxMp; if (Primary == null) PickTarget(); }
                return;
            }
            Hp = Math.Min(Player.MaxHp, Hp + Player.MaxHp * Player.Total.HpRegen * dt);

            // 안개 규칙은 체력을 조금씩 깎지만 1 아래로는 내리지 않는다
            if (ActiveRule == DeepRule.Fog) Hp = Math.Max(Math.Min(Hp, 1), Hp - Player.MaxHp * Balance.DeepFogPerSecond * dt);

            if (InChallenge)
            {
                ChallengeTime -= dt;
                // A timeout ends the tick immediately, so no attacks happen in the same step.
                if (ChallengeTime <= 0) { FailChallenge(true); return; }
            }
            else if (InDungeon)
            {
                DungeonTime -= dt;
                if (DungeonTime <= 0) { FinishDungeon(); return; }
            }
            else if (InRaid)
            {
                RaidTime -= dt;
                if (RaidTime <= 0) { FinishRaid(1 - RaidHpRatio, false); return; }
            }
            else if (InTower)
            {
                TowerTime -= dt;
                if (TowerTime <= 0) { FinishTower(); return; }
            }
            else if (AutoChallenge && ChallengeRetry <= 0)
            {
                ChallengeNextStage();
            }

            TickRespawns(dt);
            moveTimer = Math.Max(0, moveTimer - dt);
            // With no target, the retarget delay runs first, so there is a short pause between
            // kills.
            if (Primary == null) { retargetTimer -= dt; if (retargetTimer <= 0) PickTarget(); }

            if (MonsterAlive && moveTimer <= 0 && BindTime <= 0)
            {
                attackTimer += dt;
                double interval = Combat.AttackInterval(Player.Total, (SlowTime > 0 ? Balance.StickySlow : 0) + (ActiveRule == DeepRule.Slip ? Balance.DeepSlipSlow : 0)) / (Bursting ? Balance.BurstSpeedMul : 1);
                // A large dt can produce several basic attacks in one tick; the loop stops as soon
                // as the target is gone.
                while (attackTimer >= interval && MonsterAlive)
                {
                    attackTimer -= interval;
                    Strike(-1, 1.0, Balance.BasicTargets, Balance.BasicRange);
                }
                // 자동 스킬은 준비된 것부터 차례로 쓴다
                if (AutoSkill)
                    for (int i = 0; i < SkillCooldowns.Length && MonsterAlive; i++)
                        CastSkill(i);
            }
            TickCompanion(dt);
            TickBossPattern(dt);
            TickFieldGimmicks(dt);
            // Thorn reflection, poison and a bursting mark are applied in that order, and if one
            // kills the hero the later ones and monster attacks are skipped this tick.
            if (TickReflect() || TickPoison(dt) || TickMark(dt)) return;
            TickMonsterAttacks(dt);
        }

        /// <summary>주 동료만 싸운다. 1.5초마다 주 대상을 친다.</summary>
        private void TickCompanion(double dt)
        {
            int s = Player.MainCompanion;
            // A negative main companion means none is set.
            if (s < 0) return;
            companionTimer += dt;
            while (companionTimer >= Balance.CompanionAttackInterval && MonsterAlive)
            {
                companionTimer -= Balance.CompanionAttackInterval;
                var m = Primary;
                // The companion's power goes in as the multiplier on the hero's own attack roll.
                var result = RollHit(m, Balance.CompanionPower(s, Player.CompanionLevels[s]));
                CompanionAttacked?.Invoke();
                MonsterHit?.Invoke(m, result, CompanionHit);
                ApplyDamage(m, result.Damage);
            }
            // Caps banked time at one interval, so time spent without a target yields at most one
            // immediate hit once a target appears.
            companionTimer = Math.Min(companionTimer, Balance.CompanionAttackInterval);
        }

        /// <summary>
        /// 적이 저절로 쓰는 기믹: 재생, 보호막, 치유, 반격 자세.
        /// </summary>
        private void TickFieldGimmicks(double dt)
        {
            // Regen heals continuously; the shield is reset to its full amount rather than
            // stacked; the healer restores every monster within range, itself included. GuardTime
            // is the active counter window, and GuardTimer counts to the next one.
            foreach (var m in Monsters)
            {
                switch (m.Gimmick)
                {
                    case Gimmick.Regen: m.Hp = Math.Min(m.MaxHp, m.Hp + m.MaxHp * Balance.RegenPerSecond * dt); break;
                    case Gimmick.Shield:
                        m.ShieldTimer -= dt;
                        if (m.ShieldTimer <= 0) { m.ShieldTimer = Balance.ShieldEvery; m.Shield = m.MaxHp * Balance.ShieldRatio; GimmickFired?.Invoke("보호막!", m); }
                        break;
                    case Gimmick.Heal:
                        m.HealTimer -= dt;
                        if (m.HealTimer <= 0)
                        {
                            m.HealTimer = Balance.HealEvery;
                            foreach (var o in Monsters)
                                if (o.DistanceTo(m.X, m.Y) <= Balance.HealRange) o.Hp = Math.Min(o.MaxHp, o.Hp + o.MaxHp * Balance.HealRatio);
                            GimmickFired?.Invoke("치유!", m);
                        }
                        break;
                    case Gimmick.Guard:
                        m.GuardTime = Math.Max(0, m.GuardTime - dt);
                        m.GuardTimer -= dt;
                        if (m.GuardTimer <= 0) { m.GuardTimer = Balance.GuardEvery; m.GuardTime = Balance.GuardTime; GimmickFired?.Invoke("반격 자세!", m); }
                        break;
                }
            }
        }

        /// <summary>번개 표식이 터질 때 방어력을 무시하고 줄 피해.</summary>
        private double markDamage;
        /// <summary>
        /// Removes health directly, bypassing defense, and reports whether the hero died.
        /// </summary>
        private bool TakeBlast(double dmg)
        {
            Hp -= dmg; MonsterAttacked?.Invoke(dmg);
            if (Hp > 0) return false;
            Die(); return true;
        }
        /// <summary>
        /// Thorn damage from every hit this tick is paid back in one lump.
        /// </summary>
        private bool TickReflect()
        {
            if (pendingReflect <= 0) return false;
            double dmg = pendingReflect;
            pendingReflect = 0;
            return TakeBlast(dmg);
        }
        /// <summary>
        /// The first hit lands one second after poisoning, then every second; the small epsilon
        /// keeps a tick of 1 - 10 × 0.1 from missing by rounding error.
        /// </summary>
        private bool TickPoison(double dt)
        {
            if (PoisonTime <= 0) return false;
            PoisonTime = Math.Max(0, PoisonTime - dt);
            poisonTick -= dt;
            if (poisonTick > 1e-9) return false;
            poisonTick++;
            return TakeBlast(Player.MaxHp * Balance.PoisonPerSecond);
        }
        /// <summary>
        /// The damage was fixed when the mark was placed, not when it bursts.
        /// </summary>
        private bool TickMark(double dt)
        {
            if (MarkTime <= 0) return false;
            MarkTime -= dt;
            if (MarkTime > 1e-9) return false;
            MarkTime = 0;
            return TakeBlast(markDamage);
        }

        /// <summary>살아 있는 보스의 지역별 패턴을 돌린다</summary>
        private void TickBossPattern(double dt)
        {
            // Only the first monster with a boss pattern is driven. The raid check comes first so
            // the queen never falls through to a regional pattern, and any region not matched
            // above uses TickDustKing.
            var boss = Monsters.Find(m => m.BossPattern);
            if (boss == null) return;
            if (boss.Raid) { TickQueen(boss, dt); return; }
            if (boss.BossRegion > Balance.StormRegion) { TickLateBoss(boss, dt); return; }
            if (boss.BossRegion == Balance.StormRegion) { TickRobot(boss, dt); return; }
            if (boss.BossRegion == Balance.SwampRegion) { TickOctopus(boss, dt); return; }
            if (boss.BossRegion == 2) { TickDragon(boss); return; }
            if (boss.BossRegion == 1) { TickCloset(boss, dt); return; }
            TickDustKing(boss);
        }

        /// <summary>레이드 여왕: 60%에 먹구름을 부르고 30%에 폭풍을 일으킨다.</summary>
        private void TickQueen(Monster boss, double dt)
        {
            // Summoned and Enraged record that each threshold has fired, so each announcement
            // happens once. Once enraged, the queen only deals storm damage and stops calling
            // clouds.
            double ratio = boss.Hp / boss.MaxHp;
            if (!boss.Summoned && ratio <= Balance.RaidCloudAt) { boss.Summoned = true; GimmickFired?.Invoke("먹구름 소환!", boss); }
            if (!boss.Enraged && ratio <= Balance.RaidStormAt) { boss.Enraged = true; GimmickFired?.Invoke("폭풍!", boss); }
            if (boss.Enraged)
            {
                // 1초마다 최대 체력의 3%
                stormTick -= dt;
                if (stormTick <= 1e-9) { stormTick += 1; TakeBlast(Player.MaxHp * Balance.RaidStormPerSecond); }
                return;
            }
            if (!boss.Summoned) return;
            boss.BindTimer -= dt;
            if (boss.BindTimer > 0) return;
            boss.BindTimer = Balance.RaidCloudEvery;
            // Every cloud period, spots 3 and 4 get a marking minion if free. These have no
            // evasion and zero reward multiplier, so killing them pays nothing.
            for (int i = 0; i < 2; i++)
            {
                int spot = 3 + i;
                if (Monsters.Exists(m => m.Spot == spot)) continue;
                NewMonster(spot, Field.Spots[spot].X, Field.Spots[spot].Y, MonsterGrade.Normal, 0,
                    m => { m.Summon = true; m.Gimmick = Gimmick.Mark; m.Evasion = 0; m.RewardMul = 0; });
            }
        }

        /// <summary>후반 보스: 체력이 30% 이하가 되면 공격 속도가 1.3배 빨라진다</summary>
        private void TickLateBoss(Monster boss, double dt)
        {
            // Enrage divides the attack interval once: 2.0 s becomes about 1.54 s.
            if (!boss.Enraged && boss.Hp / boss.MaxHp <= Balance.BossEnrageAt)
            {
                boss.Enraged = true;
                boss.AttackInterval /= 1.3;
                GimmickFired?.Invoke("분노!", boss);
            }
            // Every LateBossEvery seconds the boss pulses by region: a bind on the rooftop, slow
            // plus a blast in the factory, and mana drain with self-heal anywhere else.
            boss.BindTimer -= dt;
            if (boss.BindTimer > 0) return;
            boss.BindTimer = Balance.LateBossEvery;
            if (boss.BossRegion == Balance.RooftopRegion)
            {
                BindTime = Math.Max(BindTime, Balance.RooftopGustBind);
                GimmickFired?.Invoke("큰 돌풍!", boss);
            }
            else if (boss.BossRegion == Balance.FactoryRegion)
            {
                SlowTime = Math.Max(SlowTime, Balance.SteamTime);
                GimmickFired?.Invoke("증기 폭발!", boss);
                TakeBlast(HitDamage(boss, Balance.FactoryBlastMul));
            }
            else
            {
                Mp = Math.Max(0, Mp - Player.MaxMp * Balance.PalaceDrainMp);
                boss.Hp = Math.Min(boss.MaxHp, boss.Hp + boss.MaxHp * Balance.PalaceHeal);
                GimmickFired?.Invoke("왕의 흡수!", boss);
            }
        }

        /// <summary>로봇: 60%에 8초 방어 모드, 30%에 과열로 방어가 무너진다</summary>
        private void TickRobot(Monster boss, double dt)
        {
            // Summoned marks the armor phase: defense is overridden while GuardTimer runs, then
            // set to -1 so RollHit falls back to the grade's defense. Heat sets its own defense
            // and stops the armor countdown.
            double ratio = boss.Hp / boss.MaxHp;
            if (!boss.Summoned && ratio <= Balance.RobotArmorAt)
            {
                boss.Summoned = true;
                boss.DefenseRatio = Balance.RobotArmorDefense;
                boss.GuardTimer = Balance.RobotArmorTime;
                GimmickFired?.Invoke("방어 모드!", boss);
            }
            // If one hit takes the robot past both thresholds, armor is applied and then
            // immediately replaced by heat.
            if (!boss.Enraged && ratio <= Balance.RobotHeatAt)
            {
                boss.Enraged = true;
                boss.DefenseRatio = Balance.RobotHeatDefense;
                GimmickFired?.Invoke("과열!", boss);
                return;
            }
            if (boss.Enraged || boss.GuardTimer <= 0)
                return;
            boss.GuardTimer -= dt;
            if (boss.GuardTimer <= 0)
                boss.DefenseRatio = -1;
        }

        /// <summary>
        /// Monster attack scaled by grade, the monster's own multiplier and the given factor,
        /// against the hero's defense, which is cut by 20% while bitten.
        /// </summary>
        private double HitDamage(Monster m, double factor) => Combat.DamageTaken(
            Balance.MonsterAttack(FightStage) * Balance.GradeOf(m.Grade).AtkMul * m.AtkMul * factor, Balance.DefenseConstant(FightStage),
            Player.Defense * (BiteTime > 0 ? 0.8 : 1), 0);

        private void TickOctopus(Monster boss, double dt)
        {
            // Between the legs and regen thresholds the octopus hits several times per attack;
            // below the regen threshold it heals a fraction of MaxHp per second.
            double ratio = boss.Hp / boss.MaxHp;
            if (!boss.Summoned && ratio <= Balance.OctopusLegsAt) { boss.Summoned = true; GimmickFired?.Invoke("다리 공격!", boss); }
            if (!boss.Enraged && ratio <= Balance.OctopusRegenAt) { boss.Enraged = true; GimmickFired?.Invoke("재생!", boss); }
            if (boss.Enraged) boss.Hp = Math.Min(boss.MaxHp, boss.Hp + boss.MaxHp * Balance.OctopusRegen * dt);
        }

        /// <summary>문어의 다리 공격 단계. 한 번에 여러 번 치지만 한 대는 약하다.</summary>
        private static bool OctopusLegs(Monster m) => m.BossPattern && m.BossRegion == Balance.SwampRegion && m.Summoned && !m.Enraged;

        private void TickDragon(Monster boss)
        {
            // The bubble shield is granted once; breaking it in ThroughShield stuns the dragon.
            double ratio = boss.Hp / boss.MaxHp;
            if (!boss.Summoned && ratio <= Balance.DragonShieldAt) { boss.Summoned = true; boss.Shield = boss.MaxHp * Balance.DragonShieldRatio; GimmickFired?.Invoke("거품 보호막!", boss); }
            if (!boss.Enraged && ratio <= Balance.DragonBreathAt) { boss.Enraged = true; GimmickFired?.Invoke("숨결 강화!", boss); }
        }

        private void TickCloset(Monster boss, double dt)
        {
            // Once below the bind threshold the boss binds the hero periodically; at the evade
            // threshold it switches to evasion for good and binding stops.
            double ratio = boss.Hp / boss.MaxHp;
            if (!boss.Enraged && ratio <= Balance.ClosetEvadeAt) { boss.Enraged = true; boss.Evasion = Balance.ClosetEvasion; GimmickFired?.Invoke("회피 태세!", boss); return; }
            if (boss.Enraged || ratio > Balance.ClosetBindAt) return;
            boss.BindTimer -= dt;
            if (boss.BindTimer > 0) return;
            boss.BindTimer = Balance.ClosetBindEvery;
            BindTime = Balance.ClosetBindTime;
            GimmickFired?.Invoke("묶기!", boss);
        }

        private void TickDustKing(Monster boss)
        {
            // Summons are placed on spots from 3 upward and are flagged as summons, so their kills
            // neither count nor respawn.
            double ratio = boss.Hp / boss.MaxHp;
            if (!boss.Summoned && ratio <= Balance.BossSummonAt)
            {
                boss.Summoned = true;
                GimmickFired?.Invoke("부하 소환!", boss);
                for (int i = 0; i < Balance.BossSummons; i++)
                {
                    int spot = 3 + i;
                    NewMonster(spot, Field.Spots[spot].X, Field.Spots[spot].Y, MonsterGrade.Normal, 0, m => m.Summon = true);
                }
            }
            if (!boss.Enraged && ratio <= Balance.BossEnrageAt) { boss.Enraged = true; boss.AttackInterval /= 1.3; GimmickFired?.Invoke("분노!", boss); }
        }

        private void TickRespawns(double dt)
        {
            // Walking backwards keeps indices valid while finished entries are removed. The entry
            // is removed even if SpawnNormal finds no free spot.
            for (int i = respawns.Count - 1; i >= 0; i--)
            {
                respawns[i] -= dt;
                if (respawns[i] <= 0) { respawns.RemoveAt(i); SpawnNormal(); }
            }
        }

        private void TickMonsterAttacks(double dt)
        {
            // Works on a copy because a death can rebuild the field during the loop. Stunned
            // monsters only count their stun down, and monsters removed mid-loop or out of reach
            // do not attack.
            foreach (var m in Monsters.ToArray())
            {
                if (PlayerDead) return;
                if (m.StunTime > 0) { m.StunTime -= dt; continue; }
                if (!Monsters.Contains(m) || Math.Abs(m.Y - HeroY) > 1e-6 || Math.Abs(m.X - HeroX) > Balance.AggroRange) continue;
                m.AttackTimer -= dt;
                if (m.AttackTimer > 0) continue;

                // Adding the interval instead of resetting keeps the attack rhythm even when a
                // tick overshoots.
                m.AttackTimer += m.AttackInterval;
                double dmg = HitDamage(m, ChargeFactor(m));
                // In the leg phase each strike repeats the same damage several times; the on-hit
                // effect is applied once after all of them.
                int hits = OctopusLegs(m) ? Balance.OctopusLegHits : 1;
                for (int i = 0; i < hits; i++)
                {
                    Hp -= dmg;
                    MonsterAttacked?.Invoke(dmg);
                    if (Hp <= 0) { Die(); return; }
                }
                ApplyHitEffect(m);
            }
        }

        private void Darken(double amount, Monster m)
        {
            // Announces only when not already dark; later hits refresh the duration and replace
            // the amount.
            if (DarkTime <= 0) GimmickFired?.Invoke("어둠!", m);
            darkAmount = amount;
            DarkTime = Balance.DarkTime;
        }

        private void Mark(Monster m)
        {
            // A pending mark is not refreshed, so its timer and damage stay as first set.
            if (MarkTime > 0) return;
            MarkTime = Balance.MarkDelay;
            markDamage = HitDamage(m, Balance.MarkMul);
            GimmickFired?.Invoke("번개 표식!", m);
        }

        private void ApplyHitEffect(Monster m)
        {
            // The octopus inks and the queen marks only before their summon phase begins.
            if (m.BossPattern && m.BossRegion == Balance.SwampRegion && !m.Summoned) Darken(Balance.OctopusInk, m);
            if (m.Raid && !m.Summoned) Mark(m);
            switch (m.Gimmick)
            {
                case Gimmick.Sticky: if (SlowTime <= 0) GimmickFired?.Invoke("끈적!", m); SlowTime = Balance.StickyTime; break;
                case Gimmick.Bite: if (BiteTime <= 0) GimmickFired?.Invoke("물렸다!", m); BiteTime = Balance.BiteTime; break;
                case Gimmick.Wet: if (WetTime <= 0) GimmickFired?.Invoke("축축!", m); WetTime = Balance.WetTime; break;
                case Gimmick.Dark: Darken(Balance.DarkAccuracy, m); break;
                case Gimmick.Poison:
                    if (PoisonTime <= 0) { GimmickFired?.Invoke("중독!", m); poisonTick = 1; }
                    PoisonTime = Balance.PoisonTime;
                    break;
                case Gimmick.Mark: Mark(m); break;
                case Gimmick.Burn:
                    burnTimer = Balance.BurnTime;
                    if (++BurnStacks >= Balance.BurnMax) { BurnStacks = 0; GimmickFired?.Invoke("화상 폭발!", m); TakeBlast(HitDamage(m, Balance.BurnBlastMul)); }
                    break;
                case Gimmick.Pinch:
                    GimmickFired?.Invoke("집혔다!", m);
                    for (int i = 0; i < SkillCooldowns.Length; i++)
                        if (SkillCooldowns[i] > 0)
                            SkillCooldowns[i] = Math.Max(SkillCooldowns[i], Math.Min(SkillCooldowns[i] + Balance.PinchCooldown, CooldownOf(i)));
                    break;
                case Gimmick.Scorch:
                    GimmickFired?.Invoke("그을림!", m);
                    // 현재 체력의 5%. 1 아래로는 내리지 않는다
                    Hp = Math.Max(Math.Min(Hp, 1), Hp - Hp * Balance.ScorchHp);
                    break;
                case Gimmick.Lull:
                    GimmickFired?.Invoke("솔솔!", m);
                    // Resetting the hero's attack progress delays the next basic attack by a whole
                    // interval.
                    attackTimer = 0; // 다음 주 공격까지 시간이 벌어진다
                    break;
                // Bind and steam take the longer of the current and new durations, so a shorter
                // one never cuts a longer one short.
                case Gimmick.Gust: if (BindTime <= 0) GimmickFired?.Invoke("돌풍!", m); BindTime = Math.Max(BindTime, Balance.GustBind); break;
                case Gimmick.Steam: if (SlowTime <= 0) GimmickFired?.Invoke("증기!", m); SlowTime = Math.Max(SlowTime, Balance.SteamTime); break;
                case Gimmick.Drain:
                    if (Mp > 0) GimmickFired?.Invoke("기운 흡수!", m);
                    Mp = Math.Max(0, Mp - Player.MaxMp * Balance.DrainMp); // 최대 마나의 10%를 빼앗는다
                    break;
                case Gimmick.Discharge: if (Mp > 0) GimmickFired?.Invoke("방전!", m); Mp = Math.Max(0, Mp - Balance.DischargeMp); break;
            }
        }

        private double ChargeFactor(Monster m)
        {
            // Checks run in order and the first match decides. A charging monster hits hard only
            // on its first attack ever.
            if (m.Raid) return 1.0;
            if (m.Gimmick == Gimmick.Charge && !m.Charged) { m.Charged = true; GimmickFired?.Invoke("돌진!", m); return Balance.ChargeMul; }
            if (m.BossPattern && m.BossRegion == Balance.StormRegion)
            {
                // 평소 1.3배, 방어 모드 1배, 과열 2배
                if (m.Enraged) return Balance.RobotHeatMul;
                return m.Summoned ? 1.0 : Balance.RobotSpinMul;
            }
            if (OctopusLegs(m))
                return Balance.OctopusLegMul;
            if (m.BossPattern && m.BossRegion == Balance.SwampRegion) return 1.0;
            // The breath grows with each attack, starting from no bonus and capped at
            // DragonBreathMax steps: with a stack of 0.1 the factors run 1.0, 1.1, 1.2 and so on,
            // times the breath bonus once enraged.
            if (m.BossPattern && m.BossRegion == 2) { int step = Math.Min(Balance.DragonBreathMax, m.Attacks++); return (1 + step * Balance.DragonBreathStack) * (m.Enraged ? Balance.DragonBreathMul : 1.0); }
            if (m.BossPattern && m.BossRegion == 1) return m.Hp / m.MaxHp > Balance.ClosetBindAt ? Balance.ClosetThrowMul : 1.0;
            // Before its summon phase, every BossChargeEvery-th attack is a charge; with 3 that is
            // the third, sixth and so on.
            if (m.BossPattern && m.BossRegion == 0 && !m.Summoned && ++m.Attacks % Balance.BossChargeEvery == 0) { GimmickFired?.Invoke("돌진!", m); return Balance.BossChargeMul; }
            return 1.0;
        }

        /// <summary>
        /// Only running cooldowns are delayed, each by SporeDelay but never above its full cooldown
        /// plus SporeMaxDelay; idle skills are untouched.
        /// </summary>
        private void DelaySkills(Monster m)
        {
            bool any = false;
            for (int i = 0; i < SkillCooldowns.Length; i++)
                if (SkillCooldowns[i] > 0)
                {
                    // 2초 늦추되 원래 대기보다 4초 넘게는 늘리지 않는다
                    SkillCooldowns[i] = Math.Min(SkillCooldowns[i] + Balance.SporeDelay, CooldownOf(i) + Balance.SporeMaxDelay);
                    any = true;
                }
            if (any) GimmickFired?.Invoke("포자!", m);
        }

        /// <summary>분열한 새끼는 기믹 없이 가까운 빈 칸에 나온다</summary>
        private void SplitMonster(Monster parent)
        {
            GimmickFired?.Invoke("분열!", parent);
            var empty = new List<int>();
            // The parent is already out of the list, so its own spot counts as free and is usually
            // nearest.
            for (int i = 0; i < Field.Spots.Length; i++)
                if (!Monsters.Exists(m => m.Spot == i)) empty.Add(i);
            empty.Sort((a, b) => parent.DistanceTo(Field.Spots[a].X, Field.Spots[a].Y).CompareTo(parent.DistanceTo(Field.Spots[b].X, Field.Spots[b].Y)));
            // 새끼의 보상은 30%로만 준다
            double reward = parent.RewardMul * Balance.GradeOf(parent.Grade).RewardMul * Balance.SplitRewardRatio;
            for (int i = 0; i < Balance.SplitCount && i < empty.Count; i++)
            {
                int spot = empty[i];
                // Children have no gimmick, so they never split again, and are marked small so
                // their kills neither count toward the stage nor respawn.
                NewMonster(spot, Field.Spots[spot].X, Field.Spots[spot].Y, MonsterGrade.Normal, parent.Kind, m =>
                {
                    m.Hp = m.MaxHp = parent.MaxHp * Balance.SplitHpRatio;
                    m.Gimmick = Gimmick.None;
                    m.Evasion = 0;
                    m.DefenseRatio = -1;
                    m.Shield = 0;
                    m.Small = true;
                    m.RewardMul = reward;
                });
            }
        }

        private void Die()
        {
            // The revival timer is set before any mode ends, so FinishRaid and FinishTower see the
            // hero as dead and skip their refill.
            Hp = 0;
            PoisonTime = MarkTime = 0; BurnStacks = 0;
            deadTimer = Balance.DeadDelay;
            attackTimer = 0;
            if (InRaid)
            {
                FinishRaid(1 - RaidHpRatio, false);
            }
            else if (InTower)
            {
                FinishTower();
            }
            else if (InChallenge)
            {
                FailChallenge(false);
            }
            else
            {
                // 죽으면 한 단계 내려가고 처치 수를 처음부터 센다
                Player.Stage = Math.Max(1, Player.Stage - 1);
                Player.StageKills = 0;
                RebuildField();
            }
            PlayerDied?.Invoke();
        }

        private void FailChallenge(bool timeout)
        {
            InChallenge = false;
            // The retry delay holds back AutoChallenge before it tries again.
            ChallengeRetry = Balance.ChallengeRetryDelay;
            RebuildField();
            ChallengeFailed?.Invoke(timeout);
        }

        /// <summary>
        /// 주 대상과, 그 둘레 range 안의 적 가운데 가까운 순으로 targets 마리까지 친다.
        /// </summary>
        private void Strike(int skill, double multiplier, int targets, double range)
        {
            var primary = Primary;
            var order = new List<Monster>(Monsters);
            // Keeps the primary plus any monster within range of it, primary first, then nearest
            // first, cut to the target count.
            order.RemoveAll(m => m != primary && m.DistanceTo(primary.X, primary.Y) > range);
            order.Sort((a, b) => a == primary ? -1 : b == primary ? 1
                : a.DistanceTo(primary.X, primary.Y).CompareTo(b.DistanceTo(primary.X, primary.Y)));
            if (order.Count > targets) order.RemoveRange(targets, order.Count - targets);

            // All hits are rolled before any damage is applied, and the announced roll is the
            // primary's.
            var hits = new HitResult[order.Count];
            for (int i = 0; i < order.Count; i++) hits[i] = RollHit(order[i], multiplier);

            if (skill < 0) PlayerAttacked?.Invoke(hits[0]);
            else SkillCast?.Invoke(skill, hits[0]);

            for (int i = 0; i < order.Count; i++)
            {
                // 앞선 타격으로 사라진 적은 건너뛴다
                if (!Monsters.Contains(order[i])) continue;
                MonsterHit?.Invoke(order[i], hits[i], skill);
                // Only skill hits get the doubled effect on shields.
                ApplyDamage(order[i], hits[i].Damage, skill >= 0);
            }
        }

        private HitResult RollHit(Monster m, double skillMultiplier)
        {
            var grade = Balance.GradeOf(m.Grade);
            double k = Balance.DefenseConstant(FightStage);
            // A monster's own defense ratio overrides its grade's whenever it is 0 or more; -1
            // means use the grade.
            double defenseRatio = m.DefenseRatio >= 0 ? m.DefenseRatio : grade.DefenseRatio;
            return Combat.Roll(Player.Attack * (Bursting ? Balance.BurstDamageMul : 1), skillMultiplier, Player.Total,
                grade.IsBoss, k, k * defenseRatio, m.Evasion, rng,
                DarkTime > 0 ? 1 - darkAmount : 1);
        }

        /// <summary>
        /// Skill damage counts ShieldSkillMul times against the shield, and the overflow is
        /// converted back. With a multiplier of 2, a 100 damage skill against a 50 shield gives raw
        /// 200 and leaves (200 - 50) / 2 = 75.
        /// </summary>
        private double ThroughShield(Monster m, double dmg, bool skill)
        {
            if (m.Shield <= 0) return dmg;
            double mul = skill ? Balance.ShieldSkillMul : 1; // 스킬은 보호막을 두 배로 깎는다
            double raw = dmg * mul;
            if (raw < m.Shield) { m.Shield -= raw; return 0; }
            double left = (raw - m.Shield) / mul;
            m.Shield = 0;
            if (m.BossPattern && m.BossRegion == 2) { m.StunTime = Balance.DragonStunTime; GimmickFired?.Invoke("기절!", m); }
            return left;
        }

        private void ApplyDamage(Monster m, double dmg, bool skill = false)
        {
            // Dummy damage is totalled before guard or shield reductions.
            if (m.Dummy) { DungeonDamage += dmg; return; }
            // 반격 자세 중에는 받는 피해의 70%를 감면한다
            if (m.GuardTime > 0) dmg *= 1 - Balance.GuardReduce;
            dmg = ThroughShield(m, dmg, skill);
            if (m.Gimmick == Gimmick.Thorn && dmg > 0)
                pendingReflect += Math.Min(dmg * Balance.ThornRatio, Player.MaxHp * Balance.ThornCap);
            m.Hp -= dmg;
            if (m.Alive) return;
            // 부활은 같은 칸에서 다시 선다
            if (m.Gimmick == Gimmick.Revive && !m.Revived)
            {
                m.Revived = true;
                m.Hp = m.MaxHp * Balance.ReviveHp;
                GimmickFired?.Invoke("부활!", m);
                return;
            }
            m.Hp = 0;
            Monsters.Remove(m);
            // Killing the raid boss wins the raid with the whole bar dealt.
            if (m.Raid) { MonsterRemoved?.Invoke(m, 0); FinishRaid(1, true); return; }
            // Tower kills pay nothing. The floor advances only when the list is empty, which
            // includes split children spawned just above.
            if (InTower)
            {
                MonsterRemoved?.Invoke(m, 0);
                if (m == Primary) { Primary = null; retargetTimer = Balance.RetargetDelay; }
                if (m.Gimmick == Gimmick.Split) SplitMonster(m);
                if (m.Gimmick == Gimmick.Spore) DelaySkills(m);
                if (Monsters.Count > 0) return;   // 모두 쓰러진 층만 넘어간다
                Player.ClearTowerFloor(TowerFloor);
                TowerFloor++;
                SpawnTowerFloor();
                return;
            }
            // Rewards scale with grade, the monster's own multiplier and the reward buff; summons
            // with a multiplier of 0 pay nothing.
            double gold = Balance.MonsterGold(Player.Stage) * Balance.GradeOf(m.Grade).RewardMul * m.RewardMul * Player.BuffRewardMul;
            double exp = Balance.MonsterExp(Player.Stage) * Balance.GradeOf(m.Grade).RewardMul * m.RewardMul * Player.BuffRewardMul;
            MonsterRemoved?.Invoke(m, gold);
            Player.Gold += gold;
            Player.Points += Balance.PointsPerKill * Balance.GradeOf(m.Grade).RewardMul * m.RewardMul;
            Player.Stones += Balance.StonesPerKill * Balance.GradeOf(m.Grade).RewardMul * m.RewardMul;
            // Kill missions skip challengers and raid minions.
            if (!m.IsChallenger && !InRaid) Player.CountMission(Mission.Kill, 1);
            // 폭주 중이 아니면 처치마다 게이지를 채우고, 가득 차면 10초 폭주한다
            if (!Bursting) { if (++BurstGauge >= Balance.BurstKills) { BurstGauge = 0; BurstTime = Balance.BurstSeconds; BurstStarted?.Invoke(); } }
            if (m.Grade == MonsterGrade.Elite && Player.GearUnlocked && rng.NextDouble() < Balance.GearDropChance)
            {
                var drop = Player.RollGear(rng);
                GearDropped?.Invoke(drop);
            }
            if (Player.AutoPoints) Player.SpendPointsEvenly();
            int levelsUp = Player.AddExp(exp);
            MonsterKilled?.Invoke(gold, exp);
            if (levelsUp > 0)
            {
                // 레벨이 오르면 체력과 마나를 채운다
                Hp = Player.MaxHp; Mp = Player.MaxMp;
                LeveledUp?.Invoke(Player.Level);
            }
            // The target is cleared before splitting so the new target is picked only after the
            // retarget delay.
            if (m == Primary) { Primary = null; retargetTimer = Balance.RetargetDelay; }
            if (m.Gimmick == Gimmick.Split) SplitMonster(m);
            if (m.Gimmick == Gimmick.Spore) DelaySkills(m);

            if (m.IsChallenger)
            {
                InChallenge = false;
                // 다음 관문의 처치 수는 처음부터 센다
                Player.StageKills = 0;
                Player.CountMission(Mission.Clear, 1);
                // The clear is granted for the current stage before it advances, and the field is
                // rebuilt afterwards so new monsters use the next stage.
                int tickets = Player.ClearStage(Player.Stage);
                if (tickets > 0)
                    TicketsGained?.Invoke(tickets);
                Player.Stage++;
                RebuildField();
                StageCleared?.Invoke(Player.Stage);
                return;
            }
            // Summons and split children neither count toward kills nor leave a respawn.
            if (m.Summon || m.Small) return;
            killsSinceElite++;
            // Stage kills stop at KillsPerStage; each counted kill queues one respawn after
            // RespawnDelay.
            Player.StageKills = Math.Min(Balance.KillsPerStage, Player.StageKills + 1);
            respawns.Add(Balance.RespawnDelay);
        }
    }
}
