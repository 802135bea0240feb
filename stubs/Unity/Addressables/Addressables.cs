// Stand-in for Unity's Addressables package, UnityEngine.AddressableAssets.Addressables: scene loading and unloading,
// the remote catalog update and the bundle download the patch service makes. Every operation completes on the main
// thread on a later frame; a failure fails the handle (awaiting it throws).
//
// Stand-in only, set by the host or a test:
// - RegisterScene(address, build): the builder that composes the scene loaded under that address (scenes are not
//   files here). LoadSceneAsync of an unknown address fails the handle.
// - RemoteContentFolder: the folder standing in for the remote content server. Its layout:
//     catalog.json   {"hash": "<catalog version>", "bundles": [{"file": "<bundle file>", "size": <bytes>}, ...]}
//     <bundle file>  each bundle the catalog lists, beside it (a build names a bundle by its content hash, so a
//                    changed bundle comes under a new file name)
//   The cache, <persistentDataPath>/AddressablesCache, has the same layout: the last applied catalog.json and the
//   bundles downloaded so far. A catalog update is a remote hash other than the cached one; a bundle is downloaded
//   when no file of its name is in the cache. A catalog's keys are its bundle file names, located through the
//   applied catalog; a locator is no key.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        #region Scenes

        static readonly Dictionary<string, Action<Scene>> _sceneBuilders = new();

        /// <summary>Stand-in only: the builder that creates the objects of the scene loaded under this address.</summary>
        public static void RegisterScene(string address, Action<Scene> build) => _sceneBuilders[address] = build;

        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneParameters loadSceneParameters, bool activateOnLoad = true, int priority = 100) =>
            LoadScene(key, activateOnLoad);

        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneParameters loadSceneParameters, SceneReleaseMode releaseMode, bool activateOnLoad = true, int priority = 100) =>
            LoadScene(key, activateOnLoad);

        /// <summary>Scenes load additively, the only mode the code uses; the scene is named after the address's file name.</summary>
        static AsyncOperationHandle<SceneInstance> LoadScene(object key, bool activateOnLoad)
        {
            return new(ResourceOperation.Run(() =>
            {
                if (key is not string address || !_sceneBuilders.TryGetValue(address, out var build))
                {
                    throw new Exception($"No location found for key '{key}'");
                }
                var scene = EngineLoop.CreateScene(Path.GetFileNameWithoutExtension(address), build);
                if (activateOnLoad) EngineLoop.ActivateScene(scene);
                return new SceneInstance(scene);
            }));
        }

        /// <summary>Waits for the load if it is still running, then unloads its scene (nothing, if the load failed) and releases the load handle.</summary>
        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(AsyncOperationHandle<SceneInstance> handle, UnloadSceneOptions unloadOptions, bool autoReleaseHandle = true)
        {
            var operation = new ResourceOperation { AutoRelease = autoReleaseHandle };
            var load = handle._operation;
            if (!handle.IsValid())
            {
                EngineLoop.Context.Post(_ => operation.Fail(new Exception("Attempting to unload an invalid operation handle")), null);
                return new(operation);
            }
            load.Completed += () => EngineLoop.Context.Post(_ =>
            {
                load.Released = true;
                if (load.Result is SceneInstance instance) EngineLoop.UnloadScene(instance.Scene);
                operation.Succeed(load.Result);
            }, null);
            return new(operation);
        }

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(SceneInstance scene, UnloadSceneOptions unloadOptions, bool autoReleaseHandle = true)
        {
            return new(ResourceOperation.Run(() =>
            {
                if (scene.Scene.handle == 0 || !scene.Scene.IsValid()) throw new Exception("Scene is not loaded");
                EngineLoop.UnloadScene(scene.Scene);
                return scene;
            }, autoReleaseHandle));
        }

        #endregion

        #region Catalog and download

        sealed class Catalog
        {
            public string hash;
            public List<Bundle> bundles = new();
        }

        sealed class Bundle
        {
            public string file;
            public long size;
        }

        sealed class CatalogLocator : IResourceLocator
        {
            public CatalogLocator(Catalog catalog) => Bundles = catalog.bundles;

            public List<Bundle> Bundles { get; }
            public IEnumerable<object> Keys => Bundles.Select(b => b.file);
        }

        const string CATALOG = "catalog.json";

        /// <summary>Stand-in only: the folder standing in for the remote content server (layout at the top of this file).</summary>
        public static string RemoteContentFolder { get; set; }

        static string CacheFolder => Path.Combine(Application.persistentDataPath, "AddressablesCache");

        /// <summary>The remote catalogs whose hash differs from the applied one: none, or the remote catalog.json.</summary>
        public static AsyncOperationHandle<List<string>> CheckForCatalogUpdates(bool autoReleaseHandle = true) =>
            new(ResourceOperation.Run(CatalogsWithUpdates, autoReleaseHandle));

        /// <summary>Applies the catalogs (null: every updated one) to the cache; autoCleanBundleCache deletes cached bundles they no longer list.</summary>
        public static AsyncOperationHandle<List<IResourceLocator>> UpdateCatalogs(bool autoCleanBundleCache, IEnumerable<string> catalogs = null, bool autoReleaseHandle = true)
        {
            return new(ResourceOperation.Run(() =>
            {
                var locators = new List<IResourceLocator>();
                foreach (var path in catalogs?.ToList() ?? CatalogsWithUpdates())
                {
                    var catalog = ReadCatalog(path);
                    Directory.CreateDirectory(CacheFolder);
                    File.Copy(path, Path.Combine(CacheFolder, CATALOG), true);
                    locators.Add(new CatalogLocator(catalog));
                }
                if (autoCleanBundleCache)
                {
                    var listed = locators.Cast<CatalogLocator>().SelectMany(l => l.Bundles).Select(b => b.file).Append(CATALOG).ToHashSet();
                    foreach (var file in Directory.GetFiles(CacheFolder).Where(f => !listed.Contains(Path.GetFileName(f)))) File.Delete(file);
                }
                return locators;
            }, autoReleaseHandle));
        }

        /// <summary>The bytes still to download for the keys: the sizes of their bundles that are not in the cache.</summary>
        public static AsyncOperationHandle<long> GetDownloadSizeAsync(IEnumerable keys) =>
            new(ResourceOperation.Run(() => Missing(keys).Sum(b => b.size)));

        public enum MergeMode { Union }

        /// <summary>Copies the keys' bundles that are not in the cache from the remote folder, one a frame.</summary>
        public static AsyncOperationHandle DownloadDependenciesAsync(IEnumerable keys, MergeMode mode, bool autoReleaseHandle = false)
        {
            var operation = new ResourceOperation { AutoRelease = autoReleaseHandle };
            List<Bundle> pending;
            try { pending = Missing(keys); }
            catch (Exception e)
            {
                EngineLoop.Context.Post(_ => operation.Fail(e), null);
                return new(operation);
            }
            operation.Download.TotalBytes = pending.Sum(b => b.size);
            EngineLoop.AddUpdateAction(() =>
            {
                if (operation.Released) return false;
                if (pending.Count > 0)
                {
                    var bundle = pending[0];
                    pending.RemoveAt(0);
                    try
                    {
                        Directory.CreateDirectory(CacheFolder);
                        var target = Path.Combine(CacheFolder, bundle.file);
                        File.Copy(Path.Combine(RemoteContentFolder, bundle.file), target, true);
                        operation.Download.DownloadedBytes += new FileInfo(target).Length;
                    }
                    catch (Exception e)
                    {
                        operation.Fail(e);
                        return false;
                    }
                }
                if (pending.Count > 0) return true;
                operation.Succeed(null);
                return false;
            });
            return new(operation);
        }

        /// <summary>Stand-in: releasing an operation still downloading stops it.</summary>
        public static void Release(AsyncOperationHandle handle)
        {
            if (!handle.IsValid()) throw new Exception("Attempting to release an invalid operation handle");
            handle._operation.Released = true;
        }

        static List<string> CatalogsWithUpdates()
        {
            if (string.IsNullOrEmpty(RemoteContentFolder)) throw new Exception("No remote content folder is set (Addressables.RemoteContentFolder)");
            var remote = Path.Combine(RemoteContentFolder, CATALOG);
            var cached = Path.Combine(CacheFolder, CATALOG);
            var cachedHash = File.Exists(cached) ? ReadCatalog(cached).hash : null;
            return ReadCatalog(remote).hash == cachedHash ? new List<string>() : new List<string> { remote };
        }

        static Catalog ReadCatalog(string path) => JsonConvert.DeserializeObject<Catalog>(File.ReadAllText(path));

        static List<Bundle> AppliedBundles()
        {
            var cached = Path.Combine(CacheFolder, CATALOG);
            return File.Exists(cached) ? ReadCatalog(cached).bundles : new List<Bundle>();
        }

        /// <summary>The keys' bundles, located through the applied catalog (read once), that are not in the cache.</summary>
        static List<Bundle> Missing(object key)
        {
            var applied = AppliedBundles();
            return Bundles(key, applied).DistinctBy(b => b.file).Where(b => !File.Exists(Path.Combine(CacheFolder, b.file))).ToList();
        }

        static IEnumerable<Bundle> Bundles(object key, List<Bundle> applied) => key switch
        {
            IEnumerable keys and not string => keys.Cast<object>().SelectMany(k => Bundles(k, applied)).ToList(),
            string file when applied.Find(b => b.file == file) is { } bundle => new[] { bundle },
            _ => throw new Exception($"No location found for key '{key}'"),
        };

        #endregion
    }
}
