// Stand-in for the LiveKit Unity SDK's Room, ConnectInstruction and RoomOptions: Connect opens a WebSocket to the
// media server stand-in (stubs/LiveKitServer, ws://HOST:PORT/rtc?access_token=JWT; its JSON messages are described
// there) and raises the room's events on the main thread: the SynchronizationContext current at Connect (the
// engine loop's). As in LiveKit, participants already in the room at connect raise no ParticipantConnected; their
// tracks raise TrackSubscribed; a leaving participant's tracks raise TrackUnsubscribed before ParticipantDisconnected.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using LiveKit.Proto;

namespace LiveKit
{
    public sealed class ConnectInstruction
    {
        public bool IsDone { get; internal set; }
        public bool IsError { get; internal set; }
    }

    /// <summary>
    /// RoomOptions is empty in this stub, unlike LiveKit's, which carries settings such as
    /// AutoSubscribe.
    /// </summary>
    public sealed class RoomOptions
    {
    }

    public sealed class Room
    {
        public delegate void ParticipantDelegate(Participant participant);
        public delegate void SubscribeDelegate(IRemoteTrack track, RemoteTrackPublication publication, RemoteParticipant participant);
        public delegate void ConnectionStateChangeDelegate(ConnectionState connectionState);

        private readonly Dictionary<string, RemoteParticipant> _participants = new();
        private SynchronizationContext _context;
        private ClientWebSocket _socket;
        private ConnectInstruction _instruction;
        private bool _connected;
        private bool _disconnected;

        public event ParticipantDelegate ParticipantConnected;
        public event ParticipantDelegate ParticipantDisconnected;
        public event SubscribeDelegate TrackSubscribed;
        public event SubscribeDelegate TrackUnsubscribed;
        public event ConnectionStateChangeDelegate ConnectionStateChanged;

        /// <summary>
        /// The options argument is never read here, so every track a participant publishes is
        /// subscribed and raises TrackSubscribed.
        /// </summary>
        public ConnectInstruction Connect(string url, string token, RoomOptions options)
        {
            this._context = SynchronizationContext.Current ?? UnityEngine.EngineLoop.Context;
            this._instruction = new ConnectInstruction();
            this._socket = new ClientWebSocket();
            var _uri = new Uri(url.TrimEnd('/') + "/rtc?access_token=" + Uri.EscapeDataString(token));
            // The socket is read on the thread pool, as the SDK reads on its own threads; only the events are posted.
            var _socket = this._socket;
            _ = Task.Run(() => this.Run(_socket, _uri));
            return this._instruction;
        }

        public void Disconnect()
        {
            this._disconnected = true;
            this._connected = false;
            this._participants.Clear();
            var _socket = this._socket;
            if (_socket is null)
                return;
            if (_socket.State == WebSocketState.Open)
                _ = _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ContinueWith(_task => _ = _task.Exception);
            else
                _socket.Abort(); // still connecting
        }

        #region Connection (background thread)

        private async Task Run(ClientWebSocket socket, Uri uri)
        {
            try
            {
                await socket.ConnectAsync(uri, CancellationToken.None);
                string _text;
                while ((_text = await ReceiveText(socket)) is not null)
                {
                    var _message = JsonNode.Parse(_text);
                    this._context.Post(_ => this.HandleLogged(_message), null);
                }
            }
            catch (Exception _ex)
            {
                this._context.Post(_ => this.Fail(_ex.Message), null);
            }
            finally
            {
                socket.Dispose();
                this._context.Post(_ => this.Closed(), null);
            }
        }

        private static async Task<string> ReceiveText(ClientWebSocket socket)
        {
            var _buffer = new byte[8192];
            using var _text = new MemoryStream();
            while (true)
            {
                var _result = await socket.ReceiveAsync(_buffer, CancellationToken.None);
                if (_result.MessageType == WebSocketMessageType.Close)
                {
                    if (socket.State == WebSocketState.CloseReceived)
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    return null;
                }
                _text.Write(_buffer, 0, _result.Count);
                if (_result.EndOfMessage)
                    return Encoding.UTF8.GetString(_text.ToArray());
            }
        }

        #endregion

        #region Messages (main thread)

