/*
 * Carries the outcome of one raid as a read-only value: the level, whether it was won, and counts
 * of scrolls, companion tickets and cubes.
 */
namespace Landavel.Core;

/// <summary>Result of a raid.</summary>
public readonly struct RaidResult
{
    public readonly int Level;
    public readonly int Scrolls;
    public readonly int CompanionTickets;
    public readonly int Cubes;
    public readonly bool Won;

    /// <summary>
    /// The won flag is the second argument, ahead of the three reward counts.
    /// </summary>
    public RaidResult(int level, bool won, int scrolls, int companionTickets, int cubes)
    {
        Level = level;
        Won = won;
        Scrolls = scrolls;
        CompanionTickets = companionTickets;
        Cubes = cubes;
    }
}
