/*
 * Sends an account action to the web API as a form POST inside a Unity coroutine and passes the
 * parsed reply to a callback. Call builds and sends the form, then Read turns the response body
 * into an AccountReply.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Landavel.Game
{
    // 서버로 보내는 POST 요청의 응답 상자.
    [Serializable]
    public class AccountReply
    {
        public bool ok;
        public string error;
        public string id;
        public string nick;
        public string token;
        public string data;
        // 계정이 만료됨(응답 코드 401)
        [NonSerialized]
        public bool Expired;
    }

    public static class AccountClient
    {
        // The setting LANDAVEL_API_URL points the game at another server, such as the stand-in.
        static readonly string Url = Environment.GetEnvironmentVariable("LANDAVEL_API_URL") ?? "https://server.example/game/api/";
        const int TimeoutSeconds = 15;

        public static IEnumerator Call(
            string action,
            Dictionary<string, string> fields,
            Action<AccountReply> done)
        {
            var form = new WWWForm();
            form.AddField("action", action);
            foreach (var kv in fields)
            {
                form.AddField(kv.Key, kv.Value);
            }

            // The using declaration disposes the request once the callback has run.
            using var request = UnityWebRequest.Post(Url, form);
            request.timeout = TimeoutSeconds;
            yield return request.SendWebRequest();
            done(Read(request));
        }

        static AccountReply Read(UnityWebRequest request)
        {
            AccountReply reply = null;
            try
            {
                reply = JsonUtility.FromJson<AccountReply>(request.downloadHandler.text);
            }
            catch (ArgumentException)
            {
                // JSON이 아닌 응답
            }

            // A reply with ok false and no error message is handled like a failed connection, so
            // any reply with ok false carries an error to show.
            if (reply == null || (!reply.ok && string.IsNullOrEmpty(reply.error)))
            {
                return new AccountReply
                {
                    error = "서버에 연결하지 못했어요. 인터넷을 확인하고 다시 시도해 주세요.",
                };
            }

            // Expired is set only on parsed replies; the generic failure reply keeps it false even
            // on a 401.
            reply.Expired = request.responseCode == 401;
            return reply;
        }
    }
}
