// Stand-in for UnityEngine.Networking's UnityWebRequest and its handlers: a real HTTP request through
// System.Net.Http, sent in the background; the returned AsyncOperation is done once it finishes.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        volatile bool finished;

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds before the request is abandoned; 0 means no limit.</summary>
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => finished;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        /// <summary>
        /// A second call here starts another background request on the same object and overwrites
        /// its results; Unity throws instead, since a request can be sent only once.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation(this);
            Task.Run(Run);
            return op;
        }

        async Task Run()
        {
            try
            {
                var msg = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null)
                {
                    msg.Content = new ByteArrayContent(uploadHandler.data ?? Array.Empty<byte>());
                    msg.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType ?? "application/octet-stream");
                }
                foreach (var h in headers)
                {
                    if (msg.Content != null && h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        msg.Content.Headers.Remove("Content-Type");
                        msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    else if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value))
                        msg.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                using var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
                try
                {
                    using HttpResponseMessage resp = await Client.SendAsync(msg, cts.Token);
                    responseCode = (long)resp.StatusCode;
                    byte[] body = await resp.Content.ReadAsByteArrayAsync(cts.Token);
                    if (downloadHandler != null) downloadHandler.data = body;
                    if (responseCode >= 400)
                    {
                        result = Result.ProtocolError;
                        error = "HTTP/1.1 " + responseCode + " " + resp.ReasonPhrase;
                    }
                    else result = Result.Success;
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    result = Result.ConnectionError;
                    error = "Request timeout";
                }
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e.InnerException?.Message ?? e.Message;
            }
            finished = true;
        }

        /// <summary>
        /// Disposing does nothing in this stub: a request still in flight keeps running and its
        /// handlers stay usable. Unity's Dispose frees the request and, by default, its upload and
        /// download handlers.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }
        internal UnityWebRequestAsyncOperation(UnityWebRequest req) { webRequest = req; }
        public override bool isDone => webRequest.isDone;
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandler
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }
}
