/*
 * Downloads a manifest through a chain of F# closures built for the either builder.
 * DownloadContext parses the URL, DownloadStartHandler reports the start and downloads, and
 * DownloadCompleteHandler reports completion and returns the bytes. Each Bind stops at the first
 * failure and carries it as a ChoiceMessage. The six values captured by DownloadContext, including
 * trackAction and the telemetry and log functions, are passed unchanged down the chain. The
 * telemetry and logging closures fetch the adapters from the ParameterStateV3 agent on every call,
 * and they do nothing when the agent holds no parameters.
 */
using System;
using Addon.Interfaces.V3;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    public static partial class UtilitiesV3
    {
        /// <summary>
        /// Projects the stored load parameters onto the pair of telemetry and logger adapters, so
        /// OptionModule.Map can turn an optional parameter record into an optional adapter pair.
        /// </summary>
        [Serializable]
        internal sealed class AdapterPairExtractor : FSharpFunc<LoadParametersV3, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
        {
            internal AdapterPairExtractor()
            {
            }

            public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV3 p)
            {
                return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
            }
        }

        /// <summary>
        /// Wraps the reply channel that PostAndReply supplies in a GetAdapters message; the agent
        /// answers on that channel with an optional parameter record.
        /// </summary>
        [Serializable]
        internal sealed class GetAdaptersMessageFactory : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>>, LoadParameterMsgsV3>
        {
            internal GetAdaptersMessageFactory()
            {
            }

            public override LoadParameterMsgsV3 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>> rc)
            {
                return LoadParameterMsgsV3.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// This looks up both adapters from the shared parameter agent and hands the pair, with the
        /// action details, to AddonActionHandler. The lookup happens on every call, so adapters
        /// stored later are picked up.
        /// </summary>
        [Serializable]
        internal sealed class TelemetryDispatcher<T> : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, T, Unit>
        {
            internal TelemetryDispatcher()
            {
            }

            /// <summary>
            /// Any type of depending on context entered into service
            /// will create an action in telemetry
            /// </summary>
            /// <param name="action">The AddonActionStrings action</param>
            /// <param name="details">Any string associated with manifest</param>
            /// <param name="metaData">An F# Map of (string * string) meta data informaton</param>
            /// <param name="addon">The addon in a specific type</param>
            public override Unit Invoke(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                // Each call posts a new GetAdapters request and blocks until the agent replies;
                // the null second argument is F# None for the optional argument.
                FSharpOption<LoadParametersV3> parameters = ParameterStateV3.PostAndReply<FSharpOption<LoadParametersV3>>(new GetAdaptersMessageFactory(), null);
                // If the agent replies None because no parameters have been stored, Map also
                // yields None.
                FSharpOption<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>> adapters = OptionModule.Map<LoadParametersV3, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new AdapterPairExtractor(), parameters);
                // Iterate runs the handler only on Some, so with no stored parameters the action
                // is dropped without an error or a log line.
                OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new AddonActionHandler<T>(action, details, metaData, addon), adapters);
                // null is the runtime value of F# unit, the return type this closure must produce.
                return null;
            }
        }

        /// <summary>
        /// This forwards id, version and message unchanged to the logger's Error method. The other
        /// writers differ only in the method they call.
        /// </summary>
        [Serializable]
        internal sealed class ErrorLogWriter : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            /// <summary>
            /// The adapter captured at construction; every Invoke writes to this same instance.
            /// </summary>
            public ILoggerAdapterV1 logger;

            internal ErrorLogWriter(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string id, int version, string message)
            {
                logger.Error(id, version, message);
                return null;
            }
        }

        [Serializable]
        internal sealed class WarnLogWriter : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal WarnLogWriter(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string id, int version, string message)
            {
                logger.Warn(id, version, message);
                return null;
            }
        }

        [Serializable]
        internal sealed class InfoLogWriter : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal InfoLogWriter(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string id, int version, string message)
            {
                logger.Info(id, version, message);
                return null;
            }
        }

        [Serializable]
        internal sealed class DebugLogWriter : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal DebugLogWriter(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string id, int version, string message)
            {
                logger.Debug(id, version, message);
                return null;
            }
        }

        [Serializable]
        internal sealed class LogLevelDispatcher<T> : FSharpFunc<ILoggerAdapterV1, Unit>
        {
            /// <summary>
            /// The addon is kept as an untyped T and read through dynamic binding only when Invoke
            /// runs.
            /// </summary>
            public T addon;
            public Utilities.LogLevel level;
            public string msg;

            internal LogLevelDispatcher(T addon, Utilities.LogLevel level, string msg)
            {
                this.addon = addon;
                this.level = level;
                this.msg = msg;
            }

            /// <summary>
            /// Called by OptionModule.Iterate with the logger taken from the stored parameters, so
            /// it runs only when those parameters exist.
            /// </summary>
            public override Unit Invoke(ILoggerAdapterV1 logger)
            {
                OptimizedClosures.FSharpFunc<string, int, string, Unit> writer;
                // Verbose is written as Debug. Any level that is not Warn, Info, Debug or Verbose
                // falls through to Error, so an unmatched level is still written rather than lost.
                if (level.IsWarn)
                {
                    writer = new WarnLogWriter(logger);
                }
                else if (level.IsInfo)
                {
                    writer = new InfoLogWriter(logger);
                }
                else if (level.IsDebug || level.Tag == Utilities.LogLevel.Tags.Verbose)
                {
                    writer = new DebugLogWriter(logger);
                }
                else
                {
                    writer = new ErrorLogWriter(logger);
                }
                // Dynamic binding resolves Id and Version at run time, so T needs no shared
                // interface. A T without readable Id and Version members, or whose values cannot
                // be cast to string and int, throws here. That happens after the writer has been
                // chosen and before anything is written.
                dynamic source = addon;
                string id = (string)source.Id;
                int version = (int)source.Version;
                return writer.Invoke(id, version, msg);
            }
        }

        /// <summary>
        /// Projects the parameter record onto its logger adapter alone; the telemetry adapter is
        /// not read on the logging path.
        /// </summary>
        [Serializable]
        internal sealed class LoggerAdapterExtractor : FSharpFunc<LoadParametersV3, ILoggerAdapterV1>
        {
            internal LoggerAdapterExtractor()
            {
            }

            public override ILoggerAdapterV1 Invoke(LoadParametersV3 p)
            {
                return p.loggerAdapter;
            }
        }

        /// <summary>
        /// Builds the same GetAdapters message as GetAdaptersMessageFactory; the logging path only
        /// reads a different field of the reply.
        /// </summary>
        [Serializable]
        internal sealed class GetLoggerAdaptersMessageFactory : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>>, LoadParameterMsgsV3>
        {
            internal GetLoggerAdaptersMessageFactory()
            {
            }

            public override LoadParameterMsgsV3 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>> rc)
            {
                return LoadParameterMsgsV3.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Curried as addon, then level, then message, the same order in which the download
        /// handlers call logFunction through InvokeFast.
        /// </summary>
        [Serializable]
        internal sealed class LogToLoggerAdapters<T> : OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Unit>
        {
            internal LogToLoggerAdapters()
            {
            }

            /// <summary>
            /// Will log a message at a specific log level.
            /// </summary>
            /// <param name="addon">The addon of type T</param>
            /// <param name="level"><see cref="Utilities.LogLevel"/> type of either DEBUG, INFO, WARN, or ERROR</param>
            /// <param name="msg">Any message that needs to be logged</param>
            public override Unit Invoke(T addon, Utilities.LogLevel level, string msg)
            {
                // As on the telemetry path, the adapters are fetched on each call, so a logger
                // stored after this closure was created is still used.
                FSharpOption<LoadParametersV3> parameters = ParameterStateV3.PostAndReply<FSharpOption<LoadParametersV3>>(new GetLoggerAdaptersMessageFactory(), null);
                FSharpOption<ILoggerAdapterV1> logging = OptionModule.Map<LoadParametersV3, ILoggerAdapterV1>(new LoggerAdapterExtractor(), parameters);
                // With no stored parameters, Iterate skips the dispatcher, so the message is
                // discarded and the addon's Id and Version are never read.
                OptionModule.Iterate<ILoggerAdapterV1>(new LogLevelDispatcher<T>(addon, level, msg), logging);
                return null;
            }
        }

        /// <summary>
        /// Second step of a two-argument curried call: it holds the function left after the first
        /// argument was applied and applies the second argument to it.
        /// </summary>
        [Serializable]
        internal sealed class DownloadStartLineForwarder : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> SecondStage;

            internal DownloadStartLineForwarder(FSharpFunc<string, string> secondStage)
            {
                SecondStage = secondStage;
            }

            public override string Invoke(string value)
            {
                return SecondStage.Invoke(value);
            }
        }

        /// <summary>
        /// Adapts a curried two-string formatter for InvokeFast. Applying the first string gives
        /// the partly applied formatter, which is wrapped in DownloadStartLineForwarder to take the
        /// second string. With the format "%s: %s", first "A" and then "B" give "A: B".
        /// </summary>
        [Serializable]
        internal sealed class DownloadStartLineCurryStep : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> FirstStage;

            internal DownloadStartLineCurryStep(FSharpFunc<string, FSharpFunc<string, string>> firstStage)
            {
                FirstStage = firstStage;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                FSharpFunc<string, string> next = FirstStage.Invoke(value);
                return new DownloadStartLineForwarder(next);
            }
        }

        /// <summary>
        /// This has the same behaviour as DownloadStartLineForwarder. It is a separate type for the
        /// completion path.
        /// </summary>
        [Serializable]
        internal sealed class DownloadCompleteLineForwarder : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> SecondStage;

            internal DownloadCompleteLineForwarder(FSharpFunc<string, string> secondStage)
            {
                SecondStage = secondStage;
            }

            public override string Invoke(string value)
            {
                return SecondStage.Invoke(value);
            }
        }

        /// <summary>
        /// This has the same behaviour as DownloadStartLineCurryStep and is used for the completion
        /// message.
        /// </summary>
        [Serializable]
        internal sealed class DownloadCompleteLineCurryStep : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> FirstStage;

            internal DownloadCompleteLineCurryStep(FSharpFunc<string, FSharpFunc<string, string>> firstStage)
            {
                FirstStage = firstStage;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                FSharpFunc<string, string> next = FirstStage.Invoke(value);
                return new DownloadCompleteLineForwarder(next);
            }
        }

        /// <summary>
        /// Runs only after a successful download, because the Bind in DownloadStartHandler does not
        /// call it when the download produced a failure message.
        /// </summary>
        [Serializable]
        internal sealed class DownloadCompleteHandler<T> : FSharpFunc<byte[], FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// True reports through telemetryFunction and false writes an Info log line instead;
            /// the two paths exclude each other, so a completion is never both tracked and logged.
            /// </summary>
            public bool trackAction;
            public T addon;
            public string manifestUrl;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            internal DownloadCompleteHandler(bool trackAction, T addon, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(byte[] bytes)
            {
                if (trackAction)
                {
                    // Telemetry receives the DownloadComplete action, the manifest URL as details
                    // and null, which means no metadata map.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(telemetryFunction, Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(manifestUrl), null, addon);
                }
                else
                {
                    // Builds a curried formatter from "%s: %s" that takes the action text first
                    // and the URL second.
                    FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    // The line is the action's ToString text, a colon and a space, then the
                    // manifest URL. Action text "X" and URL "Y" give "X: Y".
                    string line = FSharpFunc<string, string>.InvokeFast<string>(new DownloadCompleteLineCurryStep(format), Utilities.AddonActionStrings.DownloadComplete.ToString(), manifestUrl);
                    // Written at Info level, which the log dispatcher sends to the adapter's Info
                    // method.
                    FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(logFunction, addon, Utilities.LogLevel.Info, line);
                }
                // Return wraps the bytes, unchanged, as the success case, so the caller gets
                // exactly what the downloader produced.
                return Utilities.either.Return<byte[], Utilities.ChoiceMessage>(bytes);
            }
        }

        /// <summary>
        /// Second stage of the chain: it takes the parsed absolute Uri, reports the start,
        /// downloads, and chains into DownloadCompleteHandler with the same captured values.
        /// </summary>
        [Serializable]
        internal sealed class DownloadStartHandler<T> : FSharpFunc<Uri, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            public bool trackAction;
            public T addon;
            public IDownloaderV1 downloader;
            public string manifestUrl;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            internal DownloadStartHandler(bool trackAction, T addon, IDownloaderV1 downloader, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Uri uri)
            {
                // Holds the shared either builder whose Bind joins the download result to the
                // completion stage below.
                FSharpx.Choice.EitherBuilder builder = Utilities.either;
                if (trackAction)
                {
                    // The start is reported before the download begins, so a start with no
                    // matching completion marks a download that returned nothing or threw.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(telemetryFunction, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some(manifestUrl), null, addon);
                }
                else
                {
                    FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    // Formats the same way as the completion line but with the DownloadStart
                    // action, so both lines for one manifest carry the same URL.
                    string line = FSharpFunc<string, string>.InvokeFast<string>(new DownloadStartLineCurryStep(format), Utilities.AddonActionStrings.DownloadStart.ToString(), manifestUrl);
                    FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(logFunction, addon, Utilities.LogLevel.Info, line);
                }
                // This failure value is built on every call but used only if the download yields
                // nothing. It carries the FailureServiceTagCsv action, the details "downloading"
                // and no metadata.
                Utilities.ChoiceMessage failure = Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("downloading"), null));
                // Turns the downloader's optional byte array into a choice, with the failure value
                // above as the error case.
                FSharpChoice<byte[], Utilities.ChoiceMessage> downloaded = Utilities.OptionToChoice<Utilities.ChoiceMessage, byte[]>(failure, downloader.DownloadByteArray(uri));
                // Bind passes the bytes to the completion handler only on success. A failure
                // message is returned as it is, and no completion is reported for it.
                return builder.Bind<byte[], Utilities.ChoiceMessage, byte[]>(downloaded, new DownloadCompleteHandler<T>(trackAction, addon, manifestUrl, telemetryFunction, logFunction));
            }
        }

        [Serializable]
        internal sealed partial class DownloadContext<T> : FSharpFunc<Unit, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// Captured once and handed unchanged to the start handler and then to the completion
            /// handler, so every stage reports for the same addon, URL and reporting mode.
            /// </summary>
            public bool trackAction;
            public T addon;
            public IDownloaderV1 downloader;
            public string manifestUrl;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            internal DownloadContext(bool trackAction, T addon, IDownloaderV1 downloader, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            /// <summary>
            /// Parses manifestUrl as an absolute Uri before anything is reported or downloaded.
            /// </summary>
            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                Uri uri;
                FSharpChoice<Uri, Utilities.ChoiceMessage> parsed;
                // A relative, empty or malformed URL becomes a Parsing failure with fixed details,
                // and the start handler is never built.
                if (Uri.TryCreate(manifestUrl, UriKind.Absolute, out uri))
                {
                    // Only an absolute URI goes on to the download stages.
                    parsed = FSharpChoice<Uri, Utilities.ChoiceMessage>.NewChoice1Of2(uri);
                }
                else
                {
                    parsed = FSharpChoice<Uri, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.Parsing, FSharpOption<string>.Some("Failed to parse url"), null)));
                }
                // Entry to the chain: Bind calls the start handler only for a parsed Uri. A
                // Parsing failure is returned directly, so nothing is reported and the downloader
                // is never called.
                return Utilities.either.Bind<Uri, Utilities.ChoiceMessage, byte[]>(parsed, new DownloadStartHandler<T>(trackAction, addon, downloader, manifestUrl, telemetryFunction, logFunction));
            }
        }
    }
}
