/*
 * Checks how the game stores and restores progress in PlayerPrefs under `save_v1`: timed saves, a
 * restart, offline rewards, erasing, older shorter arrays and unreadable JSON. Each test seeds a
 * prefs file, boots, and reads the save either straight from PlayerPrefs or through `Saved`.
 */
using System;
using System.Collections.Generic;
using Landavel.Core;
using UnityEngine;
using Xunit;
using static Landavel.Tests.Harness;

namespace Landavel.Tests
{
    public class SaveTests
    {
        [Fact]
        public void PlaySavesEveryTenSecondsAndAStartAgainKeepsTheProgress()
        {
            Prefs();
            Boot();
            Click("게스트로 시작");
            // Eleven seconds passes the ten-second save, and the value is read straight from
            // PlayerPrefs without a quit, so only the timed save can have written it.
            Engine.Wait(11);
            Assert.True(JsonUtility.FromJson<PlayerData>(PlayerPrefs.GetString("save_v1")).LastSeenTicks > 0);
            Engine.Wait(80);
            var before = Saved();
            // A second boot on the same prefs file must skip the login screen, because the guest
            // mode was stored.
            Boot();
            Assert.DoesNotContain("게스트로 시작", Shown);
            var after = Saved();
            // The first frame of the new start may already win a few kills with the ready skills.
            Assert.Equal(before.Stage, after.Stage);
            Assert.True(after.Level >= before.Level && after.Gold >= before.Gold && before.Gold > 0);
        }

        [Fact]
        public void TimeAwayPaysTheOfflineRewardAndTheBattleWaits()
        {
            // The last-seen time is set two hours back in UTC ticks, which the popup has to show
            // as 2 hours 0 minutes.
            Guest(new PlayerData { Stage = 5, BestStage = 5, Level = 10, LastSeenTicks = DateTime.UtcNow.AddHours(-2).Ticks });
            Boot();
            Assert.Contains("방치 보상", Shown);
            Assert.Contains("2시간 0분 동안 사냥했어요", Shown);
            Assert.Contains("경험치  +", Shown);
            var paid = Saved();
            Assert.True(paid.Gold > 0);
            Engine.Wait(5);
            // While the reward popup is open, kills must not change over five seconds.
            Assert.Equal(paid.StageKills, Saved().StageKills);
            Click("받기");
            Assert.DoesNotContain("방치 보상", Shown);
        }

        [Fact]
        public void ErasingTwiceStartsOneNewGameFromTheStart()
        {
            Guest(new PlayerData { Stage = 40, BestStage = 40, Level = 60 });
            Boot();
            Click("(in Game/HUD)");
            Click("설정");
            Click("저장 지우기");
            Assert.Contains("한 번 더 누르면 지웁니다.", Shown);
            Click("정말 지우기");
            // After the second erase click, exactly one game object with `GameBootstrap` must be
            // left.
            Assert.Equal(1, Games);
            var fresh = Saved();
            Assert.Equal((1, 1), (fresh.Stage, fresh.Level));
        }

        [Fact]
        public void ASaveFromShorterGearAndCompanionTablesLoadsIntoFullOnes()
        {
            var old = Veteran(150);
            old.GearLevels = new[] { 100, 100, 100, 100, 100, 100 };
            // One six-entry array is shared by three fields, so all three load from a short table.
            old.GearGrades = old.GearStars = old.GearFails = new int[6];
            old.CompanionLevels = new[] { 1, 0 };
            old.CompanionCopies = new int[2];
            old.CompanionSubs = new bool[2];
            Guest(old);
            Boot();
            Click("장비");
            Click("동료");
            Click("10회");
            var loaded = Saved();
            // After the gear and companion tabs are opened and a summon is made, each array must
            // be as long as its `Balance` table, and the old values must stay in place.
            Assert.Equal((Balance.GearSlots.Length, Balance.Companions.Length), (loaded.GearFails.Length, loaded.CompanionSubs.Length));
            Assert.Equal(100, loaded.GearLevels[5]);
        }

        [Fact]
        public void ABrokenSaveIsKeptAsideAndPlayStartsFresh()
        {
            // The save is cut off in the middle of its JSON, so it cannot be parsed.
            Prefs(new Dictionary<string, string> { ["account_mode"] = "guest", ["save_v1"] = "{\"Stage\": 7," });
            Boot();
            // The unreadable text is kept under `save_v1_broken`, and play restarts at stage 1.
            Assert.Equal("{\"Stage\": 7,", PlayerPrefs.GetString("save_v1_broken"));
            Assert.Equal(1, Saved().Stage);
        }
    }
}
