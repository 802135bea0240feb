// Stand-in for the LiveKit media server: a WebSocket server on loopback that checks the access token (HS256 with
// the API secret, issuer = API key, room grant, nbf/exp), keeps rooms, tells each member about the others and
// relays tracks. The remote headsets are simulated participants driven by Join/Leave/Video/Unvideo/Audio/Unaudio.
//
// Protocol (JSON text messages; the client only connects and closes):
//   client connects to ws://HOST:PORT/rtc?access_token=JWT
//   server -> {"type":"error","message":M}                        bad token, then closes (PolicyViolation, M)
//   server -> {"type":"joined","room":R,"identity":I,"participants":[P...]}   the others already in the room
//   server -> {"type":"participant_joined","participant":P}       P = {identity,name,attributes,tracks:[T...]}
//   server -> {"type":"participant_left","identity":I}
//   server -> {"type":"track_published","identity":I,"track":T}   T = {sid,kind:"video"|"audio",name,width,height,rotation}
//   server -> {"type":"track_unpublished","identity":I,"sid":S}
//   server -> {"type":"frame","identity":I,"sid":S,"width":W,"height":H,"rotation":0|90|180|270}   5 a second per video track
// Tracks and frames go only to members whose grant has canSubscribe.
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace LiveKitServer
{
    public sealed class MediaServer : IDisposable
    {
        #region Types

        private sealed class Track
        {
            public string Sid;
            public string Kind;
            public string Name;
            public int Width;
            public int Height;
            public int Rotation;
        }

        private sealed class Member
        {
            public string Identity;
            public string Name;
            public string Room;
            public Dictionary<string, string> Attributes = new();
            public Connection Connection; // null for a simulated headset
            public bool CanSubscribe;
            public Track Video;
            public Track Audio;
        }

        /// <summary>One WebSocket; messages are queued and sent in order by one writer.</summary>
        private sealed class Connection
        {
            private readonly Channel<string> _queue = Channel.CreateUnbounded<string>();
            private string _closeReason;
            public readonly WebSocket Socket;

            public Connection(WebSocket socket) => this.Socket = socket;

            /// <summary>
            /// Messages go out as JSON text, whereas LiveKit's own signal messages are binary
            /// protobuf, so a LiveKit client SDK cannot read what this stub sends.
            /// </summary>
            public void Send(object message) => this._queue.Writer.TryWrite(JsonSerializer.Serialize(message));

            public void Close(string reason)
            {
                this._closeReason ??= reason;
                this._queue.Writer.TryComplete();
            }

            public async Task RunWriter()
            {
                try
                {
                    await foreach (var _text in this._queue.Reader.ReadAllAsync())
                        await this.Socket.SendAsync(Encoding.UTF8.GetBytes(_text), WebSocketMessageType.Text, true, CancellationToken.None);
                    if (this._closeReason is not null && this.Socket.State == WebSocketState.Open)
                    {
                        var _description = this._closeReason.Length > 120 ? this._closeReason[..120] : this._closeReason;
                        await this.Socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, _description, CancellationToken.None);
                    }
                    else if (this.Socket.State == WebSocketState.CloseReceived)
                    {
                        await this.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    }
                }
                catch (Exception)
                {
                    // the peer went away
                }
            }
        }

        private sealed class Claims
        {
            public string Identity;
            public string Name;
            public string Room;
            public bool CanSubscribe;
            public Dictionary<string, string> Attributes = new();
        }

        #endregion

        #region Fields

        private readonly object _gate = new();
        private readonly Dictionary<string, Dictionary<string, Member>> _rooms = new();
        private readonly HashSet<Connection> _connections = new();
        private readonly string _apiKey;
        private readonly string _apiSecret;
        private readonly int _requestedPort;
        private readonly TextWriter _log;
        private readonly CancellationTokenSource _cts = new();
        private TcpListener _listener;
        private int _trackCount;
        private string _lastViewerRoom;

        #endregion

        #region Properties

        /// <summary>The port it listens on (a free one when 0 was asked for), known after Start.</summary>
        public int Port { get; private set; }

        /// <summary>The room a headset joins when Join names none; unset, the room a viewer joined last.</summary>
        public string DefaultRoom { get; set; }

        #endregion

        #region Constructor

        public MediaServer(int port, string apiKey, string apiSecret, TextWriter log = null)
        {
            this._requestedPort = port;
            this._apiKey = apiKey;
            this._apiSecret = apiSecret;
            this._log = TextWriter.Synchronized(log ?? Console.Out);
        }

        #endregion

        #region Public

        public void Start()
        {
            this._listener = new TcpListener(IPAddress.Loopback, this._requestedPort);
            this._listener.Start();
            this.Port = ((IPEndPoint)this._listener.LocalEndpoint).Port;
            _ = this.AcceptLoop();
            _ = this.FrameLoop();
        }

        public void Dispose()
        {
            this._cts.Cancel();
            this._listener?.Stop();
            lock (this._gate)
            {
                foreach (var _connection in this._connections)
                    _connection.Socket.Abort();
                this._connections.Clear();
                this._rooms.Clear();
            }
        }

        /// <summary>Identities in a room, in the order they joined.</summary>
        public IReadOnlyList<string> Members(string room)
        {
            lock (this._gate)
            {
                return this._rooms.TryGetValue(room, out var _members) ? _members.Keys.ToList() : new List<string>();
            }
        }

        /// <summary>A simulated headset joins; DEVICE becomes its deviceModel attribute.</summary>
        public void Join(string id, string name, string device, string room = null)
        {
            lock (this._gate)
            {
                room ??= this.DefaultRoom ?? this._lastViewerRoom ?? throw new InvalidOperationException("no room yet: name one");
                if (this.Find(id) is not null)
                    throw new InvalidOperationException($"{id} is already in a room");
                var _member = new Member { Identity = id, Name = name, Room = room };
                _member.Attributes["deviceModel"] = device;
                this.Add(_member);
            }
        }

        public void Leave(string id)
        {
            lock (this._gate)
            {
                var _member = this.Get(id);
                // A removed connected client only gets its socket closed with PolicyViolation,
                // whereas LiveKit sends the participant a leave message when the server removes
                // it.
                _member.Connection?.Close("removed by the server");
                this.Remove(_member);
            }
        }

        /// <summary>Publishes (or republishes) a video track of the given size and rotation (0, 90, 180, 270).</summary>
        public void Video(string id, int width, int height, int rotation)
        {
            if (width <= 0 || height <= 0)
                throw new ArgumentException("the size must be positive");
            if (rotation is not (0 or 90 or 180 or 270))
                throw new ArgumentException("the rotation is 0, 90, 180 or 270");
            lock (this._gate)
            {
                var _member = this.GetHeadset(id);
                if (_member.Video is not null)
                    this.Unpublish(_member, ref _member.Video);
                // Track sids here are TR_V or TR_A plus a running count shared by all tracks,
                // whereas LiveKit gives each track a random id after TR_.
                _member.Video = new Track { Sid = $"TR_V{++this._trackCount}", Kind = "video", Name = "camera", Width = width, Height = height, Rotation = rotation };
                this.Publish(_member, _member.Video);
            }
        }

        public void Unvideo(string id)
        {
            lock (this._gate)
            {
                var _member = this.GetHeadset(id);
                if (_member.Video is null)
                    throw new InvalidOperationException($"{id} publishes no video");
                this.Unpublish(_member, ref _member.Video);
            }
        }

        public void Audio(string id)
        {
            lock (this._gate)
            {
                var _member = this.GetHeadset(id);
                if (_member.Audio is not null)
                    throw new InvalidOperationException($"{id} already publishes audio");
                _member.Audio = new Track { Sid = $"TR_A{++this._trackCount}", Kind = "audio", Name = "microphone" };
                this.Publish(_member, _member.Audio);
            }
        }

        public void Unaudio(string id)
        {
            lock (this._gate)
            {
                var _member = this.GetHeadset(id);
                if (_member.Audio is null)
                    throw new InvalidOperationException($"{id} publishes no audio");
                this.Unpublish(_member, ref _member.Audio);
            }
        }

        #endregion

        #region Rooms (called under _gate)

        private Member Find(string id) =>
            this._rooms.Values.Select(_members => _members.GetValueOrDefault(id)).FirstOrDefault(_member => _member is not null);

        private Member Get(string id) => this.Find(id) ?? throw new InvalidOperationException($"no participant {id}");

        private Member GetHeadset(string id)
        {
            var _member = this.Get(id);
            return _member.Connection is null ? _member : throw new InvalidOperationException($"{id} is a connected client, not a headset");
        }

        private IEnumerable<Member> Others(Member member) =>
            this._rooms.TryGetValue(member.Room, out var _members) ? _members.Values.Where(_other => _other != member) : Enumerable.Empty<Member>();

        private void Add(Member member)
        {
            if (this._rooms.TryGetValue(member.Room, out var _existing) && _existing.TryGetValue(member.Identity, out var _previous))
            {
                // as LiveKit does: a second connection with one identity replaces the first
                _previous.Connection?.Close("another connection joined with the same identity");
                this.Remove(_previous);
            }
            if (!this._rooms.TryGetValue(member.Room, out var _members))
                this._rooms[member.Room] = _members = new Dictionary<string, Member>();

            if (member.Connection is not null)
            {
                member.Connection.Send(new
                {
                    type = "joined",
                    room = member.Room,
                    identity = member.Identity,
                    participants = _members.Values.Select(_other => Info(_other, member.CanSubscribe)).ToList()
                });
                if (member.CanSubscribe)
                {
                    foreach (var _other in _members.Values.Where(_other => _other.Video is not null))
                        member.Connection.Send(Frame(_other, _other.Video));
                }
                this._lastViewerRoom = member.Room;
            }

            foreach (var _other in _members.Values.Where(_other => _other.Connection is not null))
                _other.Connection.Send(new { type = "participant_joined", participant = Info(member, _other.CanSubscribe) });

            _members[member.Identity] = member;
            var _device = member.Attributes.GetValueOrDefault("deviceModel", "");
            this._log.WriteLine($"room {member.Room}: {member.Identity} \"{member.Name}\" ({(member.Connection is null ? "headset" : "client")}, deviceModel={_device}) joined; members: {string.Join(", ", _members.Keys)}");
        }

        private void Remove(Member member)
        {
            if (!this._rooms.TryGetValue(member.Room, out var _members) || _members.GetValueOrDefault(member.Identity) != member)
                return;
            _members.Remove(member.Identity);
            // An emptied room is dropped at once, whereas LiveKit keeps an emptied room until its
            // departure timeout runs out.
            if (_members.Count == 0)
                this._rooms.Remove(member.Room);
            foreach (var _other in _members.Values.Where(_other => _other.Connection is not null))
                _other.Connection.Send(new { type = "participant_left", identity = member.Identity });
            this._log.WriteLine($"room {member.Room}: {member.Identity} left; members: {string.Join(", ", _members.Keys)}");
        }

        private void Publish(Member member, Track track)
        {
            foreach (var _other in this.Others(member).Where(_other => _other.Connection is not null && _other.CanSubscribe))
            {
                _other.Connection.Send(new { type = "track_published", identity = member.Identity, track = TrackInfo(track) });
                if (track.Kind == "video")
                    _other.Connection.Send(Frame(member, track));
            }
            var _what = track.Kind == "video" ? $"video {track.Width}x{track.Height} rotation {track.Rotation}" : "audio";
            this._log.WriteLine($"room {member.Room}: {member.Identity} published {_what}");
        }

        private void Unpublish(Member member, ref Track track)
        {
            foreach (var _other in this.Others(member).Where(_other => _other.Connection is not null && _other.CanSubscribe))
                _other.Connection.Send(new { type = "track_unpublished", identity = member.Identity, sid = track.Sid });
            this._log.WriteLine($"room {member.Room}: {member.Identity} unpublished {track.Kind}");
            track = null;
        }

        /// <summary>
        /// The participant info carries no sid, unlike LiveKit's participant info, which gives each
        /// participant its own PA_ id.
        /// </summary>
        private static object Info(Member member, bool withTracks) => new
        {
            identity = member.Identity,
            name = member.Name,
            attributes = member.Attributes,
            tracks = withTracks ? new[] { member.Video, member.Audio }.Where(_track => _track is not null).Select(TrackInfo).ToList() : new List<object>()
        };

        private static object TrackInfo(Track track) => new
        {
            sid = track.Sid,
            kind = track.Kind,
            name = track.Name,
            width = track.Width,
            height = track.Height,
            rotation = track.Rotation
        };

        private static object Frame(Member member, Track track) => new
        {
            type = "frame",
            identity = member.Identity,
            sid = track.Sid,
            width = track.Width,
            height = track.Height,
            rotation = track.Rotation
        };

        #endregion

        #region Connections

        /// <summary>
        /// Every 200 ms, each video publisher's size and rotation go as a JSON frame notice to
        /// every subscribing connection in its room. No picture data is sent, whereas LiveKit
        /// carries the media itself over WebRTC, not over the signal socket.
        /// </summary>
        private async Task FrameLoop()
        {
            using var _timer = new PeriodicTimer(TimeSpan.FromMilliseconds(200));
            try
            {
                while (await _timer.WaitForNextTickAsync(this._cts.Token))
                {
                    lock (this._gate)
                    {
                        foreach (var _members in this._rooms.Values)
                        {
                            foreach (var _publisher in _members.Values.Where(_member => _member.Video is not null))
                            {
                                foreach (var _viewer in _members.Values.Where(_member => _member != _publisher && _member.Connection is not null && _member.CanSubscribe))
                                    _viewer.Connection.Send(Frame(_publisher, _publisher.Video));
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private async Task AcceptLoop()
        {
            while (!this._cts.IsCancellationRequested)
            {
                TcpClient _client;
                try
                {
                    _client = await this._listener.AcceptTcpClientAsync(this._cts.Token);
                }
                catch (Exception)
                {
                    return; // stopped
                }
                _ = this.HandleClient(_client);
            }
        }

        private async Task HandleClient(TcpClient client)
        {
            using var _client = client;
            var _stream = client.GetStream();
            try
            {
                var (_target, _key) = await ReadUpgradeRequest(_stream, this._cts.Token);
                if (_target is null || _key is null)
                {
                    await _stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                    return;
                }
                var _accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(_key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                await _stream.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {_accept}\r\n\r\n"));

                using var _socket = WebSocket.CreateFromStream(_stream, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.FromSeconds(30) });
                var _connection = new Connection(_socket);
                var _writer = _connection.RunWriter();
                Member _member = null;
                lock (this._gate)
                {
                    this._connections.Add(_connection);
                    var _error = this.CheckToken(QueryValue(_target, "access_token"), out var _claims);
                    // A refused token is answered after the WebSocket upgrade, with an error
                    // message and then a PolicyViolation close, whereas LiveKit refuses such a
                    // request with HTTP 401 before any upgrade.
                    if (_error is not null)
                    {
                        this._log.WriteLine($"refused a connection: {_error}");
                        _connection.Send(new { type = "error", message = _error });
                        _connection.Close(_error);
                    }
                    else
                    {
                        _member = new Member
                        {
                            Identity = _claims.Identity,
                            Name = _claims.Name,
                            Room = _claims.Room,
                            Attributes = _claims.Attributes,
                            CanSubscribe = _claims.CanSubscribe,
                            Connection = _connection
                        };
                        this.Add(_member);
                    }
                }

                await ReceiveUntilClosed(_socket, this._cts.Token);
                lock (this._gate)
                {
                    this._connections.Remove(_connection);
                    if (_member is not null)
                        this.Remove(_member);
                }
                _connection.Close(null);
                await _writer;
            }
            catch (Exception)
            {
                // the client went away or the server stopped
            }
        }

        private static async Task ReceiveUntilClosed(WebSocket socket, CancellationToken cancellationToken)
        {
            var _buffer = new byte[4096];
            try
            {
                while (socket.State is WebSocketState.Open or WebSocketState.CloseSent)
                {
                    // Whatever the client sends is read and dropped, so a client can neither
                    // publish nor pick its subscriptions, whereas LiveKit acts on the signal
                    // requests a client sends.
                    var _result = await socket.ReceiveAsync(_buffer, cancellationToken);
                    if (_result.MessageType == WebSocketMessageType.Close)
                        break;
                }
            }
            catch (Exception)
            {
                // the peer went away
            }
        }

        /// <summary>Reads the HTTP request head; returns its target and Sec-WebSocket-Key (null when not an upgrade).</summary>
        private static async Task<(string target, string key)> ReadUpgradeRequest(Stream stream, CancellationToken cancellationToken)
        {
            var _head = new StringBuilder();
            var _byte = new byte[1];
            while (!_head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                if (_head.Length > 16384 || await stream.ReadAsync(_byte, cancellationToken) == 0)
                    return (null, null);
                _head.Append((char)_byte[0]);
            }
            var _lines = _head.ToString().Split("\r\n");
            var _requestLine = _lines[0].Split(' ');
            if (_requestLine.Length != 3 || _requestLine[0] != "GET")
                return (null, null);
            var _key = _lines.Skip(1)
                .Select(_line => _line.Split(':', 2))
                .Where(_pair => _pair.Length == 2 && _pair[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
                .Select(_pair => _pair[1].Trim())
                .FirstOrDefault();
            return (_requestLine[1], _key);
        }

        private static string QueryValue(string target, string name)
        {
            var _query = target.Contains('?') ? target[(target.IndexOf('?') + 1)..] : "";
            return _query.Split('&')
                .Select(_pair => _pair.Split('=', 2))
                .Where(_pair => _pair.Length == 2 && _pair[0] == name)
                .Select(_pair => Uri.UnescapeDataString(_pair[1]))
                .FirstOrDefault();
        }

        #endregion

        #region Token

        /// <summary>Returns why the token is refused, or null with its claims.</summary>
        private string CheckToken(string token, out Claims claims)
        {
            claims = null;
            if (string.IsNullOrEmpty(token))
                return "no access_token";
            var _parts = token.Split('.');
            if (_parts.Length != 3)
                return "malformed token";
            try
            {
                var _header = JsonNode.Parse(Base64Url.DecodeFromChars(_parts[0]));
                var _payload = JsonNode.Parse(Base64Url.DecodeFromChars(_parts[1]));
                if (_header?["alg"]?.GetValue<string>() != "HS256")
                    return "token algorithm is not HS256";
                var _expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(this._apiSecret), Encoding.ASCII.GetBytes(_parts[0] + "." + _parts[1]));
                if (!CryptographicOperations.FixedTimeEquals(_expected, Base64Url.DecodeFromChars(_parts[2])))
                    return "invalid token signature";
                if (_payload?["iss"]?.GetValue<string>() != this._apiKey)
                    return "unknown API key (iss)";
                var _now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (_payload["exp"] is JsonNode _exp && _exp.GetValue<long>() <= _now)
                    return "token expired";
                if (_payload["nbf"] is JsonNode _nbf && _nbf.GetValue<long>() > _now)
                    return "token not valid yet";
                var _video = _payload["video"] as JsonObject;
                if (_video is null || _video["roomJoin"]?.GetValue<bool>() != true)
                    return "token grants no roomJoin";
                var _room = _video["room"]?.GetValue<string>();
                if (string.IsNullOrEmpty(_room))
                    return "token grants no room";
                var _identity = _payload["sub"]?.GetValue<string>();
                if (string.IsNullOrEmpty(_identity))
                    return "token has no identity (sub)";

                claims = new Claims
                {
                    Identity = _identity,
                    Name = _payload["name"]?.GetValue<string>() ?? _identity,
                    Room = _room,
                    CanSubscribe = _video["canSubscribe"]?.GetValue<bool>() ?? true
                };
                if (_payload["attributes"] is JsonObject _attributes)
                {
                    foreach (var _pair in _attributes)
                        claims.Attributes[_pair.Key] = _pair.Value?.GetValue<string>() ?? "";
                }
                return null;
            }
            catch (Exception _ex) when (_ex is FormatException or JsonException or InvalidOperationException)
            {
                return "malformed token";
            }
        }

        #endregion
    }
}
