/*
 * Tests the per-version parameter mailboxes and the logging and telemetry functions that depend on
 * them. Each test that logs first calls Fixtures.LoadAll, which supplies a Captured holding the
 * log and telemetry writers. The mailbox tests reach the F# agent types by reflection, because
 * their message and reply types are only known at run time. FreshContext loads a second copy of
 * the library so that mailboxes which have never received a Load can be checked. Output is
 * compared line by line: the level, the addon name and version from the fixture addon, then the
 * message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Addon.Common;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using HostInterfaces.Adapters;
using Xunit;

namespace Addon.Common.Tests
{
    /// <summary>Jobs 1-3: the parameter mailboxes, LogAddon and TelemetryAddonAction in V1-V4.</summary>
    public class ParametersLoggingTelemetryTests
    {
        /// <summary>
        /// Maps a version tag to that version's LogAddon function so one theory can drive all four
        /// with the same calls.
        /// </summary>
        private static readonly Dictionary<string, Action<TestAddon, Utilities.LogLevel, string>> Loggers = new Dictionary<string, Action<TestAddon, Utilities.LogLevel, string>>
        {
            ["V1"] = UtilitiesV1.LogAddonV1,
            ["V2"] = UtilitiesV2.LogAddonV2,
            ["V3"] = UtilitiesV3.LogAddonV3,
            ["V4"] = UtilitiesV4.LogAddonV4,
        };

        /// <summary>
        /// Keyed by the version number. Each telemetry function takes the action, optional details,
        /// an optional metadata map and the addon; a C# null is passed for None.
        /// </summary>
        private static readonly Dictionary<int, Action<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, TestAddon>> Trackers = new Dictionary<int, Action<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, TestAddon>>
        {
            [1] = UtilitiesV1.TelemetryAddonActionV1,
            [2] = UtilitiesV2.TelemetryAddonActionV2,
            [3] = UtilitiesV3.TelemetryAddonActionV3,
            [4] = UtilitiesV4.TelemetryAddonActionV4,
        };

        /// <summary>Loads a library copy of its own, whose mailboxes no other test has loaded.</summary>
        private sealed class FreshContext : AssemblyLoadContext
        {
            /// <summary>
            /// Collectible, so the copy it loads can be unloaded in the finally block of the test
            /// that uses it.
            /// </summary>
            public FreshContext() : base(isCollectible: true) { }
            /// <summary>
            /// Returning null sends every dependency back to the default context. Only the library
            /// loaded by path is a separate copy, so types such as TestAddon and FSharp.Core stay
            /// shared with the test assembly.
            /// </summary>
            protected override Assembly Load(AssemblyName name) => null;
        }

        /// <summary>Posts GetAdapters to ParameterStateV{version} of the given library copy and returns the reply.</summary>
        private static object GetAdapters(Assembly library, int version)
        {
            // ParameterStateV{n} is a static property of the module, read with a null target.
            object mailbox = library.GetType("Addon.Common.UtilitiesV" + version).GetProperty("ParameterStateV" + version).GetValue(null);
            // The mailbox's single generic argument is the F# message union, and NewGetAdapters is
            // the constructor of its GetAdapters case.
            MethodInfo newGetAdapters = mailbox.GetType().GetGenericArguments()[0].GetMethod("NewGetAdapters");
            // The case's only field is an AsyncReplyChannel<T>; its generic argument T is the
            // reply type Ask has to be closed over.
            Type reply = newGetAdapters.GetParameters()[0].ParameterType.GetGenericArguments()[0];
            // Ask is invoked by reflection because TMsg and TReply exist only as Type values here,
            // and a library copy from another load context has its own distinct types.
            return typeof(ParametersLoggingTelemetryTests).GetMethod(nameof(Ask), BindingFlags.NonPublic | BindingFlags.Static)
                .MakeGenericMethod(mailbox.GetType().GetGenericArguments()[0], reply).Invoke(null, new[] { mailbox, newGetAdapters });
        }

        /// <summary>
        /// Blocks until the agent answers GetAdapters on the channel built inside the converter.
        /// </summary>
        private static TReply Ask<TMsg, TReply>(FSharpMailboxProcessor<TMsg> mailbox, MethodInfo newGetAdapters)
        {
            // The null timeout is F# None, so PostAndReply waits without a limit.
            return mailbox.PostAndReply(FSharpFunc<FSharpAsyncReplyChannel<TReply>, TMsg>.FromConverter(rc => (TMsg)newGetAdapters.Invoke(null, new object[] { rc })), null);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        [InlineData(4)]
        public void GetAdaptersAnswersTheLastLoad(int version)
        {
            object mailbox = typeof(UtilitiesV1).Assembly.GetType("Addon.Common.UtilitiesV" + version).GetProperty("ParameterStateV" + version).GetValue(null);
            MethodInfo newLoad = mailbox.GetType().GetGenericArguments()[0].GetMethod("NewLoad");
            Type parametersType = newLoad.GetParameters()[0].ParameterType;
            // Builds constructor arguments from the parameter list: the first gets a TextLogger,
            // the second a TextTelemetry, each on its own fresh writer, and any further parameter
            // gets null.
            object[] Parameters() => parametersType.GetConstructors()[0].GetParameters()
                .Select((p, i) => i == 0 ? (object)new TextLogger(new StringWriter()) : i == 1 ? new TextTelemetry(new StringWriter()) : null).ToArray();
            // Two distinct instances, so Assert.Same below can tell which Load the mailbox kept.
            object first = Activator.CreateInstance(parametersType, Parameters());
            object second = Activator.CreateInstance(parametersType, Parameters());
            // Post does not wait. The GetAdapters reply still comes after both Loads because the
            // agent handles its messages in the order they were posted.
            MethodInfo post = mailbox.GetType().GetMethod("Post");
            post.Invoke(mailbox, new[] { newLoad.Invoke(null, new[] { first }) });
            post.Invoke(mailbox, new[] { newLoad.Invoke(null, new[] { second }) });

            // This is the default library copy that other tests also load, so only the relative
            // order of these two Loads is checked.
            object reply = GetAdapters(typeof(UtilitiesV1).Assembly, version);

            Assert.NotNull(reply);
            // The reply is an F# option; Value reads the payload of Some, which must be the second
            // Load's object.
            Assert.Same(second, reply.GetType().GetProperty("Value").GetValue(reply));
        }

        [Fact]
        public void AgentHostHoldsTheV3MailboxAndTheAddonStateAgent()
        {
            // AgentHost lives in the AddonAgents namespace, and its fields are non-public statics.
            Type host = typeof(UtilitiesV3).Assembly.GetType("AddonAgents.AgentHost");
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;

            // Same reference: the host's ParameterMailbox field holds the very agent that
            // UtilitiesV3 exposes.
            Assert.Same(UtilitiesV3.ParameterStateV3, host.GetField("ParameterMailbox", flags).GetValue(null));
            Assert.NotNull(host.GetField("AddonStateAgent", flags).GetValue(null));
        }

        [Fact]
        public void BeforeAnyLoadGetAdaptersIsNoneAndLogAndTelemetryWriteNothing()
        {
            // A fresh copy is needed because the default copy's mailboxes may already hold
            // parameters loaded by other tests.
            FreshContext context = new FreshContext();
            // Kept so the real console can be restored in the finally block even if an assertion
            // fails.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            try
            {
                Assembly library = context.LoadFromAssemblyPath(typeof(UtilitiesV1).Assembly.Location);
                Type utilities = library.GetType("Addon.Common.Utilities");
                // The LogLevel and AddonActionStrings values come from the fresh copy, since the
                // default copy's values belong to different types.
                object error = utilities.GetNestedType("LogLevel").GetProperty("Error").GetValue(null);
                object action = utilities.GetNestedType("AddonActionStrings").GetProperty("DownloadStart").GetValue(null);
                // Console output is captured as well, so the final assertion also catches anything
                // written straight to the console when no parameters are loaded.
                Console.SetOut(output);
                for (int version = 1; version <= 4; version++)
                {
                    // With no Load posted yet, the reply is None, which appears here as null.
                    Assert.Null(GetAdapters(library, version));
                    Type module = library.GetType("Addon.Common.UtilitiesV" + version);
                    module.GetMethod("LogAddonV" + version).MakeGenericMethod(typeof(TestAddon)).Invoke(null, new[] { Fixtures.Addon, error, "msg" });
                    // Passes Some details and null for the metadata, which is None.
                    module.GetMethod("TelemetryAddonActionV" + version).MakeGenericMethod(typeof(TestAddon)).Invoke(null, new[] { action, FSharpOption<string>.Some("d"), null, Fixtures.Addon });
                }
            }
            finally
            {
                Console.SetOut(console);
                context.Unload();
            }
            // Checked only after the console is restored, so a failure message is not swallowed by
            // the capture.
            Assert.Equal("", output.ToString());
        }

        [Theory]
        [InlineData("V1")]
        [InlineData("V2")]
        [InlineData("V3")]
        [InlineData("V4")]
        [InlineData("HelperV1")]
        public void LogAddonWritesAtItsLevelWithIdAndVersion(string entry)
        {
            Captured captured = Fixtures.LoadAll();
            // The helper variant takes the logger explicitly, so it is handed the captured logger
            // rather than reading it from the mailbox.
            Action<TestAddon, Utilities.LogLevel, string> log = entry == "HelperV1"
                ? (addon, level, msg) => UtilitiesV1.LogAddonHelperV1(addon, level, msg, captured.Logger)
                : Loggers[entry];

            log(Fixtures.Addon, Utilities.LogLevel.Error, "e");
            log(Fixtures.Addon, Utilities.LogLevel.Warn, "w");
            log(Fixtures.Addon, Utilities.LogLevel.Info, "i");
            log(Fixtures.Addon, Utilities.LogLevel.Debug, "d");
            log(Fixtures.Addon, Utilities.LogLevel.Verbose, "v");

            // Verbose is expected to come out as DEBUG, the same as Debug. The "TestAddon 7" in
            // each line comes from the fixture addon.
            Assert.Equal(new[] { "ERROR TestAddon 7 e", "WARN TestAddon 7 w", "INFO TestAddon 7 i", "DEBUG TestAddon 7 d", "DEBUG TestAddon 7 v" }, Lines(captured.Log));
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        [InlineData(4)]
        public void TelemetryAddonActionLogsTheActionAndTracksIt(int version)
        {
            Captured captured = Fixtures.LoadAll();
            // Keys are given as b then a; an F# Map orders its keys, so the output lists a first.
            FSharpMap<string, string> meta = MapModule.OfSeq(new[] { Tuple.Create("b", "2"), Tuple.Create("a", "1") });

            // Expected log format is "Action: details - key: value;…". Telemetry puts the details
            // and then the pairs joined as key=value with semicolons.
            Trackers[version](Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some("http://h/f"), FSharpOption<FSharpMap<string, string>>.Some(meta), Fixtures.Addon);
            // With both options None, the log line ends after "FileWrite: " and telemetry writes
            // "-" for each missing field.
            Trackers[version](Utilities.AddonActionStrings.FileWrite, null, null, Fixtures.Addon);

            Assert.Equal(new[] { "INFO TestAddon 7 DownloadStart: http://h/f - a: 1;b: 2", "INFO TestAddon 7 FileWrite: " }, Lines(captured.Log));
            Assert.Equal(new[] { "TrackAddonAction TestAddon 7 DownloadStart http://h/f a=1;b=2", "TrackAddonAction TestAddon 7 FileWrite - -" }, Lines(captured.Telemetry));
        }

        [Fact]
        public void EveryActionIsTrackedUnderItsCaseName()
        {
            Captured captured = Fixtures.LoadAll();
            // Fieldless union cases appear as public static properties of the union type.
            // Filtering on the property type keeps only those cases.
            string[] names = typeof(Utilities.AddonActionStrings).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(Utilities.AddonActionStrings)).Select(p => p.Name).ToArray();

            foreach (string name in names)
            {
                UtilitiesV1.TelemetryAddonActionV1((Utilities.AddonActionStrings)typeof(Utilities.AddonActionStrings).GetProperty(name).GetValue(null), null, null, Fixtures.Addon);
            }

            // Fixes the case count at 14, so adding or removing a case makes this test fail until
            // it is updated.
            Assert.Equal(14, names.Length);
            // Each case must be tracked under exactly its property name, in the same order the
            // loop sent them.
            Assert.Equal(names.Select(n => "TrackAddonAction TestAddon 7 " + n + " - -"), Lines(captured.Telemetry));
        }

        private static string[] Lines(StringWriter writer)
        {
            // RemoveEmptyEntries drops the empty piece after the final newline.
            return writer.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
