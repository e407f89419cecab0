// Stand-in for Unity's UnityEngine.Networking: UnityWebRequest.Post with a WWWForm makes a real HTTP
// form POST through HttpClient. The request completes inside SendWebRequest.
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace UnityEngine
{
    /// <summary>
    /// Form fields stay in an ordered list of pairs, which SendWebRequest sends URL-encoded.
    /// Dispose frees nothing here, unlike Unity, where it releases the native request.
    /// </summary>
    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> Fields = new List<KeyValuePair<string, string>>();
        public void AddField(string fieldName, string value) => Fields.Add(new KeyValuePair<string, string>(fieldName, value));
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public string text { get; internal set; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient Client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        string url;
        WWWForm form;

        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public static UnityWebRequest Post(string uri, WWWForm form) => new UnityWebRequest { url = uri, form = form };

        /// <summary>A failed connection leaves responseCode 0 and no body, as in Unity.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                using var cancel = new System.Threading.CancellationTokenSource(
                    timeout > 0 ? TimeSpan.FromSeconds(timeout) : System.Threading.Timeout.InfiniteTimeSpan);
                using var response = Client.PostAsync(url, new FormUrlEncodedContent(form.Fields), cancel.Token).GetAwaiter().GetResult();
                responseCode = (long)response.StatusCode;
                downloadHandler.text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException)
            {
                responseCode = 0;
                downloadHandler.text = null;
            }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose() { }
    }
}
