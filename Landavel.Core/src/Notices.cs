/*
 * Keeps the in-game patch notes and roadmap as static data. Each PatchNote has a number, a title
 * and its text lines. Patches is ordered newest first, and LatestPatch reads the number of the
 * first entry, so a new note must be inserted at the front.
 */
using System;

namespace Landavel.Core
{
    /// <summary>
    /// 패치 노트 한 항목. 앱 안에서 읽히는 글로 가지고 갑니다.
    /// </summary>
    public class PatchNote
    {
        public readonly int Number;
        public readonly string Title;
        public readonly string[] Lines;
        public PatchNote(int number, string title, params string[] lines)
        {
            Number = number;
            Title = title;
            // The params array is stored itself. When a caller passes an existing array, that
            // array is shared, not copied.
            Lines = lines;
        }
    }

    public static class Notices
    {
        /// <summary>
        /// Reading this on an empty Patches array would throw IndexOutOfRangeException.
        /// </summary>
        public static int LatestPatch { get { return Patches[0].Number; } }
        public const int ShownPatches = 3;

        /// <summary>
        /// Entries run in descending number order, from 10 down to 1. Only the first entry's number
        /// feeds LatestPatch.
        /// </summary>
        public static readonly PatchNote[] Patches =
        {
            new PatchNote(10, "계정",
                "닉네임과 비밀번호로 로그인하면 진행이 서버에 저장되어 기기를 바꿔도 이어서 할 수 있습니다.",
                "게스트로도 시작할 수 있고, 계정을 만들면 게스트 진행을 옮깁니다.",
                "메뉴의 설정에서 로그아웃과 계정 삭제를 할 수 있습니다."),
            new PatchNote(9, "세 지역과 3차 전직",
                "심화 뒤 스테이지 301~390에 빨래 건조장 옥상, 다림질 공장, 구름 왕궁이 열립니다.",
                "돌풍, 증기, 기운 흡수 기믹이 새로 나옵니다.",
                "스테이지 391에 3차 전직이 열립니다."),
            new PatchNote(8, "무한의 탑",
                "스테이지 121에 열립니다. 층마다 다른 지역의 기믹이 섞여 나옵니다.",
                "횟수 제한이 없고, 이번 주 기록과 최고 기록이 남습니다."),
            new PatchNote(7, "심화 난이도",
                "스테이지 151부터 300까지 다섯 지역을 심화로 다시 돌아봅니다.",
                "기믹과 보스 패턴이 돌아오고, 지역마다 규칙이 하나씩 붙습니다.",
                "피해 숫자를 픽셀 글꼴과 숫자로만 표시합니다."),
            new PatchNote(6, "음악과 연출",
                "지역마다 다른 배경 음악이 흐릅니다. 설정에서 크기를 고릅니다.",
                "스킬을 쓰면 이름과 빛이 함께 나타납니다.",
                "궁수의 화살과 마법사의 비눗방울이 더 잘 보입니다."),
            new PatchNote(5, "설정과 효과음",
                "메뉴에 설정을 넣었습니다. 효과음 크기를 고르고 저장을 지울 수 있습니다.",
                "타격, 스킬, 처치, 레벨 업, 단추에 효과음이 납니다."),
            new PatchNote(4, "상점과 소식",
                "골드로 사는 상점을 열었습니다. 결제와 광고는 없습니다.",
                "매일 무료 선물로 소환권을 받습니다.",
                "패치 노트와 로드맵을 게임 안에서 봅니다.",
                "스테이지 90 이후 몬스터 체력이 조금 늘었습니다."),
            new PatchNote(3, "더 깊은 성장",
                "전직: 기사, 궁수, 마법사와 직업 스킬을 고릅니다.",
                "잠재 옵션: 큐브로 굴리고 결과를 보고 되돌릴 수 있습니다.",
                "어빌리티: 명예 훈장으로 세 줄을 굴리고 줄을 잠급니다.",
                "출석 보상이 소환권에서 명예 훈장으로 바뀌었습니다."),
            new PatchNote(2, "매일 할 일",
                "강화석·별 던전과 오늘의 임무를 열었습니다.",
                "토벌에서 폭풍의 여왕에게 도전합니다."),
            new PatchNote(1, "첫 모험",
                "5개 지역 150스테이지와 지역 보스를 열었습니다.",
                "무기, 장비, 동료, 뽀송 포인트, 방치 보상을 넣었습니다."),
        };

        /// <summary>
        /// Finished roadmap items as plain display strings, ten in all. RoadmapNext lists what is
        /// still planned.
        /// </summary>
        public static readonly string[] RoadmapDone =
        {
            "5개 지역과 보스", "무기·장비·동료", "던전·임무·토벌", "전직·잠재 옵션·어빌리티",
            "상점", "설정과 소리", "심화 난이도", "무한의 탑", "6~8지역", "3차 전직",
        };
        public static readonly string[] RoadmapNext =
        {
            "세세한 다듬기",
        };
    }
}
