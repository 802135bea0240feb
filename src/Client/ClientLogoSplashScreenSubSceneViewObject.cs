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
    /// SplashScreenSubScene의 ClientSplashScreenSubSceneView 에 바인딩되어 있는 Unity 상 데이터 객체를 대신하는 MonoBehaviour
    /// </summary>
    public sealed class ClientLogoSplashScreenSubSceneViewObject : ViewObjectBase
    {
    }
}
