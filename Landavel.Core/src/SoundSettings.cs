namespace Landavel.Core
{
    /// <summary>Sound effect volume settings.</summary>
    public static class SoundSettings
    {
        public const double DefaultVolume = 0.5;

        /// <summary>Background music volume default (30%).</summary>
        public const double DefaultMusicVolume = 0.3;

        /// <summary>Step size for one volume step.</summary>
        public const double VolumeStep = 0.1;

        /// <summary>Volume stepped by whole steps, snapped and clamped to 0..1.</summary>
        public static double StepVolume(double volume, int steps)
        {
            // Rounds to whole steps first, so drift such as 0.30000000000000004 snaps back; 0.5
            // plus 2 steps gives 0.7.
            double v = System.Math.Round(volume / VolumeStep) + steps;
            return System.Math.Max(0.0, System.Math.Min(1.0, v * VolumeStep));
        }
    }
}
