/*
 * Holds a TMP_Text message that Show fills in with the given message before awaiting the base
 * class Show with the same cancellation token.
 */
using Cysharp.Threading.Tasks;
using Telbenix.Core;
using TMPro;
using Sirenix.Serialization;
using System.Threading;

namespace Telbenix.Client
{
    public sealed class ClientCircleProgressMainSceneViewObject : ViewObjectBase
    {
        [OdinSerialize]
        private readonly TMP_Text _messageText = null!;

        public async UniTask Show(string message, CancellationToken cancellationToken = default)
        {
            _messageText.text = message;

            await base.Show(cancellationToken);
        }
    }
}
