// Stand-in for Unity's Localization package, UnityEngine.Localization.Settings: LocalizationSettings.StringDatabase
// and its GetLocalizedStringAsync, with plain string table and entry names. A table is Localization/<table>.json
// beside the program: one JSON object of key to English text. A key the table lacks gives Unity's fallback text;
// a missing table fails the handle.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        public static LocalizedStringDatabase StringDatabase { get; } = new();
    }

    public sealed class LocalizedStringDatabase
    {
        internal LocalizedStringDatabase()
        {
        }

        /// <summary>Reads the table on the next frame and completes with the entry's text.</summary>
        public AsyncOperationHandle<string> GetLocalizedStringAsync(string tableReference, string tableEntryReference)
        {
            return new(ResourceOperation.Run(() =>
            {
                var path = Path.Combine(System.AppContext.BaseDirectory, "Localization", tableReference + ".json");
                var table = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path));
                return table.TryGetValue(tableEntryReference, out var text) ? text : $"No translation found for '{tableEntryReference}' in {tableReference}";
            }));
        }
    }
}
