/*
 * Keeps one Base64 salt per key in a file under the app's persistent data folder, creating the
 * folder on demand. GetBase64Salt reuses the stored salt, and it generates and writes a new one
 * when the file is missing or empty. GetRegeneratedBase64Salt always overwrites the salt. Failures
 * are logged and reported as an empty string, which callers treat as having no salt.
 */
using System;
using System.IO;
using UnityEngine;

namespace Telbenix.Root
{
    /// <summary>
    /// ソルトファイルリポジトリ(Root.Messaging)
    /// </summary>
    public sealed class RootSaltFileRepository : RootRepositoryBase, IRootSaltRepository
    {
        #region Constant

        /// <summary>
        /// ソルトファイル保存先(パス)
        /// </summary>
        const string SALT_FILE_PATH = "data/";

        /// <summary>
        /// ソルトファイル保存先(ファイル名)
        /// </summary>
        const string SALT_FILE_FILE_NAME = "{0}.dat";

        #endregion

        #region Method

        /// <summary>
        /// Base64形式でエンコードされたソルトを取得する
        /// </summary>
        /// <param name="key">鍵(データ保存単位に合わせた文字列)</param>
        /// <returns>Base64形式でエンコードされたソルト</returns>
        public string GetBase64Salt(string key)
        {
            // The folder is created outside the try, so a failure here reaches the caller instead
            // of turning into an empty string.
            CreateDirectory();

            try
            {
                var fullPath = GetFullPath(key);

                // The file content is returned as stored, without checking that it is valid
                // Base64.
                if (File.Exists(fullPath))
                {
                    var json = File.ReadAllText(fullPath);

                    // An empty file counts as no salt and is overwritten with a new one.
                    if (string.IsNullOrEmpty(json))
                    {
                        json = SaveBase64Salt(key);
                    }

                    return json;
                }
                else
                {
                    return SaveBase64Salt(key);
                }

            }
            catch (Exception e)
            {
                Debug.LogError($"failed to get base64 salt.\n[error message : {e.Message}]");
                return string.Empty;
            }
        }

        /// <summary>
        /// Base64形式でエンコードされたソルトを再生成する
        /// </summary>
        /// <param name="key">鍵(データ保存単位に合わせた文字列)</param>
        /// <returns>Base64形式でエンコードされたソルト</returns>
        public string GetRegeneratedBase64Salt(string key)
        {
            CreateDirectory();

            try
            {
                // Overwrites any salt stored under this key with a newly generated one.
                return SaveBase64Salt(key);
            }
            catch (Exception e)
            {
                Debug.LogError($"failed to get regenerated salt.\n[error message : {e.Message}]");
                return string.Empty;
            }
        }

        /// <summary>
        /// ソルトファイル格納ディレクトリのフルパスを取得する
        /// </summary>
        /// <returns>ソルトファイル格納ディレクトリのフルパス</returns>
        string GetDirectory() => Path.Combine(Application.persistentDataPath, SALT_FILE_PATH);

        /// <summary>
        /// ソルトファイルのフルパスを取得する
        /// </summary>
        /// <returns>ソルトファイルのフルパス</returns>
        string GetFullPath(string key) => Path.Combine(Application.persistentDataPath, SALT_FILE_PATH, string.Format(SALT_FILE_FILE_NAME, key));

        /// <summary>
        /// ソルトファイルの格納ディレクトリを作成する
        /// </summary>
        void CreateDirectory()
        {
            var directory = GetDirectory();

            if (Directory.Exists(directory) is false)
            {
                // Directory.CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// Base64形式でエンコードされたソルトをファイルに保存する
        /// </summary>
        /// <param name="key">鍵(データ保存単位に合わせた文字列)</param>
        /// <returns>Base64形式でエンコードされたソルト</returns>
        string SaveBase64Salt(string key)
        {
            try
            {
                // Example: key "sd_s" is written to <persistentDataPath>/data/sd_s.dat.
                var fullPath = GetFullPath(key);
                var json = Telbenix.Utility.Cryptography.GenerateBase64Salt();

                File.WriteAllText(fullPath, json);

                return json;
            }
            catch (Exception e)
            {
                // Errors are caught here too, so callers get an empty string rather than an
                // exception.
                Debug.LogError($"failed to save base64 salt.\n[error message : {e.Message}]");
                return string.Empty;
            }
        }

        #endregion
    }
}
