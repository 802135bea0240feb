// Stand-in for Unity's UnityEngine.Networking.UnityWebRequest (with UploadHandlerRaw, DownloadHandlerBuffer and
// UnityWebRequestAsyncOperation): real HTTP through HttpClient. The request runs off the main thread; its result,
// error, status and body are set on the main thread at the start of a frame (EngineLoop.Context), and then the
// operation completes, as Unity completes it during its player loop.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient _client = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        readonly string _url;
        readonly string _method;
        readonly Dictionary<string, string> _headers = new();
        readonly CancellationTokenSource _cts = new();

        public UnityWebRequest(string url) : this(url, "GET")
        {
        }

        public UnityWebRequest(string url, string method)
        {
            _url = url;
            _method = method;
        }

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        /// <summary>
        /// A second call starts a second HTTP request with a new operation, whereas Unity throws
        /// InvalidOperationException once a request has already been sent.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation(this);
            _ = SendAsync(operation);
            return operation;
        }

        async Task SendAsync(UnityWebRequestAsyncOperation operation)
        {
            Result outcome;
            string failure = null;
            long code = 0;
            byte[] body = null;
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(_method), _url);
                if (uploadHandler != null) message.Content = new ByteArrayContent(uploadHandler.data);
                foreach (var (name, value) in _headers)
                {
                    if (!message.Headers.TryAddWithoutValidation(name, value)) message.Content?.Headers.TryAddWithoutValidation(name, value);
                }
                using var response = await _client.SendAsync(message, _cts.Token).ConfigureAwait(false);
                code = (long)response.StatusCode;
                body = await response.Content.ReadAsByteArrayAsync(_cts.Token).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    outcome = Result.Success;
                }
                else
                {
                    outcome = Result.ProtocolError;
                    failure = $"HTTP/{response.Version.Major}.{response.Version.Minor} {code} {response.ReasonPhrase}";
                }
            }
            catch (OperationCanceledException)
            {
                outcome = Result.ConnectionError;
                failure = "Request aborted";
            }
            catch (Exception e)
            {
                outcome = Result.ConnectionError;
                failure = e switch
                {
                    HttpRequestException { InnerException: SocketException { SocketErrorCode: SocketError.HostNotFound } } => "Cannot resolve destination host",
                    HttpRequestException => "Cannot connect to destination host",
                    _ => e.Message,
                };
            }

            EngineLoop.Context.Post(_ =>
            {
                this.responseCode = code;
                if (body != null && this.downloadHandler != null) this.downloadHandler.data = body;
                this.error = failure;
                this.result = outcome;
                operation.Complete();
            }, null);
        }

        /// <summary>Aborts a request still in flight, as disposing does in Unity.</summary>
        public void Dispose() => _cts.Cancel();
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) => webRequest = request;

        public UnityWebRequest webRequest { get; }
    }

    public abstract class UploadHandler
    {
        internal byte[] data;
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) => this.data = data;
    }

    public abstract class DownloadHandler
    {
        internal byte[] data;

        public string text => data == null ? null : Encoding.UTF8.GetString(data);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
