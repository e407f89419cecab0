/*
 * Builds a fixed music plan per region: a tempo, an eight-entry chord progression and a 64-step
 * melody. Any region number wraps onto the five tables, including negative numbers. The melody
 * random source is seeded only from the wrapped region, so the same region always gives the same
 * melody.
 */
using System;

namespace Landavel.Core
{
    /// <summary>
    /// 지역 음악의 악보입니다. 짧은 주기로 반복하는
    /// 신스 선율과 진행을 지역별로 둡니다.
    /// </summary>
    public class MusicPlan
    {
        public const int Bars = 8;
        public const int StepsPerBar = 8;

        /// <summary>음이 없는 칸.</summary>
        public const int Rest = int.MinValue;

        private static readonly int[][] Scales =
        {
            new[] {0, 2, 4, 7, 9},
            new[] {2, 4, 7, 9, 11},
            new[] {0, 3, 5, 7, 10},
            new[] {-3, 0, 2, 4, 7},
            new[] {-2, 1, 3, 5, 8},
        };

        private static readonly int[][] Progressions =
        {
            new[] {0, -5, -3, -7, 0, -5, -7, -5},
            new[] {2, -3, -1, -5, 2, -3, -5, -3},
            new[] {0, -4, -2, -5, 0, -4, -5, -5},
            new[] {-3, -7, -5, -8, -3, -7, -8, -8},
            new[] {-2, -6, -4, -7, -2, -6, -7, -7},
        };

        // 모두 120 BPM 미만.
        private static readonly double[] Tempos = {96, 104, 84, 76, 112};

        public readonly double Bpm;
        public readonly int[] Chords;
        public readonly int[] Melody;

        public static int[] ScaleOf(int region) { return Scales[Wrap(region)]; }

        private static int Wrap(int region)
        {
            // Double modulo keeps negative regions in range. Region -1 gives (-1 + 5) % 5 = 4, and
            // region 7 gives 2.
            return ((region % Scales.Length) + Scales.Length) % Scales.Length;
        }

        public MusicPlan(int region)
        {
            int r = Wrap(region);
            Bpm = Tempos[r];
            Chords = Progressions[r];
            Melody = new int[Bars * StepsPerBar];

            // 멜로디는 난수로 정하지만, 지역마다 난수 시드를 따로 두어 지역마다 다른 가락이 되게 합니다.
            var rng = new Random(1000 + r);
            var scale = Scales[r];
            int pos = 2;
            for (int i = 0; i < Melody.Length; i++)
            {
                int beat = i % StepsPerBar;
                // Steps 0 and 4 of each bar sound with probability 0.85, steps 2 and 6 with 0.45,
                // and odd steps with 0.12.
                double density = beat % 4 == 0 ? 0.85 : beat % 2 == 0 ? 0.45 : 0.12;
                // The last four steps are always rests. The short-circuit skips the random draw
                // for them.
                if (i >= Melody.Length - 4 || rng.NextDouble() > density) { Melody[i] = Rest; continue; }
                // Random walk over scale degrees: Next(-1, 2) yields -1, 0 or 1, and the position
                // stays within 0 to 4, starting from the middle degree.
                pos = Math.Max(0, Math.Min(scale.Length - 1, pos + rng.Next(-1, 2)));
                // Adding 12 semitones raises the note one octave above the scale.
                Melody[i] = scale[pos] + 12;                // 한 옥타브 위
            }
        }
    }
}
