/*
 * Decides whether a service tag appears on a hosted, compressed CSV list, and keeps the answer in
 * app state so it can be reused. The entry point is CsvDownloadContext, which asks for the list's
 * hosted ETag. It answers from the stored ETag and targeted flag when it can; otherwise it runs
 * CsvDownloadAndCheck. That stage clears the flag, downloads the bytes through a supplied
 * downloader function, decompresses them with CompressedTagsChecker and searches the result with
 * CsvEtagChecker. Each stage is an F# closure that returns a Choice: Choice1Of2 carries the value
 * and Choice2Of2 carries a ChoiceMessage describing the failure. The stages are chained through
 * the either builder's Bind. A separate group of closures (CsvDownloadWithTracking, DownloadGate
 * and ManifestUrlResolver) gates and validates a download URL, and LogMessageHandler2 routes log
 * lines to the logger adapter held in ParameterStateV1.
 */
using System;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using FSharpTelemetryOption = Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>;
using ILoggerAdapter = AddOn.Interfaces.V1.ILoggerAdapterV1;
using LoadParameters = AddOn.Interfaces.V1.LoadParametersV1;
using IAppStateDataStoreAdapter = AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1;
using IDownloader = AddOn.Interfaces.V1.IDownloaderV1;
using ChoiceMessage = Addon.Common.Utilities.ChoiceMessage;
using AddonActionStrings = Addon.Common.Utilities.AddonActionStrings;
using LogLevel = Addon.Common.Utilities.LogLevel;

namespace Addon.Common
{
    public static partial class UtilitiesV1
    {
        /// <summary>
        /// Closure run after the download gate passes. It turns the captured URL string into an
        /// absolute Uri before passing every captured value on to DownloadStartHandler2.
        /// </summary>
        [Serializable]
        internal sealed class ManifestUrlResolver<T> : FSharpFunc<Unit, FSharpChoice<byte[], ChoiceMessage>>
        {
            /// <summary>
            /// These fields are copied unchanged into DownloadStartHandler2 in Invoke, so their
            /// meaning is set by that handler.
            /// </summary>
            public bool trackAction;
            public T addon;
            public IDownloader downloader;
            public string manifestUrl;
            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpTelemetryOption, FSharpFunc<T, Unit>>>> telemetryFunction;
            public FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction;

            internal ManifestUrlResolver(
                bool trackAction,
                T addon,
                IDownloader downloader,
                string manifestUrl,
                FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpTelemetryOption, FSharpFunc<T, Unit>>>> telemetryFunction,
                FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            /// <summary>
            /// Returns the downloaded bytes as Choice1Of2, or a ChoiceMessage as Choice2Of2 when
            /// parsing fails or a later stage fails.
            /// </summary>
            public override FSharpChoice<byte[], ChoiceMessage> Invoke(Unit unitVar)
            {
                Uri manifestUri;
                FSharpChoice<Uri, ChoiceMessage> manifestUrlValue;
                if (Uri.TryCreate(manifestUrl, UriKind.Absolute, out manifestUri))
                {
                    manifestUrlValue = FSharpChoice<Uri, ChoiceMessage>.NewChoice1Of2(manifestUri);
                }
                else
                {
                    // The null third item is the F# None for the telemetry map, so this failure
                    // carries no telemetry properties.
                    manifestUrlValue =
                        FSharpChoice<Uri, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewAction(
                            new Tuple<AddonActionStrings, FSharpOption<string>, FSharpTelemetryOption>(
                                AddonActionStrings.Parsing,
                                FSharpOption<string>.Some("Failed to parse url"),
                                null)));
                }
                // Bind calls DownloadStartHandler2 only when manifestUrlValue is Choice1Of2; a
                // parse failure is returned as it is.
                return Utilities.either.Bind(manifestUrlValue,
                                             new DownloadStartHandler2<T>(trackAction, addon, downloader, manifestUrl, telemetryFunction, logFunction));
            }
        }

        /// <summary>
        /// Closure that sits between CsvDownloadWithTracking and ManifestUrlResolver. It adds the
        /// download-permission check to the chain and holds app state only for that check.
        /// </summary>
        [Serializable]
        internal sealed class DownloadGate<T> : FSharpFunc<Unit, FSharpChoice<byte[], ChoiceMessage>>
        {
            public bool trackAction;
            public T addon;
            public IDownloader downloader;
            public IAppStateDataStoreAdapter appstate;
            public string manifestUrl;
            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpTelemetryOption, FSharpFunc<T, Unit>>>> telemetryFunction;
            public FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction;

