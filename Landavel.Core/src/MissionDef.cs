/*
 * Holds the fixed definition of one mission: its name, a goal count, and the kind, display name
 * and amount of its reward.
 */
namespace Landavel.Core;

public class MissionDef
{
    public readonly string Name;
    public readonly string RewardName;
    public readonly int Goal;
    public readonly int Amount;
    public readonly RewardKind Reward;

    /// <summary>
    /// The goal argument comes second and amount last, unlike the field order.
    /// </summary>
    public MissionDef(string name, int goal, RewardKind reward, string rewardName, int amount)
    {
        Name = name;
        Goal = goal;
        Reward = reward;
        RewardName = rewardName;
        Amount = amount;
    }
}
