/*
 * Holds the fixed definition of one potential: its name, the stat it changes and the value
 * applied.
 */
namespace Landavel.Core;

public class PotentialDef
{
    public readonly string Name;
    public readonly PotentialStat Stat;
    public readonly double Value;

    public PotentialDef(string name, PotentialStat stat, double value)
    {
        Name = name;
        Stat = stat;
        Value = value;
    }
}
