/*
 * Runs the whole Player against BackendServer instances on free loopback ports and checks what
 * reaches the screen and the backends' shared log. The constructor writes a version list into the
 * test's own temporary folder and starts one backend with a table of class codes. Serve can start
 * more backends, and each start points PlayerRun's static backend and version-check URLs at the
 * newest one. A later run that reuses an earlier run's DataPath sees what that run saved, and the
 * tests use this to check saving. Dispose clears the static URLs, stops every backend and deletes
 * the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Backend;
using UnityEngine;
using Xunit;

namespace VRViewer.Tests
{
    /// <summary>
    /// The version check, class code registration, online server options and the online lobby, as the Player runs
    /// them against the backend stand-in on a free loopback port.
    /// </summary>
    [Collection("Engine")]
    public sealed class BackendFlowTests : IDisposable
    {
        /// <summary>
        /// Screen lines read as a path, a colon and what the element shows; an open panel appears
        /// as its name in brackets, which is what the [MessageBox], [Toast] and [CircleProgress]
        /// checks look for.
        /// </summary>
        const string TITLE = "Title/EnterBtn: button";
        const string ONLINE = "ServerOption/OnlinePanel";
        const string REGISTER = "RegisterClassCode";
        const string NEWEST = "2.0.0"; // no newer version on the list, so no message box over the title

        /// <summary>
        /// The backends serve files from this folder, so deleting the version list from it gives a
        /// missing file; each test gets its own folder.
        /// </summary>
        readonly string _folder = Directory.CreateTempSubdirectory("backend").FullName;
        readonly StringWriter _text = new();
        readonly TextWriter _log;
        /// <summary>
        /// Every backend started so far, in start order; index 0 is the constructor's, and Dispose
        /// stops them all.
        /// </summary>
        readonly List<BackendServer> _servers = new();

        public BackendFlowTests()
        {
            // The backends write through this synchronized wrapper, and Log reads the StringWriter
            // behind it under the same lock.
            _log = TextWriter.Synchronized(_text);
            // 1.10.0 is the only entry above 1.2.0 when each part compares as a number; as text it
            // would sort below 1.2.0. It is also the only entry with a file name and URL.
            File.WriteAllText(Path.Combine(_folder, "vr_viewer_config.json"),
                "{\"versions\": [{\"version\": \"1.1.0\"}, {\"version\": \"1.10.0\", \"fileName\": \"viewer_1.10.0.zip\", \"url\": \"http://127.0.0.1/viewer_1.10.0.zip\"}, {\"version\": \"1.2.0\"}]}");
            // ABC123 has six characters and ABCDE five; the host and port are only handed back as
            // answers and checked on screen.
            Serve(new() { ["ABC123"] = ("127.0.0.1", 7880), ["ABCDE"] = ("127.0.0.1", 7881) });
        }

        /// <summary>Starts a backend with the given table and points the runs that follow at it.</summary>
        void Serve(Dictionary<string, (string host, int port)> classes)
        {
            // Port 0 asks for a free port, and BaseAddress carries the one chosen, so both URLs
            // below are built from it.
            var server = new BackendServer(0, classes, _folder, _log);
            server.Start();
            _servers.Add(server);
            // A later Serve overwrites both statics, so later runs reach only the newest backend;
            // the older ones keep running until Dispose.
            PlayerRun.BackendAddress = server.BaseAddress.ToString();
            PlayerRun.VersionCheckUrl = new Uri(server.BaseAddress, "vr_viewer_config.json").ToString();
        }

        /// <summary>What the backends answered so far (a synchronized writer locks itself while writing).</summary>
        string Log { get { lock (_log) return _text.ToString(); } }

        public void Dispose()
        {
            // These statics are shared by every test in the Engine collection, so they are cleared
            // before the next test class sets them.
            PlayerRun.BackendAddress = PlayerRun.VersionCheckUrl = null;
            _servers.ForEach(s => s.Dispose());
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void NewerVersionOffersDownloadWhichStartsThePatcherWithTheEntryAndQuits()
        {
            // The first run cancels the offer: the message box must close and the Player must not
            // quit.
            using (var run = new PlayerRun(version: "1.2.0"))
            {
                run.UntilShown("MessageBox/MessageText: \"A new version is available. Download it now?\"");
                Assert.Contains("MessageBox/TwoButtonInfo/CancelBtnText: \"Cancel\"", run.Screen);
                Assert.Contains("MessageBox/TwoButtonInfo/ActionBtnText: \"Download\"", run.Screen);
                run.Do("click MessageBox/TwoButtonInfo/CancelBtn");
                run.Until(() => !run.Screen.Contains("[MessageBox]"), what: "the message box to close");
                Assert.False(EngineLoop.HasQuit);
            }

            // The title starts ../cl_mirror_vr_patcher.exe from the working directory: a folder of the test's own.
            var installed = Directory.CreateTempSubdirectory("install").FullName;
            // The test build's patcher files are copied in, and the Player's working directory is
            // a subfolder, so ../ resolves to the folder holding them.
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "patcher")))
                File.Copy(file, Path.Combine(installed, Path.GetFileName(file)));
            var player = Directory.CreateDirectory(Path.Combine(installed, "player")).FullName;
            var entry = Path.Combine(installed, "patcher_entry.json");
            // The working directory belongs to the whole process, so the finally block restores it
            // even when an assert fails.
            var workingDirectory = Directory.GetCurrentDirectory();
            try
            {
                Directory.SetCurrentDirectory(player);
                using var run = new PlayerRun(version: "1.2.0");
                run.UntilShown("MessageBox/TwoButtonInfo/ActionBtn");
                run.Do("click MessageBox/TwoButtonInfo/ActionBtn");
                run.Until(() => EngineLoop.HasQuit, what: "the Player to quit");

                var clock = Stopwatch.StartNew();
                while (!File.Exists(entry) && clock.Elapsed < TimeSpan.FromSeconds(30)) Thread.Sleep(50);
                var written = File.ReadAllText(entry);
                // The entry must describe 1.10.0, the newer version, with the URL and file name
                // given in the list.
                Assert.Contains("\"version\": \"1.10.0\"", written);
                Assert.Contains("\"url\": \"http://127.0.0.1/viewer_1.10.0.zip\"", written);
                Assert.Contains("\"fileName\": \"viewer_1.10.0.zip\"", written);
            }
            finally
            {
                Directory.SetCurrentDirectory(workingDirectory);
                Directory.Delete(installed, true);
            }
        }

        [Theory]
        [InlineData("1.10.0", "list")]
        [InlineData("2.0.0", "list")]
        [InlineData("1.0.0", "missing")]
        [InlineData("1.0.0", "stopped")]
        [InlineData("1.0.0", "silent")]
        public void NoNewerVersionOrNoAnswerOpensNothingAndTheTitleStaysUsable(string version, string storage)
        {
            // Made for every case but used only for "silent"; the using statement closes it at the
            // end.
            using var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            if (storage == "missing") File.Delete(Path.Combine(_folder, "vr_viewer_config.json"));
            // The version check then finds nothing listening on the constructor's backend port.
            if (storage == "stopped") _servers[0].Dispose();
            // AcceptTcpClient is never called, so connections wait in the listener's queue and no
            // answer ever comes.
            if (storage == "silent") PlayerRun.VersionCheckUrl = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/vr_viewer_config.json";

            using var run = new PlayerRun(version: version);
            // The title showing with no progress panel means the version check has ended,
            // whichever way it ended.
            run.Until(() => run.Screen.Contains(TITLE) && !run.Screen.Contains("[CircleProgress]"), what: "the version check to end");
            // Only these two cases reach a running backend; with "missing" the request is still
            // logged although the file is gone.
            if (storage is "list" or "missing") Assert.Contains("GET /vr_viewer_config.json", Log);
            run.Frames(1f); // the message box would open a few frames after the check ends
            Assert.DoesNotContain("[MessageBox]", run.Screen);
            // The quit panel opening shows that the title still takes clicks after the check.
            run.Do("click Title/QuitBtn");
            run.UntilShown("Quit/QuitBtn");
        }

        [Fact]
        public void RegistrationSavesAKnownCodeAndHandsBackItsServer()
        {
            string dataPath;
            using (var run = new PlayerRun(version: NEWEST))
            {
                // Kept so the second run reads what the first one saved.
                dataPath = run.DataPath;
                OpenRegistration(run);
                Register(run, "ZZZ999");
                // ZZZ999 is not in the table, so the lookup fails with a toast and the
                // registration panel stays open.
                run.UntilShown("Toast/MessageText: \"Failed to register the class code.\"");
                Assert.Contains($"[{REGISTER}]", run.Screen);

                // A code that is typed but closed without registering must save nothing: both
                // option fields stay empty.
                run.Do($"type {REGISTER}/ClassCodeInputField ABC123");
                run.Do($"click {REGISTER}/CloseBtn");
                run.Until(() => !run.Screen.Contains($"[{REGISTER}]"), what: "registration to close");
                Assert.Contains($"{ONLINE}/ServerIpText: \"\"", run.Screen);
                Assert.Contains($"{ONLINE}/ClassCodeText: \"\"", run.Screen);

                run.Do($"click {ONLINE}/ClassCodeEditBtn");
                Register(run, "ABC123");
                ShowsServer(run, "127.0.0.1", "7880", "ABC123");
                // The options are cancelled, not saved, yet the second run still shows ABC123, so
                // registering stored the code by itself.
                run.Do($"click {ONLINE}/CancelBtn");
            }
            using (var run = new PlayerRun(dataPath, version: NEWEST))
            {
                OpenOnlineOptions(run);
                ShowsServer(run, "127.0.0.1", "7880", "ABC123");
            }
        }

        [Fact]
        public void OnlineOptionsSaveOnlyASixCharacterCode()
        {
            string dataPath;
            using (var run = new PlayerRun(version: NEWEST))
            {
                dataPath = run.DataPath;
                OpenRegistration(run);
                // ABCDE is in the table, so registering succeeds and shows port 7881; only Save
                // refuses a code that is not 6 characters.
                Register(run, "ABCDE");
                ShowsServer(run, "127.0.0.1", "7881", "ABCDE");
                run.Do($"click {ONLINE}/SaveBtn");
                run.UntilShown("Toast/MessageText: \"The class code must be 6 characters.\"");
                Assert.Contains("[ServerOption]", run.Screen);

                run.Do($"click {ONLINE}/ClassCodeEditBtn");
                Register(run, "ABC123");
                ShowsServer(run, "127.0.0.1", "7880", "ABC123");
                run.Do($"click {ONLINE}/SaveBtn");
                run.Until(() => !run.Screen.Contains("[ServerOption]"), what: "the options to close");
            }
            using (var run = new PlayerRun(dataPath, version: NEWEST))
            {
                OpenOnlineOptions(run);
                ShowsServer(run, "127.0.0.1", "7880", "ABC123");
            }
            // Both runs used this test's single backend, which answered ABC123 with result_code 1.
            Assert.Contains("POST /cert/app/GetAppAccessInfo {\"class_code\":\"ABC123\"} -> result_code 1", Log);
        }

        [Fact]
        public void LobbyWithAnUnknownCodeGoesBackToTheTitleAndTurnsAutoEnterOff()
        {
            string dataPath;
            using (var run = new PlayerRun(version: NEWEST))
            {
                dataPath = run.DataPath;
                OpenRegistration(run);
                Register(run, "ABC123");
                ShowsServer(run, "127.0.0.1", "7880", "ABC123");
                run.Do($"click {ONLINE}/SaveBtn");
                run.Until(() => !run.Screen.Contains("[ServerOption]"), what: "the options to close");
                // Turns auto enter on; the second run enters the lobby on its own because of this.
                run.Do("click Title/AutoEnterToggle");
            }

            // The new backend has an empty table and now receives the lookups; both backends write
            // to the same log.
            Serve(new()); // the class is gone from the backend
            using (var run = new PlayerRun(dataPath, version: NEWEST))
            {
                run.UntilShown("Toast/MessageText: \"Failed to get the server information for the class code.\"");
                // After the refused lookup the Player shows the title with auto enter switched
                // off.
                run.UntilShown("Title/AutoEnterToggle: toggle [ ]");
            }
            const string REFUSED = "POST /cert/app/GetAppAccessInfo {\"class_code\":\"ABC123\"} -> result_code 2";
            Assert.Contains(REFUSED, Log);
            using (var run = new PlayerRun(dataPath, version: NEWEST))
            {
                run.UntilShown(TITLE);
                run.Frames(1f);
            }
            // Across all three runs exactly one refused lookup was logged, so the third run, given
            // some frames after the title, made no lookup.
            Assert.Single(Log.Split('\n'), line => line.StartsWith(REFUSED)); // the lobby was not entered again
        }

        [Fact]
        public void ClosingTheRegistrationDuringItsLookupIsNoFailure()
        {
            // Accepts connections and never answers, so the lookup stays pending until it is cancelled.
            using var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            using var run = new PlayerRun(version: NEWEST);
            OpenRegistration(run);
            // Set only after OpenRegistration, whose lookup for the empty code has already failed
            // and shown its toast.
            Environment.SetEnvironmentVariable("BACKEND_HOST_ADDRESS", $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/");
            Register(run, "ABC123");
            run.UntilShown("[CircleProgress]");
            run.Frames(0.5f); // the wait panel is up and the lookup is sent
            run.Do($"click {REGISTER}/CloseBtn");
            // No answer ever comes, so the wait panel can only go within this limit of 3 because
            // the close stopped the lookup.
            run.Until(() => !run.Screen.Contains("[CircleProgress]"), 3f, "the registration's wait panel to go");
            run.Frames(1f);
            // A cancelled lookup is not reported as a failure, so no toast follows.
            Assert.DoesNotContain("[Toast]", run.Screen);
        }

        /// <summary>
        /// Waits for the title, opens the options and returns once the online panel's edit button
        /// is shown.
        /// </summary>
        static void OpenOnlineOptions(PlayerRun run)
        {
            run.UntilShown(TITLE);
            run.Do("click Title/OptionBtn");
            run.UntilShown($"{ONLINE}/ClassCodeEditBtn");
        }

        /// <summary>Server options online, the empty code's failed lookup toasted and gone, then the edit button.</summary>
        static void OpenRegistration(PlayerRun run)
        {
            OpenOnlineOptions(run);
            run.UntilShown("[Toast]");
            // Waiting for the toast to go keeps it from satisfying later checks for [Toast].
            run.Until(() => !run.Screen.Contains("[Toast]"), what: "the toast to go");
            run.Do($"click {ONLINE}/ClassCodeEditBtn");
        }

        static void Register(PlayerRun run, string code)
        {
            // The register button is awaited first because the panel opens a few frames after the
            // click that asks for it.
            run.UntilShown($"{REGISTER}/RegisterBtn");
            run.Do($"type {REGISTER}/ClassCodeInputField {code}");
            run.Do($"click {REGISTER}/RegisterBtn");
        }

        static void ShowsServer(PlayerRun run, string ip, string port, string code)
        {
            // Waits until the IP, port and code fields all show the expected values; a successful
            // registration has by then closed its panel, which the next line checks.
            run.Until(() => run.Screen.Contains($"{ONLINE}/ServerIpText: \"{ip}\"") && run.Screen.Contains($"{ONLINE}/ServerPortText: \"{port}\"")
                            && run.Screen.Contains($"{ONLINE}/ClassCodeText: \"{code}\""), what: $"{ip}:{port} for {code}");
            Assert.DoesNotContain($"[{REGISTER}]", run.Screen);
        }

    }
}
