using VContainer;

namespace Telbenix.Core
{
    /// <summary>
    /// SceneScope 컨테이너에 의존성 관계를 설치하는 객체의 인터페이스임.
    /// SceneScope.Configure에서 이 GameObject와 자식 GameObject들의 Component 중 이 인터페이스를 구현한 것을 수집함.
    /// </summary>
    public interface ISceneScopeInstaller
    {
        /// <summary>
        /// SceneScope 컨테이너에 바인드(등록)함.
        /// </summary>
        /// <param name="sceneScopeContainerBuilder">SceneScope 컨테이너 빌더</param>
        void InstallBindingsInSceneScope(IContainerBuilder sceneScopeContainerBuilder);
    }
}
