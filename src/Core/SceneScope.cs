using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Pool;
using VContainer;
using VContainer.Unity;

namespace Telbenix.Core
{
    /// <summary>
    /// SceneScope는 VContainer의 LifetimeScope를 기반으로 한 씬 단위의 DI 컨테이너 관리자임.
    /// 씬 내의 서비스와 컴포넌트들(ISceneScopeInstaller 등)을 생명주기에 맞춰 관리함.
    /// </summary>
    [DefaultExecutionOrder(Int32.MinValue + 100)]
    public sealed class SceneScope : LifetimeScope
    {
        /// <summary>
        /// 부모 스콥(LifetimeScope)을 찾아 반환함.
        /// SceneScopeHierarchyManager를 통해 이 씬의 부모 스콥을 조회함.
        /// </summary>
        /// <returns>등록된 부모 LifetimeScope를 반환하며, 찾지 못하면 null을 반환함.</returns>
        protected override LifetimeScope FindParent()
        {
            // Keyed by the scene this object lives in, so only the first SceneScope in a scene
            // receives the registered parent. Any later one gets null.
            bool isSuccessful = SceneScopeHierarchyManager.UnregisterParentScope(gameObject.scene, out LifetimeScope parentScope);
            if (isSuccessful == false)
            {
                return null;
            }
            return parentScope;
        }

        /// <summary>
        /// 씬 내의 서비스 및 컴포넌트 타입들을 컨테이너에 등록하거나 컨테이너를 설정함.
        /// </summary>
        /// <param name="sceneScopeContainerBuilder">컨테이너 설정을 위한 빌더 객체</param>
        protected override void Configure(IContainerBuilder sceneScopeContainerBuilder)
        {
            // 이 GameObject의 MonoBehaviour들이 씬 스코프에서
            // 자동으로 주입되도록 설정함
            autoInjectGameObjects.Add(gameObject);

            // The pooled list is returned when the block ends. Installers must not keep it.
            using (ListPool<ISceneScopeInstaller>.Get(out var installers))
            {
                // Collects installers on this object and its active children, including SceneBase
                // and ServiceBase components placed under this scope.
                GetComponentsInChildren(installers);
                List<Exception> exceptions = new();
                // Installer exceptions are gathered instead of stopping the loop, so every
                // installer gets a chance to register.
                installers.ForEach(installer =>
                {
                    try
                    {
                        installer.InstallBindingsInSceneScope(sceneScopeContainerBuilder);
                    }
                    catch (Exception e)
                    {
                        exceptions.Add(e);
                    }
                });
                if (exceptions.Count > 0)
                {
                    // All failures are reported together in one AggregateException, after the
                    // successful installers have already added their bindings.
                    throw new AggregateException($"failed to install bindings.\n", exceptions);
                }
            }
        }
    }
}
