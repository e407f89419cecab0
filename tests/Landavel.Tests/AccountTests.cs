/*
 * Drives the account flow through the screen. Each test starts the local server, boots the game
 * over seeded PlayerPrefs, fills the nick and password fields and clicks buttons by their Korean
 * labels. It then checks the text shown, the toast and the saves in PlayerPrefs. The last test
 * calls the Account rules directly.
 */
using System.Collections.Generic;
using System.Net;
using Landavel.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Landavel.Tests.Harness;

namespace Landavel.Tests
{
    public class AccountTests
    {
        /// <summary>
        /// Counter behind NewNick: with process id 123456, the third nick is test3456n3. Tests in
        /// one run never reuse a nick, and the process id part varies it between runs.
        /// </summary>
        static int count;

        static string NewNick() => "test" + System.Environment.ProcessId % 10000 + "n" + ++count;

        /// <summary>
        /// The same two fields serve login and account creation (계정 만들기), so only the button
        /// differs.
        /// </summary>
        static void Submit(string button, string nick, string password)
        {
            Type("NickField", nick);
            Type("PasswordField", password);
            Click(button);
        }

        /// <summary>A guest save at this stage, then a new account made from the login screen.</summary>
        static string Register(int stage)
        {
            // The server and the guest save under save_v1 are set up before Boot, so the game
            // starts with them. Creating the account then carries that save over.
            StartServer();
            Prefs(new Dictionary<string, string> { ["save_v1"] = JsonUtility.ToJson(new PlayerData { Stage = stage, BestStage = stage }) });
            Boot();
            string nick = NewNick();
            Submit("계정 만들기", nick, "secret1");
            return nick;
        }

        /// <summary>
        /// Rebuilt from the stored account_id on each read, so tests take it while the account is
        /// logged in.
        /// </summary>
        static string AccountKey => "save_v1_acct_" + PlayerPrefs.GetString("account_id");

        /// <summary>
        /// Opens settings (설정) from the HUD, where the account status and the account buttons are.
        /// </summary>
        static void Settings()
        {
            Click("(in Game/HUD)");
            Click("설정");
        }

        [Fact]
        public void RegisterCarriesTheGuestSaveToTheAccount()
        {
            string nick = Register(7);
            Settings();
            Assert.Contains(nick + " 계정으로 접속 중입니다.", Shown);
            Assert.Equal(7, Saved(AccountKey).Stage);
            Assert.Equal("", PlayerPrefs.GetString("save_v1", ""));
        }

        [Fact]
        public void LogoutUploadsAndLoginBringsTheNewerServerSaveBack()
        {
            string nick = Register(12);
            string key = AccountKey;
            Settings();
            Click("로그아웃");
            Assert.Contains("게스트로 시작", Shown);
            // This device keeps an older copy; the upload on the server is newer and wins.
            PlayerPrefs.SetString(key, JsonUtility.ToJson(new PlayerData { Stage = 3, LastSeenTicks = 1 }));
            Submit("로그인", nick, "secret1");
            Assert.Equal(12, Saved(key).Stage);
        }

        [Fact]
        public void TheLoginScreenShowsTheRulesAndTheServersError()
        {
            string nick = Register(1);
            Settings();
            Click("로그아웃");
            // An empty nick, then a 3-letter password outside the 6 to 64 range, are each refused
            // with their own message.
            Submit("로그인", "", "secret1");
            Assert.Contains("닉네임을 입력해 주세요.", Shown);
            Submit("로그인", nick, "abc");
            Assert.Contains("비밀번호는 6~64자로 입력해 주세요.", Shown);
            Type("NickField", nick);
            // Tab moves focus to the password field and Enter submits. Engine.Frame lets the game
            // read each key.
            Keyboard.Press(Keyboard.current.tabKey);
            Engine.Frame();
            Assert.True(Landavel.Player.Screen.Field("PasswordField").isFocused);
            Type("PasswordField", "wrong99");
            Keyboard.Press(Keyboard.current.enterKey);
            Engine.Frame();
            Assert.Contains("닉네임이나 비밀번호가 맞지 않아요.", Shown);
        }

