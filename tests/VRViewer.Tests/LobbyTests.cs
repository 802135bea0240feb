/*
 * Runs the whole Player through PlayerRun against a media server on a free loopback port, and
 * checks the lobby by reading the text dump of the screen. Each test writes offline or online
 * connection data into the saved data, then enters from the title. From there it drives headsets
 * on the server (join, video, audio, leave) and the viewer (click, drag, select). It waits with
 * Until or UntilShown for the dump to change. Names pulls user names out of the dump in screen
 * order, and Resolve reaches services in the WorkSubScene container.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using Backend;
using LiveKitServer;
using Player;
using Telbenix.Client;
using Telbenix.Core;
using Telbenix.Root;
using UnityEngine;
using VContainer;
using Xunit;

namespace VRViewer.Tests
{
    /// <summary>The lobby as the Player runs it, against the media server stand-in on a free loopback port.</summary>
    [Collection("Engine")]
    public sealed class LobbyTests : IDisposable
    {
        const string KEY = "devkey", SECRET = "devsecret", ROOM = "ABC123";
        /// <summary>
        /// Path of a user tile. When there are several, each carries #1, #2 and so on after it in
        /// screen order; a lone tile carries no suffix.
        /// </summary>
        const string TILE = "Lobby/MultiView/UserScrollRect/Content/UserItem(Clone)";
        const string SINGLE = "Lobby/SingleView";
        const string FULL = "Lobby/FullView/Root";
        /// <summary>
        /// These follow a tile path in the dump for its video image and its aspect fitter. The two
        /// select prefixes take a dropdown index appended.
        /// </summary>
        const string RAW = "/SubscribedUserScreenRawImg: image ", FIT = "/SubscribedUserScreenAspectRatioFitter: aspect ";
        const string SPLIT = "select Lobby/TopMenuView/SplitScreenTypeDropdown ", SORT = "select Lobby/TopMenuView/SortingTypeDropdown ";
        const string CONNECTED = "Toast/MessageText: \"Connected to the media server.\"";
        MediaServer _server;

        /// <summary>
        /// Port 0 lets the system pick a free port. A port the Player could not save is thrown
        /// away, and the server is restarted until it gets one that fits.
        /// </summary>
        public LobbyTests()
        {
            // A saved port is at most 60000.
            do
            {
                _server?.Dispose();
                (_server = new MediaServer(0, KEY, SECRET, TextWriter.Null)).Start();
            } while (_server.Port > 60000);
        }

        public void Dispose()
        {
            _server.Dispose();
            // Clears the static backend address that the online tests set, so it does not carry
            // into later tests.
            PlayerRun.BackendAddress = null;
        }

        /// <summary>
        /// Looks up the SceneScope on the object named WorkSubScene on every call and resolves the
        /// service from its container.
        /// </summary>
        static T Resolve<T>() => EngineLoop.AllObjects.First(o => o.name == "WorkSubScene").GetComponent<SceneScope>().Container.Resolve<T>();

        /// <summary>
        /// Matches every user name text under the given list path, with or without a #n suffix, and
        /// returns the quoted names in dump order.
        /// </summary>
        static string[] Names(PlayerRun run, string list = TILE) =>
            Regex.Matches(run.Screen, Regex.Escape(list) + @"(#\d+)?/UserNameText: ""(.*)""").Select(m => m.Groups[2].Value).ToArray();

        /// <summary>Saves offline info for this server at the title, as the server options would, and enters.</summary>
        PlayerRun Enter(string dataPath = null, string secret = SECRET, Action<SavedData> change = null)
        {
            // A previous run's DataPath may be passed in, so a second run sees what the first one
            // saved.
            var run = new PlayerRun(dataPath, new VRViewerConfig { apiKey = KEY, apiSecret = secret });
            run.UntilShown("Title/EnterBtn: button");
            var repository = Resolve<IRootSavedDataRepository>();
            var data = repository.GetSavedData();
            // The changes go through the repository and SaveSavedData before the click, so
            // entering uses this server and room.
            data.connectionMode = ConnectionMode.OFFLINE;
            data.offlineInfo = new OfflineInfo { serverIp = "127.0.0.1", serverPort = _server.Port, classCode = ROOM };
            // The hook runs after the offline values are set, so a test can switch to online mode
            // or turn on autoEnter on top of them.
            change?.Invoke(data);
            repository.SaveSavedData();
            run.Do("click Title/EnterBtn");
            return run;
        }

        /// <summary>Enters; then Charlie and Alice (quest) and Bob (pico) join with video.</summary>
        PlayerRun EnterWithHeadsets()
        {
            var run = Enter();
            run.UntilShown(CONNECTED);
            // Rotations 0, 90 and 270 across two device kinds cover each uv rect and aspect mode
            // the tile checks use.
            foreach (var (id, name, device, w, h, rotation) in new[] { ("q1", "Charlie", "quest", 1920, 1080, 0), ("q2", "Alice", "quest", 1440, 1600, 90), ("p1", "Bob", "pico", 1280, 720, 270) })
            {
                _server.Join(id, name, device);
                _server.Video(id, w, h, rotation);
            }
            // The three tiles are ready once three video images appear in the dump.
            run.Until(() => Regex.Matches(run.Screen, "RawImg: image").Count == 3, what: "three videos");
            return run;
        }

        [Fact]
        public void OfflineEntryJoinsTheRoomAndTilesEachHeadsetsVideo()
        {
            using var run = EnterWithHeadsets();
            // Four members: the three headsets plus this viewer.
            Assert.Equal(4, _server.Members(ROOM).Count);
            Assert.Equal(new[] { "Charlie", "Alice", "Bob" }, Names(run));
            // Aspects are width over height rounded to three places, e.g. 1920/1080 = 1.778 and
            // 1440/1600 = 0.9. The rotation picks the uv rect, and the device kind picks
            // HeightControlsWidth or WidthControlsHeight.
            foreach (var (n, image, aspect) in new[] { (1, "1920x1080 uv (0, 1, 1, -1)", "1.778 HeightControlsWidth"),
                                                         (2, "1440x1600 uv (0, 0, 1, 1)", "0.9 HeightControlsWidth"),
                                                         (3, "1280x720 uv (1, 1, -1, -1)", "1.778 WidthControlsHeight") })
            {
                Assert.Contains($"{TILE}#{n}{RAW}{image}", run.Screen);
                Assert.Contains($"{TILE}#{n}{FIT}{aspect}", run.Screen);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AFailedJoinGoesBackToTheTitleWithAutoEnterOff(bool serverStopped)
        {
            // Either no server is listening, or the token is signed with the wrong secret. Both
            // cases must end the same way.
            if (serverStopped) _server.Dispose();
            using var run = Enter(secret: serverStopped ? SECRET : "wrong", change: data => data.autoEnter = true);
            // Requiring the success toast to be absent as well rules out a run that reported a
            // connection.
            run.Until(() => !run.Screen.Contains(CONNECTED) && run.Screen.Contains("Toast/MessageText: \"Failed to connect to the media server.\""));
            Assert.Contains("Title/AutoEnterToggle: toggle [ ]", run.Screen);
            Assert.DoesNotContain("[Lobby]", run.Screen);
            // The failure turns autoEnter off in the saved data, not only in the title toggle.
            Assert.False(Resolve<IRootSavedDataRepository>().GetSavedData().autoEnter);
        }

        [Fact]
        public void OnlineEntryJoinsTheRoomTheClassCodeNames()
        {
            // The backend maps class code XYZ789 to the media server's loopback address and port.
            using var backend = new BackendServer(0, new Dictionary<string, (string, int)> { ["XYZ789"] = ("127.0.0.1", _server.Port) },
                                                  Directory.CreateTempSubdirectory("backend").FullName, TextWriter.Null);
            backend.Start();
            PlayerRun.BackendAddress = backend.BaseAddress.ToString();
            // Online mode keeps the offline info Enter wrote. The checks below therefore show the
            // room came from the backend lookup, not from ROOM.
            using var run = Enter(change: data => (data.connectionMode, data.onlineInfo.classCode) = (ConnectionMode.ONLINE, "XYZ789"));
            run.UntilShown(CONNECTED);
            Assert.Single(_server.Members("XYZ789"));
            Assert.Empty(_server.Members(ROOM));
        }

        [Fact]
        public void SortingAndSplitTypesApplyAndAreSaved()
        {
            const string SINGLE_LIST = SINGLE + "/Users/UserScrollRect/Content/UserItem(Clone)";
            string dataPath;
            using (var run = EnterWithHeadsets())
            {
                dataPath = run.DataPath;
                // Sort index 1 orders by name, and the late joiner is placed accordingly. Index 0
                // keeps join order, so it goes to the end there.
                run.Do(SORT + 1);
                Assert.Equal(new[] { "Alice", "Bob", "Charlie" }, Names(run));
                _server.Join("q3", "Aaron", "quest");
                run.Until(() => Names(run).Length == 4);
                Assert.Equal(new[] { "Aaron", "Alice", "Bob", "Charlie" }, Names(run));
                run.Do(SORT + 0);
                Assert.Equal(new[] { "Charlie", "Alice", "Bob", "Aaron" }, Names(run));

                // Split indices 6 and 1 give 8- and 2-column grids. Index 0 switches to the single
                // view, which empties the multi view list and fills its own list in the current
                // sort.
                run.Do(SPLIT + 6);
                Assert.Contains("Content: grid 8 columns", run.Screen);
                run.Do(SPLIT + 1);
                Assert.Contains("Content: grid 2 columns", run.Screen);
                run.Do(SPLIT + 0);
                Assert.Empty(Names(run));
                Assert.Equal(new[] { "Charlie", "Alice", "Bob", "Aaron" }, Names(run, SINGLE_LIST));
                run.Do(SORT + 1);
                Assert.Equal(new[] { "Aaron", "Alice", "Bob", "Charlie" }, Names(run, SINGLE_LIST));
            }
            // A second run on the same data directory must restore split 0 and sort 1, and
            // therefore show the single view's divider.
            using (var run = Enter(dataPath))
            {
                run.UntilShown(CONNECTED);
                Assert.Contains("SplitScreenTypeDropdown: dropdown 0:", run.Screen);
                Assert.Contains("SortingTypeDropdown: dropdown 1:", run.Screen);
                Assert.Contains($"{SINGLE}/Divider", run.Screen);
            }
        }

        [Fact]
        public void ClickSelectsAndCollectViewShowsOnlyTheSelected()
        {
            using var run = EnterWithHeadsets();
            // Selecting tile #2 shows its selected image. The collect view toggle narrows the list
            // to selected users, and toggling back keeps the selection.
            run.Do($"click {TILE}#2");
            run.UntilShown($"{TILE}#2/SelectedImg: image");
            run.Do("click Lobby/TopMenuView/CollectViewToggle");
            Assert.Equal(new[] { "Alice" }, Names(run));
            run.Do("click Lobby/TopMenuView/CollectViewToggle");
            Assert.Equal(new[] { "Charlie", "Alice", "Bob" }, Names(run));
            Assert.Contains($"{TILE}#2/SelectedImg: image", run.Screen);
        }

        [Fact]
        public void FullViewOpensOnDoubleClickAndClosesOnReturnDoubleClickOrLeave()
        {
            using var run = EnterWithHeadsets();
            // Each way of closing is awaited the same way: the full view's root leaving the dump.
            void Closed() => run.Until(() => !run.Screen.Contains(FULL), what: "the full view to close");
            run.Do($"doubleclick {TILE}#1");
            run.UntilShown($"{FULL}/UserScreenRawImage: image 1920x1080 uv (0, 1, 1, -1)");
            Assert.Contains($"{FULL}/UserScreenAspectRatioFitter: aspect 1.778 FitInParent", run.Screen);
            Assert.DoesNotContain($"{FULL}/UnpublishedImg", run.Screen);
            run.Do($"click {FULL}/ReturnBtn");
            Closed();
            run.Do($"doubleclick {TILE}#3");
            // Tile #3 is the headset joined with device pico. Its full view uses EnvelopeParent
            // where tile #1 used FitInParent.
            run.UntilShown($"{FULL}/UserScreenAspectRatioFitter: aspect 1.778 EnvelopeParent");
            run.Do("doubleclick Lobby/FullView");
            Closed();
            run.Do($"doubleclick {TILE}#3");
            run.UntilShown($"{FULL}/ReturnBtn");
            // When the user shown in the full view leaves, the view closes and the user's tile
            // goes too.
            _server.Leave("p1");
            Closed();
            Assert.Equal(new[] { "Charlie", "Alice" }, Names(run));
        }

        [Fact]
        public void HeadsetsLeaveRejoinUnpublishAndAreHeardOneAtATime()
        {
            using var run = EnterWithHeadsets();
            // A rejoining user is added at the end as tile #3 and shows the unpublished image
            // until video arrives. Stopping p1's video then marks its tile, now #2.
            _server.Leave("q2");
            run.Until(() => Names(run).SequenceEqual(new[] { "Charlie", "Bob" }));
            _server.Join("q2", "Alice", "quest");
            run.Until(() => Names(run).Length == 3);
            Assert.Contains($"{TILE}#3/UnpublishedImg: image", run.Screen);
            _server.Unvideo("p1");
            run.UntilShown($"{TILE}#2/UnpublishedImg: image");

            // Each remote microphone starts muted. Clicking VoiceOffBtn on the selected first tile
            // unmutes only that microphone; its VoiceOnBtn mutes it again.
            _server.Audio("q1");
            _server.Audio("p1");
            run.UntilShown("audio_q1_microphone: audio (muted)");
            run.UntilShown("audio_p1_microphone: audio (muted)");
            run.Do($"click {TILE}#1");
            run.UntilShown($"{TILE}#1/VoiceOffBtn: button");
            run.Do($"click {TILE}#1/VoiceOffBtn");
            Assert.DoesNotContain("audio_q1_microphone: audio (muted)", run.Screen);
            Assert.Contains("audio_p1_microphone: audio (muted)", run.Screen);
            run.Do($"click {TILE}#1/VoiceOnBtn");
            Assert.Contains("audio_q1_microphone: audio (muted)", run.Screen);
        }

        [Fact]
        public void SingleViewEnlargesTheSelectedUserAndTheDividerStaysWithin20To80Percent()
        {
            using var run = EnterWithHeadsets();
            run.Do(SPLIT + 0);
            run.Do($"click {SINGLE}/Users/UserScrollRect/Content/UserItem(Clone)#2");
            run.UntilShown($"{SINGLE}/SelectedUser/SelectedUserScreenRawImage: image 1440x1600 uv (0, 0, 1, 1)");
            Assert.Contains($"{SINGLE}/SelectedUser/SelectedUserScreenAspectRatioFitter: aspect 0.9 HeightControlsWidth", run.Screen);
            // The divider works against a width of 1920. Dragging to 100 stops at 20% (384),
            // dragging to 1900 stops at 80% (1536), and 1000 stays at 1000/1920, about 52%.
            foreach (var (x, at) in new[] { (100, "384 of 1920 (20%)"), (1900, "1536 of 1920 (80%)"), (1000, "1000 of 1920 (52%)") })
            {
                run.Do($"drag {SINGLE}/Divider {x} 500");
                // Lets frames run before the dump is read, so it shows the divider's new position.
                run.Frames(0.1f);
                Assert.Contains($"{SINGLE}/Divider: divider at {at}", run.Screen);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LoggingOutDuringTheLookupOrTheJoinIsNoFailure(bool online)
        {
            // Accepts connections and never answers: the online lookup or the offline join stays pending.
            using var silent = new TcpListener(IPAddress.Loopback, 0);
            // Nothing calls Accept, so connections wait in the listener's backlog with no reply.
            silent.Start();
            var port = ((IPEndPoint)silent.LocalEndpoint).Port;
            // Online, the backend lookup goes to the silent port; offline, the media server join
            // does.
            if (online) PlayerRun.BackendAddress = $"http://127.0.0.1:{port}/";
            using var run = Enter(change: data =>
            {
                data.autoEnter = true;
                if (online) (data.connectionMode, data.onlineInfo.classCode) = (ConnectionMode.ONLINE, "XYZ789");
                else data.offlineInfo.serverPort = port;
            });
            run.UntilShown("Lobby/TopMenuView/MenuBtn");
            run.Do("click Lobby/TopMenuView/MenuBtn");
            run.UntilShown("QuitOrLogOut/LogOutBtn: button");
            run.Do("click QuitOrLogOut/LogOutBtn");
            run.UntilShown("Title/EnterBtn: button");
            // A further second of frames gives any late failure from the abandoned request time to
            // show a toast.
            run.Frames(1f);
            Assert.DoesNotContain("[Toast]", run.Screen);
            // Unlike a failed join, logging out leaves autoEnter on.
            Assert.True(Resolve<IRootSavedDataRepository>().GetSavedData().autoEnter);
        }

        [Fact]
        public void MenuLogsOutToTheTitleLeavingTheRoomOrQuits()
        {
            using var run = Enter();
            run.UntilShown(CONNECTED);
            foreach (var choice in new[] { "LogOutBtn", "QuitBtn" })
            {
                run.Do("click Lobby/TopMenuView/MenuBtn");
                run.UntilShown("QuitOrLogOut/LogOutBtn: button");
                run.Do($"click QuitOrLogOut/{choice}");
                // Quitting does not return to the title, so the loop ends there and the test waits
                // for EngineLoop to report the quit.
                if (choice == "QuitBtn") break;
                run.UntilShown("Title/EnterBtn: button");
                // Logging out must also take the viewer out of the room on the server.
                run.Until(() => _server.Members(ROOM).Count == 0, what: "the viewer to leave the room");
                Assert.DoesNotContain("[Lobby]", run.Screen);
                run.Do("click Title/EnterBtn");
                run.UntilShown("Lobby/TopMenuView/MenuBtn");
            }
            run.Until(() => EngineLoop.HasQuit, what: "quit");
        }

        [Fact]
        public void WindowsViewersAndHeadsetsAreLeftOut()
        {
            using var run = Enter();
            run.UntilShown(CONNECTED);
            // A second viewer with deviceModel windows joins straight over the server's rtc
            // WebSocket, using a token made the same way.
            var token = new LiveKitTokenGenerator(KEY, SECRET).GenerateToken(ROOM, "viewer-2", "Viewer_2",
                new Dictionary<string, string> { ["deviceModel"] = "windows" }, false, true, TimeSpan.FromHours(1));
            using var secondViewer = new ClientWebSocket();
            secondViewer.ConnectAsync(new Uri($"ws://127.0.0.1:{_server.Port}/rtc?access_token={token}"), default).Wait();
            _server.Join("w1", "Desk", "windows");
            _server.Video("w1", 640, 480, 0);
            _server.Audio("w1");
            _server.Join("q1", "Charlie", "quest");
            // Once the first tile shows, half a second more gives any tile for the windows members
            // time to appear before the list is checked.
            run.Until(() => Names(run).Length > 0);
            run.Frames(0.5f);
            Assert.Equal(new[] { "Charlie" }, Names(run));
            Assert.DoesNotContain("audio_w1", run.Screen);
            // There are four members: both viewers, the windows device and the headset. Only the
            // headset gets a tile, and no audio object exists for w1.
            Assert.Equal(4, _server.Members(ROOM).Count);
        }

        [Fact]
        public void KeepRemoteUsersKeepsALeftTileForTheRejoinUntilTurnedOff()
        {
            using var run = EnterWithHeadsets();
            var service = Resolve<ClientVRViewerLiveKitService>();
            // With keeping on, a leaving user's tile stays, showing the left image, and the same
            // object is reused for the rejoin. Turning keeping off removes tiles of users who are
            // gone.
            service.SetKeepRemoteUsers(true);
            var tile = PlayerConsole.Find($"{TILE}#3");
            _server.Leave("p1");
            run.UntilShown($"{TILE}#3/LeavedImg: image");
            Assert.Contains($"{TILE}#3/UserNameText: \"Bob\"", run.Screen);
            _server.Join("p1", "Bob", "pico");
            run.UntilShown($"{TILE}#3/UnpublishedImg: image");
            Assert.Same(tile, PlayerConsole.Find($"{TILE}#3"));
            _server.Leave("p1");
            run.UntilShown($"{TILE}#3/LeavedImg: image");
            service.SetKeepRemoteUsers(false);
            run.Until(() => Names(run).SequenceEqual(new[] { "Charlie", "Alice" }));
        }

        [Fact]
        public void RotationPicksTheUvRectAndTheDevicePicksTheAspectMode()
        {
            using var run = Enter();
            run.UntilShown(CONNECTED);
            _server.Join("p1", "Bob", "pico");
            _server.Video("p1", 1280, 720, 180);
            // Rotation 180 gives uv (1, 0, -1, 1) and rotation 270 gives (1, 1, -1, -1). The new
            // 720x1280 size gives aspect 720/1280 = 0.563, in the full view and in the tile alike.
            run.UntilShown($"{TILE}{RAW}1280x720 uv (1, 0, -1, 1)");
            run.Do($"doubleclick {TILE}");
            run.UntilShown($"{FULL}/UserScreenRawImage: image 1280x720 uv (1, 0, -1, 1)");
            Assert.Contains($"{FULL}/UserScreenAspectRatioFitter: aspect 1.778 EnvelopeParent", run.Screen);
            _server.Video("p1", 720, 1280, 270);
            run.UntilShown($"{FULL}/UserScreenRawImage: image 720x1280 uv (1, 1, -1, -1)");
            Assert.Contains($"{FULL}/UserScreenAspectRatioFitter: aspect 0.563 EnvelopeParent", run.Screen);
            Assert.Contains($"{TILE}{FIT}0.563 WidthControlsHeight", run.Screen);
        }
    }
}