            internal DownloadGate(
                bool trackAction,
                T addon,
                IDownloader downloader,
                IAppStateDataStoreAdapter appstate,
                string manifestUrl,
                FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpTelemetryOption, FSharpFunc<T, Unit>>>> telemetryFunction,
                FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.appstate = appstate;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            public override FSharpChoice<byte[], ChoiceMessage> Invoke(Unit unitVar)
            {
                // DownloadAllowedV1 runs first; URL parsing and the download happen only if it
                // returns Choice1Of2.
                return Utilities.either.Bind(DownloadAllowedV1(appstate),
                                             new ManifestUrlResolver<T>(trackAction, addon, downloader, manifestUrl, telemetryFunction, logFunction));
            }
        }

        /// <summary>
        /// Curried four-argument function (addon, downloader, app state, URL) that returns the
        /// downloaded bytes or a ChoiceMessage. Its shape matches the csvDownloader fields below,
        /// so it can be supplied as one.
        /// </summary>
        [Serializable]
        internal sealed class CsvDownloadWithTracking<T> : OptimizedClosures.FSharpFunc<T, IDownloader, IAppStateDataStoreAdapter, string, FSharpChoice<byte[], ChoiceMessage>>
        {
            /// <summary>
            /// Captured once at construction and passed to every closure built per call.
            /// </summary>
            public bool trackAction;

            internal CsvDownloadWithTracking(bool trackAction)
            {
                this.trackAction = trackAction;
            }

            /// <summary>
            /// Builds fresh telemetry and log functions on each call and runs the gated download
            /// inside the either builder.
            /// </summary>
            public override FSharpChoice<byte[], ChoiceMessage> Invoke(T addon, IDownloader downloader, IAppStateDataStoreAdapter appstate, string manifestUrl)
            {
                // The telemetry function is curried as action, optional message, optional property
                // map, then addon.
                FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpTelemetryOption, FSharpFunc<T, Unit>>>> telemetryFunction =
                    new AddonActionTelemetryHandler<T>();
                FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction = new LogFunctionWriter<T>();
                // RunEither evaluates the delayed DownloadGate closure; nothing is checked or
                // downloaded until this call.
                return Utilities.RunEither<byte[], ChoiceMessage>(Utilities.either,
                                                            new DownloadGate<T>(trackAction, addon, downloader, appstate, manifestUrl, telemetryFunction, logFunction));
            }
        }

        /// <summary>
        /// Adapts ILoggerAdapter.Error to an F# three-argument function (id, version, message). The
        /// Warn, Info and Debug classes below differ only in the adapter method they call.
        /// </summary>
        [Serializable]
        internal sealed class ErrorLogFunction : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapter logger;

            internal ErrorLogFunction(ILoggerAdapter logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string id, int version, string message)
            {
                logger.Error(id, version, message);
                // F# unit is represented as null, so returning null is the unit result.
                return null;
            }
        }

        [Serializable]
        internal sealed class WarnLogFunction : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapter logger;

            internal WarnLogFunction(ILoggerAdapter logger)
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
        internal sealed class InfoLogFunction : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapter logger;

            internal InfoLogFunction(ILoggerAdapter logger)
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
        internal sealed class DebugLogFunction : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapter logger;

            internal DebugLogFunction(ILoggerAdapter logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string id, int version, string message)
            {
                logger.Debug(id, version, message);
                return null;
            }
        }

        /// <summary>
        /// Writes one message to a given logger at the captured level, tagged with the addon's Id
        /// and Version.
        /// </summary>
        [Serializable]
        internal sealed class LogDispatcher<T> : FSharpFunc<ILoggerAdapter, Unit>
        {
            public T addon;
            public LogLevel level;
            public string msg;

            internal LogDispatcher(T addon, LogLevel level, string msg)
            {
                this.addon = addon;
                this.level = level;
                this.msg = msg;
            }

            public override Unit Invoke(ILoggerAdapter logger)
            {
                OptimizedClosures.FSharpFunc<string, int, string, Unit> write;
                // Error, Warn and Info are checked in that order; any other LogLevel case falls
                // through to Debug.
                if (level.IsError)
                {
                    write = new ErrorLogFunction(logger);
                }
                else if (level.IsWarn)
                {
                    write = new WarnLogFunction(logger);
                }
                else if (level.IsInfo)
                {
                    write = new InfoLogFunction(logger);
                }
                else
                {
                    write = new DebugLogFunction(logger);
                }
                // Id and Version are read through dynamic binding, so T has no compile-time
                // constraint. An addon type without these members, or whose Version cannot be cast
                // to int, throws RuntimeBinderException at this point.
                dynamic source = addon;
                string id = (string)source.Id;
                int version = (int)source.Version;
                return write.Invoke(id, version, msg);
            }
        }

