using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Landavel.AccountServer;
using Landavel.Core;
using Landavel.Game;
using Landavel.Player;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Landavel.Tests
{
    /// <summary>Runs the game on the Unity stand-in as the Player does, one test at a time.</summary>
    public static class Harness
    {
        static int port;
        static Server server;

        /// <summary>The game reads its server address once, so it is set before any test runs.</summary>
        [ModuleInitializer]
        internal static void PointAtLocalServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Environment.SetEnvironmentVariable("LANDAVEL_API_URL", $"http://127.0.0.1:{port}/");
        }

        public static void StartServer() => server ??= new Server(port);

        public static void StopServer()
        {
            server?.Dispose();
            server = null;
        }

        /// <summary>Posts straight to the server, as another device would.</summary>
        public static (HttpStatusCode, AccountReply) Post(params string[] fields)
        {
            var form = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < fields.Length; i += 2) form.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
            using var client = new HttpClient();
            var response = client.PostAsync($"http://127.0.0.1:{port}/", new FormUrlEncodedContent(form)).Result;
            return (response.StatusCode, JsonUtility.FromJson<AccountReply>(response.Content.ReadAsStringAsync().Result));
        }

        /// <summary>A new PlayerPrefs file holding these keys.</summary>
        public static void Prefs(Dictionary<string, string> values = null)
        {
            string path = Path.Combine(Path.GetTempPath(), "landavel-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, JsonConvert.SerializeObject(values ?? new Dictionary<string, string>()));
            Environment.SetEnvironmentVariable("PLAYERPREFS_FILE", path);
        }

        /// <summary>A guest whose save is this player, loaded the way the game loads it.</summary>
        public static void Guest(PlayerData save) => Prefs(new Dictionary<string, string>
        {
            ["account_mode"] = "guest", ["save_v1"] = JsonUtility.ToJson(save),
        });

        /// <summary>A guest far enough along for every window.</summary>
        public static PlayerData Veteran(int stage) => new PlayerData
        {
            Stage = stage, BestStage = stage, Level = 2000, Gold = 1e12, Tickets = 100, CompanionTickets = 100,
            Scrolls = 500, Cubes = 50, Medals = 300, Points = 500, Stones = 1e6, AutoPoints = false,
            GearLevels = Enumerable.Repeat(100, 8).ToArray(), GearGrades = Enumerable.Repeat(3, 8).ToArray(),
        };

        public static void Boot()
        {
            Engine.Boot(typeof(GameBootstrap).Assembly);
            Engine.Frame();
        }

        public static string Shown => string.Join("\n", Screen.Lines());

        public static Button Find(string label) => Screen.Find(label);

        /// <summary>Clicks the button with this label, or the first whose label starts so.</summary>
        public static void Click(string label)
        {
            var button = Screen.Find(label) ?? Screen.Buttons().FirstOrDefault(b => Screen.Label(b).StartsWith(label));
            Assert.True(button != null, "no button " + label + " in\n" + Shown);
            Assert.True(button.interactable, label + " is disabled");
            button.onClick.Invoke();
            Engine.Frame();
        }

        public static void Type(string field, string text)
        {
            var input = Screen.Field(field);
            input.ActivateInputField();
            input.text = text;
        }

        /// <summary>Runs frames until the condition holds, for at most that much game time.</summary>
        public static bool Until(Func<bool> condition, double seconds)
        {
            for (int i = 0; i < seconds * 60; i++)
            {
                if (condition()) return true;
                Engine.Frame();
            }
            return condition();
        }

        /// <summary>Quitting makes the game save; the stand-in goes on running.</summary>
        public static PlayerData Saved(string key = "save_v1")
        {
            Engine.Quit();
            return JsonUtility.FromJson<PlayerData>(PlayerPrefs.GetString(key, ""));
        }

        /// <summary>The HUD's toast, or "" while none shows.</summary>
        public static string Toast => Engine.Live().FirstOrDefault(o => o.name == "Toast" && o.activeInHierarchy)
            ?.GetComponentsInChildren<Text>()[0].text ?? "";

        public static int Games => Engine.Live().Count(o => o.GetComponent<GameBootstrap>() != null);
    }
}
