using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using R3;
using Telbenix.Client;
using Telbenix.Core;
using Telbenix.Root;
using Telbenix.Utility;
using UnityEngine;
using UnityEngine.SceneManagement;
using VContainer;
using VContainer.Unity;
using Xunit;

namespace VRViewer.Tests
{
    /// <summary>The scopes as the project wires them: SceneScope, ChildScope, the installers and the saved data.</summary>
    [Collection("Engine")]
    public sealed class ScopeTests : IDisposable
    {
        #region Test types

        /// <summary>Records the hooks the scene scope runs on a project base.</summary>
        public sealed class RecordingSceneObject : ObjectBaseWithSceneScopeInstaller
        {
            public readonly List<string> Calls = new();

            protected override void OnInitialized()
            {
                Calls.Add($"initialized@{Time.frameCount}");
                AddToLastDisposable(Disposable.Create(() => Calls.Add($"disposed@{Time.frameCount}")));
            }

            protected override void OnStarted() => Calls.Add($"started@{Time.frameCount}");
        }

        /// <summary>Stands for the larger program's ObjectBaseWithChildScopeInstaller subclasses.</summary>
        public sealed class RecordingChildObject : ObjectBaseWithChildScopeInstaller
        {
            [Inject] readonly RootLogService _logService;

            public readonly List<string> Calls = new();
            public RootLogService LogService => _logService;

            protected override void OnInitialized()
            {
                Calls.Add($"initialized@{Time.frameCount}");
                AddToLastDisposable(Disposable.Create(() => Calls.Add("disposed")));
            }

            protected override void OnStarted() => Calls.Add($"started@{Time.frameCount}");
        }

        public sealed class FailingInstaller : MonoBehaviour, ISceneScopeInstaller
        {
            public void InstallBindingsInSceneScope(IContainerBuilder sceneScopeContainerBuilder) => throw new InvalidOperationException("installer failed");
        }

        /// <summary>A scope whose registrations a test hands in.</summary>
        public sealed class TestScope : LifetimeScope
        {
            public Action<IContainerBuilder> OnConfigure;

            protected override void Configure(IContainerBuilder builder) => OnConfigure(builder);
        }

        public interface IA { }
        public interface IB { }
        public interface IC { }

        public class A : IA
        {
            [Inject] readonly IObjectResolver _resolver;
            public IObjectResolver Resolver => _resolver;
        }

        public class B : A, IB { }
        public sealed class C : B, IC { }

        public class CompA : MonoBehaviour, IA
        {
            [Inject] readonly IObjectResolver _resolver;
            public IObjectResolver Resolver => _resolver;
        }

        public class CompB : CompA, IB { }
        public sealed class CompC : CompB, IC { }

        #endregion

        readonly string _dataPath = Path.Combine(Path.GetTempPath(), "vrviewer-scope-" + Guid.NewGuid().ToString("N"));
        readonly List<string> _exceptions = new();

        public ScopeTests()
        {
            EngineLoop.Reset();
            SceneScopeHierarchyManager.Stop();
            SceneScopeHierarchyManager.Start();
            Application.persistentDataPath = _dataPath;
            Application.logMessageReceivedThreaded += OnLog;
        }

        public void Dispose()
        {
            Application.logMessageReceivedThreaded -= OnLog;
            EngineLoop.Reset();
            SceneScopeHierarchyManager.Stop();
            if (Directory.Exists(_dataPath)) Directory.Delete(_dataPath, true);
        }

        void OnLog(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Exception) _exceptions.Add(condition);
        }

        #region Helpers

        static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        static void SetField(object target, Type declaringType, string name, object value) =>
            declaringType.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(target, value);

