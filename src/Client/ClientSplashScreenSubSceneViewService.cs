using Animancer;
using Cysharp.Threading.Tasks;
using R3;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using Telbenix.Core;
using UnityEngine;
using UnityEngine.UI;
using ZLinq;

namespace Telbenix.Client
{
    /// <summary>
    /// SplashScreenSubScene의 ClientSplashScreenSubSceneView 의 실제 View 동작을 처리하는 로직 객체
    /// </summary>
    public sealed class ClientSplashScreenSubSceneViewService : ViewServiceBase
    {
    }
}
