/*
 * Drives each HUD job through its real buttons on a seeded guest save, then checks the toast, the
 * screen text or the save. Icon-only buttons are found by their sprite path, such as
 * "Sprites/icon/u6", and other unlabelled buttons by the placeholder shown in parentheses. `Saved`
 * can be called mid-test because the game keeps running after the quit that writes the save. Most
 * tests start from `Veteran(150)` so every window is open and has plenty of currency.
 */
using System;
using System.Linq;
using Landavel.Core;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Landavel.Tests.Harness;

namespace Landavel.Tests
{
    /// <summary>One test a HUD job: the button is clicked as the Player clicks it, and the HUD or the save shows the result.</summary>
    public class HudJobTests
    {
        /// <summary>
        /// Each call writes a new prefs file and boots again, so a test can check a locked state
        /// and then an unlocked one.
        /// </summary>
        static void Start(PlayerData save)
        {
            Guest(save);
            Boot();
        }

        [Fact]
        public void BuffTurnsOnForThirtyMinutes()
        {
            Start(new PlayerData());
            Click("Sprites/icon/u5");
            Click("켜기 +30분");
            Assert.Equal("힘의 햇살! 공격력 2배", Toast);
            // One use leaves two of the three daily uses, with the full 30 minutes left.
            Assert.Contains("남은 시간 30:00  ·  오늘 2/3번 남음", Shown);
            Assert.Equal(1, Saved().BuffUsed[(int)Buff.Power]);
        }

        [Fact]
        public void CharacterTabShowsStatsAndTrainsAndSpendsPoints()
        {
            Start(Veteran(150));
            Click("캐릭터");
            Assert.Contains("  치명타 피해\n  150%", Shown);
            Click("훈련 10 G");
            Click("훈련 10 G");
            Click("+1  (5)");
            Click("자동 배분 꺼짐");
            Assert.NotNull(Find("자동 배분 켜짐"));
            var save = Saved();
            // Two trainings at 10 G each take 20 gold from 1e12, and one stat point costs 5 of the
            // veteran's 500, which leaves 495.
            Assert.Equal((1, 1, 1, 495.0, true), (save.AttackTrain, save.DefenseTrain, save.PointAttack, save.Points, save.AutoPoints));
            Assert.Equal(1e12 - 20, save.Gold, 0);
        }

        [Fact]
        public void GearStarsAreLockedBeforeStage21ThenEnhance()
        {
            // Best stage 20 is one short of the stage 21 that opens gear.
            Start(new PlayerData { BestStage = 20, Stage = 20 });
            Click("장비");
            Assert.Contains("장비는 스테이지 21에서 열립니다.", Shown);
            Start(Veteran(150));
            Click("장비");
            Click("1장 90%");
            // The one-scroll enhance takes the veteran's 500 scrolls down to 499.
            Assert.Equal(499, Saved().Scrolls);
            Click("모두 강화");
            Assert.StartsWith("슬롯 강화 ", Toast);
            Assert.True(Saved().GearStars.Sum() > 8);
        }

        [Fact]
        public void PotentialRollsKeepsAcceptsAndRollsAll()
        {
            Start(Veteran(150));
            Click("장비");
            Click("잠재 옵션");
            Click("큐브 1개로 굴리기");
            Click("되돌리기");
            Click("큐브 1개로 굴리기");
            // The first roll is reverted and the second is accepted, so slot 0 must end with a
            // grade above 0.
            Click("바꾸기");
            Assert.True(Saved().PotGrades[0] > 0);
            Click("모두 굴리기");
            Assert.Matches("^옵션 [0-9]+개를 더 좋게 바꿨습니다$", Toast);
            // Rolling all has to spend every one of the veteran's 50 cubes.
            Assert.Equal(0, Saved().Cubes);
        }

        [Fact]
        public void AbilityRollsLocksAndRollsAll()
        {
            Start(Veteran(150));
            Click("장비");
            Click("어빌리티");
            Click("굴리기");
            Click("바꾸기");
            Click("잠그기");
            Assert.NotNull(Find("잠김"));
            Click("모두 굴리기");
            Assert.Matches("^어빌리티를 [0-9]+번 더 좋게 바꿨습니다$", Toast);
            var save = Saved();
            Assert.True(save.AbilityLocks[0]);
            // The roll-all run has to spend the veteran's 300 medals down below 20, and the lock
            // on slot 0 must survive it.
            Assert.True(save.Medals < 20);
        }

        [Fact]
        public void SkillTabListsSkills()
        {
            Start(new PlayerData());
            Click("스킬");
            Assert.Contains("뽀송 베기 | <size=22>앞의 적들을 크게 벱니다.</size> | <size=22>피해 250% · 최대 3마리", Shown);
            Assert.Contains("스테이지 61에 전직하면 열립니다", Shown);
        }