        static T GetField<T>(object target, Type declaringType, string name) =>
            (T)declaringType.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target);

        static CancellationTokenSource RunCTS(object installer) =>
            GetField<CancellationTokenSource>(installer, installer is ServiceBase ? typeof(ServiceBase) : typeof(ObjectBase), "_runCTS");

        /// <summary>A theme asset whose first (active) variation is not the saved data's default theme.</summary>
        static UIThemes.Theme NewTheme()
        {
            var theme = ScriptableObject.CreateInstance<UIThemes.Theme>();
            theme.Variations.Add("LIGHT");
            theme.Variations.Add(Telbenix.Root.Theme.DEFAULT.ToString());
            return theme;
        }

        /// <summary>The root scene as the tests use it: a SceneScope with the repository service under it.</summary>
        Scene CreateRootScene(UIThemes.Theme theme, out SceneScope scope, out RootRepositoryService repositoryService)
        {
            SceneScope createdScope = null;
            RootRepositoryService createdService = null;
            var scene = EngineLoop.CreateScene("root", _ =>
            {
                var root = new GameObject("scene scope");
                createdScope = root.AddComponent<SceneScope>();
                createdService = Child(root, "repository").AddComponent<RootRepositoryService>();
                SetField(createdService, typeof(RootRepositoryService), "_theme", theme);
            });
            scope = createdScope;
            repositoryService = createdService;
            return scene;
        }

        /// <summary>Starts a fresh player on the same data folder and returns its saved data repository.</summary>
        IRootSavedDataRepository Restart(UIThemes.Theme theme)
        {
            EngineLoop.Reset();
            var scene = CreateRootScene(theme, out var scope, out _);
            EngineLoop.ActivateScene(scene);
            EngineLoop.RunFrame(0.1f);
            return scope.Container.Resolve<IRootSavedDataRepository>();
        }

        static IObjectResolver BuildScope(Action<IContainerBuilder> configure)
        {
            var go = new GameObject("test scope");
            go.SetActive(false);
            var scope = go.AddComponent<TestScope>();
            scope.OnConfigure = configure;
            go.SetActive(true);
            return scope.Container;
        }

        static Type[] Registered(IObjectResolver resolver, params Type[] candidates) =>
            candidates.Where(t =>
            {
                try
                {
                    resolver.Resolve(t);
                    return true;
                }
                catch (VContainerException)
                {
                    return false;
                }
            }).ToArray();

        #endregion

        [Fact]
        public void SceneScopeRunsInstallerHooksAndResolvesThemHereAndFromAChildScene()
        {
            var theme = NewTheme();
            RootLogService logService = null;
            ClientViewCameraObject cameraObject = null;
            RecordingSceneObject recorder = null;
            SceneScope scope = null;
            RootRepositoryService repositoryService = null;
            var rootScene = EngineLoop.CreateScene("root", _ =>
            {
                var root = new GameObject("scene scope");
                scope = root.AddComponent<SceneScope>();
                repositoryService = Child(root, "repository").AddComponent<RootRepositoryService>();
                SetField(repositoryService, typeof(RootRepositoryService), "_theme", theme);
                logService = Child(root, "log").AddComponent<RootLogService>();
                cameraObject = Child(root, "camera").AddComponent<ClientViewCameraObject>();
                recorder = Child(root, "recorder").AddComponent<RecordingSceneObject>();
            });

            EngineLoop.ActivateScene(rootScene);
            var installers = new object[] { repositoryService, logService, cameraObject, recorder };
            var tokens = installers.Select(i => RunCTS(i).Token).ToArray();
            Assert.Equal(new[] { "initialized@0" }, recorder.Calls);
            Assert.Equal("LIGHT", theme.ActiveVariation);

            EngineLoop.RunFrame(0.1f);
            Assert.Equal(new[] { "initialized@0", "started@1" }, recorder.Calls);
            // RootRepositoryService.OnStarted reads the saved data and applies its theme.
            Assert.Equal(Telbenix.Root.Theme.DEFAULT.ToString(), theme.ActiveVariation);

            var container = scope.Container;
            Assert.Same(scope, container.Resolve<SceneScope>());
            Assert.Same(container, container.Resolve<IObjectResolver>());
            Assert.Same(repositoryService, container.Resolve<RootRepositoryService>());
            Assert.Same(repositoryService, container.Resolve<RepositoryServiceBase>());
            Assert.Same(logService, container.Resolve<RootLogService>());
            Assert.Same(logService, container.Resolve<LogServiceBase>());
            Assert.Same(cameraObject, container.Resolve<ClientViewCameraObject>());
            Assert.Same(cameraObject, container.Resolve<ClientCameraObjectBase>());
            Assert.Same(recorder, container.Resolve<RecordingSceneObject>());
            // Types every installer is registered by: the last registration wins.
            Assert.Same(logService, container.Resolve<ServiceBase>());
            Assert.Same(recorder, container.Resolve<ObjectBaseWithSceneScopeInstaller>());
            Assert.Same(recorder, container.Resolve<ISceneScopeInstaller>());
            Assert.Same(recorder, container.Resolve<MonoBehaviour>());
            Assert.IsType<RootSavedDataRepository>(container.Resolve<IRootSavedDataRepository>());

            // A sub scene whose scope was given the root scope as its parent resolves through it, its own
            // registrations first.
            SceneScope subScope = null;
            RootLogService subLogService = null;
            var subScene = EngineLoop.CreateScene("sub", _ =>
            {
                var root = new GameObject("sub scene scope");
                subScope = root.AddComponent<SceneScope>();
                subLogService = Child(root, "sub log").AddComponent<RootLogService>();
            });
            SceneScopeHierarchyManager.RegisterParentScope(subScene, scope);
            EngineLoop.ActivateScene(subScene);
            Assert.Same(scope, subScope.Parent);
            Assert.Same(repositoryService, subScope.Container.Resolve<RepositoryServiceBase>());
            Assert.Same(cameraObject, subScope.Container.Resolve<ClientViewCameraObject>());
            Assert.Same(container.Resolve<IRootSavedDataRepository>(), subScope.Container.Resolve<IRootSavedDataRepository>());
            Assert.Same(subLogService, subScope.Container.Resolve<LogServiceBase>());
            Assert.Same(logService, container.Resolve<LogServiceBase>());

            // A registration for a scene that unloads before it wakes is dropped with it.
            var abandoned = EngineLoop.CreateScene("abandoned", _ => { });
            SceneScopeHierarchyManager.RegisterParentScope(abandoned, scope);
            EngineLoop.UnloadScene(abandoned);
            Assert.False(SceneScopeHierarchyManager.UnregisterParentScope(abandoned, out _));

            // Unloading disposes every installer and the singletons the scope created.
            EngineLoop.UnloadScene(subScene);
            Assert.True(RunCTS(logService) != null);
            var savedDataRepository = container.Resolve<IRootSavedDataRepository>();
            EngineLoop.UnloadScene(rootScene);
            Assert.All(tokens, t => Assert.True(t.IsCancellationRequested));
            Assert.All(installers, i => Assert.Null(RunCTS(i)));
            Assert.Equal("disposed@1", recorder.Calls.Single(c => c.StartsWith("disposed")));
            Assert.True(GetField<SafeCompositeDisposable>(savedDataRepository, typeof(RootRepositoryBase), "_safeCompositeDisposable").IsDisposed);
            Assert.Empty(_exceptions);
        }

        [Fact]
        public void AFailingInstallerIsReportedAndTheOthersAreStillBound()
        {
            SceneScope scope = null;
            RootLogService logService = null;
            ClientViewCameraObject cameraObject = null;
            var scene = EngineLoop.CreateScene("failing", _ =>
            {
                var root = new GameObject("scene scope");
                scope = root.AddComponent<SceneScope>();
                logService = Child(root, "log").AddComponent<RootLogService>();
                Child(root, "failing").AddComponent<FailingInstaller>();
                cameraObject = Child(root, "camera").AddComponent<ClientViewCameraObject>();
            });

            EngineLoop.ActivateScene(scene);

            Assert.Contains(_exceptions, e => e.StartsWith(nameof(AggregateException)) && e.Contains("failed to install bindings"));
            Assert.Same(logService, scope.Container.Resolve<RootLogService>());
            Assert.Same(cameraObject, scope.Container.Resolve<ClientViewCameraObject>());
            Assert.NotNull(RunCTS(cameraObject));
        }

        [Fact]
        public void ChildScopeTakesItsParentFromTheHierarchyManagerAndRunsItsInstallers()
        {
            SceneScope sceneScope = null;
            RootLogService logService = null;
            var scene = EngineLoop.CreateScene("scene", _ =>
            {
                var root = new GameObject("scene scope");
                sceneScope = root.AddComponent<SceneScope>();
                logService = Child(root, "log").AddComponent<RootLogService>();
            });
            EngineLoop.ActivateScene(scene);

            var holder = new GameObject("child scope");
            holder.SetActive(false);
            var childScope = holder.AddComponent<ChildScope>();
            var recorder = Child(holder, "recorder").AddComponent<RecordingChildObject>();
            SceneScopeHierarchyManager.RegisterParentScope(holder, sceneScope);
            holder.SetActive(true);

            Assert.Same(sceneScope, childScope.Parent);
            Assert.Same(logService, recorder.LogService);
            Assert.Same(recorder, childScope.Container.Resolve<ObjectBaseWithChildScopeInstaller>());
            Assert.Same(recorder, childScope.Container.Resolve<IChildScopeInstaller>());
            Assert.Throws<VContainerException>(() => sceneScope.Container.Resolve<RecordingChildObject>());
            Assert.Equal(new[] { "initialized@0" }, recorder.Calls);

            EngineLoop.RunFrame(0.1f);
            Assert.Equal(new[] { "initialized@0", "started@1" }, recorder.Calls);

            UnityEngine.Object.Destroy(holder);
            EngineLoop.RunFrame(0.1f);
            Assert.Equal(new[] { "initialized@0", "started@1", "disposed" }, recorder.Calls);
            Assert.NotNull(RunCTS(logService));
            Assert.Empty(_exceptions);
        }

        [Fact]
        public void SavedDataIsWrittenAtFirstUseEncryptedAndReadBackAfterARestart()
        {
            var theme = NewTheme();
            var scene = CreateRootScene(theme, out var scope, out _);
            EngineLoop.ActivateScene(scene);
            var file = Path.Combine(_dataPath, "data", "sd.dat");
            Assert.False(File.Exists(file));

            // RootRepositoryService's start is the first use.
            EngineLoop.RunFrame(0.1f);
            Assert.True(File.Exists(file));
            Assert.Equal(Telbenix.Root.Theme.DEFAULT.ToString(), theme.ActiveVariation);

            var repository = scope.Container.Resolve<IRootSavedDataRepository>();
            var savedData = repository.GetSavedData();
            Assert.False(savedData.autoEnter);
            savedData.autoEnter = true;
            savedData.onlineInfo.classCode = "CLASS-42";
            repository.SaveSavedData();

            var stored = File.ReadAllText(file);
            Assert.DoesNotContain("autoEnter", stored);
            Assert.DoesNotContain("CLASS-42", Encoding.UTF8.GetString(Convert.FromBase64String(stored)));

            var restarted = Restart(NewTheme()).GetSavedData();
            Assert.NotSame(savedData, restarted);
            Assert.True(restarted.autoEnter);
            Assert.Equal("CLASS-42", restarted.onlineInfo.classCode);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SavedDataFallsBackToDefaultsWhenItCannotBeRead(bool regenerateSalt)
        {
            var scene = CreateRootScene(NewTheme(), out var scope, out _);
            EngineLoop.ActivateScene(scene);
            EngineLoop.RunFrame(0.1f);
            var repository = scope.Container.Resolve<IRootSavedDataRepository>();
            repository.GetSavedData().autoEnter = true;
            repository.SaveSavedData();

            if (regenerateSalt)
            {
                ((RootSaltFileRepository)scope.Container.Resolve<IRootSaltRepository>()).GetRegeneratedBase64Salt("sd_s");
            }
            else
            {
                File.WriteAllText(Path.Combine(_dataPath, "data", "sd.dat"), "%% not base64 %%");
            }

            var theme = NewTheme();
            var savedData = Restart(theme).GetSavedData();
            Assert.False(savedData.autoEnter);
            Assert.Equal(Telbenix.Root.Theme.DEFAULT.ToString(), theme.ActiveVariation);
        }

        [Fact]
        public void RegistrationExtensionsRegisterExactlyTheNamedTypes()
        {
            var all = new[] { typeof(C), typeof(B), typeof(A), typeof(IA), typeof(IB), typeof(IC), typeof(object) };

            var resolver = BuildScope(b => b.RegisterWithBaseTypesAndSelfAndInterfaces<C>(Lifetime.Singleton));
            Assert.Equal(new[] { typeof(C), typeof(B), typeof(A), typeof(IA), typeof(IB), typeof(IC) }, Registered(resolver, all));
            Assert.Same(resolver.Resolve<IA>(), resolver.Resolve<C>());
            Assert.Same(resolver, resolver.Resolve<C>().Resolver);

            resolver = BuildScope(b => b.RegisterWithBaseTypesAndSelfAndInterfacesUntil<C>(Lifetime.Singleton, typeof(B)));
            Assert.Equal(new[] { typeof(C), typeof(B), typeof(IA), typeof(IB), typeof(IC) }, Registered(resolver, all));
            resolver = BuildScope(b => b.RegisterWithBaseTypesAndSelfAndInterfacesUntil<C>(Lifetime.Singleton, typeof(B), false));
            Assert.Equal(new[] { typeof(C), typeof(IA), typeof(IB), typeof(IC) }, Registered(resolver, all));
            resolver = BuildScope(b => b.RegisterWithBaseTypesAndSelfAndInterfacesUntil<C>(Lifetime.Transient));
            Assert.Equal(new[] { typeof(C), typeof(B), typeof(A), typeof(IA), typeof(IB), typeof(IC) }, Registered(resolver, all));
            Assert.NotSame(resolver.Resolve<A>(), resolver.Resolve<A>());

            var instance = new C();
            resolver = BuildScope(b => b.RegisterInstanceWithBaseTypesAndSelfAndInterfaces(instance));
            Assert.Equal(new[] { typeof(C), typeof(B), typeof(A), typeof(IA), typeof(IB), typeof(IC) }, Registered(resolver, all));
            Assert.Same(instance, resolver.Resolve<IB>());
            Assert.Same(resolver, instance.Resolver);
            instance = new C();
            resolver = BuildScope(b => b.RegisterInstanceWithBaseTypesAndSelfAndInterfacesUntil(instance, typeof(A), false));
            Assert.Equal(new[] { typeof(C), typeof(B), typeof(IA), typeof(IB), typeof(IC) }, Registered(resolver, all));
            Assert.Same(resolver, instance.Resolver);

            var allComponents = new[] { typeof(CompC), typeof(CompB), typeof(CompA), typeof(MonoBehaviour), typeof(Component), typeof(IA), typeof(IB), typeof(IC), typeof(object) };
            var component = new GameObject("component").AddComponent<CompC>();
            resolver = BuildScope(b => b.RegisterComponentWithBaseTypesAndSelfAndInterfaces(component));
            Assert.Equal(allComponents.Take(8), Registered(resolver, allComponents));
            Assert.Same(component, resolver.Resolve<Component>());
            Assert.Same(resolver, component.Resolver);
            resolver = BuildScope(b => b.RegisterComponentWithBaseTypesAndSelfAndInterfacesUntil(component, typeof(CompA)));
            Assert.Equal(new[] { typeof(CompC), typeof(CompB), typeof(CompA), typeof(IA), typeof(IB), typeof(IC) }, Registered(resolver, allComponents));
            resolver = BuildScope(b => b.RegisterComponentWithBaseTypesAndSelfAndInterfacesUntil(component, typeof(CompB), false));
            Assert.Equal(new[] { typeof(CompC), typeof(IA), typeof(IB), typeof(IC) }, Registered(resolver, allComponents));
            Assert.Empty(_exceptions);
        }
    }
}
