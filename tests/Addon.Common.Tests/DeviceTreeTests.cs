/*
 * Checks the V1, V2 and V3 device-tree utilities against one JSON tree read through the device
 * inventories. V2 utilities are F# function values, so they are called through Invoke, one curried
 * argument at a time. The tree is built so that each expected answer depends on pre-order and on
 * case- and space-insensitive key matching. VerifySysInfoUpdateV1 keeps a hash of the tree in app
 * state and reports whether it differs from the stored one.
 */
using System;
using System.IO;
using System.Linq;
using AddOn.Interfaces.V1;
using HostInterfaces.Adapters;
using IReaverAdapter.V1;
using IReaverAdapter.V3;
using Microsoft.FSharp.Core;
using Xunit;

namespace Addon.Common.Tests
{
    /// <summary>Job 6: the device tree read through the stand-in device inventory.</summary>
    public class DeviceTreeTests
    {
        // root has a property tree Model > Sub and two children; the backplane's service tag sits
        // nested in child "a" and so comes before the SMBIOS one of child "b" in pre-order.
        private const string Tree = @"{""name"": ""root"",
            ""properties"": [{""key"": ""Model"", ""values"": [""R1""], ""properties"": [{""key"": ""Sub"", ""values"": [""s""]}]}],
            ""children"": [
              {""name"": ""a"", ""properties"": [{""key"": ""Backplane"", ""properties"": [{""key"": "" servicetag "", ""values"": [""BP123""]}]}],
               ""children"": [{""name"": ""a1"", ""properties"": [{""key"": ""Enabled"", ""values"": [true]}, {""key"": ""Empty""}]}]},
              {""name"": ""b"", ""properties"": [{""key"": ""ServiceTag"", ""values"": [""SM456""]}, {""key"": ""Sub"", ""values"": [""late""]}]}]}";

        private static string WriteTree(string json)
        {
            string path = Path.Combine(Fixtures.NewTempDir(), "tree.json");
            File.WriteAllText(path, json);
            return path;
        }

        /// <summary>
        /// GetDeviceTree returns an option; .Value throws if the file could not be read, so a bad
        /// JSON fails the test here.
        /// </summary>
        private static DeviceV1 TreeV1(string json = Tree) => new DeviceInventoryV1(WriteTree(json), "en", new Version(1, 0)).GetDeviceTree().Value;

        /// <summary>
        /// The V3 inventory returns a tuple whose first item is the tree option.
        /// </summary>
        private static DeviceV3 TreeV3() => new DeviceInventoryV3(WriteTree(Tree), "en", new Version(1, 0)).GetDeviceTree().Item1.Value;

        [Fact]
        public void Flatten_GivesPreOrderOfDevicesAndProperties_InEveryVersion()
        {
            DeviceV1 root = TreeV1();
            DeviceV3 root3 = TreeV3();
            // Pre-order: a device comes before its children, and child a's subtree (a1) comes
            // before its sibling b.
            string[] devices = { "root", "a", "a1", "b" };
            Assert.Equal(devices, UtilitiesV1.FlattenDeviceTreeV1(root).Select(d => d.name));
            Assert.Equal(devices, UtilitiesV2.FlattenDeviceTreeV2.Invoke(root).Select(d => d.name));
            Assert.Equal(devices, UtilitiesV3.FlattenDeviceTreeV3(root3).Select(d => d.name));
            string[] properties = { "Model", "Sub" };
            // properties.Head is Model; flattening one property yields it and then its nested
            // properties.
            Assert.Equal(properties, UtilitiesV1.FlattenPropertyTreeV1(root.properties.Head).Select(p => p.key));
            Assert.Equal(properties, UtilitiesV2.FlattenPropertyTreeV2.Invoke(root.properties.Head).Select(p => p.key));
            Assert.Equal(properties, UtilitiesV3.FlattenPropertyTreeV3(root3.properties.Head).Select(p => p.key));
        }

        [Theory]
        [InlineData("sub", "s")]          // nested in the device's own property tree, before a child's
        [InlineData("ENABLED", "true")]   // in a grandchild
        [InlineData("Empty", null)]       // found, but without values
        [InlineData("Absent", null)]
        public void FindDeviceTreeProp_SearchesOwnPropertiesThenChildren(string key, string expected)
        {
            DeviceV1 root = TreeV1();
            Assert.Equal(expected, UtilitiesV1.FindDeviceTreePropV1(key, root)?.Value);
            Assert.Equal(expected, UtilitiesV2.FindDeviceTreePropV2.Invoke(key).Invoke(root)?.Value);
            // In V3 the found value is wrapped and its text is read through StringValue; if the
            // option is null, the whole expression is null.
            Assert.Equal(expected, UtilitiesV3.FindDeviceTreePropV3(key, TreeV3())?.Value.StringValue);
        }

        [Fact]
        public void GetServiceTag_GivesTheFirstInPreOrder_AndNoneForNoTree()
        {
            // The key " servicetag " is matched despite its spaces and casing, and BP123 sits
            // before SM456 in pre-order.
            Assert.Equal("BP123", UtilitiesV1.GetServiceTagV1(FSharpOption<DeviceV1>.Some(TreeV1())).Value);
            Assert.Equal("BP123", UtilitiesV2.GetServiceTagV2.Invoke(FSharpOption<DeviceV1>.Some(TreeV1())).Value);
            Assert.Equal("BP123", UtilitiesV3.GetServiceTagV3(FSharpOption<DeviceV3>.Some(TreeV3())).Value);
            // A null argument is the F# None.
            Assert.Null(UtilitiesV1.GetServiceTagV1(null));
            // A missing file makes the V3 inventory return no tree, and the service tag is then
            // None.
            Assert.Null(UtilitiesV3.GetServiceTagV3(new DeviceInventoryV3(Path.Combine(Fixtures.NewTempDir(), "none.json"), "en", new Version(1, 0)).GetDeviceTree().Item1));
        }

        [Fact]
        public void VerifySysInfoUpdate_ReportsAChangeOnlyWhenTheTreeHashChanges()
        {
            Captured captured = Fixtures.LoadAll();
            IAppStateDataStoreAdapterV1 state = Fixtures.NewAppState();

            // First call: nothing is cached yet, so it reports a change and stores the hash under
            // "sysinfo".
            Assert.True(UtilitiesV1.VerifySysInfoUpdateV1(Fixtures.Addon, TreeV1(), "sysinfo", state));
            string stored = state.RequestEntry("sysinfo").Value;
            // Same tree, same hash: no change reported.
            Assert.False(UtilitiesV1.VerifySysInfoUpdateV1(Fixtures.Addon, TreeV1(), "sysinfo", state));
            // Changing one property value changes the hash, so a change is reported and a new hash
            // is stored.
            Assert.True(UtilitiesV1.VerifySysInfoUpdateV1(Fixtures.Addon, TreeV1(Tree.Replace("SM456", "SM789")), "sysinfo", state));
            Assert.NotEqual(stored, state.RequestEntry("sysinfo").Value);

            // Line endings are normalised; each call logs two lines, the current hash and then the
            // cached one as an F# option.
            string[] log = captured.Log.ToString().Replace("\r", "").TrimEnd('\n').Split('\n');
            Assert.Equal(new[] {
                "INFO TestAddon 7 Current sysinfo hash: " + stored,
                "INFO TestAddon 7 Cached sysinfo hash: None",
                "INFO TestAddon 7 Current sysinfo hash: " + stored,
                "INFO TestAddon 7 Cached sysinfo hash: Some \"" + stored + "\"",
            }, log.Take(4));
        }
    }
}
