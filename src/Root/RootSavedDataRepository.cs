/*
 * Persists one SavedData object as indented JSON, encrypted with a fixed password and the salt
 * stored under the "sd_s" key, then Base64-encoded into data/sd.dat under the persistent data
 * folder. GetSavedData loads the file on its first call and caches the object, and later calls
 * return the cached instance. Save and Load both need a non-empty salt from the salt repository;
 * without one they skip silently or return null. A missing, empty or unreadable file leads to a
 * new default SavedData being written.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Telbenix.Utility;
using UnityEngine;
using VContainer;
using Cryptography = Telbenix.Utility.Cryptography;

namespace Telbenix.Root
{
    /// <summary>
    /// 保存データリポジトリ(Root.Messaging)
    /// </summary>
    public sealed class RootSavedDataRepository : RootRepositoryBase, IRootSavedDataRepository
    {
        #region Constant

        /// <summary>
        /// 保存データファイル保存先(パス)
        /// </summary>
        const string SAVED_DATA_FILE_PATH = "data/";

        /// <summary>
        /// 保存データファイル保存先(ファイル名)
        /// </summary>
        const string SAVED_DATA_FILE_NAME = "sd.dat";

        /// <summary>
        /// 保存データのパスワード
        /// </summary>
        const string SAVED_DATA_PASSWORD = "<SAVED_DATA_PASSWORD>";

        /// <summary>
        /// 保存データの鍵(ソルトファイルリポジトリ用)
        /// </summary>
        const string SAVED_DATA_SALT_KEY = "sd_s";

        #endregion

        #region Field

        /// <summary>
        /// ソルトリポジトリ
        /// </summary>
        [Inject] readonly IRootSaltRepository _rootSaltRepository;

        /// <summary>
        /// 保存データ
        /// </summary>
        SavedData _savedData;

        #endregion

        #region Method

        /// <summary>
        /// 保存データを取得する
        /// </summary>
        /// <returns>保存データ</returns>
        public SavedData GetSavedData()
        {
            // Callers get the cached instance itself, and changes they make to it are written when
            // SaveSavedData is next called.
            if (_savedData == null)
            {
                _savedData = Load();

                // A null result (missing, empty or undecryptable file, or no salt) is replaced by
                // a new default SavedData that is written to disk at once, so this method never
                // returns null.
                if (_savedData == null)
                {
                    SaveSavedData();
                }
            }

            return _savedData;
        }

        /// <summary>
        /// 保存データを保存する
        /// </summary>
        public void SaveSavedData()
        {
            // Calling this before any load writes a new default SavedData instead of the file's
            // contents.
            if (_savedData == null)
            {
                _savedData = new SavedData();
            }

            Save(_savedData);
        }

        /// <summary>
        /// 保存データをリセットする
        /// </summary>
        /// <returns></returns>
        public SavedData ResetSavedData()
        {
            // Discards the cached object, including any unsaved changes, and overwrites the file
            // with defaults.
            _savedData = new SavedData();

            Save(_savedData);

            return _savedData;
        }

        /// <summary>
        /// 保存データを読み込む
        /// </summary>
        /// <returns>保存データ</returns>
        SavedData Load()
        {
            CreateDirectory();

            try
            {
                if (File.Exists(GetFullPath()) is false)
                {
                    return null;
                }

                var base64Data = File.ReadAllText(GetFullPath());

                if (string.IsNullOrEmpty(base64Data))
                {
                    return null;
                }

                var base64Salt = _rootSaltRepository.GetBase64Salt(SAVED_DATA_SALT_KEY);

                if (string.IsNullOrEmpty(base64Salt))
                {
                    return null;
                }

                // Reverses Save: Base64 text becomes bytes, the bytes are decrypted with the
                // password and salt, and the result is decoded from UTF-8 into JSON.
                var encrypted = Convert.FromBase64String(base64Data);
                var decrypted = Telbenix.Utility.Cryptography.Decrypt(encrypted, SAVED_DATA_PASSWORD, base64Salt);
                var json = Encoding.UTF8.GetString(decrypted);
                
                var settings = new JsonSerializerSettings
                               {
                                   ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                                   TypeNameHandling = TypeNameHandling.None
                               };
                
                // A JSON literal null deserializes to null, which GetSavedData also treats as
                // missing data.
                return JsonConvert.DeserializeObject<SavedData>(json, settings);
            }
            catch (Exception e)
            {
                // Any failure, such as invalid Base64 or a failed decryption, overwrites the file
                // with defaults before null is returned. GetSavedData then replaces the _savedData
                // just set here with another default object and saves it again.
                ResetSavedData();

                Debug.LogError($"failed to load saved data\n[error message : {e.Message}]");
                return null;
            }
        }

        /// <summary>
        /// 保存データを保存する
        /// </summary>
        /// <param name="savedData">保存データ</param>
        void Save(SavedData savedData)
        {
            // CreateDirectory is outside the try, so its exceptions reach the caller; every later
            // step only logs.
            CreateDirectory();

            try
            {
                var base64Salt = _rootSaltRepository.GetBase64Salt(SAVED_DATA_SALT_KEY);

                if (string.IsNullOrEmpty(base64Salt))
                {
                    return;
                }

                // Type names are written into the JSON, while Load reads with
                // TypeNameHandling.None.
                var settings = new JsonSerializerSettings
                               {
                                   ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                                   TypeNameHandling = TypeNameHandling.All
                               };

                var json = JsonConvert.SerializeObject(savedData, Formatting.Indented, settings);

                var encryptedBytes = Cryptography.Encrypt(Encoding.UTF8.GetBytes(json), SAVED_DATA_PASSWORD, base64Salt);

                var data = Convert.ToBase64String(encryptedBytes);

                // The whole file is replaced on each save.
                File.WriteAllText(GetFullPath(), data);
            }
            catch (Exception e)
            {
                Debug.LogError($"failed to save saved data\n[error message : {e.Message}]");
            }
        }

        /// <summary>
        /// 保存データ格納ディレクトリのフルパスを取得する
        /// </summary>
        /// <returns>保存データ格納ディレクトリのフルパス</returns>
        string GetDirectory() => Path.Combine(Application.persistentDataPath, SAVED_DATA_FILE_PATH);

        /// <summary>
        /// 保存データファイルのフルパスを取得する
        /// </summary>
        /// <returns>保存データファイルのフルパス</returns>
        string GetFullPath() => Path.Combine(Application.persistentDataPath, SAVED_DATA_FILE_PATH, SAVED_DATA_FILE_NAME);

        /// <summary>
        /// 保存データの格納ディレクトリを作成する
        /// </summary>
        void CreateDirectory()
        {
            var directory = GetDirectory();

            if (Directory.Exists(directory) is false)
            {
                Directory.CreateDirectory(directory);
            }
        }

        #endregion
    }
}
