// Stand-in for the host's app-state adapter, not the host itself: a key/value store kept in a
// JSON file.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Core;

namespace HostInterfaces.Adapters
{
    /// <summary>
    /// App state as a flat JSON object of string to string in one file. A missing file is an
    /// empty store; every change is written back at once. Safe to use from several threads.
    /// </summary>
    public sealed class JsonFileAppState : IAppStateDataStoreAdapterV1
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { WriteIndented = true };

        private readonly string path;
        private readonly object gate = new object();
        private readonly Dictionary<string, string> entries;

        public JsonFileAppState(string path)
        {
            this.path = path;
            string text = File.Exists(path) ? File.ReadAllText(path) : "";
            entries = (string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(text)) ?? new Dictionary<string, string>();
        }

        public FSharpOption<string> RequestEntry(string key)
        {
            lock (gate) {
                return entries.TryGetValue(key, out string value) ? FSharpOption<string>.Some(value) : null;
            }
        }

        public void AddEntry(string key, string value)
        {
            lock (gate) {
                entries[key] = value;
                Save();
            }
        }

        public void RemoveEntry(string key)
        {
            lock (gate) {
                if (entries.Remove(key)) {
                    Save();
                }
            }
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, JsonSerializer.Serialize(entries, Options));
        }
    }
}
