/*
 * Holds the fixed multipliers and limits for one grade: health, attack and reward multipliers, a
 * defense ratio, a time limit and a boss flag.
 */
namespace Landavel.Core;

public class GradeDef
{
    public readonly string Name;
    public readonly double HpMul;
    public readonly double AtkMul;
    public readonly double RewardMul;
    public readonly double DefenseRatio;
    public readonly double TimeLimit;
    public readonly bool IsBoss;

    /// <summary>
    /// Values are stored exactly as given, with no range checks.
    /// </summary>
    public GradeDef(string name, double hpMul, double atkMul, double rewardMul, double defenseRatio, double timeLimit, bool isBoss)
    {
        Name = name;
        HpMul = hpMul;
        AtkMul = atkMul;
        RewardMul = rewardMul;
        DefenseRatio = defenseRatio;
        TimeLimit = timeLimit;
        IsBoss = isBoss;
    }
}
