// Stand-in for the host's system adapters, not the host itself: the device tree read from a JSON
// file, a fixed locale and version, and a process runner.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using IReaverAdapter.V1;
using IReaverAdapter.V2;
using IReaverAdapter.V3;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace HostInterfaces.Adapters
{
    /// <summary>
    /// Reads the device tree file and runs programs for the adapters below. The file holds one
    /// device:
    /// <code>
    /// {"name": "...",
    ///  "properties": [{"key": "...", "values": ["x", true], "properties": [ property, ... ]}],
    ///  "children": [ device, ... ]}
    /// </code>
    /// properties, children and values may each be left out (empty list); a missing name or key is
    /// "". A value's text is the JSON string itself, or the JSON text of any other value (true gives
    /// "true"). A missing file gives no tree; a malformed one throws.
    /// </summary>
    internal static class DeviceInventory
    {
        internal static FSharpOption<TDevice> ReadTree<TDevice, TProperty, TValue>(string path,
            Func<string, FSharpList<TDevice>, FSharpList<TProperty>, TDevice> device,
            Func<string, FSharpList<TValue>, FSharpList<TProperty>, TProperty> property,
            Func<JsonElement, TValue> value)
        {
            if (!File.Exists(path)) {
                return null;
            }
            TDevice ReadDevice(JsonElement e) => device(Text(e, "name"), Items(e, "children", ReadDevice), Items(e, "properties", ReadProperty));
            TProperty ReadProperty(JsonElement e) => property(Text(e, "key"), Items(e, "values", value), Items(e, "properties", ReadProperty));
            using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(path))) {
                return FSharpOption<TDevice>.Some(ReadDevice(document.RootElement));
            }
        }

        internal static string ValueText(JsonElement value)
        {
            return value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
        }

        /// <summary>Runs the program as the current user, waits for it and gives its exit code; None if it cannot be started.</summary>
        internal static FSharpOption<int> Run(string executablePath)
        {
            Process process;
            try {
                process = Process.Start(new ProcessStartInfo(executablePath) { UseShellExecute = false });
            }
            catch (Exception) {
                return null;
            }
            if (process == null) {
                return null;
            }
            using (process) {
                process.WaitForExit();
                return FSharpOption<int>.Some(process.ExitCode);
            }
        }

        private static string Text(JsonElement element, string name)
        {
            return element.TryGetProperty(name, out JsonElement text) && text.ValueKind == JsonValueKind.String ? text.GetString() : "";
        }

        private static FSharpList<T> Items<T>(JsonElement element, string name, Func<JsonElement, T> read)
        {
            return element.TryGetProperty(name, out JsonElement items) && items.ValueKind == JsonValueKind.Array
                ? ListModule.OfSeq(items.EnumerateArray().Select(read).ToList())
                : FSharpList<T>.Empty;
        }
    }

    /// <summary>
    /// The V1/V2 system adapter over a device tree file (format at DeviceInventory). language is
    /// taken for the same constructor as DeviceInventoryV3; the V1 contract has no locale.
    /// </summary>
    public sealed class DeviceInventoryV1 : IReaverAdapterV1, IReaverAdapterV2
    {
        private readonly string deviceTreeJsonPath;
        private readonly Version version;

        public DeviceInventoryV1(string deviceTreeJsonPath, string language, Version version)
        {
            this.deviceTreeJsonPath = deviceTreeJsonPath;
            this.version = version;
        }

        /// <summary>The device tree read from the file now, or None when the file is missing.</summary>
        public FSharpOption<DeviceV1> GetDeviceTree()
        {
            return DeviceInventory.ReadTree<DeviceV1, DevicePropertyV1, string>(deviceTreeJsonPath,
                (name, children, properties) => new DeviceV1(name, children, properties),
                (key, values, properties) => new DevicePropertyV1(key, values, properties),
                DeviceInventory.ValueText);
        }

        public FSharpOption<Version> GetVersion()
        {
            return FSharpOption<Version>.Some(version);
        }

        public FSharpOption<int> RunExecutableWithUserImpersonation(string executablePath)
        {
            return DeviceInventory.Run(executablePath);
        }
    }

    /// <summary>The V3 system adapter (also V1/V2) over a device tree file (format at DeviceInventory).</summary>
    public sealed class DeviceInventoryV3 : IReaverAdapterV3, IReaverAdapterV1, IReaverAdapterV2
    {
        private readonly string deviceTreeJsonPath;
        private readonly string language;
        private readonly Version version;

        public DeviceInventoryV3(string deviceTreeJsonPath, string language, Version version)
        {
            this.deviceTreeJsonPath = deviceTreeJsonPath;
            this.language = language;
            this.version = version;
        }

        /// <summary>The device tree read from the file now, or (None, None) when the file is missing; the Guid is always None.</summary>
        public Tuple<FSharpOption<DeviceV3>, FSharpOption<Guid>> GetDeviceTree()
        {
            FSharpOption<DeviceV3> tree = DeviceInventory.ReadTree<DeviceV3, DevicePropertyV3, DevicePropertyValueV3>(deviceTreeJsonPath,
                (name, children, properties) => new DeviceV3(name, children, properties),
                (key, values, properties) => new DevicePropertyV3(key, values, properties),
                value => new DevicePropertyValueV3(DeviceInventory.ValueText(value),
                    value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False ? FSharpOption<bool>.Some(value.GetBoolean()) : null));
            return Tuple.Create(tree, (FSharpOption<Guid>)null);
        }

        public LocaleV3 GetLocale()
        {
            return new LocaleV3(language);
        }

        public FSharpOption<Version> GetVersion()
        {
            return FSharpOption<Version>.Some(version);
        }

        public FSharpOption<int> RunExecutableWithUserImpersonation(string executablePath)
        {
            return DeviceInventory.Run(executablePath);
        }
    }
}
