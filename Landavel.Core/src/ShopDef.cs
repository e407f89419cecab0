/*
 * Holds the fixed definition of one shop item: its name, reward kind and amount, a limit, a
 * gold-kills figure and an unlock stage.
 */
namespace Landavel.Core;

public class ShopDef
{
    public readonly string Name;
    public readonly RewardKind Reward;
    public readonly int Amount;
    public readonly int Limit;
    public readonly int UnlockStage;
    public readonly double GoldKills;

    /// <summary>
    /// The goldKills argument comes before unlockStage, unlike the field order.
    /// </summary>
    public ShopDef(string name, RewardKind reward, int amount, int limit, double goldKills, int unlockStage)
    {
        Name = name;
        Reward = reward;
        Amount = amount;
        Limit = limit;
        GoldKills = goldKills;
        UnlockStage = unlockStage;
    }
}
