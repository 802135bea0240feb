/*
 * Drives the Player end to end through PlayerRun, which gives the current screen as text, waits
 * with UntilShown and Until, and acts through Do commands such as click and type. Several tests
 * chain runs over one DataPath and dispose each run before starting the next, so the settings one
 * run writes are what the next run starts from. The Engine collection makes xUnit run these tests
 * one at a time, so the runs do not overlap on the static EngineLoop state. OpenOfflineOptions is
 * a shared step that opens the server options from the title on the offline panel. Save is a
 * shared step that clicks SaveBtn and checks the toast that refuses the save.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Telbenix.Client;
using Telbenix.Core;
using UnityEngine;
using Xunit;

namespace VRViewer.Tests
{
    /// <summary>The start, the title and the offline server options, as the Player runs them.</summary>
    [Collection("Engine")]
    public sealed class StartTests
    {
        /// <summary>
        /// The title's enter button as it appears in the screen text, used as the sign that the
        /// title is ready for input.
        /// </summary>
        const string TITLE = "Title/EnterBtn: button";
        /// <summary>
        /// Path prefix of every field and button on the offline panel of the server options.
        /// </summary>
        const string OFFLINE = "ServerOption/OfflinePanel";

        [Fact]
        public void StartShowsTheSplashThenTheTitleAndLogsToAFile()
        {
            string dataPath;
            // The version given here is what the title's VersionText must show, with a V in front.
            using (var run = new PlayerRun(version: "2.3.4"))
            {
                dataPath = run.DataPath;
                run.UntilShown("[Logo]");
                Assert.Contains("[Background]", run.Screen);
                // While the logo shows, the background is already up but the title is not.
                Assert.DoesNotContain(TITLE, run.Screen);
                run.UntilShown("Title/VersionText: \"V2.3.4\"");
                Assert.DoesNotContain("[Logo]", run.Screen);
                // Logged while the run is live, so the check below can find this line in the run's
                // log files.
                Debug.Log("a line of this run");
            }
            // Read only once the run is disposed, and every file under logs is searched, since any
            // of them may hold the line.
            var logs = Directory.GetFiles(Path.Combine(dataPath, "logs")).Select(File.ReadAllText);
            Assert.Contains(logs, text => text.Contains("a line of this run"));
        }

        [Fact]
        public void AutoEnterWithNoServerInfoGoesBackToTheTitleAndTurnsItOff()
        {
            string dataPath;
            using (var run = new PlayerRun())
            {
                dataPath = run.DataPath;
                // On a fresh data path auto-enter starts off, and the click turns it on for the
                // next run on dataPath.
                run.UntilShown("Title/AutoEnterToggle: toggle [ ]");
                run.Do("click Title/AutoEnterToggle");
            }
            // The second run on the same data has auto-enter on but no server information, so it
            // shows the toast and turns the toggle back off.
            using (var run = new PlayerRun(dataPath))
            {
                run.UntilShown("Toast/MessageText: \"The server information is not set up yet.\"");
                run.UntilShown("Title/AutoEnterToggle: toggle [ ]");
                // The toast's own hide runs to its end.
                var toast = EngineLoop.AllObjects.Select(o => o.GetComponent<ClientToastMessageMainSceneViewObject>()).First(t => t != null);
                // The toast is looked up by its component among EngineLoop.AllObjects so that its
                // visual status can be polled until HIDDEN.
                run.Until(() => toast.CurrentVisualStatus.CurrentValue == ViewObjectBase.VisualStatus.HIDDEN, what: "the toast to hide");
            }
            // The third run shows that the off state was stored: after a second of frames no toast
            // has appeared, so auto-enter did not fire.
            using (var run = new PlayerRun(dataPath))
            {
                run.UntilShown("Title/AutoEnterToggle: toggle [ ]");
                run.Frames(1f);
                Assert.DoesNotContain("[Toast]", run.Screen);
            }
        }

        [Fact]
        public void QuitDialogCancelsClosesAndQuits()
        {
            using var run = new PlayerRun();
            run.UntilShown(TITLE);
            // Both ways of dismissing the dialog must close it, and HasQuit stays false after
            // each.
            foreach (var dismiss in new[] { "Quit/CancelBtn", "Quit/CloseBtn" })
            {
                run.Do("click Title/QuitBtn");
                run.UntilShown("[Quit]");
                run.Do($"click {dismiss}");
                run.Until(() => !run.Screen.Contains("[Quit]"), what: dismiss);
                Assert.False(EngineLoop.HasQuit);
            }
            run.Do("click Title/QuitBtn");
            run.UntilShown("[Quit]");
            run.Do("click Quit/QuitBtn");
            // No wait follows the click, so HasQuit must already be true when Do returns.
            Assert.True(EngineLoop.HasQuit);
        }

        [Fact]
        public void EnterWithNoServerInfoOffersTheServerOptions()
        {
            using var run = new PlayerRun();
            run.UntilShown(TITLE);
            // With no server information stored, entering asks first instead of going on.
            run.Do("click Title/EnterBtn");
            run.UntilShown("MessageBox/MessageText: \"The server information is not set up yet.\"");
            Assert.Contains("MessageBox/TwoButtonInfo/CancelBtnText: \"Cancel\"", run.Screen);
            Assert.Contains("MessageBox/TwoButtonInfo/ActionBtnText: \"Set up server\"", run.Screen);
            // The action button swaps the message box for the server options, and the Until below
            // waits for the box to finish closing.
            run.Do("click MessageBox/TwoButtonInfo/ActionBtn");
            run.UntilShown("[ServerOption]");
            run.Until(() => !run.Screen.Contains("[MessageBox]"), what: "the message box to close");
        }

        [Fact]
        public void OfflineOptionsCheckEachFieldInOrderAndKeepAGoodSave()
        {
            // Port 0 lets the OS choose a port, and the listener stays started for the whole test,
            // so that port is taken when Save checks it.
            using var busy = new TcpListener(IPAddress.Any, 0);
            busy.Start();
            var busyPort = ((IPEndPoint)busy.LocalEndpoint).Port;
            string dataPath;
            int goodPort;
            using (var run = new PlayerRun())
            {
                dataPath = run.DataPath;
                OpenOfflineOptions(run);
                // A fresh setup fills the address with the local IP and the port with 7880.
                Assert.Contains($"{OFFLINE}/ServerIpInputField: input \"{ClientNetworkUtility.GetLocalIp()}\"", run.Screen);
                Assert.Contains($"{OFFLINE}/ServerPortInputField: input \"7880\"", run.Screen);

                // Non-digits are dropped as they are typed, so 7a8b leaves 78.
                run.Do($"type {OFFLINE}/ServerPortInputField 7a8b");
                Assert.Contains($"{OFFLINE}/ServerPortInputField: input \"78\"", run.Screen);

                // Typing nothing empties the address field.
                run.Do($"type {OFFLINE}/ServerIpInputField");
                // Each Save below corrects the field that failed last and breaks the next one, so
                // the toasts show the order of the checks: address, port range, port in use, class
                // code.
                Save(run, "The server address is not valid.");
                run.Do($"click {OFFLINE}/GetLocalIpBtn");
                Assert.Contains($"{OFFLINE}/ServerIpInputField: input \"{ClientNetworkUtility.GetLocalIp()}\"", run.Screen);
                run.Do($"type {OFFLINE}/ServerIpInputField 127.0.0.1");
                // 70000 is above 65535, the largest port, so the range check fails before the port
                // is ever tried.
                run.Do($"type {OFFLINE}/ServerPortInputField 70000");
                Save(run, "The port number is not valid.");
                run.Do($"type {OFFLINE}/ServerPortInputField {busyPort}");
                Save(run, "The port is already in use.");
                // Starting and stopping a listener on port 0 yields a port that was free a moment
                // ago, for the save that has to succeed.
                var free = new TcpListener(IPAddress.Any, 0);
                free.Start();
                goodPort = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                run.Do($"type {OFFLINE}/ServerPortInputField {goodPort}");
                // ABC is three characters, short of the six the class code needs.
                run.Do($"type {OFFLINE}/ClassCodeInputField ABC");
                Save(run, "The class code must be 6 characters.");

                run.Do($"type {OFFLINE}/ClassCodeInputField ABC123");
                run.Do($"click {OFFLINE}/SaveBtn");
                run.Until(() => !run.Screen.Contains("[ServerOption]"), what: "the dialog to close");
            }
            // A new run on the same data opens straight on the offline panel, showing the values
            // saved above.
            using (var run = new PlayerRun(dataPath))
            {
                OpenOfflineOptions(run, alreadyOffline: true);
                Assert.Contains($"{OFFLINE}/ServerIpInputField: input \"127.0.0.1\"", run.Screen);
                Assert.Contains($"{OFFLINE}/ServerPortInputField: input \"{goodPort}\"", run.Screen);
                Assert.Contains($"{OFFLINE}/ClassCodeInputField: input \"ABC123\"", run.Screen);
            }
        }

        [Fact]
        public void TheModeSwitchIsSavedAtOnce()
        {
            string dataPath;
            using (var run = new PlayerRun())
            {
                dataPath = run.DataPath;
                // This run only switches panels and never clicks Save, yet the next run opens
                // offline, so the switch itself is stored.
                OpenOfflineOptions(run);
            }
            using (var run = new PlayerRun(dataPath))
            {
                OpenOfflineOptions(run, alreadyOffline: true);
                // Switching back to the online panel is likewise stored at once, without a save.
                run.Do("click ServerOption/OfflineBtn");
                run.UntilShown("ServerOption/OnlinePanel/SaveBtn");
            }
            using (var run = new PlayerRun(dataPath))
            {
                // The third run opens the options on the online panel, the mode stored by the
                // switch above.
                run.UntilShown(TITLE);
                run.Do("click Title/OptionBtn");
                run.UntilShown("ServerOption/OnlinePanel/SaveBtn");
                run.UntilShown("Toast/MessageText: \"Failed to get the server information for the class code.\"");
            }
        }

        /// <summary>
        /// Waits for the title, opens the server options and leaves them on the offline panel;
        /// alreadyOffline is for runs whose stored mode is offline already, so no switch is
        /// clicked.
        /// </summary>
        static void OpenOfflineOptions(PlayerRun run, bool alreadyOffline = false)
        {
            run.UntilShown(TITLE);
            run.Do("click Title/OptionBtn");
            // Lets the dialog finish showing, as a person waits for it to appear.
            run.Frames(0.5f);
            if (!alreadyOffline) run.Do("click ServerOption/OnlineBtn");
            run.UntilShown($"{OFFLINE}/SaveBtn");
        }

        /// <summary>Save refuses with the toast for the first failing field, and the dialog stays.</summary>
        static void Save(PlayerRun run, string toast)
        {
            // Every save starts with no toast on screen, so the toast found next comes from this
            // click.
            run.Until(() => !run.Screen.Contains("[Toast]"), what: "the last toast to go");
            run.Do($"click {OFFLINE}/SaveBtn");
            run.UntilShown($"Toast/MessageText: \"{toast}\"");
            // The dialog is still open, so a refused save does not close it.
            Assert.Contains("[ServerOption]", run.Screen);
        }
    }
}
