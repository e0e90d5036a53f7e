// Engine stand-in: UnityWebRequest and its handlers, and WWWForm, sending real HTTP with
// HttpClient (which takes its proxies from the standard http_proxy and https_proxy settings).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace UnityEngine
{
    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        internal readonly List<(string field, byte[] data, string fileName, string mimeType)> files = new List<(string, byte[], string, string)>();

        public void AddField(string fieldName, string value) { fields.Add(new KeyValuePair<string, string>(fieldName, value)); }

        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType)
        {
            files.Add((fieldName, contents, fileName, mimeType));
        }

        /// <summary>Url-encoded fields, or multipart once binary data was added.</summary>
        internal HttpContent ToContent()
        {
            if (files.Count == 0) return new FormUrlEncodedContent(fields);
            var multipart = new MultipartFormDataContent();
            foreach (var f in fields) multipart.Add(new StringContent(f.Value), f.Key);
            foreach (var f in files)
            {
                var part = new ByteArrayContent(f.data);
                part.Headers.ContentType = new MediaTypeHeaderValue(f.mimeType ?? "application/octet-stream");
                multipart.Add(part, f.field, f.fileName);
            }
            return multipart;
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal MemoryStream buffer = new MemoryStream();
        public byte[] data { get { return buffer.ToArray(); } }
        public string text { get { return Encoding.UTF8.GetString(data); } }
        internal virtual Stream Open() { return buffer; }
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        public DownloadHandlerFile(string path) { this.path = path; }
        internal override Stream Open()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return new FileStream(path, FileMode.Create, FileAccess.Write);
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequest request;
        public override bool isDone { get { return request.isDone; } }
    }

    public class UnityWebRequest : IDisposable
    {
        static readonly List<UnityWebRequest> running = new List<UnityWebRequest>();
        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };

        public string url;
        public string method;
        public DownloadHandler downloadHandler;
        HttpContent content;
        readonly List<KeyValuePair<string, string>> requestHeaders = new List<KeyValuePair<string, string>>();
        readonly Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        long received, expected = -1;
        volatile bool finished;
        bool done;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) { return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() }; }
        public static UnityWebRequest Head(string uri) { return new UnityWebRequest(uri, "HEAD"); }
        public static UnityWebRequest Delete(string uri) { return new UnityWebRequest(uri, "DELETE"); }

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            return new UnityWebRequest(uri, "POST") { downloadHandler = new DownloadHandlerBuffer(), content = formData.ToContent() };
        }

        public static UnityWebRequest Post(string uri, string postData)
        {
            var body = new StringContent(WebUtility.UrlEncode(postData ?? string.Empty));
            body.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
            return new UnityWebRequest(uri, "POST") { downloadHandler = new DownloadHandlerBuffer(), content = body };
        }

        public bool isDone { get { return done; } }
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get { return responseCode >= 400; } }
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public float downloadProgress
        {
            get { return done ? 1f : expected > 0 ? (float)Interlocked.Read(ref received) / expected : 0f; }
        }

        public void SetRequestHeader(string name, string value) { requestHeaders.Add(new KeyValuePair<string, string>(name, value)); }

        public string GetResponseHeader(string name)
        {
            lock (responseHeaders) return responseHeaders.TryGetValue(name, out var value) ? value : null;
        }

        /// <summary>As in the engine, a request is seen done only from the next frame on.</summary>
        internal static void Publish()
        {
            lock (running)
            {
                foreach (var request in running.Where(r => r.finished).ToList()) request.done = true;
                running.RemoveAll(r => r.done);
            }
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Nothing here stops a second SendWebRequest on the same request, which Unity refuses
            // with an InvalidOperationException.
            lock (running) running.Add(this);
            Task.Run(Send);
            return new UnityWebRequestAsyncOperation { request = this };
        }

        async Task Send()
        {
            try
            {
                using (var message = new HttpRequestMessage(new HttpMethod(method), url) { Content = content })
                {
                    // message.Headers refuses content headers such as Content-Type, so they are
                    // dropped here without notice, while Unity sends any header set with
                    // SetRequestHeader.
                    foreach (var h in requestHeaders) message.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    using (var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                    {
                        responseCode = (long)response.StatusCode;
                        lock (responseHeaders)
                            foreach (var h in response.Headers.Concat(response.Content.Headers))
                                responseHeaders[h.Key] = string.Join(", ", h.Value);
                        if (isHttpError) error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                        expected = response.Content.Headers.ContentLength ?? -1;
                        if (downloadHandler != null)
                        {
                            var sink = downloadHandler.Open();
                            try
                            {
                                var source = await response.Content.ReadAsStreamAsync(cancel.Token);
                                var chunk = new byte[81920];
                                int n;
                                while ((n = await source.ReadAsync(chunk, 0, chunk.Length, cancel.Token)) > 0)
                                {
                                    sink.Write(chunk, 0, n);
                                    Interlocked.Add(ref received, n);
                                }
                            }
                            finally { if (sink != downloadHandler.buffer) sink.Dispose(); }
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { error = "Request aborted"; }
            catch (Exception e)
            {
                isNetworkError = true;
                error = e.InnerException?.Message ?? e.Message;
            }
            finished = true;
        }

        public void Abort()
        {
            cancel.Cancel();
            if (error == null) error = "Request aborted";
        }

        public void Dispose() { cancel.Cancel(); }
    }
}