        [Fact]
        public void PauseUploadsAndALoginElsewhereSendsThisGameBackAtItsNextUpload()
        {
            string nick = Register(3);
            Engine.Pause(true);
            // A login elsewhere while paused gets stage 3 back, showing the pause uploaded the
            // save. Once unpaused, the game's next upload meets that login and ends this session.
            var (status, reply) = Post("action", "login", "nick", nick, "password", "secret1");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(3, JsonUtility.FromJson<PlayerData>(reply.data).Stage);
            Engine.Pause(false);
            Engine.Wait(61);
            Assert.Contains("다른 곳에서 로그인해 접속이 끊겼어요.", Shown);
            Assert.Contains("게스트로 시작", Shown);
        }

        [Fact]
        public void DeletePressedTwiceRemovesTheAccount()
        {
            string nick = Register(2);
            string key = AccountKey;
            // After a login elsewhere the server deletes nothing: back to login, the save kept.
            Post("action", "login", "nick", nick, "password", "secret1");
            Settings();
            Click("계정 삭제");
            Click("정말 삭제");
            Assert.Contains("다른 곳에서 로그인해 접속이 끊겼어요.", Shown);
            Assert.Equal(2, Saved(key).Stage);
            Submit("로그인", nick, "secret1");
            Settings();
            Click("계정 삭제");
            Assert.Equal(1, Games);
            Click("정말 삭제");
            Assert.Contains("계정을 삭제했어요.", Shown);
            Submit("로그인", nick, "secret1");
            Assert.Contains("닉네임이나 비밀번호가 맞지 않아요.", Shown);
        }

        [Fact]
        public void WithNoServerDeleteIsRefusedLogoutStillLeavesAndLoginSaysSo()
        {
            Register(4);
            StopServer();
            // The finally block restarts the server even when an assertion fails, so later tests
            // still have it.
            try
            {
                Settings();
                Click("계정 삭제");
                Click("정말 삭제");
                Assert.StartsWith("서버에 연결하지 못했어요.", Toast);
                Assert.DoesNotContain("게스트로 시작", Shown);
                Click("로그아웃");
                Assert.Contains("서버에 연결하지 못해 이 기기에만 저장한 채 로그아웃했어요.", Shown);
                Submit("로그인", "someone", "secret1");
                Assert.Contains("서버에 연결하지 못했어요.", Shown);
            }
            finally { StartServer(); }
        }

        [Fact]
        public void AGuestsAccountButtonLeadsBackToLogin()
        {
            Guest(new PlayerData());
            Boot();
            Settings();
            Assert.Contains("게스트로 플레이 중입니다.", Shown);
            // A guest has no delete button, and its login button leads to the start screen, which
            // Boot shows again.
            Assert.Null(Find("계정 삭제"));
            Click("로그인");
            Assert.Contains("게스트로 시작", Shown);
            Boot();
            Assert.Contains("게스트로 시작", Shown);
        }

        [Fact]
        public void TheNewerSaveWinsAndATieGoesToTheServer()
        {
            // Ticks 100 and 100 take the server's save, while a local 101 beats a server 100. The
            // nick check refuses lone jamo and a trailing newline, and the password check refuses
            // a space.
            Assert.True(Account.UseServerSave(100, 100));
            Assert.False(Account.UseServerSave(101, 100));
            Assert.Equal("닉네임은 한글, 영문, 숫자만 쓸 수 있어요.", Account.CheckNick("ㅎㅎ"));
            Assert.Equal("닉네임은 한글, 영문, 숫자만 쓸 수 있어요.", Account.CheckNick("abc\n"));
            Assert.Equal("비밀번호는 영문, 숫자, 기호만 쓸 수 있어요.", Account.CheckPassword("pass word"));
        }
    }
}
