/*
 * Carries one attack's outcome: the damage, and whether it was a critical hit or a miss.
 */
namespace Landavel.Core
{
    public readonly struct HitResult
    {
        public readonly double Damage;
        public readonly bool Crit, Miss;

        public HitResult(double damage, bool crit, bool miss)
        {
            Damage = damage; Crit = crit; Miss = miss;
        }
    }
}
