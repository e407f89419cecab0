/*
 * Holds the mutable state of one monster: position, spawn spot, health, attack timing, reward and
 * attack multipliers, and gimmick, boss and status flags. Its fields are public and written by
 * outside code. Only Alive and DistanceTo compute anything.
 */
using System;

namespace Landavel.Core
{
    public class Monster
    {
        public int Spot;
        public double X, Y;
        public MonsterGrade Grade;
        public int Kind;          // 모양 종류
        public double Hp, MaxHp;
        public double AttackTimer;
        public double AtkMul = 1.0, RewardMul = 1.0;
        public double AttackInterval = Balance.MonsterAttackInterval;
        public Gimmick Gimmick;
        public bool Small;
        public bool Summon;
        public bool IsChallenger;               // 도전 몬스터인지
        public bool BossPattern;
        public bool Charged, Summoned, Enraged, Revived, Dummy, Raid;
        public int Attacks;                       // 공격 횟수
        public int BossRegion;
        public double Evasion;
        public double DefenseRatio = -1;
        public double BindTimer, Shield, ShieldTimer, HealTimer;
        public double StunTime, GuardTimer, GuardTime;

        /// <summary>
        /// Hp of exactly 0 counts as dead.
        /// </summary>
        public bool Alive { get { return Hp > 0; } }

        public double DistanceTo(double x, double y)
        {
            double dx = X - x, dy = Y - y;
            // Plain Euclidean distance, so platform height differences count fully.
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
