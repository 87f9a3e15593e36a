/*
 * Builds the F# closures that record an add-on's process run and download completion.
 * ProcessExecutionWorkflow records a ProcessStart event, runs the executable under user
 * impersonation through the reaver adapter, and binds the exit code into
 * ProcessCompleteResultFunc, which records ProcessComplete. Each event goes to both telemetry and
 * the logger when tracking is on, and only to the logger when it is off. The adapters come from
 * posting a GetAdapters message to ParameterStateV1 and waiting for its reply; if the reply is
 * None, nothing is recorded. Results travel as Choice values through Utilities.either, so a failed
 * step skips the steps after it, and DownloadCompleteFunc records a finished download and passes
 * its bytes on.
 */
using System;
using System.Globalization;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using AdapterPair = System.Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1>;
using ParametersReplyChannel = Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<AddOn.Interfaces.V1.LoadParametersV1>>;

namespace Addon.Common
{
    public static partial class UtilitiesV1
    {
        /// <summary>
        /// Closure that logs one tracked action and sends it to the telemetry adapter of the pair;
        /// the fields are captured when it is built and read only when invoked.
        /// </summary>
        [Serializable]
        internal sealed class TrackActionHandler<T> : FSharpFunc<AdapterPair, Unit>
        {
            /// <summary>
            /// Read through dynamic binding at invoke time, so T must expose Id (string) and
            /// Version (int); otherwise the runtime binder throws when Invoke runs.
            /// </summary>
            public T addon;
            /// <summary>
            /// Written into the log line as text through ToString and sent to telemetry as that
            /// same text.
            /// </summary>
            public Utilities.AddonActionStrings action;
            /// <summary>
            /// Plain text of the details used in the log line; details carries the same value,
            /// wrapped as an option, for telemetry.
            /// </summary>
            public string DetailsText;
            public FSharpOption<string> details;
            /// <summary>
            /// When this is None, metaText is None as well and the two-part log format is used.
            /// </summary>
            public FSharpOption<FSharpMap<string, string>> metaData;

            internal TrackActionHandler(T addon, Utilities.AddonActionStrings action, string detailsText, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData)
            {
                this.addon = addon;
                this.action = action;
                this.DetailsText = detailsText;
                this.details = details;
                this.metaData = metaData;
            }

            /// <summary>
            /// Logs "ProcessComplete: &lt;exit code&gt;" at Info level (plus " - &lt;metadata&gt;"
            /// when there is metadata), then sends the action to telemetry.
            /// </summary>
            public override Unit Invoke(AdapterPair adapters)
            {
                ITelemetryAdapterV1 telemetry = adapters.Item1;
                ILoggerAdapterV1 logger = adapters.Item2;
                // Dynamic dispatch is used because T is unconstrained, so Id and Version cannot be
                // reached statically.
                dynamic source = addon;
                string id = (string)source.Id;
                int version = (int)source.Version;
                // Joins the metadata map into one string only when metadata is present; None maps
                // to None, which is null in C#.
                FSharpOption<string> metaText = OptionModule.Map<FSharpMap<string, string>, string>(new MetadataJoiner8(), metaData);
                // A null option means None. For example, with action ProcessComplete, details "0"
                // and metadata present, the message reads "ProcessComplete: 0 - <joined
                // metadata>".
                if (metaText != null)
                {
                    FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>(
                        new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>, Unit, string, string, Tuple<string, string, string>>("%s: %s - %s"));
                    // InvokeFast applies all three curried arguments in one call: the action name,
                    // the details text, then the joined metadata.
                    logger.Info(id, version, FSharpFunc<string, string>.InvokeFast<string, string>(new StringTransformCurry2(format), action.ToString(), DetailsText, metaText.Value));
                }
                else
                {
                    FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(
                        new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    // Two-argument form; for example, ProcessComplete with details "3" gives
                    // "ProcessComplete: 3".
                    logger.Info(id, version, FSharpFunc<string, string>.InvokeFast<string>(new StringChainPartial3(format), action.ToString(), DetailsText));
                }
                // Telemetry is sent after the log line and gets the details and metadata options
                // unchanged, not the formatted message.
                telemetry.TrackAddonAction(id, version, action.ToString(), details, metaData);
                // F# represents Unit as null, so returning null is the unit result.
                return null;
            }
        }

