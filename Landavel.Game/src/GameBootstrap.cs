using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.Collections;
using System.Collections.Generic;
using Landavel.Core;

namespace Landavel.Game
{
    /// <summary>
    /// 게임을 켜자마자 자동전투가 돌고, 떠나 있는 동안의 보상은 다시 들어왔을 때 지급/확인받는다.
    /// 로그인을 지나 켜지며, 로컬 저장 키는 계정마다 따로 둔다.
    /// </summary>
    public class GameBootstrap : MonoBehaviour
    {
        const string SaveKey = "save_v1";
        const string ModeKey = "account_mode";
        const string IdKey = "account_id";
        const string NickKey = "account_nick";
        const string TokenKey = "account_token";
        const string ModeGuest = "guest";
        const string ModeUser = "user";
        /// <summary>
        /// Saves happen every 10 s, so six of them make 60 s.
        /// </summary>
        const int UploadEverySaves = 6;            // 60초마다 어느 계정이든 올린다

        // 로그인 화면이 돌아가는 동안에는 이 오브젝트가 없어 남길 데가 없으니 정적이다.
        static string pendingNotice;

        /// <summary>
        /// The key follows accountToken alone. An account read back in Awake keeps its own key even
        /// when the stored token is empty, and a guest always uses save_v1.
        /// </summary>
        string CurrentKey =>
            accountToken != null ? "save_v1_acct_" + accountId : SaveKey;

        string accountId, accountNick, accountToken;
        int savesSinceUpload;
        bool uploading, leaving;     // 두 번 흐르면 서로 덮어쓴다

        PlayerData player;
        AutoBattle battle;
        BattleStage stage;
        GameHud hud;
        GameAudio sound;
        float saveTimer;
        bool erased;            // 지운 뒤 종료 시 다시 저장하지 않는다

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // 이미 떠 있으면 하나만 둔다.
            if (FindAnyObjectByType<GameBootstrap>() != null) return;
            new GameObject("Game").AddComponent<GameBootstrap>();
        }

        void Awake()
        {
            Application.targetFrameRate = 60;

            // An empty or unknown mode opens the login screen.
            switch (PlayerPrefs.GetString(ModeKey, ""))
            {
                case ModeGuest:
                    StartGame();
                    break;
                case ModeUser:
                    accountId = PlayerPrefs.GetString(IdKey, "");
                    accountNick = PlayerPrefs.GetString(NickKey, "");
                    accountToken = PlayerPrefs.GetString(TokenKey, "");
                    StartGame();
                    break;
                default:
                    ShowLogin();
                    break;
            }
        }

        void ShowLogin()
        {
            var login = gameObject.AddComponent<LoginScreen>();
            login.Init(pendingNotice, () => EnterGuest(login), (reply, created) => EnterAccount(login, reply, created));
            pendingNotice = null;
        }

        /// <summary>손님으로 시작한다 — 서버와 말이 오가지 않고, 결과는 이 기기에만 남는다.</summary>
        void EnterGuest(LoginScreen login)
        {
            PlayerPrefs.SetString(ModeKey, ModeGuest);
            PlayerPrefs.Save();
            CloseLogin(login);
            StartGame();
        }

        void EnterAccount(LoginScreen login, AccountReply reply, bool created)
        {
            accountId = reply.id;
            accountNick = reply.nick;
            accountToken = reply.token;
            PlayerPrefs.SetString(ModeKey, ModeUser);
            PlayerPrefs.SetString(IdKey, accountId);
            PlayerPrefs.SetString(NickKey, accountNick);
            PlayerPrefs.SetString(TokenKey, accountToken);

            if (created)
            {
                // 손님으로 오래 놀다 만들어도 진행을 잊지 않게 이어받는다.
                string guest = PlayerPrefs.GetString(SaveKey, "");
                if (guest.Length > 0)
                {
                    // accountToken is already set above, so CurrentKey is the account key here.
                    // The guest save moves over and save_v1 is removed.
                    PlayerPrefs.SetString(CurrentKey, guest);
                    PlayerPrefs.DeleteKey(SaveKey);
                }
            }
            else if (!string.IsNullOrEmpty(reply.data))
            {
                // 다른 기기에서 올라온 저장을 내려받되, 이 기기의 저장이 더 최근이면 덮어쓰지 않는다.
                var mine = LoadFrom(CurrentKey);
                var theirs = Parse(reply.data);
                // A server save that cannot be parsed is ignored and the local save kept.
                if (theirs != null && Account.UseServerSave(mine.LastSeenTicks, theirs.LastSeenTicks))
                    PlayerPrefs.SetString(CurrentKey, reply.data);
            }

            PlayerPrefs.Save();
            CloseLogin(login);
            StartGame();
        }

