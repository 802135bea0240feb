/*
 * Tests scene and child scopes built from installer components placed under the scope object.
 * Scope<T> makes a new active scene for each call and registers the scope's parent with
 * SceneScopeHierarchyManager before activation, so one scene's container can resolve what an
 * earlier scene registered. The tests check lifecycle hooks and run tokens, resolution by own,
 * base and interface types, saved data that survives a restart, and the registration extension
 * methods. The constructor resets the engine and hierarchy manager, points persistentDataPath at a
 * per-test temporary folder and collects logged exceptions, and Dispose undoes each of these.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Telbenix.Client;
using Telbenix.Core;
using Telbenix.Root;
using Telbenix.Utility;
using UnityEngine;
using VContainer;
using VContainer.Unity;
using Xunit;

namespace VRViewer.Tests
{
    /// <summary>
    /// Shares a collection with PatchServiceTests, so xunit runs these tests one after the other
    /// while they change the static engine and Application state.
    /// </summary>
    [Collection("Engine")]
    public sealed class ScopeTests : IDisposable
    {
        // Stands for the larger program's ObjectBaseWithChildScopeInstaller subclasses.
        public sealed class ChildRecorder : ObjectBaseWithChildScopeInstaller
        {
            /// <summary>
            /// Each hook is recorded with the frame count at the time of the call, which lets a
            /// test tell the build frame from the first run frame.
            /// </summary>
            public readonly List<string> Calls = new();
            protected override void OnInitialized() => Calls.Add($"initialized@{Time.frameCount}");
            protected override void OnStarted() => Calls.Add($"started@{Time.frameCount}");
        }

        public sealed class TestInstaller : MonoBehaviour, ISceneScopeInstaller
        {
            /// <summary>
            /// Static because the instance is created by AddComponent; each test sets the delegate
            /// before building its scope.
            /// </summary>
            public static Action<IContainerBuilder> Install;
            public void InstallBindingsInSceneScope(IContainerBuilder sceneScopeContainerBuilder) => Install(sceneScopeContainerBuilder);
        }

        public interface IA { }
        public interface IB { }
        public interface IC { }

        /// <summary>
        /// C derives from B, which derives from A, and each of these adds one interface, so the
        /// registration tests can see which levels of the chain were registered.
        /// </summary>
        public class A : IA
        {
            [Inject] public IObjectResolver Resolver;
        }

        public class B : A, IB { }
        public sealed class C : B, IC { }

        /// <summary>
        /// xunit creates a new instance for each test, so every test gets its own data folder.
        /// </summary>
        readonly string _dataPath = Directory.CreateTempSubdirectory("vrviewer-scope-").FullName;
        readonly List<string> _exceptions = new();
        UIThemes.Theme _theme;

        public ScopeTests()
        {
            EngineLoop.Reset();
            SceneScopeHierarchyManager.Stop();
            // Stopping before starting gives each test a fresh hierarchy manager.
            SceneScopeHierarchyManager.Start();
            Application.persistentDataPath = _dataPath;
            // The threaded event also receives messages logged from other threads.
            Application.logMessageReceivedThreaded += OnLog;
        }

        public void Dispose()
        {
            Application.logMessageReceivedThreaded -= OnLog;
            EngineLoop.Reset();
            SceneScopeHierarchyManager.Stop();
            Directory.Delete(_dataPath, true);
        }

        void OnLog(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Exception) _exceptions.Add(condition);
        }

        /// <summary>
        /// A private field is found only on the type that declares it, which is why the caller
        /// names that type.
        /// </summary>
        static FieldInfo Field(Type declaringType, string name) => declaringType.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Services keep _runCTS on ServiceBase and other objects keep it on ObjectBase; the tests
        /// expect null once the object is unloaded or destroyed.
        /// </summary>
        static object RunCTS(object installer) => Field(installer is ServiceBase ? typeof(ServiceBase) : typeof(ObjectBase), "_runCTS").GetValue(installer);

        // A new active scene: a T with one child per installer; a RootRepositoryService gets a new "LIGHT" _theme.
        T Scope<T>(LifetimeScope parent, params Type[] installers) where T : LifetimeScope
        {
            T scope = null;
            var scene = EngineLoop.CreateScene(typeof(T).Name, _ =>
            {
                scope = new GameObject(typeof(T).Name).AddComponent<T>();
                foreach (var type in installers)
                {
                    var child = new GameObject(type.Name);
                    child.transform.SetParent(scope.transform, false);
                    // Only a RootRepositoryService gets a theme; every other installer is skipped
                    // here.
                    if (child.AddComponent(type) is not RootRepositoryService repositoryService) continue;
                    _theme = ScriptableObject.CreateInstance<UIThemes.Theme>();
                    // LIGHT comes first, so the active variation is LIGHT until the repository's
                    // first frame switches it to DEFAULT.
                    _theme.Variations.AddRange(new[] { "LIGHT", nameof(Theme.DEFAULT) });
                    Field(typeof(RootRepositoryService), "_theme").SetValue(repositoryService, _theme);
                }
            });
            // A ChildScope is parented through its GameObject, and any other scope through its
            // scene, before the scene activates.
            if (parent != null && scope is ChildScope) SceneScopeHierarchyManager.RegisterParentScope(scope.gameObject, parent);
            else if (parent != null) SceneScopeHierarchyManager.RegisterParentScope(scene, parent);
            EngineLoop.ActivateScene(scene);
            return scope;
        }

        IObjectResolver StartRootScope()
        {
            // Dropping the previous scene makes the next repository read sd.dat afresh, which
            // stands for a program restart.
            EngineLoop.Reset();
            var scope = Scope<SceneScope>(null, typeof(RootRepositoryService));
            EngineLoop.RunFrame(0.1f);
            return scope.Container;
        }

        string SavedDataFile => Path.Combine(_dataPath, "data", "sd.dat");

        [Fact]
        public void SceneScopeRunsInstallerHooksAndResolvesThemByOwnBaseAndInterfaceTypesAlsoFromASecondScene()
        {
            var scope = Scope<SceneScope>(null, typeof(RootRepositoryService), typeof(RootLogService), typeof(ClientViewCameraObject));
            var repositoryService = scope.GetComponentInChildren<RootRepositoryService>();
            var logService = scope.GetComponentInChildren<RootLogService>();
            var cameraObject = scope.GetComponentInChildren<ClientViewCameraObject>();
            var installers = new object[] { repositoryService, logService, cameraObject };
            // Each installer has a run token right after the scope is built.
            Assert.All(installers, installer => Assert.NotNull(RunCTS(installer)));
            Assert.Equal("LIGHT", _theme.ActiveVariation);
            EngineLoop.RunFrame(0.1f);
            Assert.Equal(nameof(Theme.DEFAULT), _theme.ActiveVariation);

            var secondScope = Scope<SceneScope>(scope, typeof(RootLogService));
            var savedDataRepository = scope.Container.Resolve<IRootSavedDataRepository>();
            // The second scene's container resolves the first scene's instances, so it sees its
            // parent's registrations.
            foreach (var resolver in new[] { scope.Container, secondScope.Container })
            {
                Assert.Same(repositoryService, resolver.Resolve<RootRepositoryService>());
                Assert.Same(repositoryService, resolver.Resolve<RepositoryServiceBase>());
                Assert.Same(cameraObject, resolver.Resolve<ClientViewCameraObject>());
                Assert.Same(cameraObject, resolver.Resolve<ClientCameraObjectBase>());
                Assert.Same(savedDataRepository, resolver.Resolve<IRootSavedDataRepository>());
            }
            // The last installer wins a shared type; a scope's own registrations come first.
            Assert.Same(cameraObject, scope.Container.Resolve<ISceneScopeInstaller>());
            Assert.Same(logService, scope.Container.Resolve<LogServiceBase>());
            Assert.Same(secondScope.GetComponentInChildren<RootLogService>(), secondScope.Container.Resolve<LogServiceBase>());

            // Unloading cancels the run tokens and disposes the repository's private disposable
            // set.
            EngineLoop.UnloadScene(scope.gameObject.scene);
            Assert.All(installers, installer => Assert.Null(RunCTS(installer)));
            Assert.True(((SafeCompositeDisposable)Field(typeof(RootRepositoryBase), "_safeCompositeDisposable").GetValue(savedDataRepository)).IsDisposed);
            Assert.Empty(_exceptions);
        }

        [Fact]
        public void AFailingInstallerIsReportedAndTheOthersAreStillBound()
        {
            // The installer throws during binding, and the camera object after it must still be
            // registered.
            TestInstaller.Install = _ => throw new InvalidOperationException("installer failed");
            var scope = Scope<SceneScope>(null, typeof(TestInstaller), typeof(ClientViewCameraObject));

            // The failure is logged as an AggregateException whose message includes the inner
            // message.
            Assert.Contains(_exceptions, e => e.StartsWith(nameof(AggregateException)) && e.Contains("installer failed"));
            Assert.Same(scope.GetComponentInChildren<ClientViewCameraObject>(), scope.Container.Resolve<ClientViewCameraObject>());
        }

        [Fact]
        public void ChildScopeTakesItsParentFromTheHierarchyManagerAndRegistersAndStartsItsInstallers()
        {
            var sceneScope = Scope<SceneScope>(null);
            var childScope = Scope<ChildScope>(sceneScope, typeof(ChildRecorder));
            var recorder = childScope.GetComponentInChildren<ChildRecorder>();

            Assert.Same(sceneScope, childScope.Parent);
            Assert.Same(recorder, childScope.Container.Resolve<IChildScopeInstaller>());
            // OnInitialized runs while the scope is built at frame 0, and OnStarted runs on the
            // first frame that follows.
            Assert.Equal(new[] { "initialized@0" }, recorder.Calls);
            EngineLoop.RunFrame(0.1f);
            Assert.Equal(new[] { "initialized@0", "started@1" }, recorder.Calls);
            // Destroyed before its scope: the run token is cancelled and dropped with the object.
            var runCTS = (System.Threading.CancellationTokenSource)RunCTS(recorder);
            UnityEngine.Object.Destroy(recorder.gameObject);
            EngineLoop.RunFrame(0.1f);
            Assert.True(runCTS.IsCancellationRequested);
            Assert.Null(RunCTS(recorder));
            Assert.Empty(_exceptions);
        }

        [Fact]
        public void SavedDataIsWrittenAtFirstUseWithoutPlainJsonAndReadBackAfterARestart()
        {
            var repository = StartRootScope().Resolve<IRootSavedDataRepository>();
            Assert.True(File.Exists(SavedDataFile));
            // Compared as serialized JSON, so field values count and references do not.
            Assert.Equal(JsonConvert.SerializeObject(new SavedData()), JsonConvert.SerializeObject(repository.GetSavedData()));

            repository.GetSavedData().onlineInfo.classCode = "CLASS-42";
            repository.SaveSavedData();
            // The file is Base64 text, and even decoded it does not contain the class code as
            // plain text.
            Assert.DoesNotContain("CLASS-42", Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(SavedDataFile))));

            Assert.Equal("CLASS-42", StartRootScope().Resolve<IRootSavedDataRepository>().GetSavedData().onlineInfo.classCode);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SavedDataFallsBackToDefaultsWhenTheFileIsCorruptOrTheSaltRegenerated(bool regenerateSalt)
        {
            var container = StartRootScope();
            container.Resolve<IRootSavedDataRepository>().GetSavedData().autoEnter = true;
            container.Resolve<IRootSavedDataRepository>().SaveSavedData();

            // Either regenerating the salt under that key or writing text that is not Base64 makes
            // the saved file unreadable for the next scope.
            if (regenerateSalt) ((RootSaltFileRepository)container.Resolve<IRootSaltRepository>()).GetRegeneratedBase64Salt("sd_s");
            else File.WriteAllText(SavedDataFile, "%% not base64 %%");

            // The fresh scope falls back to defaults, so the saved autoEnter = true is lost.
            Assert.False(StartRootScope().Resolve<IRootSavedDataRepository>().GetSavedData().autoEnter);
        }

        [Fact]
        public void RegistrationExtensionsRegisterExactlyTheNamedTypes()
        {
            // The types a registration may cover, in the order the probe reports them.
            Type[] all = { typeof(C), typeof(B), typeof(A), typeof(IA), typeof(IB), typeof(IC) };
            var instance = new C();
            // Builds a new scope whose installer runs the given registrations, then probes every
            // type plus object and compares the resolvable ones, in order, with the expected list.
            void Check(Action<IContainerBuilder> registrations, params Type[] expected)
            {
                instance = new C();
                TestInstaller.Install = registrations;
                var resolver = Scope<SceneScope>(null, typeof(TestInstaller)).Container;
                Assert.Equal(expected, all.Append(typeof(object)).Where(type =>
                {
                    try { resolver.Resolve(type); return true; }
                    catch (VContainerException) { return false; }
                }));
                // The resolved C must carry this container in its injected Resolver field.
                Assert.Same(resolver, resolver.Resolve<C>().Resolver); // for instances: injected by the build callback
            }

            // Three pairs, for a type, a component and an instance, each with a plain method and
            // an Until method that takes a stop type and an include flag.
            var variants = new (Action<IContainerBuilder>, Func<Type, bool, Action<IContainerBuilder>>)[]
            {
                (b => b.RegisterWithBaseTypesAndSelfAndInterfaces<C>(Lifetime.Singleton),
                    (stopAt, include) => b => b.RegisterWithBaseTypesAndSelfAndInterfacesUntil<C>(Lifetime.Singleton, stopAt, include)),
                (b => b.RegisterComponentWithBaseTypesAndSelfAndInterfaces(instance),
                    (stopAt, include) => b => b.RegisterComponentWithBaseTypesAndSelfAndInterfacesUntil(instance, stopAt, include)),
                (b => b.RegisterInstanceWithBaseTypesAndSelfAndInterfaces(instance),
                    (stopAt, include) => b => b.RegisterInstanceWithBaseTypesAndSelfAndInterfacesUntil(instance, stopAt, include)),
            };
            foreach (var (register, registerUntil) in variants)
            {
                Check(register, all);
                // A null stop type with include set registers the full chain.
                Check(registerUntil(null, true), all);
                // Stopping at B keeps C, B and all three interfaces but leaves out A.
                Check(registerUntil(typeof(B), true), typeof(C), typeof(B), typeof(IA), typeof(IB), typeof(IC));
                // Without include, B is left out as well, while all three interfaces stay
                // registered.
                Check(registerUntil(typeof(B), false), typeof(C), typeof(IA), typeof(IB), typeof(IC));
            }
        }
    }
}
