using System;
using System.IO;
using Addon.Common;
using AddOn.Interfaces.V1;
using HostInterfaces.Adapters;
using Xunit;

// The parameter mailboxes are shared by the whole process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Addon.Common.Tests
{
    /// <summary>The add-on that the tests pass to the library: the library reads its Id and Version.</summary>
    public sealed class TestAddon
    {
        public string Id { get; } = "TestAddon";
        public int Version { get; } = 7;
    }

    /// <summary>The lines that the stand-in logger and telemetry adapter wrote.</summary>
    public sealed class Captured
    {
        public readonly StringWriter Log = new StringWriter();
        public readonly StringWriter Telemetry = new StringWriter();
        public ILoggerAdapterV1 Logger => new TextLogger(Log);
        public ITelemetryAdapterV1 Tracker => new TextTelemetry(Telemetry);
    }

    public static class Fixtures
    {
        public static readonly TestAddon Addon = new TestAddon();

        /// <summary>Posts a Load of fresh capturing adapters to the V1-V4 parameter mailboxes, as the host does.</summary>
        public static Captured LoadAll()
        {
            Captured captured = new Captured();
            ILoggerAdapterV1 logger = captured.Logger;
            ITelemetryAdapterV1 telemetry = captured.Tracker;
            UtilitiesV1.ParameterStateV1.Post(UtilitiesV1.LoadParameterMsgs.NewLoad(new LoadParametersV1(logger, telemetry)));
            UtilitiesV2.ParameterStateV2.Post(UtilitiesV2.LoadParameterMsgsV2.NewLoad(new Addon.Interfaces.V2.LoadParametersV2(logger, telemetry)));
            UtilitiesV3.ParameterStateV3.Post(UtilitiesV3.LoadParameterMsgsV3.NewLoad(new Addon.Interfaces.V3.LoadParametersV3(logger, telemetry, null, null)));
            UtilitiesV4.ParameterStateV4.Post(UtilitiesV4.LoadParameterMsgsV4.NewLoad(new Addon.Interfaces.V4.LoadParametersV4(logger, telemetry)));
            return captured;
        }

        /// <summary>A new empty folder under the system's temporary folder.</summary>
        public static string NewTempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "addon-common-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>An app-state store kept in a file of a new temporary folder.</summary>
        public static IAppStateDataStoreAdapterV1 NewAppState()
        {
            return new JsonFileAppState(Path.Combine(NewTempDir(), "state.json"));
        }
    }
}
