/*
 * Drives engine building blocks through EngineLoop one frame at a time. It covers the ObjectBase
 * lifecycle, a camera object that is never started, the log sink tied to a component's lifetime,
 * quitting through SafeQuit, recursive layer changes and the static scene-scope registries. Each
 * test creates its objects by hand and calls RunFrame wherever a Unity message or a deferred
 * destroy has to happen. It then asserts on what the components recorded or left behind.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using R3;
using Telbenix.Client;
using Telbenix.Core;
using Telbenix.Root;
using Telbenix.Utility;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace VRViewer.Tests
{
    /// <summary>The engine stand-in is one world: every test that steps it runs in this collection, one at a time.</summary>
    [CollectionDefinition("Engine", DisableParallelization = true)]
    public sealed class EngineCollection { }

    [Collection("Engine")]
    public sealed class EngineTests
    {
        /// <summary>
        /// Records each hook and each disposal into Calls so their order can be checked. The
        /// last-disposable entry is added before the first-disposable one, so the release order
        /// comes from the list each is added to, not from the order of adding.
        /// </summary>
        sealed class Probe : ObjectBase
        {
            public readonly List<string> Calls = new();
            /// <summary>
            /// Copied from the base class's run cancellation source during initialization, so the
            /// test can still watch it after the object is gone.
            /// </summary>
            public CancellationToken RunToken;

            protected override void OnInitialized()
            {
                RunToken = _runCTS.Token;
                Calls.Add("initialized");
                AddToLastDisposable(Disposable.Create(() => Calls.Add("last")));
                AddToFirstDisposable(Disposable.Create(() => Calls.Add("first")));
            }

            protected override void OnStarted() => Calls.Add("started");

            void Update() => Calls.Add("update");
        }

        /// <summary>
        /// xUnit builds a new instance for every test, so this reset gives each test an empty
        /// world.
        /// </summary>
        public EngineTests() => EngineLoop.Reset();

        [Fact]
        public void ObjectBaseRunsItsHooksFromUnityMessagesAndReleasesInOrderOnDestroy()
        {
            var go = new GameObject("probe");
            var probe = go.AddComponent<Probe>();
            // Initialization runs inside AddComponent itself, while Start and Update wait for the
            // first frame.
            Assert.Equal(new[] { "initialized" }, probe.Calls);

            EngineLoop.RunFrame(0.1f);
            Assert.Equal(new[] { "initialized", "started", "update" }, probe.Calls);

            // Destroy is deferred, so the token stays live and the disposals wait until the next
            // frame actually ends the object.
            Object.Destroy(go);
            Assert.False(probe.RunToken.IsCancellationRequested);
            EngineLoop.RunFrame(0.1f);
            Assert.True(probe.RunToken.IsCancellationRequested);
            // Calls is now initialized, started, update, update, first, last. The frame that
            // carries out the destroy still updates first, so the disposal entries begin at index
            // 4.
            Assert.Equal(new[] { "first", "last" }, probe.Calls.Skip(4));
            // Unity's overloaded equality makes the destroyed component compare equal to null even
            // though the reference is still held.
            Assert.True(probe == null);
        }

        [Fact]
        public void AnObjectWithSceneScopeInstallerIsNotStartedByUnityMessages()
        {
            var camera = new GameObject("camera").AddComponent<ClientViewCameraObject>();
            EngineLoop.RunFrame(0.1f);

            // Reads the private field by reflection. Null shows the base never set up a run
            // cancellation source for this object, yet the camera was still assigned.
            var runCts = typeof(ObjectBase).GetField("_runCTS", BindingFlags.Instance | BindingFlags.NonPublic)!;
            Assert.Null(runCts.GetValue(camera));
            Assert.NotNull(camera.CurrentCamera);
        }

        [Fact]
        public void RootSerialLogObjectWritesDebugLinesToTheLogFileWhileItLives()
        {
            // The log component reads persistentDataPath, so it is pointed at a fresh temporary
            // directory before the component is added.
            var dataPath = Directory.CreateTempSubdirectory().FullName;
            Application.persistentDataPath = dataPath;
            var go = new GameObject("log");
            go.AddComponent<RootSerialLogObject>();

            Debug.Log("line while alive");
            // DestroyImmediate tears the component down at once, with no frame in between, so the
            // next line is logged after the sink is gone.
            Object.DestroyImmediate(go);
            Debug.Log("line after destroy");
            // Flushes and closes the static logger so buffered lines reach disk before the files
            // are read.
            Serilog.Log.CloseAndFlush();

            // Log files land in a logs subfolder, and their contents are joined so the check does
            // not depend on how many files were written.
            var text = string.Concat(Directory.GetFiles(Path.Combine(dataPath, "logs")).Select(ReadShared));
            Assert.Contains("line while alive", text);
            Assert.DoesNotContain("line after destroy", text);
        }

        static string ReadShared(string path)
        {
            // ReadWrite sharing lets the file be opened even while another handle still holds it
            // for writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }

        [Fact]
        public void SafeQuitMarksQuittingAndRaisesTheQuittingEvent()
        {
            // Runs the assembly's runtime initialize methods, as a player start would. Before the
            // first frame the application does not yet count as running normally.
            EngineLoop.RunRuntimeInitializeMethods(typeof(ApplicationExtensions).Assembly);
            Assert.False(ApplicationExtensions.IsRunningNormally());
            bool raised = false;
            Application.quitting += () => raised = true;

            EngineLoop.RunFrame(0.1f);
            Assert.True(ApplicationExtensions.IsRunningNormally());
            // SafeQuit sets the quitting state and raises Application.quitting before it returns,
            // so both can be checked right after.
            ApplicationExtensions.SafeQuit();

            Assert.True(ApplicationExtensions.IsQuitting());
            Assert.True(raised);
            Assert.False(ApplicationExtensions.IsRunningNormally());
        }

        [Fact]
        public void ConvertLayerRecursivelyReachesInactiveChildren()
        {
            var root = new GameObject("root");
            var child = new GameObject("child");
            child.transform.SetParent(root.transform);
            // The inactive child, and the grandchild under it, show that the walk does not skip
            // inactive objects.
            child.SetActive(false);
            var grandChild = new GameObject("grandchild");
            grandChild.transform.SetParent(child.transform);

            root.ConvertLayerRecursively(5);

            Assert.Equal(new[] { 5, 5, 5 }, new[] { root.layer, child.layer, grandChild.layer });
        }

        [Fact]
        public void HierarchyEntriesAreTakenOnceAndASceneEntryGoesWhenTheSceneUnloads()
        {
            // Both registries are static and are started here. The finally block stops them so no
            // entries leak into later tests.
            SceneScopeHierarchyManager.Start();
            ClientSubSceneDataInstaller.Start();
            try
            {
                var parent = new GameObject("parent").AddComponent<SceneScope>();
                // Two scenes and a plain GameObject all serve as keys. The second scene is
                // unloaded later to see its entries dropped.
                var kept = EngineLoop.CreateScene("kept", _ => { });
                var unloaded = EngineLoop.CreateScene("unloaded", _ => { });
                var owner = new GameObject("owner");
                SceneScopeHierarchyManager.RegisterParentScope(kept, parent);
                SceneScopeHierarchyManager.RegisterParentScope(unloaded, parent);
                SceneScopeHierarchyManager.RegisterParentScope(owner, parent);
                ClientSubSceneDataInstaller.RegisterInstallData(kept, new ClientSubSceneInfo());
                ClientSubSceneDataInstaller.RegisterInstallData(unloaded, new ClientSubSceneInfo());

                // Unregistering hands back the parent scope and removes the entry, so a second
                // call for the same key returns false.
                Assert.True(SceneScopeHierarchyManager.UnregisterParentScope(owner, out var byObject));
                Assert.Same(parent, byObject);
                Assert.False(SceneScopeHierarchyManager.UnregisterParentScope(owner, out _));
                Assert.True(SceneScopeHierarchyManager.UnregisterParentScope(kept, out _));
                Assert.False(SceneScopeHierarchyManager.UnregisterParentScope(kept, out _));
                Assert.True(ClientSubSceneDataInstaller.UnregisterInstallData(kept, out _));
                Assert.False(ClientSubSceneDataInstaller.UnregisterInstallData(kept, out _));

                // Unloading a scene drops its entries from both registries without any unregister
                // call.
                EngineLoop.UnloadScene(unloaded);
                Assert.False(SceneScopeHierarchyManager.UnregisterParentScope(unloaded, out _));
                Assert.False(ClientSubSceneDataInstaller.UnregisterInstallData(unloaded, out _));
            }
            finally
            {
                SceneScopeHierarchyManager.Stop();
                ClientSubSceneDataInstaller.Stop();
            }
        }
    }
}
