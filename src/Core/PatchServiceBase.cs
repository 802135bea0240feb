using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Telbenix.Core
{
    /// <summary>
    /// 리소스 패치(번들 다운로드) 기능을 제공하는 서비스 기본 클래스임.
    /// ServiceBase를 상속받고 Unity Addressables를 사용한 리소스 업데이트 및 다운로드 로직을 구현함.
    /// </summary>
    public abstract class PatchServiceBase : ServiceBase
    {
        #region Delegates
        /// <summary>
        /// 다운로드 용량을 확인하고 사용자에게 확인을 받는 함수 형식임.
        /// </summary>
        /// <param name="downloadSize">다운로드할 파일의 총 용량 (바이트 단위)</param>
        /// <returns>리소스 다운로드 여부</returns>
        public delegate UniTask<bool> AskDownloadingAsyncDelegate(long downloadSize);

        /// <summary>
        /// 다운로드 진행 상태를 보고하는 함수 형식임.
        /// </summary>
        /// <param name="downloadedBytes">이미 다운로드된 용량 (바이트 단위)</param>
        /// <param name="totalBytes">다운로드할 총 용량 (바이트 단위)</param>
        public delegate void DownloadingStatusDelegate(long downloadedBytes, long totalBytes);
        #endregion

        #region 에셋 번들 패치(다운로드) 관련 함수들
        /// <summary>
        /// Unity Addressables를 사용하여 리소스 업데이트 및 다운로드를 수행함.
        /// Addressables 카탈로그 업데이트 확인, 다운로드 용량 계산, 사용자 확인을 거쳐
        /// 실제 리소스 번들을 다운로드함. 진행 상황은 콜백을 통해 보고됨.
        /// </summary>
        /// <param name="askDownloadingAsync">다운로드 용량 획득 시 사용자 확인을 비동기로 요청하는 콜백 함수</param>
        /// <param name="onDownloadingStatus">다운로드 중 진행 상황을 보고하는 콜백 함수</param>
        /// <param name="cancellationToken">다운로드 작업 취소를 위한 토큰</param>
        public async UniTask PatchAsync(
            AskDownloadingAsyncDelegate askDownloadingAsync,
            DownloadingStatusDelegate onDownloadingStatus,
            CancellationToken cancellationToken = default)
        {
            // Starts as a default handle so the finally block can check validity even when the
            // method leaves before any download begins.
            AsyncOperationHandle downloadDependenciesHandle = default;
            try
            {
                // The linked token cancels when either the service is disposed or the caller
                // cancels. It requires Initialize to have run, because _runCTS is null before
                // that.
                using var linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(_runCTS.Token, cancellationToken);

                // 카탈로그 업데이트 확인 (리모트 카탈로그 서버가 셋팅 안된 경우 에러 발생함)
                var catalogsToUpdate = await Addressables.CheckForCatalogUpdates(autoReleaseHandle: true).ToUniTask(cancellationToken: linkedCTS.Token);
                // An empty list means there is no catalog update, so nothing is downloaded and the
                // callbacks are never invoked.
                if (catalogsToUpdate.Count == 0)
                {
                    return;
                }

                // 카탈로그 업데이트
                var updateCatalogs = await Addressables.UpdateCatalogs(true, catalogsToUpdate, autoReleaseHandle: true).ToUniTask(cancellationToken: linkedCTS.Token);

                // 다운로드 용량 획득 (the updated catalogs' keys locate the bundles; a locator itself is no key)
                var updateKeys = updateCatalogs.SelectMany(locator => locator.Keys).ToList();
                var downloadSize = await Addressables.GetDownloadSizeAsync(updateKeys).ToUniTask(cancellationToken: linkedCTS.Token);
                // Zero bytes means everything is already cached, so the user is not asked.
                if (downloadSize == 0)
                {
                    return;
                }

                // 다운로드 여부 확인
                var isDownload = await askDownloadingAsync(downloadSize);
                // If the user declines, the method returns without downloading and without
                // reporting any status.
                if (isDownload == false)
                {
                    return;
                }

                // 번들 다운로드
                downloadDependenciesHandle = Addressables.DownloadDependenciesAsync(updateKeys, Addressables.MergeMode.Union, autoReleaseHandle: false);
                // Polls once per frame. The token passed to the wait is how cancellation
                // interrupts the loop.
                while (downloadDependenciesHandle.IsDone == false)
                {
                    onDownloadingStatus(downloadDependenciesHandle.GetDownloadStatus().DownloadedBytes, downloadDependenciesHandle.GetDownloadStatus().TotalBytes);
                    await UniTask.WaitForEndOfFrame(linkedCTS.Token);
                }
                // A failed download ends the loop too; it fails the patch instead of returning as done.
                if (downloadDependenciesHandle.Status == AsyncOperationStatus.Failed)
                {
                    throw new System.Exception("failed to download bundles", downloadDependenciesHandle.OperationException);
                }
                // A final report after completion lets the caller see the last values, for example
                // 5242880 of 5242880 bytes.
                onDownloadingStatus(downloadDependenciesHandle.GetDownloadStatus().DownloadedBytes, downloadDependenciesHandle.GetDownloadStatus().TotalBytes);
                Addressables.Release(downloadDependenciesHandle);
            }
            finally
            {
                // Covers an exception or cancellation in the middle of the download, which skips
                // the Release inside the try block.
                if (downloadDependenciesHandle.IsValid() == true)
                {
                    Addressables.Release(downloadDependenciesHandle);
                }
            }
        }
        #endregion
    }
}