        /// <summary>로그인 화면을 걷는다 — <c>OnDestroy</c>가 입력 막을 거두기 때문에 꼭 Destroy를 거쳐야 한다.</summary>
        void CloseLogin(LoginScreen login)
        {
            Destroy(login);
            var screen = transform.Find("Login");
            if (screen != null) Destroy(screen.gameObject);
        }

        void StartGame()
        {
            player = LoadFrom(CurrentKey);
            player.RollDay(DateTime.Now);     // 자정을 넘겼으면 오늘 횟수로 새로 시작한다
            battle = new AutoBattle(player, 0);
            battle.EntryUsed += Save;            // 도전에 들어갔으니 다시 쌓을 때까지 임시 저장본에 둔다

            stage = gameObject.AddComponent<BattleStage>();
            stage.Init(battle);
            hud = gameObject.AddComponent<GameHud>();
            hud.Init(player, battle, stage);
            sound = gameObject.AddComponent<GameAudio>();
            sound.Init(battle);
            hud.InitSettings(sound, EraseSave);
            if (accountToken == null)
                hud.InitAccount(null, LeaveToLogin, null);
            else
                hud.InitAccount(accountNick, () => StartCoroutine(LogOut()),
                    () => StartCoroutine(Withdraw()));
            // This runs last because it needs the battle and the HUD built above.
            GrantOffline();
        }

        void Update()
        {
            if (battle == null || leaving) return;
            // While the offline popup is open the battle stands still, but the save timer keeps
            // counting.
            if (!hud.OfflineOpen) battle.Tick(Time.deltaTime);
            saveTimer += Time.deltaTime;
            if (saveTimer >= 10f)
            {
                saveTimer = 0;
                // Rolling the day at each save resets the daily counts when midnight passes during
                // play.
                player.RollDay(DateTime.Now);
                Save();
                if (++savesSinceUpload >= UploadEverySaves) Upload();
            }
        }

        void OnApplicationPause(bool paused)
        {
            if (battle == null) return;
            // Save must run before Upload, because the upload sends the string in PlayerPrefs, not
            // the player in memory.
            if (paused) { Save(); Upload(); return; }   // 백그라운드 진입 시 강제 저장
            GrantOffline();                              // 복귀 시 오프라인 보상
        }

        /// <summary>최신 저장본을 서버에 올린다. 응답이 없어도 기기 저장은 이미 끝나 있다.</summary>
        void Upload()
        {
            if (accountToken == null || uploading || leaving) return;
            uploading = true;
            // The counter resets when the request starts. A failed upload therefore waits another
            // six saves unless a pause uploads sooner.
            savesSinceUpload = 0;
            StartCoroutine(AccountClient.Call("save", SaveFields(), reply =>
            {
                uploading = false;
                if (reply.Expired)   // 다른 곳에서 같은 계정으로 들어옴
                {
                    pendingNotice = reply.error;
                    ForgetAccount();
                    Restart();
                }
            }));
        }

        Dictionary<string, string> SaveFields() =>
            new() { { "token", accountToken }, { "data", PlayerPrefs.GetString(CurrentKey, "") } };

        /// <summary>로그아웃 — 저장을 올리며 서버에 남은 세션도 끊는다.</summary>
        IEnumerator LogOut()
        {
            if (leaving) yield break;
            Save();
            leaving = true;
            AccountReply result = null;
            yield return AccountClient.Call("logout", SaveFields(), reply => result = reply);
            // A connection failure still logs out on this device, with a notice. An expired
            // session counts as already logged out.
            if (!result.ok && !result.Expired)
                pendingNotice = "서버에 연결하지 못해 이 기기에만 저장한 채 로그아웃했어요.";
            ForgetAccount();
            Restart();
        }

        IEnumerator Withdraw()
        {
            if (leaving) yield break;
            leaving = true;
            AccountReply result = null;
            yield return AccountClient.Call("delete", new Dictionary<string, string>{{ "token", accountToken }}, reply => result = reply);
            if (!result.ok && !result.Expired)
            {
                // The server refused, so play resumes with the account and the save untouched.
                leaving = false;
                hud.ShowToast(result.error);
                yield break;
            }
            if (result.Expired)
            {
                // The session was taken over elsewhere, so the server deleted nothing: the save
                // stays and the game goes back to login with the server's message, as Upload does.
                Save();
                pendingNotice = result.error;
                ForgetAccount();
                Restart();
                yield break;
            }
            // The local save goes only after the server confirms. erased stops any later Save from
            // writing it back.
            PlayerPrefs.DeleteKey(CurrentKey);
            pendingNotice = "계정을 삭제했어요.";
            erased = true;
            ForgetAccount();
            Restart();
        }

