/*
 * Runs a resumable download as a chain of steps, each an F# function object whose result either
 * continues the chain or stops it with an early success or failure. ResumeDownloadBody starts the
 * chain. It logs the URL and skips all work when the file on disk already matches the cached
 * Content-Length. Otherwise it hands off to DownloadPermissionCheck, which asks app state whether
 * downloading is allowed. DownloadRequestSelector then picks a full or partial request, using
 * ResumeRequestDecider and ResumeRequestChoice to compare a HEAD answer with the cached ETag and
 * the size on disk, and binds that choice to CreateHttpClientForRequest. Each step carries the
 * same app-state adapter, resources and helper functions forward in its fields, and the remaining
 * closures format metadata and log lines for TelemetryLogAction2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using AddOn.Interfaces.V1;
namespace Addon.Common
{
    //action, details, metadata, level
    using LogAndTrackFunc = FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>>;

    using DownloadStepResult = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>;

    public static partial class UtilitiesV1
    {
        /// <summary>
        /// Third step of the chain, reached only when both the file-on-disk check and the
        /// permission check continued. It chooses the request type and binds it to
        /// CreateHttpClientForRequest.
        /// </summary>
        [Serializable]
        internal sealed class DownloadRequestSelector : FSharpFunc<Unit, DownloadStepResult>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public LogAndTrackFunc logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            public FSharpTypeFunc requestHeader;
            /// <summary>
            /// Content-Length text read from app state by ResumeDownloadBody. It isn't used in this
            /// step but is carried on to CreateHttpClientForRequest.
            /// </summary>
            public FSharpOption<string> cachedContentLength;
            /// <summary>
            /// None when the output file is missing or has zero length, otherwise Some of its
            /// length in bytes.
            /// </summary>
            public FSharpOption<long> fileSizeOption;

            internal DownloadRequestSelector(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, LogAndTrackFunc logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader, FSharpOption<string> cachedContentLength, FSharpOption<long> fileSizeOption)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.verifyFile = verifyFile;
                this.requestHeader = requestHeader;
                this.cachedContentLength = cachedContentLength;
                this.fileSizeOption = fileSizeOption;
            }

            public override DownloadStepResult Invoke(Unit unitVar)
            {
                // The ETag is read from app state here rather than passed in, and None means no
                // earlier download recorded one. It is handed on to the next step unchanged,
                // including when it is None.
                var cachedEtag = appstate.RequestEntry(downloaderResources.EtagEntryKey);
                FSharpChoice<REQUEST_TYPE, Utilities.ChoiceOverload<Unit>> requestType;
                // Resuming is only considered when both a cached ETag and a non-empty file exist.
                // For example, a 400-byte file with no cached ETag still gets REQUEST_TYPE.FULL,
                // and no HEAD request is sent.
                if (cachedEtag != null && fileSizeOption != null)
                {
                    // RunEither defers the ResumeRequestDecider so it only runs inside the either
                    // workflow, and its Choice2Of2 outcome short-circuits the HTTP client creation
                    // below.
                    requestType = Utilities.RunEither<REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>(Utilities.either, new ResumeRequestDecider(appstate, downloaderResources, logAndTrack, requestHeader, fileSizeOption.Value, cachedEtag.Value));
                }
                else
                {
                    // Without both pieces there is nothing to compare a HEAD answer against, so
                    // the step goes straight to a full request.
                    requestType = FSharpChoice<REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(REQUEST_TYPE.FULL);
                }
                // Bind passes a Choice1Of2 request type on to CreateHttpClientForRequest, while an
                // early outcome from the decider is returned as it is.
                return Utilities.either.Bind<REQUEST_TYPE, Utilities.ChoiceOverload<Unit>, Unit>(requestType, new CreateHttpClientForRequest(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag));
            }
        }

        /// <summary>
        /// Decides how to go on with a file that is partly on disk and has a cached ETag: sends
        /// requestHeader (HEAD) and compares its ETag and Content-Length with the cached ETag and
        /// the size on disk.
        /// </summary>
        [Serializable]
        internal sealed class ResumeRequestDecider : FSharpFunc<Unit, FSharpChoice<REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public LogAndTrackFunc logAndTrack;
            public FSharpTypeFunc requestHeader;
            /// <summary>
            /// Bytes already on disk. It is always positive here, because DownloadRequestSelector
            /// only builds the decider from Some of a non-empty file's length.
            /// </summary>
            public long fileSize;
            public string cachedEtag;

            internal ResumeRequestDecider(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, LogAndTrackFunc logAndTrack, FSharpTypeFunc requestHeader, long fileSize, string cachedEtag)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.requestHeader = requestHeader;
                this.fileSize = fileSize;
                this.cachedEtag = cachedEtag;
            }

            public override FSharpChoice<REQUEST_TYPE, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                // requestHeader is a generic F# function value. Specialize<Unit> instantiates it,
                // and the cast fixes its shape as a function that returns either a pair of (ETag,
                // Content-Length) options or an early outcome.
                var head = (FSharpFunc<Unit, FSharpChoice<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<Unit>>>)requestHeader.Specialize<Unit>();
                // A failed HEAD request ends the chain with its EarlyFailure; no GET is sent.
                return Utilities.either.Bind<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<Unit>, REQUEST_TYPE>(head.Invoke(null), new ResumeRequestChoice(logAndTrack, fileSize, cachedEtag));
            }
        }

        /// <summary>
        /// Picks the request type from the HEAD answer (ETag option, Content-Length option).
        /// </summary>
        [Serializable]
        internal sealed class ResumeRequestChoice : FSharpFunc<Tuple<FSharpOption<string>, FSharpOption<long>>, FSharpChoice<REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>>
        {
            public LogAndTrackFunc logAndTrack;
            public long fileSize;
            public string cachedEtag;

            internal ResumeRequestChoice(LogAndTrackFunc logAndTrack, long fileSize, string cachedEtag)
            {
                this.logAndTrack = logAndTrack;
                this.fileSize = fileSize;
                this.cachedEtag = cachedEtag;
            }

            /// <summary>
            /// Trace with cachedEtag "e1" and fileSize 400. A HEAD answer of (Some "e1", Some 1000)
            /// gives PARTIAL("e1", 400), and (Some "e1", Some 400) gives EarlySuccess. (Some "e1",
            /// Some 300) gives FULL, and (Some "e2", anything) also gives FULL.
            /// </summary>
            public override FSharpChoice<REQUEST_TYPE, Utilities.ChoiceOverload<Unit>> Invoke(Tuple<FSharpOption<string>, FSharpOption<long>> header)
            {
                FSharpOption<string> headEtag = header.Item1;
                // The ETag check below uses string.Equals, which is ordinal and case-sensitive, so
                // ETags that differ only in letter case count as changed.
                FSharpOption<long> headLength = header.Item2;
                // A missing or changed ETag means the bytes on disk belong to another version of
                // the file, so the whole file is requested again.
                if (headEtag == null || !string.Equals(headEtag.Value, cachedEtag))
                {
                    return Utilities.either.Return<REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>(REQUEST_TYPE.FULL);
                }
                // When HEAD gives no Content-Length the sizes cannot be compared, so a matching
                // ETag on its own leads to a partial request.
                if (headLength != null)
                {
                    if (fileSize == headLength.Value)
                    {
                        // Same version and already at full length: nothing to download.
                        // EarlySuccess stops the chain before the GET, as the file-on-disk check
                        // does.
                        logAndTrack.Invoke(Utilities.AddonActionStrings.Verification).Invoke(FSharpOption<string>.Some("file_on_disk")).Invoke(null).Invoke(Utilities.LogLevel.Info);
                        // Logs the same Verification / "file_on_disk" pair as ResumeDownloadBody,
                        // so both early successes read alike in logs and telemetry.
                        return FSharpChoice<REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlySuccess(null));
                    }
                    if (fileSize > headLength.Value)
                    {
                        // A file longer than the remote one cannot be resumed.
                        return Utilities.either.Return<REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>(REQUEST_TYPE.FULL);
                    }
                }
                // Same version and shorter (or no length given): resume from the size on disk.
                return Utilities.either.Return<REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>(REQUEST_TYPE.NewPARTIAL(cachedEtag, fileSize));
            }
        }

        /// <summary>
        /// Second step of the chain. It only runs when the file on disk did not already match the
        /// cached Content-Length, so a complete file counts as success even when downloading is not
        /// allowed.
        /// </summary>
        [Serializable]
        internal sealed class DownloadPermissionCheck : FSharpFunc<Unit, DownloadStepResult>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public LogAndTrackFunc logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            public FSharpTypeFunc requestHeader;
            public FSharpOption<string> cachedContentLength;
            public FSharpOption<long> fileSizeOption;

            internal DownloadPermissionCheck(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, LogAndTrackFunc logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader, FSharpOption<string> cachedContentLength, FSharpOption<long> fileSizeOption)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.verifyFile = verifyFile;
                this.requestHeader = requestHeader;
                this.cachedContentLength = cachedContentLength;
                this.fileSizeOption = fileSizeOption;
            }

            public override DownloadStepResult Invoke(Unit unitVar)
            {
                // A Choice2Of2 result carries a ChoiceMessage, which becomes the EarlyFailure. Any
                // other result lets the chain go on with Unit.
                var allowedToDownload = UtilitiesV1.DownloadAllowedV1(appstate);
                DownloadStepResult permission;
                var refused = allowedToDownload as FSharpChoice<Unit, Utilities.ChoiceMessage>.Choice2Of2;
                if (refused != null)
                {
                    permission = DownloadStepResult.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(refused.Item));
                }
                else
                {
                    permission = DownloadStepResult.NewChoice1Of2(null);
                }
                // Bind only invokes DownloadRequestSelector when permission is Choice1Of2. A
                // refusal is returned unchanged, so no ETag lookup or request follows.
                return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(permission, new DownloadRequestSelector(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestHeader, cachedContentLength, fileSizeOption));
            }
        }

        /// <summary>
        /// Entry step of the chain. T is the add-on value, and here it is only used as the first
        /// argument to logFunction.
        /// </summary>
        [Serializable]
        internal sealed class ResumeDownloadBody<T> : FSharpFunc<Unit, DownloadStepResult>
        {
            public T addon;
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            /// <summary>
            /// Curried logger that takes the add-on, then the level, then the message text.
            /// </summary>
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
            public LogAndTrackFunc logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            public FSharpTypeFunc requestHeader;

            internal ResumeDownloadBody(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction, LogAndTrackFunc logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader)
            {
                this.addon = addon;
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logFunction = logFunction;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.verifyFile = verifyFile;
                this.requestHeader = requestHeader;
            }

            public override DownloadStepResult Invoke(Unit unitVar)
            {
                // Builds "DownloadWithResumed called with url: <uri>" through F# printf-style
                // formatting of the resume URI's string form.
                var message = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("DownloadWithResumed called with url: %s")).Invoke(downloaderResources.ResumeUriToDownload.ToString());
                logFunction.Invoke(addon).Invoke(Utilities.LogLevel.Info).Invoke(message);

                // Content-Length stored as text by an earlier download. It is parsed below only
                // when a non-empty file also exists.
                var cachedContentLength = appstate.RequestEntry(downloaderResources.ContentLengthEntryKey);

                FSharpOption<long> fileSizeOption = null;
                if (File.Exists(downloaderResources.OutputFilePath))
                {
                    var fileLength = new FileInfo(downloaderResources.OutputFilePath).Length;
                    // A zero-length file is treated like a missing one, and fileSizeOption stays
                    // None. Neither the check below nor the resume path applies, and
                    // DownloadRequestSelector picks FULL.
                    if (fileLength != 0L)
                    {
                        fileSizeOption = FSharpOption<long>.Some(fileLength);
                    }
                }

                DownloadStepResult fileOnDiskCheck;
                // The && order means ParseInt64, which throws on text that isn't an integer, runs
                // only when both values are present. For example, cached "1048576" with a
                // 1,048,576-byte file gives EarlySuccess with no permission check or request,
                // while a 524,288-byte file continues.
                if (cachedContentLength != null && fileSizeOption != null && LanguagePrimitives.ParseInt64(cachedContentLength.Value) == fileSizeOption.Value)
                {
                    logAndTrack.Invoke(Utilities.AddonActionStrings.Verification).Invoke(FSharpOption<string>.Some("file_on_disk")).Invoke(null).Invoke(Utilities.LogLevel.Info);
                    fileOnDiskCheck = DownloadStepResult.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlySuccess(null));
                }
                else
                {
                    fileOnDiskCheck = DownloadStepResult.NewChoice1Of2(null);
                }
                // Bind invokes DownloadPermissionCheck only for Choice1Of2, and passes along the
                // Content-Length and file size found here so later steps don't read them again.
                return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(fileOnDiskCheck, new DownloadPermissionCheck(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestHeader, cachedContentLength, fileSizeOption));
            }
        }

        /// <summary>
        /// Passes its argument to the wrapped one-argument function and returns that result
        /// unchanged. PartialFormatClosure creates one of these for each first argument it
        /// receives.
        /// </summary>
        [Serializable]
        internal sealed class StringFunctionForwarder : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> WrappedFunction;

            internal StringFunctionForwarder(FSharpFunc<string, string> wrappedFunction)
            {
                this.WrappedFunction = wrappedFunction;
            }

            public override string Invoke(string value)
            {
                return WrappedFunction.Invoke(value);
            }
        }

        /// <summary>
        /// Applies the first argument of a curried two-argument formatter, then wraps the remaining
        /// one-argument function in a StringFunctionForwarder.
        /// </summary>
        [Serializable]
        internal sealed class PartialFormatClosure : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> WrappedCurriedFunction;

            internal PartialFormatClosure(FSharpFunc<string, FSharpFunc<string, string>> wrappedCurriedFunction)
            {
                this.WrappedCurriedFunction = wrappedCurriedFunction;
            }

            public override FSharpFunc<string, string> Invoke(string first)
            {
                return new StringFunctionForwarder(WrappedCurriedFunction.Invoke(first));
            }
        }

        /// <summary>
        /// Formats one metadata entry as "key: value". For example, the entry ("region", "eu")
        /// gives "region: eu".
        /// </summary>
        [Serializable]
        internal sealed class KeyValuePairFormatter3 : FSharpFunc<KeyValuePair<string, string>, string>
        {
            internal KeyValuePairFormatter3()
            {
            }

            public override string Invoke(KeyValuePair<string, string> kvp)
            {
                // The "%s: %s" formatter is built again on every call, which means once per
                // metadata entry.
                var format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                return new PartialFormatClosure(format).Invoke(kvp.Key).Invoke(kvp.Value);
            }
        }

        /// <summary>
        /// Turns a metadata map into one line of text for TelemetryLogAction2's log message.
        /// </summary>
        [Serializable]
        internal sealed class MetadataJoiner5 : FSharpFunc<FSharpMap<string, string>, string>
        {
            internal MetadataJoiner5()
            {
            }

            public override string Invoke(FSharpMap<string, string> meta)
            {
                // Entries are joined with ";" and no space, in FSharpMap's sorted key order. For
                // example, {b: 2, a: 1} gives "a: 1;b: 2", and an empty map gives an empty string.
                return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new KeyValuePairFormatter3(), meta));
            }
        }

        /// <summary>
        /// Same pass-through pattern as StringFunctionForwarder: it returns whatever the wrapped
        /// function returns for the value.
        /// </summary>
        [Serializable]
        internal sealed class StringFunctionRelay : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> WrappedFunction;

            internal StringFunctionRelay(FSharpFunc<string, string> wrappedFunction)
            {
                this.WrappedFunction = wrappedFunction;
            }

            public override string Invoke(string value)
            {
                return WrappedFunction.Invoke(value);
            }
        }

        /// <summary>
        /// Applies the first argument of a curried two-argument string function and wraps the rest
        /// in a StringFunctionRelay.
        /// </summary>
        [Serializable]
        internal sealed class PartialRelayClosure : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> WrappedCurriedFunction;

            internal PartialRelayClosure(FSharpFunc<string, FSharpFunc<string, string>> wrappedCurriedFunction)
            {
                this.WrappedCurriedFunction = wrappedCurriedFunction;
            }

            public override FSharpFunc<string, string> Invoke(string first)
            {
                return new StringFunctionRelay(WrappedCurriedFunction.Invoke(first));
            }
        }

        /// <summary>
        /// Last stage of the three-argument chain built by CurriedStringClosure. It receives the
        /// third argument and returns the finished string.
        /// </summary>
        [Serializable]
        internal sealed class StringFunctionAdapter : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> WrappedFunction;

            internal StringFunctionAdapter(FSharpFunc<string, string> wrappedFunction)
            {
                this.WrappedFunction = wrappedFunction;
            }

            public override string Invoke(string value)
            {
                return WrappedFunction.Invoke(value);
            }
        }

        /// <summary>
        /// Middle stage of the three-argument chain. It applies the second argument and wraps what
        /// remains in a StringFunctionAdapter.
        /// </summary>
        [Serializable]
        internal sealed class PartialAdapterClosure : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> WrappedCurriedFunction;

            internal PartialAdapterClosure(FSharpFunc<string, FSharpFunc<string, string>> wrappedCurriedFunction)
            {
                this.WrappedCurriedFunction = wrappedCurriedFunction;
            }

            public override FSharpFunc<string, string> Invoke(string second)
            {
                return new StringFunctionAdapter(WrappedCurriedFunction.Invoke(second));
            }
        }

        /// <summary>
        /// Wraps a three-argument curried formatter so that each partial application is its own
        /// closure. The first argument is taken here, the second in PartialAdapterClosure and the
        /// third in StringFunctionAdapter. TelemetryLogAction2 supplies all three at once through
        /// InvokeFast.
        /// </summary>
        [Serializable]
        internal sealed class CurriedStringClosure : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
        {
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> WrappedCurriedFunction;

            internal CurriedStringClosure(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> wrappedCurriedFunction)
            {
                this.WrappedCurriedFunction = wrappedCurriedFunction;
            }

            public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string first)
            {
                return new PartialAdapterClosure(WrappedCurriedFunction.Invoke(first));
            }
        }

        /// <summary>
        /// Final stage of the two-argument message chain started by PartialWrapperClosure in
        /// TelemetryLogAction2.
        /// </summary>
        [Serializable]
        internal sealed class StringFunctionWrapper : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> WrappedFunction;

            internal StringFunctionWrapper(FSharpFunc<string, string> wrappedFunction)
            {
                this.WrappedFunction = wrappedFunction;
            }

            public override string Invoke(string value)
            {
                return WrappedFunction.Invoke(value);
            }
        }

        /// <summary>
        /// Applies the first argument of the "%s: %s" log formatter and wraps the remaining
        /// function in a StringFunctionWrapper.
        /// </summary>
        [Serializable]
        internal sealed class PartialWrapperClosure : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> WrappedCurriedFunction;

            internal PartialWrapperClosure(FSharpFunc<string, FSharpFunc<string, string>> wrappedCurriedFunction)
            {
                this.WrappedCurriedFunction = wrappedCurriedFunction;
            }

            public override FSharpFunc<string, string> Invoke(string first)
            {
                return new StringFunctionWrapper(WrappedCurriedFunction.Invoke(first));
            }
        }

        [Serializable]
        internal sealed partial class TelemetryLogAction2<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
        {
            /// <summary>
            /// The action is written into the log line with ToString and sent to telemetry the same
            /// way.
            /// </summary>
            public Utilities.AddonActionStrings action;
            public FSharpOption<string> details;
            /// <summary>
            /// Optional metadata. When it is present it is appended to the log text and also passed
            /// to telemetry as a map.
            /// </summary>
            public FSharpOption<FSharpMap<string, string>> metaData;
            /// <summary>
            /// Read through dynamic below, so any type works whose Id converts to string and whose
            /// Version converts to int. Otherwise the runtime binder throws when the action is
            /// invoked.
            /// </summary>
            public T addon;

            /// <summary>
            /// Takes telemetry and logger together as one tuple. It writes one Info log line, then
            /// tracks the same action with the same id and version.
            /// </summary>
            public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> tupledArg)
            {
                ITelemetryAdapterV1 telemetry = tupledArg.Item1;
                ILoggerAdapterV1 logger = tupledArg.Item2;
                // Dynamic binding resolves Id and Version at run time, and the casts fix their
                // types for the logger and telemetry calls.
                dynamic source = addon;
                string id = (string)source.Id;
                int version = (int)source.Version;
                // Option.Map turns Some map into Some joined text, and leaves None as None. That
                // choice selects which of the two formats below is used.
                FSharpOption<string> metaText = OptionModule.Map<FSharpMap<string, string>, string>(new MetadataJoiner5(), metaData);
                // With metadata the log reads "<action>: <details> - k1: v1;k2: v2", without it
                // "<action>: <details>".
                if (metaText != null)
                {
                    var format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>, Unit, string, string, Tuple<string, string, string>>("%s: %s - %s"));
                    // InvokeFast applies action, details and metadata text in one call. For
                    // example, details "file_on_disk" and metadata {"k": "v"} make the line end
                    // with "file_on_disk - k: v".
                    logger.Info(id, version, FSharpFunc<string, string>.InvokeFast<string, string>(new CurriedStringClosure(format), action.ToString(), details.Value, metaText.Value));
                }
                else
                {
                    var format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    // Same as the branch above but with no metadata part, so the line is just the
                    // action text, a colon and the details.
                    logger.Info(id, version, FSharpFunc<string, string>.InvokeFast<string>(new PartialWrapperClosure(format), action.ToString(), details.Value));
                }
                // Telemetry receives the raw details and metadata options rather than the
                // formatted log text.
                telemetry.TrackAddonAction(id, version, action.ToString(), details, metaData);
                // F# represents Unit as null, so returning null completes the function.
                return null;
            }
        }
    }
}
