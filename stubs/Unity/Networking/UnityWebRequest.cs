// Stand-in for the Unity engine: UnityWebRequest, its upload/download handlers and multipart forms, done for real over System.Net.Http.HttpClient on the thread pool.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbDELETE = "DELETE";

        static readonly HttpClient Http = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        }) { Timeout = Timeout.InfiniteTimeSpan };

        static readonly HashSet<string> ContentHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Content-Type", "Content-Encoding", "Content-Language", "Content-Disposition", "Content-Location",
            "Content-MD5", "Content-Range", "Expires", "Last-Modified", "Allow",
        };

        readonly object _gate = new object();
        readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        CancellationTokenSource _cancel;
        UnityWebRequestAsyncOperation _operation;
        volatile bool _done;
        bool _aborted;
        long _responseCode;
        Result _result = Result.InProgress;
        string _error;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool isDone => _done;
        public long responseCode { get { lock (_gate) return _responseCode; } }
        public Result result { get { lock (_gate) return _result; } }
        public string error { get { lock (_gate) return _error; } }

        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            string boundary = "----UnityStandInBoundary" + Guid.NewGuid().ToString("N");
            var body = new MemoryStream();
            void Text(string s) { byte[] b = Encoding.UTF8.GetBytes(s); body.Write(b, 0, b.Length); }
            foreach (IMultipartFormSection section in multipartFormSections ?? new List<IMultipartFormSection>())
            {
                Text("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + section.sectionName + "\"");
                if (!string.IsNullOrEmpty(section.fileName)) Text("; filename=\"" + section.fileName + "\"");
                Text("\r\n");
                if (!string.IsNullOrEmpty(section.contentType)) Text("Content-Type: " + section.contentType + "\r\n");
                Text("\r\n");
                byte[] data = section.sectionData ?? Array.Empty<byte>();
                body.Write(data, 0, data.Length);
                Text("\r\n");
            }
            Text("--" + boundary + "--\r\n");
            return new UnityWebRequest(uri, kHttpVerbPOST)
            {
                uploadHandler = new UploadHandlerRaw(body.ToArray()) { contentType = "multipart/form-data; boundary=" + boundary },
                downloadHandler = new DownloadHandlerBuffer(),
            };
        }

        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with a null or empty name.");
            if (value == null) throw new ArgumentException("Cannot set a request header with a null value.");
            // Any header name is accepted here; Unity rejects a set of reserved headers, such as
            // Host, Connection or Transfer-Encoding, with an ArgumentException.
            if (_operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its headers cannot be changed.");
            _headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            _headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; it cannot be sent again.");
            _operation = new UnityWebRequestAsyncOperation(this);
            _cancel = new CancellationTokenSource();
            if (timeout > 0) _cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            HttpRequestMessage message;
            try { message = BuildMessage(); }
            catch (Exception exception) { Finish(Result.ConnectionError, exception.Message); return _operation; }
            CancellationToken token = _cancel.Token;
            Task.Run(() => RunAsync(message, token));
            return _operation;
        }

        HttpRequestMessage BuildMessage()
        {
            if (string.IsNullOrEmpty(url)) throw new InvalidOperationException("URI empty");
            string target = url.Contains("://") ? url : "http://" + url;
            var message = new HttpRequestMessage(new HttpMethod(string.IsNullOrEmpty(method) ? kHttpVerbGET : method), new Uri(target));
            if (uploadHandler != null)
            {
                var content = new ByteArrayContent(uploadHandler.data ?? Array.Empty<byte>());
                bool typed = _headers.Exists(h => string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase));
                if (!typed) content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType ?? "application/octet-stream");
                message.Content = content;
            }
            foreach (var header in _headers)
            {
                if (ContentHeaders.Contains(header.Key)) message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                else message.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            return message;
        }

        async Task RunAsync(HttpRequestMessage message, CancellationToken token)
        {
            try
            {
                using (message)
                using (HttpResponseMessage response = await Http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    int status = (int)response.StatusCode;
                    lock (_gate) _responseCode = status;
                    byte[] body;
                    try { body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false); }
                    catch (Exception exception) when (!token.IsCancellationRequested)
                    {
                        Finish(Result.DataProcessingError, exception.Message);
                        return;
                    }
                    downloadHandler?.Receive(body);
                    if (status >= 400)
                        Finish(Result.ProtocolError, $"HTTP/{response.Version.Major}.{response.Version.Minor} {status} {response.ReasonPhrase}".TrimEnd());
                    else
                        Finish(Result.Success, null);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                bool aborted;
                lock (_gate) aborted = _aborted;
                Finish(Result.ConnectionError, aborted ? "Request aborted" : "Request timeout");
            }
            catch (Exception exception)
            {
                Finish(Result.ConnectionError, exception.Message);
            }
        }

        void Finish(Result outcome, string message)
        {
            lock (_gate)
            {
                if (_done) return;
                _result = outcome;
                _error = message;
                _done = true;
            }
            _operation.SetDone();
        }

        public void Abort()
        {
            lock (_gate)
            {
                if (_done || _cancel == null) return;
                _aborted = true;
            }
            try { _cancel.Cancel(); } catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// This only aborts a request that is still running. Unity's Dispose also releases the
        /// request and, by default, its upload and download handlers.
        /// </summary>
        public void Dispose()
        {
            Abort();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public UnityWebRequest webRequest { get; }
    }

    public class DownloadHandler
    {
        volatile byte[] _data;
        public byte[] data => _data;
        public string text => _data == null ? string.Empty : Encoding.UTF8.GetString(_data);
        internal void Receive(byte[] body) => _data = body;
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandler
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public interface IMultipartFormSection
    {
        string sectionName { get; }
        byte[] sectionData { get; }
        string fileName { get; }
        string contentType { get; }
    }

    public class MultipartFormDataSection : IMultipartFormSection
    {
        public MultipartFormDataSection(string name, string data)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("A form section needs a name.", nameof(name));
            sectionName = name;
            sectionData = Encoding.UTF8.GetBytes(data ?? string.Empty);
        }
        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName => null;
        public string contentType => "text/plain; charset=utf-8";
    }

    public class MultipartFormFileSection : IMultipartFormSection
    {
        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType)
        {
            if (data == null || data.Length == 0) throw new ArgumentException("A file section needs data.", nameof(data));
            sectionName = name ?? "file";
            sectionData = data;
            this.fileName = string.IsNullOrEmpty(fileName) ? "file.dat" : fileName;
            this.contentType = string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType;
        }
        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName { get; }
        public string contentType { get; }
    }
}
