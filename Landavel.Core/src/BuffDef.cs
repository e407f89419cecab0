namespace Landavel.Core
{
    /// <summary>A buff's display name and effect text.</summary>
    public readonly struct BuffDef
    {
        /// <summary>
        /// Display text only; holds no numbers the buff effects use.
        /// </summary>
        public readonly string Name, Effect;
        public BuffDef(string name, string effect)
        { Name = name; Effect = effect; }
    }
}