        void LeaveToLogin()
        {
            Save();
            leaving = true;          // 곧 Destroy 된다 — 도는 동안 저장을 한 번 더 쓰지 않게
            PlayerPrefs.DeleteKey(ModeKey);
            PlayerPrefs.Save();
            Restart();
        }

        void ForgetAccount()
        {
            // This also blocks the quit-time Save during the reload, since accountToken and
            // CurrentKey stay set on this instance.
            erased = true;           // 로그아웃 후 화면 종료가 손님의 저장을 되살리지 않게
            PlayerPrefs.DeleteKey(ModeKey);
            PlayerPrefs.DeleteKey(IdKey);
            PlayerPrefs.DeleteKey(NickKey);
            PlayerPrefs.DeleteKey(TokenKey);
            PlayerPrefs.Save();
        }

        void Restart()
        {
            // Boot only runs by itself at the first scene load, so a reload re-creates the game
            // through sceneLoaded. Reboot unhooks itself, so one restart boots exactly once.
            SceneManager.sceneLoaded += Reboot;
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        void GrantOffline()
        {
            // A LastSeenTicks of 0 means never saved and counts as no time away. Otherwise ticks
            // become seconds, so two hours gives 7200. Both this and Save use UTC.
            double away = player.LastSeenTicks > 0
                ? (DateTime.UtcNow.Ticks - player.LastSeenTicks) / (double)TimeSpan.TicksPerSecond : 0;
            var reward = Offline.Calculate(player, away);
            if (!reward.Any) return;
            int lvBefore = player.Level;
            Offline.Apply(player, reward, null);
            // 싸우는 중이 아니면 복귀 시 HP/MP를 가득 채운다.
            if (!battle.InFight) { battle.Hp = player.MaxHp; battle.Mp = player.MaxMp; }
            // Save stamps LastSeenTicks with the current time. Saving right after the grant keeps
            // the next resume from paying for the same time away twice.
            Save();
            hud.ShowOffline(reward, player.Level - lvBefore);
        }

        void OnApplicationQuit()
        {
            // battle is null while the login screen is up, so there is nothing to save.
            if (battle != null) Save();
        }

        /// <summary>저장 지우기 — 저장 전부를 기본값으로 되돌리고 처음부터 진행한다.</summary>
        void EraseSave()
        {
            erased = true;
            // 손님은 저장을 지우면 곧 처음이지만, 계정은 기본값 저장을 명시로 남긴다.
            if (accountToken == null) PlayerPrefs.DeleteKey(CurrentKey);
            else PlayerPrefs.SetString(CurrentKey, JsonUtility.ToJson(new PlayerData()));
            PlayerPrefs.Save();
            Restart();
        }

        static void Reboot(Scene scene, LoadSceneMode mode)
        {
            SceneManager.sceneLoaded -= Reboot;
            Boot();
        }

        void Save()
        {
            // erased stays set until the restart replaces this object, so no save lands in
            // between.
            if (erased) return;
            player.LastSeenTicks = DateTime.UtcNow.Ticks;
            PlayerPrefs.SetString(CurrentKey, JsonUtility.ToJson(player));
            PlayerPrefs.Save();
        }

        static PlayerData LoadFrom(string key)
        {
            string raw = PlayerPrefs.GetString(key, "");
            if (string.IsNullOrEmpty(raw)) return new PlayerData();
            var data = Parse(raw);
            if (data != null) return data;
            // Text that fails to parse is copied under key + "_broken", since the next Save
            // overwrites the original key.
            PlayerPrefs.SetString(key + "_broken", raw);
            return new PlayerData();
        }

        /// <summary>저장 문자열 → 기본값 덧씌우기 → 칸 개수 맞추기. 망가지면 <c>null</c>.</summary>
        static PlayerData Parse(string raw)
        {
            try
            {
                // Null JSON falls back to defaults, and FitArrays then sizes the arrays. Malformed
                // text throws ArgumentException, which becomes null. Other exceptions are not
                // caught.
                var data = JsonUtility.FromJson<PlayerData>(raw) ?? new PlayerData();
                data.FitArrays();
                return data;
            }
            catch (ArgumentException e)
            {
                Debug.LogError("저장 불러오기 실패: " + e.Message);
                return null;
            }
        }

    }
}
