// Stand-in for the updater program (cl_mirror_vr_patcher.exe) the title screen starts with the chosen version
// entry as Base64 of its JSON. It decodes the argument and writes the entry, as indented JSON, to
// patcher_entry.json beside itself, so a run can show what it was given.
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Patcher
{
    internal static class Program
    {
        public const string ENTRY_FILE = "patcher_entry.json";

        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: cl_mirror_vr_patcher BASE64_OF_VERSION_ENTRY_JSON");
                return 2;
            }

            JsonNode _entry;
            try
            {
                _entry = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(args[0])));
            }
            catch (Exception _ex) when (_ex is FormatException or JsonException)
            {
                Console.Error.WriteLine($"not a Base64 JSON version entry: {_ex.Message}");
                return 2;
            }

            var _json = _entry.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            var _path = Path.Combine(AppContext.BaseDirectory, ENTRY_FILE);
            File.WriteAllText(_path, _json + Environment.NewLine);
            Console.WriteLine($"patcher received:{Environment.NewLine}{_json}{Environment.NewLine}written to {_path}");
            return 0;
        }
    }
}