        [Fact]
        public void WeaponsOpenAtStage6AndSummon()
        {
            // Stage 5 is one short of opening weapons, so the click only shows a toast.
            Start(new PlayerData { BestStage = 5, Stage = 5 });
            Click("무기");
            Assert.Equal("무기는 스테이지 6에서 열립니다", Toast);
            Start(new PlayerData { BestStage = 6, Stage = 6, Tickets = 30 });
            Click("무기");
            Click("10회");
            Click("모두");
            // Ten summons and then a summon-all use up all 30 tickets, so the single summon is
            // left disabled.
            Assert.False(Find("1회").interactable);
            Click("소환 확률 보기");
            Assert.Contains("소환 레벨 2 기준 확률입니다.", Shown);
            var save = Saved();
            Assert.Equal((0, 30), (save.Tickets, save.WeaponCounts.Sum()));
        }

        [Fact]
        public void WeaponsEquipUpgradeAndMerge()
        {
            var data = new PlayerData { BestStage = 6, Stage = 6, Stones = 100 };
            // Weapons 0 and 1 are owned with 10 and 4 copies; the entry showing ×4 is weapon 1,
            // which is equipped and upgraded to level 1.
            data.WeaponOwned[0] = data.WeaponOwned[1] = true;
            data.WeaponCounts[0] = 10;
            data.WeaponCounts[1] = 4;
            Start(data);
            Click("무기");
            Click("3단계 | ×4");
            Click("장착");
            Click("강화  6");
            Assert.Equal((1, 1), (Saved().EquippedWeapon, Saved().WeaponLevel));
            Click("합성·장착");
            Assert.Equal("검 3개를 합성했습니다", Toast);
            // The merge-and-equip step moves the equipped weapon on to index 2.
            Assert.Equal(2, Saved().EquippedWeapon);
        }

        [Fact]
        public void CompanionsOpenAtStage31AndSummon()
        {
            Start(new PlayerData { BestStage = 30, Stage = 30 });
            Click("동료");
            Assert.Equal("동료는 스테이지 31에서 열립니다", Toast);
            Start(new PlayerData { BestStage = 31, Stage = 31, CompanionTickets = 10 });
            Click("동료");
            Click("10회");
            Click("동료 확률 보기");
            Assert.Contains("소환 레벨 2 기준입니다.", Shown);
            var save = Saved();
            // Ten summons spend exactly the ten companion tickets, and a main companion must be
            // set afterwards.
            Assert.Equal((0, 10), (save.CompanionTickets, save.CompanionSummons));
            Assert.True(save.MainCompanion >= 0);
        }

        [Fact]
        public void CompanionsAreArranged()
        {
            var data = new PlayerData { BestStage = 31, Stage = 31, MainCompanion = 0 };
            // Three companions start at level 1 with companion 0 as main, and only companion 0 has
            // copies.
            data.CompanionLevels[0] = data.CompanionLevels[1] = data.CompanionLevels[2] = 1;
            data.CompanionCopies[0] = 10;
            Start(data);
            Click("동료");
            Click("단검 여우");
            Click("메인");
            Click("방패 곰");
            Click("서브 0/");
            Click("거품 토끼");
            Click("레벨업");
            var save = Saved();
            // Companion 1 becomes main, companion 2 becomes a sub, and companion 0 reaches level
            // 2.
            Assert.Equal((1, true, 2), (save.MainCompanion, save.CompanionSubs[2], save.CompanionLevels[0]));
            Click("레벨업·자동 편성");
            Assert.Equal("가장 높은 동료로 편성했습니다", Toast);
            Assert.Equal(2, Saved().MainCompanion);
        }

        [Fact]
        public void JobNameOpensPromotionAndPathChange()
        {
            // Stage 61 with level 100 is enough for the first promotion.
            Start(new PlayerData { BestStage = 61, Stage = 61, Level = 100 });
            Click("(in Status/Head)");
            Click("1차 전직");
            Assert.Contains("  거품 기사\n", Shown);
            Click("바꾸기");
            var save = Saved();
            Assert.Equal((1, 1), (save.JobTier, save.JobPath));
        }

        [Fact]
        public void DungeonRunEndsWithItsLevelAndSweepPaysAtOnce()
        {
            Start(Veteran(150));
            Click("Sprites/icon/u6");
            Click("입장");
            // A dungeon run has to finish with its result toast within 35 seconds, which is 2100
            // frames.
            Assert.True(Until(() => Toast.StartsWith("강화석 던전 ") && Toast.Contains("단계! 강화석 +"), 35));
            Click("Sprites/icon/u6");
            Click("소탕");
            Assert.StartsWith("강화석 던전 소탕! 강화석 +", Toast);
            // The sweep and the entered run each count once, so dungeon 0 shows two uses.
            Assert.Equal(2, Saved().DungeonUsed[0]);
        }