        /// <summary>
        /// Projection used by Option.map to pick the logger adapter out of the stored load
        /// parameters.
        /// </summary>
        [Serializable]
        internal sealed class LoggerAdapterSelector6 : FSharpFunc<LoadParameters, ILoggerAdapter>
        {
            internal LoggerAdapterSelector6()
            {
            }

            public override ILoggerAdapter Invoke(LoadParameters p)
            {
                return p.loggerAdapter;
            }
        }

        /// <summary>
        /// Wraps the reply channel into a GetAdapters request, the message shape PostAndReply needs
        /// to build its query.
        /// </summary>
        [Serializable]
        internal sealed class GetAdaptersMessageFactory6 : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParameters>>, LoadParameterMsgs>
        {
            internal GetAdaptersMessageFactory6()
            {
            }

            public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParameters>> rc)
            {
                return LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Log function of type addon -&gt; level -&gt; message -&gt; unit. It looks up the current
        /// load parameters on each call rather than capturing a logger.
        /// </summary>
        [Serializable]
        internal sealed class LogMessageHandler2<T> : OptimizedClosures.FSharpFunc<T, LogLevel, string, Unit>
        {
            internal LogMessageHandler2()
            {
            }

            public override Unit Invoke(T addon, LogLevel level, string msg)
            {
                // PostAndReply blocks until ParameterStateV1 replies; the null argument is the F#
                // None timeout. When the reply is None, Map yields None and Iterate does nothing,
                // so the message is dropped with no error.
                OptionModule.Iterate(new LogDispatcher<T>(addon, level, msg),
                                     OptionModule.Map(new LoggerAdapterSelector6(),
                                                      ParameterStateV1.PostAndReply<FSharpOption<LoadParameters>>(new GetAdaptersMessageFactory6(), null)));
                return null;
            }
        }

        /// <summary>
        /// Final stage: decides whether the service tag is in the parsed list and records the
        /// outcome in app state.
        /// </summary>
        [Serializable]
        internal sealed class CsvEtagChecker : FSharpFunc<string[], FSharpChoice<Unit, ChoiceMessage>>
        {
            public IAppStateDataStoreAdapter appstate;
            public string serviceTag;
            public string etagKey;
            public string targetedKey;
            /// <summary>
            /// ETag of the hosted list at the time of this download; it is what gets stored under
            /// etagKey.
            /// </summary>
            public string hostedEtag;

            internal CsvEtagChecker(IAppStateDataStoreAdapter appstate, string serviceTag, string etagKey, string targetedKey, string hostedEtag)
            {
                this.appstate = appstate;
                this.serviceTag = serviceTag;
                this.etagKey = etagKey;
                this.targetedKey = targetedKey;
                this.hostedEtag = hostedEtag;
            }

            public override FSharpChoice<Unit, ChoiceMessage> Invoke(string[] parsedCsv)
            {
                FSharpChoice<Unit, ChoiceMessage> result;
                // The comparison itself is done by Utilities.CompareParsedCSV.
                if (Utilities.CompareParsedCSV(serviceTag, parsedCsv))
                {
                    // The ETag is stored on a match and on a miss alike. Only a match also writes
                    // the targeted flag, which CsvDownloadContext needs before it skips a later
                    // download.
                    appstate.AddEntry(etagKey, hostedEtag);
                    appstate.AddEntry(targetedKey, "true");
                    result = FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
                }
                else
                {
                    appstate.AddEntry(etagKey, hostedEtag);
                    // A miss returns FailureServiceTagCsv with "not_on_csv", the same message
                    // CsvDownloadContext returns when the ETag lookup fails and no targeted flag
                    // is stored.
                    result = FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewAction(new Tuple
                                                                   <AddonActionStrings, FSharpOption<string>,
                                                                       FSharpTelemetryOption>(
                                                                            AddonActionStrings.FailureServiceTagCsv,
                                                                            FSharpOption<string>.Some("not_on_csv"),
                                                                            null)));
                }
                return Utilities.either.ReturnFrom(result);
            }
        }