        /// <summary>
        /// Projects loaded parameters into the adapter pair that TrackActionHandler reads.
        /// </summary>
        [Serializable]
        internal sealed class ExtractAdaptersFunc : FSharpFunc<LoadParametersV1, AdapterPair>
        {
            internal ExtractAdaptersFunc()
            {
            }

            public override AdapterPair Invoke(LoadParametersV1 p)
            {
                // The order matters: Item1 must be telemetry and Item2 the logger, because
                // TrackActionHandler unpacks them by position.
                return new AdapterPair(p.telemetryAdapter, p.loggerAdapter);
            }
        }

        /// <summary>
        /// Builds the GetAdapters request from the reply channel that PostAndReply supplies, so the
        /// parameter state can answer with its optional LoadParametersV1.
        /// </summary>
        [Serializable]
        internal sealed class GetAdaptersReplyFunc2 : FSharpFunc<ParametersReplyChannel, LoadParameterMsgs>
        {
            internal GetAdaptersReplyFunc2()
            {
            }

            public override LoadParameterMsgs Invoke(ParametersReplyChannel rc)
            {
                return LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Second stage of a curried "%s: %d" formatter; it forwards the integer to the already
        /// string-applied printf function.
        /// </summary>
        [Serializable]
        internal sealed class FormatIntFunc : FSharpFunc<int, string>
        {
            public FSharpFunc<int, string> InnerFunc;

            internal FormatIntFunc(FSharpFunc<int, string> innerFunc)
            {
                this.InnerFunc = innerFunc;
            }

            public override string Invoke(int value)
            {
                return InnerFunc.Invoke(value);
            }
        }

        [Serializable]
        internal sealed class FormatStringOuterFunc : FSharpFunc<string, FSharpFunc<int, string>>
        {
            public FSharpFunc<string, FSharpFunc<int, string>> OuterFunc;

            internal FormatStringOuterFunc(FSharpFunc<string, FSharpFunc<int, string>> outerFunc)
            {
                this.OuterFunc = outerFunc;
            }

            public override FSharpFunc<int, string> Invoke(string value)
            {
                FSharpFunc<int, string> applied = OuterFunc.Invoke(value);
                // For example, "ProcessComplete" followed by 3 produces "ProcessComplete: 3".
                return new FormatIntFunc(applied);
            }
        }

        /// <summary>
        /// Logger-only path used when tracking is off; the message is formatted in full before this
        /// closure is built.
        /// </summary>
        [Serializable]
        internal sealed class LogMessageHandler<T> : FSharpFunc<ILoggerAdapterV1, Unit>
        {
            public T addon;
            public string msg;

            internal LogMessageHandler(T addon, string msg)
            {
                this.addon = addon;
                this.msg = msg;
            }

            /// <summary>
            /// Writes the message at Info level with the add-on's Id and Version.
            /// </summary>
            public override Unit Invoke(ILoggerAdapterV1 logger)
            {
                dynamic source = addon;
                string id = (string)source.Id;
                int version = (int)source.Version;
                // Always logs at Info level, with the add-on's Id and Version in front of the
                // message.
                logger.Info(id, version, msg);
                return null;
            }
        }

        /// <summary>
        /// Picks only the logger from the loaded parameters, for the path where no telemetry is
        /// sent.
        /// </summary>
        [Serializable]
        internal sealed class GetLoggerAdapterFunc : FSharpFunc<LoadParametersV1, ILoggerAdapterV1>
        {
            internal GetLoggerAdapterFunc()
            {
            }

            public override ILoggerAdapterV1 Invoke(LoadParametersV1 p)
            {
                return p.loggerAdapter;
            }
        }

        /// <summary>
        /// Does the same as GetAdaptersReplyFunc2: it wraps the reply channel in a GetAdapters
        /// message.
        /// </summary>
        [Serializable]
        internal sealed class GetLoggerAdaptersReplyFunc : FSharpFunc<ParametersReplyChannel, LoadParameterMsgs>
        {
            internal GetLoggerAdaptersReplyFunc()
            {
            }

            public override LoadParameterMsgs Invoke(ParametersReplyChannel rc)
            {
                return LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Continuation bound to a successful exit code; it records completion and returns a Choice
        /// so it fits into either.Bind.
        /// </summary>
        [Serializable]
        internal sealed class ProcessCompleteResultFunc<T> : FSharpFunc<int, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public T addon;
            /// <summary>
            /// Selects the telemetry-plus-log path or the log-only path, matching the choice made
            /// for the start event.
            /// </summary>
            public bool trackAddon;

            internal ProcessCompleteResultFunc(T addon, bool trackAddon)
            {
                this.addon = addon;
                this.trackAddon = trackAddon;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(int exitCode)
            {
                if (trackAddon)
                {
                    //Start telemetry track-complete
                    Utilities.AddonActionStrings action = Utilities.AddonActionStrings.ProcessComplete;
                    // Invariant culture keeps the number free of locale-specific signs or digits;
                    // for example, -1 becomes "-1".
                    string detailsText = exitCode.ToString(null, CultureInfo.InvariantCulture);
                    FSharpOption<string> details = FSharpOption<string>.Some(detailsText);
                    // No metadata is passed, so TrackActionHandler always takes its two-part "%s:
                    // %s" format here.
                    FSharpOption<FSharpMap<string, string>> metaData = null;

                    // Blocks until the parameter state replies. A None reply leaves adapters as
                    // None, and the Iterate below then does nothing, so no log or telemetry is
                    // written.
                    FSharpOption<AdapterPair> adapters = OptionModule.Map<LoadParametersV1, AdapterPair>(
                        new ExtractAdaptersFunc(),
                        ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new GetAdaptersReplyFunc2(), null));
                    OptionModule.Iterate<AdapterPair>(new TrackActionHandler<T>(addon, action, detailsText, details, metaData), adapters);
                    //End telemetry track-complete
                }
                else
                {
                    // Start non-telemetry track complete
                    FSharpFunc<string, FSharpFunc<int, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<int, string>>>(
                        new PrintfFormat<FSharpFunc<string, FSharpFunc<int, string>>, Unit, string, string, Tuple<string, int>>("%s: %d"));
                    // Produces "ProcessComplete: <exit code>", using %d formatting rather than the
                    // invariant string used on the telemetry path.
                    string message = FSharpFunc<string, int>.InvokeFast<string>(
                        new FormatStringOuterFunc(format), Utilities.AddonActionStrings.ProcessComplete.ToString(), exitCode);

                    FSharpOption<ILoggerAdapterV1> logger = OptionModule.Map<LoadParametersV1, ILoggerAdapterV1>(
                        new GetLoggerAdapterFunc(),
                        ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new GetLoggerAdaptersReplyFunc(), null));
                    OptionModule.Iterate<ILoggerAdapterV1>(new LogMessageHandler<T>(addon, message), logger);
                    // End non-telemetry track complete
                }
                // Success is returned whatever the exit code, so a nonzero code still counts as
                // success here; only a missing exit code fails, and that happens earlier in the
                // workflow.
                return Utilities.either.Return<Unit, Utilities.ChoiceMessage>(null);
            }
        }

        /// <summary>
        /// Whole run of one executable, invoked with unit. The start event is recorded first, then
        /// the process runs, then completion is recorded through ProcessCompleteResultFunc.
        /// </summary>
        [Serializable]
        internal sealed class ProcessExecutionWorkflow<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public T addon;
            public string executablePath;
            public IReaverAdapter.V1.IReaverAdapterV1 reaverAdapter;
            /// <summary>
            /// Passed on to ProcessCompleteResultFunc, so the start and complete events use the
            /// same path.
            /// </summary>
            public bool trackAddon;

            internal ProcessExecutionWorkflow(T addon, string executablePath, IReaverAdapter.V1.IReaverAdapterV1 reaverAdapter, bool trackAddon)
            {
                this.addon = addon;
                this.executablePath = executablePath;
                this.reaverAdapter = reaverAdapter;
                this.trackAddon = trackAddon;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                if (trackAddon)
                {
                    //Start telemetry track-begin
                    Utilities.AddonActionStrings action = Utilities.AddonActionStrings.ProcessStart;
                    // For the start event the details are the executable path, with no metadata.
                    FSharpOption<string> details = FSharpOption<string>.Some(executablePath);
                    FSharpOption<FSharpMap<string, string>> metaData = null;

                    // Fetches the adapter pair the same way the completion step does; if no
                    // parameters are loaded, the start event is dropped without error.
                    FSharpOption<AdapterPair> adapters = OptionModule.Map<LoadParametersV1, AdapterPair>(
                        new LoadParametersToAdapterPair2(),
                        ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new AdaptersReplyChannelFunc2(), null));
                    OptionModule.Iterate<AdapterPair>(new ActionLogInvoker<T>(addon, executablePath, action, details, metaData), adapters);
                    //End telemetry track-begin
                }
                else
                {
                    //Start non-telemetry track begin
                    FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(
                        new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    // Produces "ProcessStart: <executablePath>" for the log-only path.
                    string message = FSharpFunc<string, string>.InvokeFast<string>(
                        new StringChainPartial2(format), Utilities.AddonActionStrings.ProcessStart.ToString(), executablePath);

                    FSharpOption<ILoggerAdapterV1> logger = OptionModule.Map<LoadParametersV1, ILoggerAdapterV1>(
                        new LoadParametersToLogger2(),
                        ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new AdaptersReplyChannelHandler2(), null));
                    OptionModule.Iterate<ILoggerAdapterV1>(new LogProcessStartMessage<T>(addon, message), logger);
                    //End non-telemetry track begin
                }

                // If the reaver adapter returns None, this becomes a failure Choice that carries
                // an Action of ProcessComplete with details "none" and no metadata.
                var exitCode = Utilities.OptionToChoice<Utilities.ChoiceMessage, int>(
                    Utilities.ChoiceMessage.NewAction(Tuple.Create(
                        Utilities.AddonActionStrings.ProcessComplete,
                        FSharpOption<string>.Some("none"),
                        (FSharpOption<FSharpMap<string, string>>)null)),
                    reaverAdapter.RunExecutableWithUserImpersonation(executablePath));
                // Bind runs ProcessCompleteResultFunc only on success; a failure passes through
                // unchanged and no completion event is recorded.
                return Utilities.either.Bind<int, Utilities.ChoiceMessage, Unit>(exitCode, new ProcessCompleteResultFunc<T>(addon, trackAddon));
            }
        }

