namespace Landavel.Core
{
    /// <summary>A just-dropped gear and whether it got auto-equipped.</summary>
    public readonly struct GearDrop
    {
        /// <summary>
        /// Immutable; values are fixed once the drop is created.
        /// </summary>
        public readonly int Slot, Grade, Level;
        public readonly bool Equipped;
        public GearDrop(int slot, int grade, int level, bool equipped)
        { Slot = slot; Grade = grade; Level = level; Equipped = equipped; }
    }
}