        /// <summary>
        /// Middle stage: turns the downloaded bytes into a string array and passes it to
        /// CsvEtagChecker.
        /// </summary>
        [Serializable]
        internal sealed class CompressedTagsChecker : FSharpFunc<byte[], FSharpChoice<Unit, ChoiceMessage>>
        {
            public IAppStateDataStoreAdapter appstate;
            public string serviceTag;
            public string etagKey;
            public string targetedKey;
            public string hostedEtag;

            internal CompressedTagsChecker(IAppStateDataStoreAdapter appstate, string serviceTag, string etagKey, string targetedKey, string hostedEtag)
            {
                this.appstate = appstate;
                this.serviceTag = serviceTag;
                this.etagKey = etagKey;
                this.targetedKey = targetedKey;
                this.hostedEtag = hostedEtag;
            }

            public override FSharpChoice<Unit, ChoiceMessage> Invoke(byte[] compressedCsv)
            {
                // UncompressServiceTags returns an option; OptionToChoice maps None to a
                // FailureServiceTagCsv "decompressing" failure, so CsvEtagChecker never runs on
                // bytes that could not be unpacked and app state is left untouched.
                return Utilities.either.Bind(
                    Utilities.OptionToChoice<ChoiceMessage, string[]>(
                        ChoiceMessage.NewAction(
                            new Tuple<AddonActionStrings, FSharpOption<string>, FSharpTelemetryOption>(
                                AddonActionStrings.FailureServiceTagCsv,
                                FSharpOption<string>.Some("decompressing"), null)),
                        Utilities.UncompressServiceTags(compressedCsv)),
                    new CsvEtagChecker(appstate, serviceTag, etagKey, targetedKey, hostedEtag));
            }
        }

        /// <summary>
        /// Stage run when the cached answer cannot be used: it downloads the list with the supplied
        /// csvDownloader and hands the bytes to CompressedTagsChecker.
        /// </summary>
        [Serializable]
        internal sealed class CsvDownloadAndCheck<T> : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
        {
            public T addon;
            public IDownloader downloader;
            public IAppStateDataStoreAdapter appstate;
            public string csvUrl;
            public string serviceTag;
            public string etagKey;
            public string targetedKey;
            /// <summary>
            /// Curried downloader taking addon, downloader, app state and URL, such as a
            /// CsvDownloadWithTracking instance.
            /// </summary>
            public FSharpFunc<T, FSharpFunc<IDownloader, FSharpFunc<IAppStateDataStoreAdapter, FSharpFunc<string, FSharpChoice<byte[], ChoiceMessage>>>>> csvDownloader;
            /// <summary>
            /// Hosted ETag already fetched by CsvDownloadContext, carried through so the checker
            /// can store it after the list has been searched.
            /// </summary>
            public string hostedEtag;

            internal CsvDownloadAndCheck(
                T addon,
                IDownloader downloader,
                IAppStateDataStoreAdapter appstate,
                string csvUrl,
                string serviceTag,
                string etagKey,
                string targetedKey,
                FSharpFunc<T, FSharpFunc<IDownloader, FSharpFunc<IAppStateDataStoreAdapter, FSharpFunc<string, FSharpChoice<byte[], ChoiceMessage>>>>> csvDownloader,
                string hostedEtag)
            {
                this.addon = addon;
                this.downloader = downloader;
                this.appstate = appstate;
                this.csvUrl = csvUrl;
                this.serviceTag = serviceTag;
                this.etagKey = etagKey;
                this.targetedKey = targetedKey;
                this.csvDownloader = csvDownloader;
                this.hostedEtag = hostedEtag;
            }