        /// <summary>
        /// Inner stage of a curried two-string formatter; it forwards the second string to the
        /// partly applied printf function.
        /// </summary>
        [Serializable]
        internal sealed class ApplyStringFunc : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> InnerFunc;

            internal ApplyStringFunc(FSharpFunc<string, string> innerFunc)
            {
                this.InnerFunc = innerFunc;
            }

            public override string Invoke(string value)
            {
                return InnerFunc.Invoke(value);
            }
        }

        /// <summary>
        /// Outer stage of a curried two-string formatter; it applies the first string and wraps the
        /// rest in ApplyStringFunc.
        /// </summary>
        [Serializable]
        internal sealed class StringPairFormatFunc : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> OuterFunc;

            internal StringPairFormatFunc(FSharpFunc<string, FSharpFunc<string, string>> outerFunc)
            {
                this.OuterFunc = outerFunc;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                FSharpFunc<string, string> applied = OuterFunc.Invoke(value);
                return new ApplyStringFunc(applied);
            }
        }

        /// <summary>
        /// Same as ApplyStringFunc; it is paired with StringPairFormatFunc2.
        /// </summary>
        [Serializable]
        internal sealed class ApplyStringFunc2 : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> InnerFunc;

            internal ApplyStringFunc2(FSharpFunc<string, string> innerFunc)
            {
                this.InnerFunc = innerFunc;
            }

