using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Pool;
using VContainer;
using VContainer.Unity;

namespace Telbenix.Core
{
    /// <summary>
    /// ChildScope는 SceneScope를 부모(혹은 조상)로 가지는 LifetimeScope임.
    /// SceneScope에서 제공된 DI 환경을 상속받고 추가적인
    /// IChildScopeInstaller 설치도 가능함.
    ///
    /// GameObject 기반으로 독립적인 라이프타임과
    /// DI 환경을 생성함.
    /// </summary>
    [DefaultExecutionOrder(Int32.MinValue + 200)]
    public sealed class ChildScope : LifetimeScope
    {
        /// <summary>
        /// SceneScopeHierarchyManager를 통해 부모 LifetimeScope를 찾음.
        /// SceneScopeHierarchyManager에 등록된 이 ChildScope 인스턴스의
        /// GameObject에 대한 부모 스코프를 찾음.
        /// </summary>
        /// <returns>부모 LifetimeScope (찾지 못한 경우 null)</returns>
        protected override LifetimeScope FindParent()
        {
            // Consumes the entry registered for this exact GameObject. The parent must be
            // registered before this scope looks it up; otherwise this returns null.
            bool isSuccessful = SceneScopeHierarchyManager.UnregisterParentScope(gameObject, out LifetimeScope parentScope);
            if (isSuccessful == false)
            {
                return null;
            }
            return parentScope;
        }

        /// <summary>
        /// 이 GameObject와 자식 GameObject들의 Component 중 IChildScopeInstaller를 구현한 클래스들을 찾아
        /// ChildScope.Configure에 전달된 childScopeContainerBuilder에 의존성 관계를 설치함.
        /// </summary>
        /// <param name="childScopeContainerBuilder">컨테이너 의존성 관계를 설정하는 childScopeContainerBuilder</param>
        protected override void Configure(IContainerBuilder childScopeContainerBuilder)
        {
            // 이 GameObject의 MonoBehaviour들이 자식 스코프에서
            // 자동으로 주입되도록 설정함
            autoInjectGameObjects.Add(gameObject);

            // The pooled list goes back to the pool at the end of the block, so no installer may
            // keep a reference to it.
            using (ListPool<IChildScopeInstaller>.Get(out var installers))
            {
                // Uses Unity's default GetComponentsInChildren, which collects components on this
                // object and its active children only.
                GetComponentsInChildren(installers);
                List<Exception> exceptions = new();
                // Every installer runs even when an earlier one throws. Collecting the failures
                // keeps one bad installer from hiding errors in the others.
                installers.ForEach(installer =>
                {
                    try
                    {
                        installer.InstallBindingsInChildScope(childScopeContainerBuilder);
                    }
                    catch (Exception e)
                    {
                        exceptions.Add(e);
                    }
                });
                if (exceptions.Count > 0)
                {
                    // This is thrown only after all installers have run, so the builder already
                    // holds the bindings from the installers that succeeded.
                    throw new AggregateException($"failed to install bindings.\n", exceptions);
                }
            }
        }
    }
}