            public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unitVar)
            {
                // The targeted flag is cleared before the download. If the download or
                // decompression fails, the flag stays absent and no earlier positive answer
                // survives.
                appstate.RemoveEntry(targetedKey);
                // InvokeFast applies all four arguments in one call when csvDownloader is an
                // optimized closure, and falls back to one-at-a-time application otherwise.
                return Utilities.either.Bind(
                    FSharpFunc<T, IDownloader>.InvokeFast(csvDownloader, addon, downloader, appstate, csvUrl),
                    new CompressedTagsChecker(appstate, serviceTag, etagKey, targetedKey, hostedEtag));
            }
        }

        [Serializable]
        internal sealed partial class CsvDownloadContext<T> : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
        {
            /// <summary>
            /// Inputs for the whole check; they are passed on to CsvDownloadAndCheck when a
            /// download is needed.
            /// </summary>
            public T addon;
            public IDownloader downloader;
            public IAppStateDataStoreAdapter appstate;
            public string csvUrl;
            public string serviceTag;
            /// <summary>
            /// App-state key holding the ETag of the list that was last downloaded and searched.
            /// </summary>
            public string etagKey;
            /// <summary>
            /// App-state key that is present only after a download found the service tag; its value
            /// is written as "true" but only its presence is tested.
            /// </summary>
            public string targetedKey;
            public FSharpFunc<T, FSharpFunc<IDownloader, FSharpFunc<IAppStateDataStoreAdapter, FSharpFunc<string, FSharpChoice<byte[], ChoiceMessage>>>>> csvDownloader;
            public FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logger;

            internal CsvDownloadContext(
                T addon,
                IDownloader downloader,
                IAppStateDataStoreAdapter appstate,
                string csvUrl,
                string serviceTag,
                string etagKey,
                string targetedKey,
                FSharpFunc<T, FSharpFunc<IDownloader, FSharpFunc<IAppStateDataStoreAdapter, FSharpFunc<string, FSharpChoice<byte[], ChoiceMessage>>>>> csvDownloader,
                FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logger)
            {
                this.addon = addon;
                this.downloader = downloader;
                this.appstate = appstate;
                this.csvUrl = csvUrl;
                this.serviceTag = serviceTag;
                this.etagKey = etagKey;
                this.targetedKey = targetedKey;
                this.csvDownloader = csvDownloader;
                this.logger = logger;
            }

            /// <summary>
            /// Entry point of the check with the built-in stages: the hosted ETag comes from
            /// ETagRequestV1, and the list is unpacked and searched by CsvDownloadAndCheck. Same
            /// rules as CsvSyncStep: answer from app state when the stored ETag equals the hosted
            /// one and the targeted flag is present, otherwise download and check again.
            /// </summary>
            public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unitVar)
            {
                // Logs the list URL at Info level through the supplied curried logger before any
                // request is made.
                FSharpFunc<T, LogLevel>.InvokeFast<string, Unit>(
                    logger,
                    addon,
                    LogLevel.Info,
                    ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("CSV URL: %s")).Invoke(csvUrl));
                var either = Utilities.either;
                // ETagRequestV1 checks DownloadAllowedV1 first, so with downloads disabled this
                // takes the same path as an unreachable server.
                FSharpChoice<string, ChoiceMessage> etagResult = ETagRequestV1(csvUrl, appstate);
                FSharpChoice<Unit, ChoiceMessage> result;
                // When the hosted ETag cannot be retrieved, the result falls back to the flag left
                // by the last completed check: present means success, absent means not_on_csv.
                if (etagResult.IsChoice2Of2)
                {
                    // RequestEntry returns an F# option, and None is represented as null here.
                    if (appstate.RequestEntry(targetedKey) == null)
                    {
                        result = FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(
                            ChoiceMessage.NewAction(new Tuple<AddonActionStrings, FSharpOption<string>, FSharpTelemetryOption>(
                                AddonActionStrings.FailureServiceTagCsv,
                                FSharpOption<string>.Some("not_on_csv"),
                                null)));
                    }
                    else
                    {
                        result = FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
                    }
                }
                else
                {
                    // This cast is valid only because the Choice2Of2 case has already been handled
                    // above.
                    string hostedEtag = ((FSharpChoice<string, ChoiceMessage>.Choice1Of2)etagResult).Item;
                    FSharpOption<string> storedEtag = appstate.RequestEntry(etagKey);
                    FSharpOption<string> storedTargeted = appstate.RequestEntry(targetedKey);
                    // The download is skipped only when the stored ETag equals the hosted one
                    // (ordinal, case-sensitive) and the targeted flag exists.
                    if (storedEtag != null && storedTargeted != null && string.Equals(storedEtag.Value, hostedEtag))
                    {
                        result = FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
                    }
                    else
                    {
                        // The download stage runs inside RunEither, so any failure in download,
                        // decompression or matching comes back as Choice2Of2 rather than an
                        // exception.
                        result = Utilities.RunEither<Unit, ChoiceMessage>(either, new CsvDownloadAndCheck<T>(addon, downloader, appstate, csvUrl, serviceTag, etagKey, targetedKey, csvDownloader, hostedEtag));
                    }
                }
                // ReturnFrom passes the computed Choice through the either builder unchanged.
                return either.ReturnFrom(result);
            }
        }
    }
}
