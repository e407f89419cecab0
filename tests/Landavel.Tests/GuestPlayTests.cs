using System.Linq;
using Landavel.Core;
using Landavel.Game;
using UnityEngine;
using Xunit;
using static Landavel.Tests.Harness;

namespace Landavel.Tests
{
    public class GuestPlayTests
    {
        [Fact]
        public void GuestStartsFromTheLoginScreenAndTheBattleMoves()
        {
            // An empty prefs file has no account mode stored, so the boot must land on the login
            // screen.
            Prefs();
            Boot();
            Assert.Contains("[1] 로그인", Shown);
            Assert.Contains("계정 만들기", Shown);
            Click("게스트로 시작");
            Assert.Contains("처치 0/20", Shown);
            // One minute of game time lets the auto battle earn gold and either kill monsters or
            // clear the stage.
            Engine.Wait(60);
            Assert.Contains("EXP ", Shown);
            Assert.Contains("버스트 ", Shown);
            var save = Saved();
            Assert.True(save.Gold > 0 && (save.StageKills > 0 || save.Stage > 1));
            // Choosing guest start is what stores the account mode.
            Assert.Equal("guest", PlayerPrefs.GetString("account_mode"));
        }

        [Fact]
        public void ManualChallengeWinsTheStageAfterFullAutoIsOff()
        {
            Guest(new PlayerData { Level = 40 });
            Boot();
            Click("Full | Auto");
            Assert.NotNull(Find("수동"));
            // The challenge button starts disabled after Full Auto is switched off and must turn
            // on within 120 seconds, which is 7200 frames of `Until`.
            Assert.False(Find("도전").interactable);
            Assert.True(Until(() => Find("도전").interactable, 120));
            Click("도전");
            Assert.Contains("남은 시간", Shown);
            Assert.True(Until(() => Shown.Contains("소환권 +"), 30));
            Assert.Equal(2, Saved().Stage);
        }

        [Fact]
        public void ALostChallengeTellsWhy()
        {
            // Twenty kills at stage 10 with a default level start the stage challenge at once, so
            // it should end in either losing message and leave the stage at 10.
            Guest(new PlayerData { Stage = 10, BestStage = 10, StageKills = 20 });
            Boot();
            Assert.True(Until(() => Shown.Contains("쓰러졌습니다!") || Shown.Contains("시간 초과!"), 40));
            Assert.Equal(10, Saved().Stage);
        }

        [Fact]
        public void ASkillSlotCastsAndShowsItsCooldown()
        {
            Guest(new PlayerData { Level = 4 });
            Boot();
            Click("Full | Auto");
            // A ready slot shows only its icon; a cast one counts down the seconds until it is ready.
            Assert.True(Until(() => Find("Sprites/icon/s0") != null, 10));
            Assert.True(Until(() =>
            {
                // The slot is clicked again on every frame until a button labelled "5" appears,
                // for up to 300 frames; `?.` skips a frame where the slot is not there.
                Find("Sprites/icon/s0")?.onClick.Invoke();
                return Find("5") != null;
            }, 5));
        }

        [Fact]
        public void SoundIsMadeInCodeAndPlays()
        {
            Guest(new PlayerData());
            Boot();
            var audio = Object.FindAnyObjectByType<GameAudio>();
            Assert.True(audio.MusicPlaying);
            Assert.StartsWith("song0 ", audio.MusicName);
            Assert.Contains("click 0.04s", audio.DescribeClips());
            Engine.Wait(5);
            // `?.` keeps a source with no `LastOneShot` from throwing, so five seconds of battle
            // must have played at least one combat effect.
            var effects = audio.GetComponentsInChildren<AudioSource>().Select(s => s.LastOneShot?.name);
            Assert.Contains(effects, n => n is "hit" or "crit" or "kill" or "skill");
        }
    }
}
