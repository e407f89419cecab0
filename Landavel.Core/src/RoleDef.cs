/*
 * Holds the fixed health and attack multipliers and the interval for one role.
 */
namespace Landavel.Core;

public class RoleDef
{
    public readonly double HpMul;
    public readonly double AtkMul;
    public readonly double Interval;

    public RoleDef(double hpMul, double atkMul, double interval)
    {
        HpMul = hpMul;
        AtkMul = atkMul;
        Interval = interval;
    }
}
