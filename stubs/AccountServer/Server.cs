// Stand-in for the game's account server: the actions AccountClient posts (register, login, save,
// logout, delete) as form fields, answered in JSON {ok, error, id, nick, token, data}. State is kept
// in memory and the server listens on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using Landavel.Core;

namespace Landavel.AccountServer
{
    public class Server : IDisposable
    {
        class Account
        {
            public string Id, Nick, Password, Token, Data = "";
        }

        readonly Dictionary<string, Account> byNick = new Dictionary<string, Account>();
        readonly HttpListener listener = new HttpListener();
        int nextId = 1;

        /// <summary>The port comes from the setting LANDAVEL_SERVER_PORT, 8787 by default.</summary>
        public static int PortSetting =>
            int.TryParse(Environment.GetEnvironmentVariable("LANDAVEL_SERVER_PORT"), out int p) ? p : 8787;

        public static void Main()
        {
            using var server = new Server(PortSetting);
            Console.WriteLine($"account server stand-in on http://127.0.0.1:{PortSetting}/ (Ctrl+C stops it)");
            Thread.Sleep(Timeout.Infinite);
        }

        public Server(int port)
        {
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Close();

        void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException) { return; }
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var form = body.Split('&', StringSplitOptions.RemoveEmptyEntries)
                    .Select(pair => pair.Split('=', 2))
                    .ToDictionary(kv => WebUtility.UrlDecode(kv[0]), kv => kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : "");
                int status;
                object reply;
                lock (byNick) (status, reply) = Handle(form);
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        }

        static (int, object) Fail(int status, string error) => (status, new { ok = false, error });

        static (int, object) Ok(Account a, bool withData = false) =>
            (200, new { ok = true, error = "", id = a.Id, nick = a.Nick, token = a.Token ?? "", data = withData ? a.Data : "" });

        (int, object) Handle(Dictionary<string, string> form)
        {
            string Field(string name) => form.TryGetValue(name, out var v) ? v : "";
            string action = Field("action");
            if (action == "register" || action == "login")
            {
                string nick = Field("nick"), password = Field("password");
                string rule = Core.Account.CheckNick(nick) ?? Core.Account.CheckPassword(password);
                if (rule != null) return Fail(400, rule);
                if (action == "register")
                {
                    if (byNick.ContainsKey(nick)) return Fail(409, "이미 쓰고 있는 닉네임이에요. 다른 닉네임을 골라 주세요.");
                    byNick[nick] = new Account { Id = (nextId++).ToString(), Nick = nick, Password = password };
                }
                if (!byNick.TryGetValue(nick, out var account) || account.Password != password)
                    return Fail(403, "닉네임이나 비밀번호가 맞지 않아요.");
                // A new session: the token handed out before stops working.
                account.Token = Guid.NewGuid().ToString("N");
                return Ok(account, withData: true);
            }

            var session = byNick.Values.FirstOrDefault(a => a.Token != null && a.Token == Field("token"));
            if (session == null)
                return Fail(401, "다른 곳에서 로그인해 접속이 끊겼어요. 다시 로그인해 주세요.");
            switch (action)
            {
                case "save":
                    session.Data = Field("data");
                    return Ok(session);
                case "logout":
                    session.Data = Field("data");
                    session.Token = null;
                    return Ok(session);
                case "delete":
                    byNick.Remove(session.Nick);
                    return Ok(session);
                default:
                    return Fail(400, "알 수 없는 요청이에요.");
            }
        }
    }
}
