/*
 * Exercises ClientPatchService.PatchAsync against a temporary remote content folder and a cache
 * under persistentDataPath. StartPlayer gives every test a new root folder and a fresh engine
 * scene, with the service placed under a scene scope and resolved from that scope's container.
 * Publish writes bundle files and a catalog.json naming a hash and each bundle's size. Patch
 * drives PatchAsync one frame at a time and records the sizes passed to the confirm callback and
 * every progress report. The tests check an unchanged catalog, a declined or accepted download,
 * and a missing remote bundle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Telbenix.Client;
using Telbenix.Core;
using UnityEngine;
using UnityEngine.AddressableAssets;
using VContainer;
using Xunit;

namespace VRViewer.Tests
{
    /// <summary>ClientPatchService.PatchAsync against a remote content folder and a cache under persistentDataPath.</summary>
    [Collection("Engine")]
    public sealed class PatchServiceTests : IDisposable
    {
        /// <summary>
        /// Every temporary root StartPlayer creates, so Dispose can delete all of them after the
        /// test.
        /// </summary>
        readonly List<string> _roots = new();

        public void Dispose()
        {
            foreach (var root in _roots)
            {
                // IOException also covers a root that is already gone, so cleanup never fails a
                // test.
                try { Directory.Delete(root, true); }
                catch (IOException) { }
            }
        }

        #region Helpers

        /// <summary>A fresh player with the patch service under its scene scope, a remote folder and an empty data folder.</summary>
        ClientPatchService StartPlayer(out string remote, out string cache)
        {
            // The "N" format gives 32 hex digits without hyphens, so each call gets its own folder
            // name.
            var root = Path.Combine(Path.GetTempPath(), "vrviewer-patch-" + Guid.NewGuid().ToString("N"));
            _roots.Add(root);
            remote = Path.Combine(root, "remote");
            Directory.CreateDirectory(remote);
            // The cache path below is derived from this, so the service's cache is expected inside
            // the same temporary root.
            Application.persistentDataPath = Path.Combine(root, "data");
            cache = Path.Combine(Application.persistentDataPath, "AddressablesCache");
            Addressables.RemoteContentFolder = remote;

            // Clears scenes left by an earlier test before this player's scene is built.
            EngineLoop.Reset();
            SceneScope scope = null;
            var scene = EngineLoop.CreateScene("patch", _ =>
            {
                var go = new GameObject("scene scope");
                scope = go.AddComponent<SceneScope>();
                var service = new GameObject("patch service");
                service.transform.SetParent(go.transform, false);
                service.AddComponent<ClientPatchService>();
            });
            EngineLoop.ActivateScene(scene);
            // One frame runs before the service is resolved from the scope's container.
            EngineLoop.RunFrame(0.1f);
            return scope.Container.Resolve<ClientPatchService>();
        }

        /// <summary>Writes the bundles (name and byte count) and a catalog.json listing them under the given hash.</summary>
        static void Publish(string folder, string hash, params (string file, int size)[] bundles)
        {
            Directory.CreateDirectory(folder);
            // Byte i is (byte)i, so the content wraps around: a 300-byte bundle holds 0 to 255 and
            // then 0 to 43.
            foreach (var (file, size) in bundles) File.WriteAllBytes(Path.Combine(folder, file), Enumerable.Range(0, size).Select(i => (byte)i).ToArray());
            // Newtonsoft keeps the member names, giving
            // {"hash":…,"bundles":[{"file":…,"size":…}]}.
            var catalog = new { hash, bundles = bundles.Select(b => new { b.file, b.size }) };
            File.WriteAllText(Path.Combine(folder, "catalog.json"), JsonConvert.SerializeObject(catalog));
        }

        /// <summary>Runs PatchAsync to its end, one frame at a time; returns the sizes asked about and the statuses reported.</summary>
        static (List<long> asked, List<(long done, long total)> reports) Patch(ClientPatchService service, bool answer)
        {
            var asked = new List<long>();
            var reports = new List<(long, long)>();
            // The first callback receives the total size to download and returns the test's
            // answer; the second records (done, total) progress.
            var patching = service.PatchAsync(
                async size =>
                {
                    asked.Add(size);
                    return answer;
                },
                (done, total) => reports.Add((done, total))).GetAwaiter();
            // At most 100 frames of 0.1 s, which is ten engine seconds, before the completion
            // assert fails.
            for (int i = 0; i < 100 && !patching.IsCompleted; i++)
            {
                EngineLoop.RunFrame(0.1f);
            }
            Assert.True(patching.IsCompleted);
            // GetResult rethrows any exception from PatchAsync, which the failed-download test
            // relies on.
            patching.GetResult();
            return (asked, reports);
        }

        /// <summary>
        /// Returns an empty array when the cache folder was never created, for example after a
        /// declined download.
        /// </summary>
        static string[] Bundles(string cache) =>
            Directory.Exists(cache) ? Directory.GetFiles(cache).Select(Path.GetFileName).Where(f => f != "catalog.json").OrderBy(f => f).ToArray() : Array.Empty<string>();

        #endregion

        [Fact]
        public void UnchangedCatalogOrNothingNewToDownloadReturnsWithoutAsking()
        {
            var service = StartPlayer(out var remote, out var cache);
            Publish(remote, "v1", ("scenes_a1.bundle", 300));
            Publish(cache, "v1", ("scenes_a1.bundle", 300));

            var unchanged = Patch(service, true);
            Assert.Empty(unchanged.asked);
            Assert.Empty(unchanged.reports);

            // A new catalog whose only bundle is already cached: applied, with nothing to ask about.
            File.WriteAllText(Path.Combine(remote, "catalog.json"), File.ReadAllText(Path.Combine(remote, "catalog.json")).Replace("v1", "v2"));
            // The Replace changes only the hash, because no bundle name contains "v1".
            var nothingNew = Patch(service, true);
            Assert.Empty(nothingNew.asked);
            Assert.Empty(nothingNew.reports);
            Assert.Contains("\"v2\"", File.ReadAllText(Path.Combine(cache, "catalog.json")));
            Assert.Equal(new[] { "scenes_a1.bundle" }, Bundles(cache));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheAnswerDecidesWhetherTheBundlesAreDownloadedWithProgressIntoTheCache(bool answer)
        {
            var service = StartPlayer(out var remote, out var cache);
            Publish(remote, "v1", ("scenes_a1.bundle", 1000), ("ui_b7.bundle", 2500));

            var (asked, reports) = Patch(service, answer);

            // The confirm callback is asked once, with the sum 1000 + 2500 = 3500.
            Assert.Equal(new long[] { 3500 }, asked);
            if (!answer)
            {
                Assert.Empty(reports);
                Assert.Empty(Bundles(cache));
                return;
            }
            Assert.All(reports, r => Assert.Equal(3500, r.total));
            // The done values must already be in ascending order, so progress never goes
            // backwards.
            Assert.Equal(reports.Select(r => r.done).OrderBy(d => d), reports.Select(r => r.done));
            Assert.Contains(reports, r => r.done > 0 && r.done < 3500);
            Assert.Equal((3500L, 3500L), reports[^1]);
            Assert.Equal(new[] { "scenes_a1.bundle", "ui_b7.bundle" }, Bundles(cache));
            Assert.Equal(File.ReadAllBytes(Path.Combine(remote, "ui_b7.bundle")), File.ReadAllBytes(Path.Combine(cache, "ui_b7.bundle")));
        }

        [Fact]
        public void AFailedDownloadFailsThePatch()
        {
            var service = StartPlayer(out var remote, out var cache);
            Publish(remote, "v1", ("scenes_a1.bundle", 1000), ("ui_b7.bundle", 2500));
            // The bundle stays listed in the catalog but its file is removed, so downloading it
            // must fail.
            File.Delete(Path.Combine(remote, "ui_b7.bundle"));

            // Only the message is fixed; any exception type is accepted.
            var exception = Assert.ThrowsAny<Exception>(() => Patch(service, true));
            Assert.Equal("failed to download bundles", exception.Message);
        }
    }
}
