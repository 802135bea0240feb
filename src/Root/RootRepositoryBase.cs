using System;
using Telbenix.Utility;

namespace Telbenix.Root
{
    /// <summary>
    /// リポジトリ基底
    /// </summary>
    public abstract class RootRepositoryBase : IDisposable
    {
        #region Field

        /// <summary>
        /// 破棄可能なオブジェクトのコレクション
        /// </summary>
        readonly SafeCompositeDisposable _safeCompositeDisposable = new();

        #endregion

        #region Destructor

        /// <summary>
        /// 破棄処理
        /// </summary>
        void IDisposable.Dispose() => _safeCompositeDisposable.Dispose();

        #endregion

        #region Method

        /// <summary>
        /// 最初に破棄を実行する破棄可能オブジェクトとして追加する
        /// </summary>
        /// <param name="disposable">破棄可能オブジェクト</param>
        protected void AddToFirstDisposable(IDisposable disposable) => _safeCompositeDisposable.AddFirst(disposable);

        /// <summary>
        /// 最後に破棄を実行する破棄可能オブジェクトとして追加する
        /// </summary>
        /// <param name="disposable">破棄可能オブジェクト</param>
        protected void AddToLastDisposable(IDisposable disposable) => _safeCompositeDisposable.AddLast(disposable);

        #endregion
    }
}
