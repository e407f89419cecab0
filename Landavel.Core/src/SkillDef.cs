/*
 * Holds the fixed data for one skill: its name and description, the unlock level, cooldown, MP
 * cost, damage multiplier, target count, range and heal amount.
 */
namespace Landavel.Core;

/// <summary>Skill definition (static data).</summary>
public class SkillDef
{
    public readonly string Name;
    public readonly string Desc;
    public readonly int UnlockLevel;
    public readonly double Cooldown;
    public readonly double MpCost;
    public readonly double DamageMultiplier;
    public readonly double Range;
    public readonly double Heal;
    public readonly int Targets;

    /// <summary>
    /// The heal argument is optional and stores 0 when left out, and targets is passed before range
    /// although the fields list range first.
    /// </summary>
    public SkillDef(
        string name,
        string desc,
        int unlockLevel,
        double cooldown,
        double mpCost,
        double damageMultiplier,
        int targets,
        double range,
        double heal = 0)
    {
        Name = name;
        Desc = desc;
        UnlockLevel = unlockLevel;
        Cooldown = cooldown;
        MpCost = mpCost;
        DamageMultiplier = damageMultiplier;
        Targets = targets;
        Range = range;
        Heal = heal;
    }
}
