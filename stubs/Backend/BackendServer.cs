// Stand-in for the backend API (cert/app/GetAppAccessInfo) and the patch storage (static files such as the
// version list JSON): an HTTP server on loopback, with a class code table and a folder given at start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Backend
{
    public sealed class BackendServer : IDisposable
    {
        #region Fields

        private readonly Dictionary<string, (string host, int port)> _classes;
        private readonly string _folder;
        private readonly TextWriter _log;
        private readonly int _requestedPort;
        private HttpListener _listener;

        #endregion

        #region Properties

        /// <summary>The port it listens on (a free one when 0 was asked for), known after Start.</summary>
        public int Port { get; private set; }

        public Uri BaseAddress => new Uri($"http://127.0.0.1:{this.Port}/");

        #endregion

        #region Constructor

        /// <param name="port">0 picks a free port.</param>
        /// <param name="classes">class code to the media server's host and port.</param>
        /// <param name="folder">where GET requests are served from.</param>
        /// <param name="log">where each answered request is printed (standard output by default).</param>
        public BackendServer(int port, IDictionary<string, (string host, int port)> classes, string folder, TextWriter log = null)
        {
            this._requestedPort = port;
            this._classes = new Dictionary<string, (string host, int port)>(classes ?? new Dictionary<string, (string host, int port)>());
            this._folder = Path.GetFullPath(folder ?? Directory.GetCurrentDirectory());
            this._log = TextWriter.Synchronized(log ?? Console.Out);
        }

        #endregion

        #region Public

        public void Start()
        {
            this.Port = this._requestedPort != 0 ? this._requestedPort : FreePort();
            this._listener = new HttpListener();
            this._listener.Prefixes.Add(this.BaseAddress.ToString());
            this._listener.Start();
            _ = this.AcceptLoop(this._listener);
        }

        public void Dispose()
        {
            try
            {
                this._listener?.Close();
            }
            catch (ObjectDisposedException)
            {
            }
            this._listener = null;
        }

        #endregion

        #region Private

        private static int FreePort()
        {
            var _probe = new TcpListener(IPAddress.Loopback, 0);
            _probe.Start();
            var _port = ((IPEndPoint)_probe.LocalEndpoint).Port;
            _probe.Stop();
            return _port;
        }

        private async Task AcceptLoop(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext _context;
                try
                {
                    _context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // closed
                }
                _ = Task.Run(() => this.Handle(_context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var _request = context.Request;
            var _path = _request.Url.AbsolutePath;
            string _line;
            try
            {
                if (_request.HttpMethod == "POST" && _path == "/cert/app/GetAppAccessInfo")
                {
                    string _body;
                    using (var _reader = new StreamReader(_request.InputStream, Encoding.UTF8))
                    {
                        _body = _reader.ReadToEnd();
                    }
                    var (_json, _summary) = this.GetAppAccessInfo(_body);
                    Write(context.Response, 200, "application/json", Encoding.UTF8.GetBytes(_json));
                    _line = $"POST {_path} {_body} -> {_summary}";
                }
                else if (_request.HttpMethod == "GET")
                {
                    var _file = Path.GetFullPath(Path.Combine(this._folder, Uri.UnescapeDataString(_path).TrimStart('/')));
                    if (_file.StartsWith(this._folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(_file))
                    {
                        var _bytes = File.ReadAllBytes(_file);
                        Write(context.Response, 200, _file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/octet-stream", _bytes);
                        _line = $"GET {_path} -> 200 ({_bytes.Length} bytes)";
                    }
                    else
                    {
                        Write(context.Response, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
                        _line = $"GET {_path} -> 404";
                    }
                }
                else
                {
                    Write(context.Response, 405, "text/plain", Encoding.UTF8.GetBytes("method not allowed"));
                    _line = $"{_request.HttpMethod} {_path} -> 405";
                }
            }
            catch (Exception _ex)
            {
                context.Response.Abort();
                _line = $"{_request.HttpMethod} {_path} -> failed: {_ex.Message}";
            }
            this._log.WriteLine(_line);
        }

        /// <summary>Answers in Response_GetAppAccessInfo's shape; returns the JSON and a line for the log.</summary>
        private (string json, string summary) GetAppAccessInfo(string body)
        {
            string _classCode = null;
            try
            {
                using var _document = JsonDocument.Parse(body);
                if (_document.RootElement.ValueKind == JsonValueKind.Object &&
                    _document.RootElement.TryGetProperty("class_code", out var _value) &&
                    _value.ValueKind == JsonValueKind.String)
                {
                    _classCode = _value.GetString().Trim();
                }
            }
            catch (JsonException)
            {
            }

            if (string.IsNullOrEmpty(_classCode))
            {
                var _error = new { return_code = 400, return_message = "class_code is missing", data = (object)null };
                return (JsonSerializer.Serialize(_error), "return_code 400 (no class_code)");
            }

            if (this._classes.TryGetValue(_classCode, out var _server))
            {
                var _found = new
                {
                    return_code = 200,
                    return_message = "OK",
                    data = new { result_code = 1, result_message = "OK", access_host = _server.host, access_port = (int?)_server.port }
                };
                return (JsonSerializer.Serialize(_found), $"result_code 1 ({_server.host}:{_server.port})");
            }

            var _unknown = new
            {
                return_code = 200,
                return_message = "OK",
                data = new { result_code = 2, result_message = $"unknown class code {_classCode}", access_host = "", access_port = (int?)null }
            };
            return (JsonSerializer.Serialize(_unknown), "result_code 2 (unknown class code)");
        }

        private static void Write(HttpListenerResponse response, int status, string contentType, byte[] bytes)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        #endregion
    }
}
