/*
 * Holds the fixed definition of one dungeon: its name, the stage that unlocks it, and the kind and
 * display name of its reward.
 */
namespace Landavel.Core;

public class DungeonDef
{
    public readonly string Name;
    public readonly string RewardName;
    public readonly int UnlockStage;
    public readonly RewardKind Reward;

    public DungeonDef(string name, string rewardName, int unlockStage, RewardKind reward)
    {
        Name = name;
        RewardName = rewardName;
        UnlockStage = unlockStage;
        Reward = reward;
    }
}
