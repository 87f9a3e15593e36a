/*
 * Builds the chain that fetches an addon manifest as bytes, along with the string formatters and
 * callbacks used to log and track addon actions. DownloadPermissionCheck2 first asks
 * DownloadAllowedV1 whether downloading is permitted. It then hands off to ManifestUrlParser,
 * which turns the manifest URL into an absolute Uri, and then to DownloadRequestFunc, which
 * announces the start, downloads the bytes and passes them on to DownloadCompleteFunc. Each step
 * returns a choice of a result or a ChoiceMessage, and the either builder's Bind links the steps,
 * so a step only runs with the value its predecessor produced. ActionLogHandler asks
 * ParameterStateV1 for the current load parameters and, when there are some, writes an Info log
 * line and a telemetry event for the action; the curry factory and forwarder classes feed
 * printf-style formats one string at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static FSharpx.Choice;

namespace Addon.Common
{
    using static Utilities;

    public static partial class UtilitiesV1
    {
        internal sealed partial class DownloadRequestFunc<T> : FSharpFunc<Uri, FSharpChoice<byte[], ChoiceMessage>>
        {
            /// <summary>
            /// Captures the same values as ManifestUrlParser; manifestUrl is kept as the original
            /// string for messages, while the Uri that is actually fetched arrives later as the
            /// Invoke argument.
            /// </summary>
            [DebuggerNonUserCode]
            internal DownloadRequestFunc(FSharpFunc<AddonActionStrings, 
                FSharpFunc<FSharpOption<string>, 
                        FSharpFunc<FSharpOption<FSharpMap<string, string>>, 
                                FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, 
                FSharpFunc<LogLevel, 
                        FSharpFunc<string, Unit>>> logFunction, bool trackAction, T addon, IDownloaderV1 downloader, string manifestUrl)
            {
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.manifestUrl = manifestUrl;
            }

            /// <summary>
            /// Runs once ManifestUrlParser has produced an absolute Uri: it first reports that the
            /// download is starting, then downloads and either ends with a failure message or
            /// continues into DownloadCompleteFunc with the bytes.
            /// </summary>
            public override FSharpChoice<byte[], ChoiceMessage> Invoke(Uri uri)
            {
                EitherBuilder builder = Utilities.either;
                // When trackAction is true the start is reported only through telemetryFunction;
                // otherwise it is written only as an Info log line, so exactly one of the two
                // records it.
                if (trackAction)
                {
                    // InvokeFast applies all four curried arguments in one call; null is F#'s
                    // None, so the event carries no metadata, and its details are the manifest URL
                    // string rather than the parsed Uri.
                    FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(telemetryFunction, AddonActionStrings.DownloadStart, FSharpOption<string>.Some(manifestUrl), null, addon);
                }
                else
                {
                    // Builds a curried "%s: %s" formatter; with DownloadStart and a URL written as
                    // <url>, the logged text becomes "DownloadStart: <url>".
                    FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(logFunction, addon, Utilities.LogLevel.Info, FSharpFunc<string, string>.InvokeFast<string>(new UtilitiesV1.StringPairFormatFunc(format), Utilities.AddonActionStrings.DownloadStart.ToString(), manifestUrl));
                }
                // OptionToChoice turns the downloader's optional byte array into a choice, so a
                // missing result becomes the FailureServiceTagCsv action with the detail
                // "downloading". Only a byte array can reach DownloadCompleteFunc, which receives
                // the same callbacks, flag, addon and URL.
                return builder.Bind<byte[], ChoiceMessage, byte[]>(Utilities.OptionToChoice<ChoiceMessage, byte[]>(ChoiceMessage.NewAction(new Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("downloading"), null)), downloader.DownloadByteArray(uri)), new UtilitiesV1.DownloadCompleteFunc<T>(telemetryFunction, logFunction, trackAction, addon, manifestUrl));
            }
        }

        /// <summary>
        /// Second step of the chain: a parameterless F# function value that parses the stored
        /// manifest URL and, on success, continues into DownloadRequestFunc with the same captured
        /// values.
        /// </summary>
        [Serializable]
        internal sealed class ManifestUrlParser<T> : FSharpFunc<Unit, FSharpChoice<byte[], ChoiceMessage>>
        {
            /// <summary>
            /// Curried callback that takes an action, optional details, optional metadata and the
            /// addon; within DownloadRequestFunc it is only called when trackAction is true.
            /// </summary>
            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>>
                telemetryFunction;
            /// <summary>
            /// Curried logger that takes the addon, a level and the message text.
            /// </summary>
            public FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction;
            /// <summary>
            /// Chooses between telemetry and a plain Info log line for the download-start notice.
            /// </summary>
            public bool trackAction;
            public T addon;
            public IDownloaderV1 downloader;
            public string manifestUrl;

            [DebuggerNonUserCode]
            internal ManifestUrlParser(FSharpFunc<AddonActionStrings,
                 FSharpFunc<FSharpOption<string>, 
                        FSharpFunc<FSharpOption<FSharpMap<string, string>>, 
                                FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, 
                FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction, bool trackAction, T addon, IDownloaderV1 downloader, string manifestUrl)
            {
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.manifestUrl = manifestUrl;
            }

            public override FSharpChoice<byte[], ChoiceMessage> Invoke(Unit unitVar)
            {
                EitherBuilder builder = Utilities.either;
                Uri uri;
                FSharpChoice<Uri, ChoiceMessage> parsedUrl;
                // Only absolute URIs are accepted: a relative string such as "manifest.json" fails
                // here, and so does a null URL, because TryCreate returns false instead of
                // throwing.
                if (Uri.TryCreate(manifestUrl, UriKind.Absolute, out uri))
                {
                    parsedUrl = FSharpChoice<Uri, ChoiceMessage>.NewChoice1Of2(uri);
                }
                else
                {
                    // A failure comes back as a Parsing action with fixed details and no metadata;
                    // the offending URL itself is not included in the message.
                    parsedUrl = FSharpChoice<Uri, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewAction(new Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(AddonActionStrings.Parsing, FSharpOption<string>.Some("Failed to parse url"), null)));
                }
                // The continuation needs a Uri, which only the success case carries, so after a
                // Parsing failure neither the start notice nor the download happens.
                return builder.Bind<Uri, ChoiceMessage, byte[]>(parsedUrl, new UtilitiesV1.DownloadRequestFunc<T>(telemetryFunction, logFunction, trackAction, addon, downloader, manifestUrl));
            }
        }

        /// <summary>
        /// Entry step of the chain. It holds every value the later steps need, plus appstate, which
        /// only this step uses.
        /// </summary>
        [Serializable]
        internal sealed class DownloadPermissionCheck2<T> : FSharpFunc<Unit, FSharpChoice<byte[], ChoiceMessage>>
        {
            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>>
                telemetryFunction;
            public FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction;
            public bool trackAction;
            public T addon;
            public IDownloaderV1 downloader;
            public IAppStateDataStoreAdapterV1 appstate;
            public string manifestUrl;

            [DebuggerNonUserCode]
            internal DownloadPermissionCheck2(FSharpFunc<AddonActionStrings, 
                FSharpFunc<FSharpOption<string>, 
                        FSharpFunc<FSharpOption<FSharpMap<string, string>>,
                                FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, 
                FSharpFunc<LogLevel, 
                        FSharpFunc<string, Unit>>> logFunction, bool trackAction, T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl)
            {
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.appstate = appstate;
                this.manifestUrl = manifestUrl;
            }

            public override FSharpChoice<byte[], ChoiceMessage> Invoke(Unit unitVar)
            {
                EitherBuilder builder = Utilities.either;
                // DownloadAllowedV1 is evaluated as soon as Invoke runs, before any URL parsing;
                // its result decides whether ManifestUrlParser is reached with a Unit value.
                return builder.Bind<Unit, ChoiceMessage, byte[]>(UtilitiesV1.DownloadAllowedV1(appstate), new UtilitiesV1.ManifestUrlParser<T>(telemetryFunction, logFunction, trackAction, addon, downloader, manifestUrl));
            }
        }

        [Serializable]
        internal sealed class KeyValueStringForwarder : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> Inner;

            [DebuggerNonUserCode]
            internal KeyValueStringForwarder(FSharpFunc<string, string> Inner)
            {
                this.Inner = Inner;
            }

            public override string Invoke(string arg)
            {
                return Inner.Invoke(arg);
            }
        }

        /// <summary>
        /// Applies the first string to the curried formatter and wraps the partially applied
        /// result, so an InvokeFast call with two strings ends in KeyValueStringForwarder.
        /// </summary>
        [Serializable]
        internal sealed class KeyValueStringFactory : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> Inner;

            [DebuggerNonUserCode]
            internal KeyValueStringFactory(FSharpFunc<string, FSharpFunc<string, string>> Inner)
            {
                this.Inner = Inner;
            }

            public override FSharpFunc<string, string> Invoke(string arg)
            {
                FSharpFunc<string, string> applied = Inner.Invoke(arg);
                return new UtilitiesV1.KeyValueStringForwarder(applied);
            }
        }

        /// <summary>
        /// Renders one metadata entry as "key: value"; the formatter is rebuilt on every call, once
        /// per entry.
        /// </summary>
        [Serializable]
        internal sealed class KeyValueFormatter3 : FSharpFunc<KeyValuePair<string, string>, string>
        {
            [DebuggerNonUserCode]
            internal KeyValueFormatter3()
            {
            }

            public override string Invoke(KeyValuePair<string, string> kvp)
            {
                FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                // Example: the pair ("env", "prod") becomes "env: prod".
                return FSharpFunc<string, string>.InvokeFast<string>(new UtilitiesV1.KeyValueStringFactory(format), kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Flattens a metadata map into one string of "key: value" entries separated by semicolons
        /// with no spaces.
        /// </summary>
        [Serializable]
        internal sealed class MetadataJoiner3 : FSharpFunc<FSharpMap<string, string>, string>
        {
            [DebuggerNonUserCode]
            internal MetadataJoiner3()
            {
            }

            public override string Invoke(FSharpMap<string, string> meta)
            {
                // F# maps enumerate in key order, so a map holding b→2 and a→1 yields "a: 1;b: 2";
                // an empty map yields an empty string.
                return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new UtilitiesV1.KeyValueFormatter3(), meta));
            }
        }

        [Serializable]
        internal sealed class TwoStepStringForwarder : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> Inner;

            [DebuggerNonUserCode]
            internal TwoStepStringForwarder(FSharpFunc<string, string> Inner)
            {
                this.Inner = Inner;
            }

            public override string Invoke(string arg)
            {
                return Inner.Invoke(arg);
            }
        }

        [Serializable]
        internal sealed class TwoStepStringFactory : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> Inner;

            [DebuggerNonUserCode]
            internal TwoStepStringFactory(FSharpFunc<string, FSharpFunc<string, string>> Inner)
            {
                this.Inner = Inner;
            }

            /// <summary>
            /// Same currying pattern as KeyValueStringFactory: it adds no text of its own.
            /// </summary>
            public override FSharpFunc<string, string> Invoke(string arg)
            {
                // The first string is applied here; the returned wrapper waits for the second one.
                FSharpFunc<string, string> applied = Inner.Invoke(arg);
                return new UtilitiesV1.TwoStepStringForwarder(applied);
            }
        }

        /// <summary>
        /// Last layer of the three-string chain started by FormatCurryFactory: it supplies the
        /// third string and returns the finished text.
        /// </summary>
        [Serializable]
        internal sealed class ThreeStepStringForwarder : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> Inner;

            [DebuggerNonUserCode]
            internal ThreeStepStringForwarder(FSharpFunc<string, string> Inner)
            {
                this.Inner = Inner;
            }

            public override string Invoke(string arg)
            {
                return Inner.Invoke(arg);
            }
        }

        [Serializable]
        internal sealed class ThreeStepStringFactory : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> Inner;

            [DebuggerNonUserCode]
            internal ThreeStepStringFactory(FSharpFunc<string, FSharpFunc<string, string>> Inner)
            {
                this.Inner = Inner;
            }

            /// <summary>
            /// Middle layer: it applies the second string and leaves the last one to ThreeStepStringForwarder.
            /// </summary>
            public override FSharpFunc<string, string> Invoke(string arg)
            {
                FSharpFunc<string, string> applied = Inner.Invoke(arg);
                return new UtilitiesV1.ThreeStepStringForwarder(applied);
            }
        }

        /// <summary>
        /// Outermost layer for a three-placeholder format such as "%s: %s - %s": it applies the
        /// first string and returns ThreeStepStringFactory for the remaining two.
        /// </summary>
        [Serializable]
        internal sealed class FormatCurryFactory : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> Inner;

            [DebuggerNonUserCode]
            internal FormatCurryFactory(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> Inner)
            {
                this.Inner = Inner;
            }

            public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string arg)
            {
                FSharpFunc<string, FSharpFunc<string, string>> applied = Inner.Invoke(arg);
                return new UtilitiesV1.ThreeStepStringFactory(applied);
            }
        }

        /// <summary>
        /// Second layer of the two-string chain that ActionLogDispatcher uses for log lines without
        /// metadata.
        /// </summary>
        [Serializable]
        internal sealed class StringCurryForwarder : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> Inner;

            [DebuggerNonUserCode]
            internal StringCurryForwarder(FSharpFunc<string, string> Inner)
            {
                this.Inner = Inner;
            }

            public override string Invoke(string arg)
            {
                return Inner.Invoke(arg);
            }
        }

        /// <summary>
        /// Applies the first string of the "%s: %s" format and leaves the second one to
        /// StringCurryForwarder.
        /// </summary>
        [Serializable]
        internal sealed class StringCurryFactory : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> Inner;

            [DebuggerNonUserCode]
            internal StringCurryFactory(FSharpFunc<string, FSharpFunc<string, string>> Inner)
            {
                this.Inner = Inner;
            }

            public override FSharpFunc<string, string> Invoke(string arg)
            {
                FSharpFunc<string, string> applied = Inner.Invoke(arg);
                return new UtilitiesV1.StringCurryForwarder(applied);
            }
        }

        /// <summary>
        /// Closure that records one addon action once the telemetry and logger adapters are known;
        /// it captures the action, details, metadata and addon passed to ActionLogHandler.
        /// </summary>
        [Serializable]
        internal sealed class ActionLogDispatcher<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public AddonActionStrings action;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> details;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> metaData;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public T addon;

            [DebuggerNonUserCode]
            internal ActionLogDispatcher(AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                this.action = action;
                this.details = details;
                this.metaData = metaData;
                this.addon = addon;
            }

            public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> tupledArg)
            {
                ITelemetryAdapterV1 telemetry = tupledArg.Item1;
                ILoggerAdapterV1 logger = tupledArg.Item2;
                // Id and Version are read through dynamic binding at run time, so T needs no
                // constraint here; an addon type lacking either member makes this throw a runtime
                // binder exception when it runs.
                dynamic source = addon;
                string id = (string)source.Id;
                int version = (int)source.Version;
                // Option.Map joins the metadata only when it is present; null stands for None,
                // which is what the check below tests.
                FSharpOption<string> metaText = OptionModule.Map<FSharpMap<string, string>, string>(new UtilitiesV1.MetadataJoiner3(), metaData);
                // With metadata the log reads "<action>: <details> - k1: v1;k2: v2", without it
                // "<action>: <details>".
                if (metaText != null)
                {
                    FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>, Unit, string, string, Tuple<string, string, string>>("%s: %s - %s"));
                    // Example: action DownloadStart, details "x" and a metadata map holding a→1
                    // produce "DownloadStart: x - a: 1".
                    logger.Info(id, version, FSharpFunc<string, string>.InvokeFast<string, string>(new UtilitiesV1.FormatCurryFactory(format), action.ToString(), details.Value, metaText.Value));
                }
                else
                {
                    FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    logger.Info(id, version, FSharpFunc<string, string>.InvokeFast<string>(new UtilitiesV1.StringCurryFactory(format), action.ToString(), details.Value));
                }
                // Telemetry receives the raw details and metadata map rather than the formatted
                // text, and it is sent after the log line in both branches.
                telemetry.TrackAddonAction(id, version, action.ToString(), details, metaData);
                // null is the F# unit value.
                return null;
            }
        }

        /// <summary>
        /// Picks just the telemetry and logger adapters out of the load parameters, as the pair
        /// that ActionLogDispatcher expects.
        /// </summary>
        [Serializable]
        internal sealed class LoadParametersAdapterSelector : FSharpFunc<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
        {
            [DebuggerNonUserCode]
            internal LoadParametersAdapterSelector()
            {
            }

            public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV1 p)
            {
                return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
            }
        }

        /// <summary>
        /// Wraps the reply channel in a GetAdapters message, so the receiver can answer with its
        /// current load parameters or with None.
        /// </summary>
        [Serializable]
        internal sealed class GetAdaptersMessageFactory4 : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>
        {
            [DebuggerNonUserCode]
            internal GetAdaptersMessageFactory4()
            {
            }

            public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                return LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Four-argument closure with the same parameter shape as the telemetryFunction values
        /// above: action, optional details, optional metadata and addon.
        /// </summary>
        [Serializable]
        internal sealed class ActionLogHandler<T> : OptimizedClosures.FSharpFunc<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, T, Unit>
        {
            [DebuggerNonUserCode]
            internal ActionLogHandler()
            {
            }

            public override Unit Invoke(AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                // PostAndReply waits for ParameterStateV1 to answer, and the null timeout is None.
                // When no load parameters are set, Map returns None and Iterate does nothing, so
                // the action is neither logged nor tracked.
                OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new UtilitiesV1.ActionLogDispatcher<T>(action, details, metaData, addon), OptionModule.Map<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new UtilitiesV1.LoadParametersAdapterSelector(), UtilitiesV1.ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new UtilitiesV1.GetAdaptersMessageFactory4(), null)));
                return null;
            }

        }

        /// <summary>
        /// Three-argument closure that sends an id, version and message straight to the captured
        /// logger's Error method; deriving from the optimized closure type lets callers pass all
        /// three arguments in one InvokeFast call.
        /// </summary>
        [Serializable]
        internal sealed class ErrorLogWriter : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            [DebuggerNonUserCode]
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
    }
}
