/*
 * Connects to a LiveKit room as a subscriber, tracks remote participants as RemoteUser entries in
 * an observable, sortable list, and plays their video and audio tracks. JoinToRoom signs a token
 * with LiveKitTokenGenerator, wires the room events and waits up to ten seconds for the
 * connection. Those handlers then add, rebind, strip or remove entries and attach or detach their
 * streams. Each change is announced through R3 subjects. Participants whose deviceModel attribute
 * is windows are not tracked, and KeepRemoteUsers decides whether departed users stay listed so a
 * reconnect with the same identity is matched again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using LiveKit;
using LiveKit.Proto;
using Newtonsoft.Json;
using ObservableCollections;
using R3;
using Serilog;
using Telbenix.Core;
using Telbenix.Root;
using UnityEngine;
using VContainer;

namespace Telbenix.Client
{
    public sealed class ClientVRViewerLiveKitService : ServiceBase
    {
        private readonly Subject<ConnectionState> _onConnectionStateChanged = new();
        private readonly Subject<(RemoteUser, bool)> _onUserJoined = new(); // value2.. is rejoin?
        private readonly Subject<(RemoteUser, bool)> _onUserLeft = new(); // value2.. is removed?
        private readonly Subject<RemoteUser> _onVideoTrackSubscribed = new();
        /// <summary>
        /// Raised from RemoteUser.OnTextureReceived rather than from a room handler, carrying each
        /// decoded texture with the user it belongs to.
        /// </summary>
        private readonly Subject<(RemoteUser, Texture2D)> _onVideoTrackTextureReceived = new();
        private readonly Subject<RemoteUser> _onVideoTrackUnsubscribed = new();
        private readonly Subject<RemoteUser> _onAudioTrackSubscribed = new();
        private readonly Subject<RemoteUser> _onAudioTrackUnsubscribed = new();

        public Observable<ConnectionState> OnConnectionStateChanged => _onConnectionStateChanged;
        public Observable<(RemoteUser, bool)> OnUserJoined => _onUserJoined;
        public Observable<(RemoteUser, bool)> OnUserLeft => _onUserLeft;
        public Observable<RemoteUser> OnVideoTrackSubscribed => _onVideoTrackSubscribed;
        public Observable<(RemoteUser, Texture2D)> OnVideoTrackTextureReceived => _onVideoTrackTextureReceived;
        public Observable<RemoteUser> OnVideoTrackUnsubscribed => _onVideoTrackUnsubscribed;
        public Observable<RemoteUser> OnAudioTrackSubscribed => _onAudioTrackSubscribed;
        public Observable<RemoteUser> OnAudioTrackUnsubscribed => _onAudioTrackUnsubscribed;

        /// <summary>
        /// Supplies the apiKey and apiSecret that OnInitialized hands to the token generator.
        /// </summary>
        [Inject] private readonly VRViewerConfig _config;

        [Inject] private readonly IRootSavedDataRepository _rootSavedDataRepository = null!;

        /// <summary>
        /// Created in OnInitialized and reset on disposal; JoinToRoom needs it set before it runs.
        /// </summary>
        private LiveKitTokenGenerator _liveKitTokenGenerator = null!;
        /// <summary>
        /// Null before a join, after LeaveFromRoom and after a failed connect.
        /// </summary>
        private Room? _room;

        public Room? Room => _room;

        /// <summary>
        /// Every add path first looks the identity up by Id, so a handler reuses an existing entry
        /// instead of adding a second one for the same identity.
        /// </summary>
        private readonly ObservableList<RemoteUser> _remoteUsers = new();

        public IReadOnlyObservableList<RemoteUser> RemoteUsers => _remoteUsers;

        /// <summary>
        /// Per-participant state: Id and Name copied from the participant, the live participant
        /// reference, and at most one video stream and one audio stream. It can outlive its
        /// participant when KeepRemoteUsers is set, keeping Id and Name after ClearParticipant.
        /// </summary>
        public class RemoteUser : IDisposable
        {
            private readonly ClientVRViewerLiveKitService _service;
            public RemoteUser(ClientVRViewerLiveKitService service) => _service = service;

            /// <summary>
            /// Empties Id as well, so identity lookups for any non-empty identity no longer find
            /// this entry.
            /// </summary>
            public void Dispose()
            {
                DetachVideoTrack();
                DetachAudioTrack();
                ClearParticipant();
                _id = string.Empty;               
            }
            /// <summary>
            /// Stamped when the entry is created, not on rejoin, so entrance-order sorting keeps a
            /// returning user's first position.
            /// </summary>
            public DateTime _joinedAt = DateTime.Now;
            public DateTime JoinedAt => _joinedAt;

            public string _id = string.Empty;
            public string Id => _id;
            public string _name = string.Empty;
            public string Name => _name;
            /// <summary>
            /// False for an entry kept after its participant left.
            /// </summary>
            public bool IsRealJoined => _participant is not null;

            /// <summary>
            /// Returns empty when there is no participant, no attribute map or no such key.
            /// </summary>
            public string GetAttributeValue(string key)
            {
                if (_participant is not null && _participant.Attributes is not null)
                    if (_participant.Attributes.TryGetValue(key, out var _value))
                        return _value;

                return string.Empty;
            }

            private RemoteParticipant? _participant;
            public RemoteParticipant? Participant => _participant;
            /// <summary>
            /// Copies Id and Name on every call, so a rejoin under a new display name updates Name,
            /// although the list is not re-sorted on rejoin.
            /// </summary>
            public void SetParticipant(RemoteParticipant? participant)
            {
                _id = participant.Identity;
                _name = participant.Name;
                _participant = participant;
            }
            public void ClearParticipant() => _participant = null;


            private VideoStream? _videoStream;
            private Coroutine? _videoStreamCoroutine;
            private VideoFrame? _videoFrame;
            public VideoStream? VideoStream => _videoStream;
            public VideoFrame? VideoFrame => _videoFrame;
            /// <summary>
            /// Detaches any earlier stream first, so one user never runs two video streams or
            /// coroutines at once; the stream's Update coroutine runs on the service object.
            /// </summary>
            public void AttachVideoTrack(RemoteVideoTrack? remoteVideoTrack)
            {
                DetachVideoTrack();

                _videoStream = new VideoStream(remoteVideoTrack);
                _videoStream.FrameReceived += OnFrameReceived;
                _videoStream.TextureReceived += OnTextureReceived;

                _videoStream.Start();
                _videoStreamCoroutine = _service.StartCoroutine(_videoStream.Update());
            }
            /// <summary>
            /// Stops the coroutine before stopping and disposing the stream, and clears the last
            /// frame so VideoFrame does not outlive its stream; without a stream it does nothing.
            /// </summary>
            public void DetachVideoTrack()
            {
                if (_videoStream is not null)
                {
                    _videoFrame = null;
                    _service.StopCoroutine(_videoStreamCoroutine);
                    _videoStream.Stop();
                    _videoStream.Dispose();
                    _videoStream = null;
                }
            }


            private AudioSource? _audioSource;
            private AudioStream? _audioStream;
            public AudioSource? AudioSource => _audioSource;
            public AudioStream? AudioStream => _audioStream;
            /// <summary>
            /// Starts true, so every newly attached audio source is silent until
            /// SetAudioMuted(false) is called.
            /// </summary>
            private bool _isAudioMuted = true;
            public bool IsAudioMuted => _isAudioMuted;
            /// <summary>
            /// The flag is stored even when no source exists, and AttachAudioTrack applies it to
            /// the next one.
            /// </summary>
            public void SetAudioMuted(bool muted)
            {
                _isAudioMuted = muted;
                if(_audioSource != null)
                    _audioSource.mute = muted;
            }
            /// <summary>
            /// Replaces any earlier audio, whose stream and GameObject are removed first; the new
            /// GameObject is a child of the service's transform and the AudioStream plays the track
            /// through its AudioSource.
            /// </summary>
            public void AttachAudioTrack(RemoteAudioTrack? remoteAudioTrack)
            {
                DetachAudioTrack();

                // Create an AudioSource
                GameObject _audioSourceObject = new GameObject($"audio_{Participant.Identity}_{remoteAudioTrack.Name}");
                _audioSourceObject.transform.SetParent(_service.transform);
                _audioSource = _audioSourceObject.AddComponent<AudioSource>();

                // Initialize the AudioStream with the AudioSource
                _audioStream = new AudioStream(remoteAudioTrack, _audioSource);
                _audioSource.mute = _isAudioMuted;
            }

            /// <summary>
            /// Disposes the stream before destroying the GameObject holding its AudioSource;
            /// Unity's null check also treats an already destroyed source as absent.
            /// </summary>
            public void DetachAudioTrack()
            {
                _audioStream?.Dispose();
                _audioStream = null;

                if (_audioSource != null)
                {
                    UnityEngine.Object.Destroy(_audioSource.gameObject);
                    _audioSource = null;
                }
            }



            /// <summary>
            /// Keeps only the latest frame, overwriting earlier ones.
            /// </summary>
            private void OnFrameReceived(VideoFrame _frame)
            {
                _videoFrame = _frame;
            }

            /// <summary>
            /// Tags the texture with this user so subscribers of the service's subject know whose
            /// video it is.
            /// </summary>
            private void OnTextureReceived(Texture2D _texture)
            {
                _service._onVideoTrackTextureReceived.OnNext((this, _texture));
            }

        }

        /// <summary>
        /// Decides what ParticipantDisconnected does: true keeps the entry with its identity and
        /// name, false disposes and removes it.
        /// </summary>
        private bool _keepRemoteUsers = false;        
        public bool KeepRemoteUsers => _keepRemoteUsers;
        /// <summary>
        /// Turning the flag off also purges entries whose participant already left, raising
        /// OnUserLeft with true before each is disposed; turning it on changes nothing at once.
        /// </summary>
        public void SetKeepRemoteUsers(bool keepRemoteUsers)
        {
            _keepRemoteUsers = keepRemoteUsers;

            // remove remote-users without joins...?
            if (!keepRemoteUsers)
            {
                // Iterates a copy because entries are removed from the list inside the loop.
                foreach (var _remoteUser in _remoteUsers.ToList())
                {
                    if (_remoteUser.Participant is null)
                    {
                        _onUserLeft.OnNext((_remoteUser, true));
                        _remoteUser.Dispose();
                        _remoteUsers.Remove(_remoteUser);
                    }
                }
            }
        }
        /// <summary>
        /// Creates a new room, attaches its handlers, connects with a subscribe-only token and
        /// reports through onResult: true on success, false on a connect error or timeout, nothing
        /// on cancellation. Failures are caught and logged here instead of thrown to the caller.
        /// </summary>
        public async UniTask JoinToRoom(string serverIp, int serverPort, string roomName, string userId, string name, Dictionary<string, string> attributes, Action<bool> onResult, CancellationToken cancellationToken = default)
        {
            // Cancels the wait when either the service's run token or the caller's token is
            // cancelled; disposed when the method returns.
            using var _linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(_runCTS.Token, cancellationToken);

            try
            {
                // Handlers are attached before Connect below, so participants and tracks reported
                // while connecting are already handled.
                _room = new Room();

                _room.ConnectionStateChanged += (ConnectionState _connectionState) =>
                {
                    Log.Information($"livekit server : Connection state changed: {_connectionState}");
                    _onConnectionStateChanged.OnNext(_connectionState);
                };

                // Adds and sorts a new entry for an unknown identity, or rebinds an entry kept
                // after leaving and raises OnUserJoined with rejoin true; the local participant
                // and windows devices are skipped.
                _room.ParticipantConnected += (Participant _participant) =>
                {
                    if (_participant is not RemoteParticipant _remoteParticipant) // exclude local-user
                        return;

                    // check the device-model
                    var _value = string.Empty;
                    // A missing deviceModel leaves _value null, which does not equal windows, so
                    // such participants are tracked.
                    _remoteParticipant.Attributes.TryGetValue("deviceModel", out _value);
                    if (string.Equals(_value, "windows", StringComparison.OrdinalIgnoreCase))
                        return;


                    var _remoteUser = _remoteUsers.FirstOrDefault(_remoteUser => string.Equals(_remoteUser.Id, _participant.Identity));
                    if (_remoteUser is null)
                    {
                        _remoteUser = new RemoteUser(this);
                        _remoteUser.SetParticipant(_remoteParticipant);
                        _remoteUsers.Add(_remoteUser);
                        SortRemoteUsers();
                        _onUserJoined.OnNext((_remoteUser, false));
                    }
                    else
                    {
                        _remoteUser.SetParticipant(_remoteParticipant);
                        _onUserJoined.OnNext((_remoteUser, true));
                    }
                   
                };

                // Identities that were never tracked are ignored.
                _room.ParticipantDisconnected += (Participant _participant) =>
                {
                    if (_participant is not RemoteParticipant)
                        return;

                    var _remoteUser = _remoteUsers.FirstOrDefault(_remoteUser => string.Equals(_remoteUser.Id, _participant.Identity));
                    if(_remoteUser is not null)
                    {
                        if (!_keepRemoteUsers)
                        {
                            // The removal is announced before Dispose, so subscribers still see
                            // the user's Id and streams.
                            _onUserLeft.OnNext((_remoteUser, true));
                            _remoteUser.Dispose();
                            _remoteUsers.Remove(_remoteUser);
                        }
                        else
                        {
                            // Streams and participant go but Id and Name stay, so
                            // ParticipantConnected can match the same identity later.
                            _onUserLeft.OnNext((_remoteUser, false));
                            _remoteUser.DetachAudioTrack();
                            _remoteUser.DetachVideoTrack();
                            _remoteUser.ClearParticipant();
                        }                      
                    }
                };

                // A track can arrive for an identity not yet listed, so both branches may create
                // the entry here before attaching the track.
                LiveKit.Room.SubscribeDelegate _onTrackSubscribed = (IRemoteTrack _track, RemoteTrackPublication _publication, RemoteParticipant _participant) =>
                {
                    if (_track is RemoteVideoTrack _videoTrack) // video
                    {
                        var _remoteUser = _remoteUsers.FirstOrDefault(_remoteUser => string.Equals(_remoteUser.Id, _participant.Identity));
                        // For video an entry is created only when deviceModel is present and not
                        // windows; without the attribute no entry is made and the video is not
                        // attached.
                        if (_remoteUser == null && _participant is not null)
                        {
                            var _value = string.Empty;
                            if (_participant.Attributes.TryGetValue("deviceModel", out _value) == true)
                            {
                                if (string.Equals(_value, "windows", StringComparison.OrdinalIgnoreCase) == false)
                                {
                                    _remoteUser = new RemoteUser(this);
                                    _remoteUser.SetParticipant(_participant);
                                    _remoteUsers.Add(_remoteUser);
                                    SortRemoteUsers();
                                    _onUserJoined.OnNext((_remoteUser, false));
                                }
                            }
                        }

                        if (_remoteUser is not null)
                        {
                            _remoteUser.AttachVideoTrack(_videoTrack);
                            _onVideoTrackSubscribed.OnNext(_remoteUser);
                        }        
                        return;
                    }

                    if (_track is RemoteAudioTrack _audioTrack) // audio
                    {
                        var _remoteUser = _remoteUsers.FirstOrDefault(_remoteUser => string.Equals(_remoteUser.Id, _participant.Identity));
                        // windows viewers are left out here too, as on joining and on video
                        if (_remoteUser == null && _participant is not null
                            && !(_participant.Attributes.TryGetValue("deviceModel", out var _value) && string.Equals(_value, "windows", StringComparison.OrdinalIgnoreCase)))
                        {
                            // Reached also when deviceModel is missing, which the video branch
                            // does not allow.
                            _remoteUser = new RemoteUser(this);
                            _remoteUser.SetParticipant(_participant);
                            _remoteUsers.Add(_remoteUser);
                            SortRemoteUsers();
                            _onUserJoined.OnNext((_remoteUser, false));
                        }

                        if (_remoteUser is not null)
                        {
                            // Attaching replaces any audio this user already had.
                            _remoteUser.AttachAudioTrack(_audioTrack);
                            _onAudioTrackSubscribed.OnNext(_remoteUser);
                        }
                        
                        return;
                    }

                };
                _room.TrackSubscribed += _onTrackSubscribed;

                // Each event is raised before the stream is detached, so subscribers can still
                // reach the user's stream while tearing down their view.
                _room.TrackUnsubscribed += (IRemoteTrack _track, RemoteTrackPublication _publication, RemoteParticipant _participant) =>
                {
                    if (_track is RemoteVideoTrack)
                    {
                        var _remoteUser = _remoteUsers.FirstOrDefault(_remoteUser => string.Equals(_remoteUser.Id, _participant.Identity));
                        if (_remoteUser is not null)
                        {
                            _onVideoTrackUnsubscribed.OnNext(_remoteUser);
                            _remoteUser.DetachVideoTrack();
                        }
                            
                    }
                    else if (_track is RemoteAudioTrack)
                    {
                        var _remoteUser = _remoteUsers.FirstOrDefault(_remoteUser => string.Equals(_remoteUser.Id, _participant.Identity));
                        if (_remoteUser is not null)
                        {
                            _onAudioTrackUnsubscribed.OnNext(_remoteUser);
                            _remoteUser.DetachAudioTrack();
                        }                            
                    }
                };
                
                // join the room
                string _url = $"ws://{serverIp}:{serverPort}";
                // Subscribe-only token (canPublish false, canSubscribe true) valid for 24 hours.
                var _token = _liveKitTokenGenerator.GenerateToken(roomName, userId, name, attributes, false, true, TimeSpan.FromHours(24.0d));
                var _connectInstruction = _room.Connect(_url, _token, new RoomOptions());
                // Polls IsDone every Update; the linked token cancels the wait, and after 10
                // seconds Timeout throws, which the catch turns into onResult(false).
                await UniTask.WaitUntil(() => _connectInstruction.IsDone, PlayerLoopTiming.Update, _linkedCTS.Token).Timeout(TimeSpan.FromSeconds(10.0d));

                if (_connectInstruction.IsError)
                {
                    // The room is disconnected and cleared before throwing, so the catch below
                    // handles a failed connect the same way as a timeout.
                    _room.Disconnect();
                    _room = null;
                    throw new Exception($"failed to join room.\n[Room Name: {roomName}][UserId: {userId}]" + $"[Server: {_url}]\n");
                }
                
                onResult?.Invoke(true);
            }
            catch (Exception _ex)
            {
                Debug.LogError($"failed to join to room.\n" + $"[Exception: {_ex}]");
                // Also disposes entries added by handlers while connecting and disconnects any
                // room still set.
                LeaveFromRoom();
                // A cancelled join (the lobby hidden) is no failure to report.
                if (_ex is not OperationCanceledException)
                    onResult?.Invoke(false);
            }
        }

        /// <summary>
        /// Disconnects and drops the room, then disposes and clears all entries without raising
        /// OnUserLeft; with no room set it only clears the list.
        /// </summary>
        public void LeaveFromRoom()
        {
            _room?.Disconnect();
            _room = null;

            _remoteUsers.ForEach(_remoteUser =>
            {
                _remoteUser.Dispose();
            });
            _remoteUsers.Clear();
        }

        /// <summary>
        /// Reads the sorting choice from saved data on each call: entrance order compares JoinedAt,
        /// NAME_ASC compares Name with culture-sensitive string.CompareTo, and any other value
        /// leaves the order as is. It runs only when an entry is added.
        /// </summary>
        private void SortRemoteUsers()
        {
            if (_rootSavedDataRepository.GetSavedData().displayInfo.sortingType == SortingType.IN_ENTRANCE_ORDER)
            {
                _remoteUsers.Sort(Comparer<RemoteUser>.Create((_remoteUser1, _remoteUser2) => _remoteUser1._joinedAt.CompareTo(_remoteUser2._joinedAt)));               
            }
            else if (_rootSavedDataRepository.GetSavedData().displayInfo.sortingType == SortingType.NAME_ASC)
            {
                _remoteUsers.Sort(Comparer<RemoteUser>.Create((_remoteUser1, _remoteUser2) => _remoteUser1._name.CompareTo(_remoteUser2._name)));
            }
        }

        /// <summary>
        /// On disposal the registered callback leaves the room, which disposes every entry, then
        /// drops the generator.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            AddToFirstDisposable(Disposable.Create(() =>
            {
                LeaveFromRoom();
                _liveKitTokenGenerator = null!;
            }));

            _liveKitTokenGenerator = new LiveKitTokenGenerator(_config.apiKey, _config.apiSecret);
        }
    }


    /// <summary>
    /// Builds HS256-signed JWT access tokens from an API key and secret and keeps no other state,
    /// so one instance serves any number of tokens.
    /// </summary>
    public class LiveKitTokenGenerator
    {
        private readonly string _apiKey;
        private readonly string _apiSecret;

        public LiveKitTokenGenerator(string apiKey, string apiSecret)
        {
            _apiKey = apiKey;
            _apiSecret = apiSecret;
        }

        /// <summary>
        /// iat and nbf are both the current Unix time, so the token is valid at once; exp is added
        /// only when an expiration is passed, e.g. iat 1,000,000 with 24 hours gives exp 1,086,400.
        /// </summary>
        public string GenerateToken(string roomName, string identity, string name, Dictionary<string, string> attributes,
            bool canPublish = true, bool canSubscribe = true, TimeSpan? expiration = null)
        {
            var _header = new Dictionary<string, object>
            {
                { "alg", "HS256" },
                { "typ", "JWT" }
            };

            var issuedAtValue = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var expireValue = expiration.HasValue
                ? DateTimeOffset.UtcNow.Add(expiration.Value).ToUnixTimeSeconds()
                : DateTimeOffset.UtcNow.Add(TimeSpan.FromHours(12)).ToUnixTimeSeconds();

            // attributes is serialized as a nested JSON object.
            var _payload = new Dictionary<string, object>
            {
                { "iss", _apiKey },
                { "sub", identity },
                { "name", name },
                { "attributes", attributes },
                { "iat", issuedAtValue },
                { "nbf", issuedAtValue }
            };

            // Limits the token to joining roomName with the given publish and subscribe rights.
            _payload.Add("video", new Dictionary<string, object>
            {
                { "room", roomName },
                { "roomJoin", true },
                { "canPublish", canPublish },
                { "canSubscribe", canSubscribe }
            });

            // 만료일 처리
            if (expiration.HasValue)
                _payload.Add("exp", expireValue);

            return CreateJWT(_header, _payload, _apiSecret);
        }

        /// <summary>
        /// Signs the Base64url header and payload joined by a dot, then appends the signature as
        /// the third dot-separated part.
        /// </summary>
        private string CreateJWT(Dictionary<string, object> header, Dictionary<string, object> payload, string secret)
        {
            var _headerJson = JsonConvert.SerializeObject(header);
            var _payloadJson = JsonConvert.SerializeObject(payload);

            var _headerEncoded = Base64UrlEncode(System.Text.Encoding.UTF8.GetBytes(_headerJson));
            var _payloadEncoded = Base64UrlEncode(System.Text.Encoding.UTF8.GetBytes(_payloadJson));

            var _signature = CreateSignature(_headerEncoded + "." + _payloadEncoded, secret);

            return _headerEncoded + "." + _payloadEncoded + "." + _signature;
        }

        /// <summary>
        /// Keyed with the UTF-8 bytes of the secret; the 32-byte hash becomes 44 Base64 characters
        /// with one '=', so 43 after trimming.
        /// </summary>
        private string CreateSignature(string data, string secret)
        {
            using var hmac = new System.Security.Cryptography.HMACSHA256(System.Text.Encoding.UTF8.GetBytes(secret));
            var hash = hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(data));
            return Base64UrlEncode(hash);
        }

        /// <summary>
        /// Turns standard Base64 into the URL-safe form without padding: bytes FB FF give +/8=,
        /// which becomes -_8.
        /// </summary>
        private string Base64UrlEncode(byte[] input)
        {
            return Convert.ToBase64String(input)
                .Replace('+', '-')
                .Replace('/', '_')
                .TrimEnd('=');
        }

    }
}