        [Fact]
        public void RaidEntersAndSweeps()
        {
            var data = Veteran(150);
            // A best raid of 1 allows a sweep of step 1, and the entered run then has to report
            // step 2.
            data.RaidBest = 1;
            Start(data);
            Click("Sprites/icon/u6");
            Click("소탕");
            Assert.StartsWith("폭풍의 여왕 1단계 토벌! 주문서 +", Toast);
            Click("Sprites/icon/u6");
            Click("토벌");
            Assert.Contains("폭풍 성 토벌", Shown);
            Assert.True(Until(() => Toast.StartsWith("폭풍의 여왕 2단계 "), 62));
            // One sweep plus one entered raid makes two uses.
            Assert.Equal(2, Saved().RaidUsed);
        }

        [Fact]
        public void TowerRunNamesTheFloorsPassed()
        {
            Start(Veteran(150));
            Click("Sprites/icon/u6");
            Click("도전");
            Assert.Contains("무한의 탑 1층", Shown);
            Assert.True(Until(() => Toast.StartsWith("무한의 탑 ") && Toast.Contains("층까지 넘었습니다 · 이번 주 "), 47));
        }

        [Fact]
        public void MissionsAreClaimedAndTheAllRewardsMissionFollows()
        {
            // The daily day is set to today's local date in yyyyMMdd form so the seeded mission
            // progress counts for today.
            var data = new PlayerData { DailyDay = int.Parse(DateTime.Now.ToString("yyyyMMdd")), Scrolls = 0 };
            data.MissionProgress[(int)Mission.Login] = 1;
            data.MissionProgress[(int)Mission.Kill] = 300;
            data.MissionProgress[(int)Mission.Clear] = 3;
            Start(data);
            Click("Sprites/icon/u3");
            Click("받기");
            Assert.Equal(10, Saved().Medals);
            Click("모두 받기");
            var save = Saved();
            // The three seeded missions and the last mission are claimed, while the other two stay
            // unclaimed.
            Assert.Equal(new[] { true, true, true, false, false, true }, save.MissionClaimed);
            // Claiming all takes the scrolls from 0 to 10, and the claim-all button is then
            // disabled.
            Assert.Equal(10, save.Scrolls);
            Assert.False(Find("모두 받기").interactable);
        }

        [Fact]
        public void ShopGivesTheFreeGiftOnceAndSellsForGold()
        {
            Start(Veteran(150));
            Click("Sprites/icon/u7");
            Click("무료로 받기");
            Assert.False(Find("오늘 끝").interactable);
            Click("골드 ");
            var save = Saved();
            // The free gift and the gold purchase together raise the veteran's 100 tickets to 110
            // and spend some gold.
            Assert.Equal(110, save.Tickets);
            Assert.True(save.Gold < 1e12);
        }

        [Fact]
        public void MenuOpensNoticesAndClearsTheDot()
        {
            Start(new PlayerData());
            // The dot on the menu button has to be lit before the notices are opened and cleared
            // once they are read.
            var dot = Find("(in Game/HUD)").transform.Find("Dot").GetComponent<Image>();
            Assert.True(dot.enabled);
            Click("(in Game/HUD)");
            Assert.False(Find("패치 노트").interactable);
            Assert.Contains("<b>" + Notices.LatestPatch + "차 · ", Shown);
            Click("로드맵");
            Assert.Contains("<b>만든 것</b>", Shown);
            Assert.False(dot.enabled);
            // The latest patch number is stored as seen, so the dot stays cleared after a restart.
            Assert.Equal(Notices.LatestPatch, Saved().NoticeSeen);
        }

        [Fact]
        public void VolumesStepAndAreKeptAcrossStarts()
        {
            Start(new PlayerData());
            Click("(in Game/HUD)");
            Click("설정");
            Click("+");
            // There are two "-" buttons and `Click` picks by label, so the second one is taken
            // from the list and its click and frame are run by hand.
            var minus = Landavel.Player.Screen.Buttons().Where(b => Landavel.Player.Screen.Label(b) == "-").ToList();
            minus[1].onClick.Invoke();
            Engine.Frame();
            // The quit writes the save, and booting without a new prefs file reuses the same one,
            // so the volumes shown afterwards come from storage.
            Engine.Quit();
            Boot();
            Click("(in Game/HUD)");
            Click("설정");
            Assert.Contains("효과음 60%", Shown);
            Assert.Contains("배경 음악 20%", Shown);
        }
    }
}
