/*
 * Holds the fixed definition of one job: its art, its icon, one skill, and three names paired with
 * three stat bonuses.
 */
namespace Landavel.Core;

public class JobDef
{
    public readonly string[] Names;
    public readonly string Art;
    public readonly string Icon;
    public readonly StatBonus[] Bonuses;
    public readonly SkillDef Skill;

    public JobDef(string first, string second, string third, string art, string icon,
        StatBonus bonus1, StatBonus bonus2, StatBonus bonus3, SkillDef skill)
    {
        // Names and Bonuses each hold three entries, in argument order, so index i of one lines up
        // with index i of the other.
        Names = new[] { first, second, third };
        Art = art;
        Icon = icon;
        Bonuses = new[] { bonus1, bonus2, bonus3 };
        Skill = skill;
    }
}