            public override string Invoke(string value)
            {
                return InnerFunc.Invoke(value);
            }
        }

        /// <summary>
        /// Outer stage used by DownloadCompleteFunc to build "DownloadComplete:
        /// &lt;manifestUrl&gt;".
        /// </summary>
        [Serializable]
        internal sealed class StringPairFormatFunc2 : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> OuterFunc;

            internal StringPairFormatFunc2(FSharpFunc<string, FSharpFunc<string, string>> outerFunc)
            {
                this.OuterFunc = outerFunc;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                FSharpFunc<string, string> applied = OuterFunc.Invoke(value);
                return new ApplyStringFunc2(applied);
            }
        }

        /// <summary>
        /// Continuation run on downloaded bytes; it records DownloadComplete and returns the bytes
        /// as success so a later step in the chain can use them.
        /// </summary>
        [Serializable]
        internal sealed class DownloadCompleteFunc<T> : FSharpFunc<byte[], FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// Curried telemetry call that takes its arguments in this order: action, details,
            /// metadata, add-on.
            /// </summary>
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            /// <summary>
            /// Curried log call that takes its arguments in this order: add-on, level, message.
            /// </summary>
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
            /// <summary>
            /// When true, only telemetryFunction is called; when false, only logFunction is called.
            /// </summary>
            public bool trackAction;
            public T addon;
            /// <summary>
            /// Used as the event details: wrapped as Some on the telemetry path, and placed after
            /// the action name on the log path.
            /// </summary>
            public string manifestUrl;

            internal DownloadCompleteFunc(
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction,
                FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction,
                bool trackAction,
                T addon,
                string manifestUrl)
            {
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
                this.trackAction = trackAction;
                this.addon = addon;
                this.manifestUrl = manifestUrl;
            }

            /// <summary>
            /// The content is not examined; it is returned as it was received, even when empty.
            /// </summary>
            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(byte[] content)
            {
                // The telemetry call gets None for metadata, so only the action, the manifest URL
                // and the add-on reach it.
                if (trackAction)
                {
                    //Start telemetry track-complete
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(
                        telemetryFunction,
                        Utilities.AddonActionStrings.DownloadComplete,
                        FSharpOption<string>.Some(manifestUrl),
                        null,
                        addon);
                    //End telemetry track-complete
                }
                else
                {
                    // Start non-telemetry track complete
                    FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(
                        new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    string message = FSharpFunc<string, string>.InvokeFast<string>(
                        new StringPairFormatFunc2(format), Utilities.AddonActionStrings.DownloadComplete.ToString(), manifestUrl);
                    // InvokeFast applies the add-on, then Info, then the message to the curried
                    // log function in one call.
                    FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(logFunction, addon, Utilities.LogLevel.Info, message);
                    // End non-telemetry track complete
                }
                // Wrapping the bytes as success lets this step sit inside an either.Bind chain
                // after the download.
                return Utilities.either.Return<byte[], Utilities.ChoiceMessage>(content);
            }
        }

        [Serializable]
        internal sealed partial class DownloadRequestFunc<T> : FSharpFunc<Uri, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// Same curried shape as in DownloadCompleteFunc: action, details, metadata, add-on.
            /// </summary>
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
            public bool trackAction;
            public T addon;
            /// <summary>
            /// Held together with manifestUrl and the recording functions so they travel with the
            /// closure as one value.
            /// </summary>
            public IDownloaderV1 downloader;
            public string manifestUrl;
        }
    }
}
