using System;

namespace Landavel.Core
{
    // 사냥터는 고정 맵입니다.
    public static class Field
    {
        public const double FloorY = -1.05, MidY = 0.02, TopY = 0.92;
        public const double ChallengeX = 1.9;         // 도전 지점
        public const double ChallengeStandOff = 1.35; // 도전 지점 최소 이격
        public const double StandOff = 0.72;          // 근거리 몬스터 최소 이격
        public const double MaxHeroX = 5.0;           // 동작 범위 끝

        // 발판: 좌우 중단 두 곳과 중앙 상단 한 곳 (X, Y, 너비)
        public static readonly (double X, double Y, double W)[] Platforms =
        {
            (-3.15, MidY, 3.0),
            (3.15, MidY, 3.0),
            (0.0, TopY, 2.5),
        };

        /// <summary>바닥이나 발판 위인지 검사합니다.</summary>
        public static bool OnSurface(double x, double y)
        {
            // The 1e-6 tolerance means y must sit on a surface height, not just near it.
            if (Math.Abs(y - FloorY) < 1e-6) return true;
            foreach (var p in Platforms)
                if (Math.Abs(p.Y - y) < 1e-6 && Math.Abs(x - p.X) <= p.W / 2 - 0.1) return true;
            return false;
        }

        // 스폰 지점 13개.
        public static readonly (double X, double Y)[] Spots =
        {
            (-4.2, FloorY), (-2.8, FloorY), (-1.4, FloorY), (0.0, FloorY), (1.4, FloorY), (2.8, FloorY), (4.2, FloorY),
            (-3.9, MidY), (-2.4, MidY), (2.4, MidY), (3.9, MidY),
            (-0.6, TopY), (0.6, TopY),
        };
    }
}
