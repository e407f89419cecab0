/*
 * Holds the fixed definition of one companion: its name, grade, the stat it affects with that
 * stat's display name, a value and a power figure.
 */
namespace Landavel.Core;

public class CompanionDef
{
    public readonly string Name;
    public readonly string StatName;
    public readonly int Grade;
    public readonly CompanionStat Stat;
    public readonly double Value;
    public readonly double Power;

    /// <summary>
    /// The statName argument comes after grade and stat, unlike the field order.
    /// </summary>
    public CompanionDef(string name, int grade, CompanionStat stat, string statName, double value, double power)
    {
        Name = name;
        Grade = grade;
        Stat = stat;
        StatName = statName;
        Value = value;
        Power = power;
    }
}