        private void Fail(string reason)
        {
            if (this._disconnected || this._instruction.IsDone)
                return;
            UnityEngine.Debug.LogError($"LiveKit: failed to connect: {reason}");
            this._instruction.IsError = true;
            this._instruction.IsDone = true;
        }

        private void Closed()
        {
            if (!this._instruction.IsDone)
                this.Fail("the server closed the connection");
            if (this._disconnected || !this._connected)
                return;
            this._connected = false;
            this.ConnectionStateChanged?.Invoke(ConnectionState.ConnDisconnected);
        }

        private void HandleLogged(JsonNode message)
        {
            try
            {
                this.Handle(message);
            }
            catch (Exception _ex)
            {
                UnityEngine.Debug.LogError(_ex);
            }
        }

        private void Handle(JsonNode message)
        {
            if (this._disconnected)
                return;
            switch ((string)message["type"])
            {
                case "error":
                    this.Fail((string)message["message"]);
                    break;
                case "joined":
                    var _existing = message["participants"].AsArray().Select(this.AddParticipant).ToList();
                    this._connected = true;
                    this._instruction.IsDone = true;
                    this.ConnectionStateChanged?.Invoke(ConnectionState.ConnConnected);
                    foreach (var (_participant, _node) in _existing)
                    {
                        foreach (var _track in _node["tracks"].AsArray())
                            this.Subscribe(_participant, _track);
                    }
                    break;
                case "participant_joined":
                    var (_joined, _joinedNode) = this.AddParticipant(message["participant"]);
                    this.ParticipantConnected?.Invoke(_joined);
                    foreach (var _track in _joinedNode["tracks"].AsArray())
                        this.Subscribe(_joined, _track);
                    break;
                case "participant_left":
                    if (this._participants.Remove((string)message["identity"], out var _left))
                    {
                        foreach (var _sid in _left.Publications.Keys.ToList())
                            this.Unsubscribe(_left, _sid);
                        this.ParticipantDisconnected?.Invoke(_left);
                    }
                    break;
                case "track_published":
                    if (this._participants.TryGetValue((string)message["identity"], out var _publisher))
                        this.Subscribe(_publisher, message["track"]);
                    break;
                case "track_unpublished":
                    if (this._participants.TryGetValue((string)message["identity"], out var _unpublisher))
                        this.Unsubscribe(_unpublisher, (string)message["sid"]);
                    break;
                case "frame":
                    if (this._participants.TryGetValue((string)message["identity"], out var _sender) &&
                        _sender.Publications.TryGetValue((string)message["sid"], out var _publication) &&
                        _publication.Track is RemoteVideoTrack _video)
                    {
                        // Only the frame's width, height and rotation arrive and no pixel data,
                        // unlike LiveKit, which delivers decoded video buffers.
                        _video.PushFrame((int)message["width"], (int)message["height"], Rotation((int)message["rotation"]));
                    }
                    break;
            }
        }

        private (RemoteParticipant, JsonNode) AddParticipant(JsonNode node)
        {
            var _attributes = node["attributes"].AsObject().ToDictionary(_pair => _pair.Key, _pair => (string)_pair.Value);
            var _participant = new RemoteParticipant((string)node["identity"], (string)node["name"], _attributes);
            this._participants[_participant.Identity] = _participant;
            return (_participant, node);
        }

        private void Subscribe(RemoteParticipant participant, JsonNode track)
        {
            var _sid = (string)track["sid"];
            IRemoteTrack _track = (string)track["kind"] == "video"
                ? new RemoteVideoTrack(_sid)
                : new RemoteAudioTrack(_sid, (string)track["name"]);
            var _publication = new RemoteTrackPublication(_track);
            participant.Publications[_sid] = _publication;
            this.TrackSubscribed?.Invoke(_track, _publication, participant);
        }

        private void Unsubscribe(RemoteParticipant participant, string sid)
        {
            if (participant.Publications.Remove(sid, out var _publication))
                this.TrackUnsubscribed?.Invoke(_publication.Track, _publication, participant);
        }

        private static VideoRotation Rotation(int degrees) => degrees switch
        {
            90 => VideoRotation._90,
            180 => VideoRotation._180,
            270 => VideoRotation._270,
            _ => VideoRotation._0,
        };

        #endregion
    }
}
