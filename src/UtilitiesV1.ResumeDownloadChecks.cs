/*
 * Decides how a resumable download proceeds, with each step written as an F# function object whose
 * result is an F# Choice. ResumeCompletionCheck logs the URL and compares the stored content
 * length with the size of the output file. It then hands its findings to DownloadAllowedCheck,
 * which consults DownloadAllowedV1 and hands on to DownloadRequestPlanner. The planner picks a
 * full or ranged request and passes it to CreateHttpClient. Each step builds Choice1Of2 when it
 * has nothing to report, or Choice2Of2 holding an EarlySuccess or EarlyFailure, and joins the next
 * step through Utilities.either.Bind. The remaining types are string-formatting wrappers, a
 * metadata serializer, and helpers that read adapters from LoadParametersV1 or build a GetAdapters
 * message.
 */
using AddOn.Interfaces.V1;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using Microsoft.FSharp.Core;
using System.IO.Compression;
using FSharp.Data;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using System.Security.Cryptography.X509Certificates;

namespace Addon.Common {
    public static partial class UtilitiesV1 {
        internal sealed partial class DownloadRequestPlanner : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>> {
            /// <summary>
            /// Chooses the request type from two pieces of state: the ETag saved in the app state
            /// and the non-empty partial file size carried from ResumeCompletionCheck. A ranged
            /// request is considered only when both exist; otherwise the download starts over as
            /// FULL.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unit) {
                // The ETag option read here is also passed to CreateHttpClient, whether or not a
                // ranged request is chosen.
                FSharpOption<string> etag = appstate.RequestEntry(downloaderResources.EtagEntryKey);
                FSharpChoice<REQUEST_TYPE, Utilities.ChoiceOverload<Unit>> requestType;
                // Null is how None appears for an F# option in C#, so both checks mean a value is
                // present. Example: a 524288-byte partial file plus a stored ETag leads to
                // ResumeRequestDecider, while a zero-byte file was already turned into None
                // upstream and falls through to FULL.
                if (etag != null && fileSizeOption != null) {
                    // The ResumeRequestDecider is run through RunEither, so deciding on the ranged
                    // request can itself yield a failure choice.
                    requestType = Utilities.RunEither<REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>(Utilities.either, new ResumeRequestDecider(appstate, downloaderResources, logAndTrack, requestHeader, fileSizeOption.Value, etag.Value));
                } else {
                    // Without both an ETag and a partial file there is nothing to resume from, so
                    // the whole file is requested.
                    requestType = FSharpChoice<REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(REQUEST_TYPE.FULL);
                }
                // Either the chosen request type or the failure from ResumeRequestDecider goes to
                // Bind, with CreateHttpClient as the continuation; the content length and ETag
                // options travel along for the client step.
                return Utilities.either.Bind<REQUEST_TYPE, Utilities.ChoiceOverload<Unit>, Unit>(requestType, new CreateHttpClient(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, etag));
            }
        }

        /// <summary>
        /// Second step: gates the download on DownloadAllowedV1 and carries every value later steps
        /// need, because each step is a separate object that receives its inputs through the
        /// constructor.
        /// </summary>
        [Serializable]
        internal sealed class DownloadAllowedCheck : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>> {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            /// <summary>
            /// The FSharpTypeFunc fields are generic F# functions passed through untouched to
            /// DownloadRequestPlanner.
            /// </summary>
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            public FSharpTypeFunc requestHeader;
            /// <summary>
            /// Content length as text from the app state, None when no entry exists; passed on
            /// unchanged.
            /// </summary>
            public FSharpOption<string> cachedContentLength;
            /// <summary>
            /// Size in bytes of the existing output file, None when the file is missing or empty.
            /// </summary>
            public FSharpOption<long> fileSizeOption;

            internal DownloadAllowedCheck(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader, FSharpOption<string> cachedContentLength, FSharpOption<long> fileSizeOption) {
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

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unit) {
                FSharpChoice<Unit, Utilities.ChoiceMessage> allowed = DownloadAllowedV1(appstate);
                FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> check;
                // Only the failure case of DownloadAllowedV1 is inspected; any Choice1Of2 result
                // lets the chain continue.
                FSharpChoice<Unit, Utilities.ChoiceMessage>.Choice2Of2 failure = allowed as FSharpChoice<Unit, Utilities.ChoiceMessage>.Choice2Of2;
                if (failure != null) {
                    // The ChoiceMessage from the failed check is wrapped as an EarlyFailure so it
                    // matches the ChoiceOverload type used by the rest of the chain.
                    check = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(failure.Item));
                } else {
                    // Null is the compiled form of F# unit, so this is Choice1Of2 of ().
                    check = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(null);
                }
                // DownloadRequestPlanner receives the same captured values, including the content
                // length and file size measured in ResumeCompletionCheck.
                return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(check, new DownloadRequestPlanner(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestHeader, cachedContentLength, fileSizeOption));
            }
        }

        /// <summary>
        /// First step of the chain, generic over the addon value that logFunction takes as its
        /// first argument.
        /// </summary>
        [Serializable]
        internal sealed class ResumeCompletionCheck<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>> {
            public T addon;
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            /// <summary>
            /// Curried logger taking the addon, a level and a message; used here only for the entry
            /// log line.
            /// </summary>
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
            /// <summary>
            /// Curried log-and-track function taking an action, an optional label, optional string
            /// metadata and a level.
            /// </summary>
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            public FSharpTypeFunc requestHeader;

            internal ResumeCompletionCheck(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader) {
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

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unit) {
                // F# printf formatting replaces %s with the text of the resume URI.
                string message = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("DownloadWithResumed called with url: %s")).Invoke(downloaderResources.ResumeUriToDownload.ToString());
                FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(logFunction, addon, Utilities.LogLevel.Info, message);

                // The expected size comes from the app state entry as text, not from a network
                // response.
                FSharpOption<string> contentLength = appstate.RequestEntry(downloaderResources.ContentLengthEntryKey);

                FSharpOption<long> fileSize = null;
                // A missing or zero-length output file leaves fileSize as None, so later steps
                // treat it as having no partial download.
                if (File.Exists(downloaderResources.OutputFilePath)) {
                    long length = new FileInfo(downloaderResources.OutputFilePath).Length;
                    if (length != 0L) {
                        fileSize = FSharpOption<long>.Some(length);
                    }
                }

                FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> onDisk;
                // Short-circuit && means the text is parsed only when both values are present.
                // Example: a stored content length of "1048576" and a 1048576-byte file count as
                // already complete; a 524288-byte file does not and carries on.
                if (contentLength != null && fileSize != null && LanguagePrimitives.ParseInt64(contentLength.Value) == fileSize.Value) {
                    // Records a Verification action labelled file_on_disk, with no metadata.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, Utilities.AddonActionStrings.Verification, FSharpOption<string>.Some("file_on_disk"), null, Utilities.LogLevel.Info);
                    // An already complete file ends the chain here as an EarlySuccess, before the
                    // allowance check and before any HTTP request.
                    onDisk = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlySuccess(null));
                } else {
                    onDisk = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(null);
                }
                // contentLength and fileSize are handed on so later steps neither read the store
                // nor measure the file again.
                return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(onDisk, new DownloadAllowedCheck(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestHeader, contentLength, fileSize));
            }
        }

        /// <summary>
        /// Forwards one string argument to the wrapped function unchanged; it is the final stage
        /// returned by CurriedStringFunc.
        /// </summary>
        [Serializable]
        internal sealed class ForwardingStringFunc : FSharpFunc<string, string> {
            public FSharpFunc<string, string> InnerFunction;

            internal ForwardingStringFunc(FSharpFunc<string, string> innerFunction) {
                this.InnerFunction = innerFunction;
            }

            public override string Invoke(string value) {
                return InnerFunction.Invoke(value);
            }
        }

        /// <summary>
        /// Adapts a curried two-string function, wrapping the partially applied result in
        /// ForwardingStringFunc.
        /// </summary>
        [Serializable]
        internal sealed class CurriedStringFunc : FSharpFunc<string, FSharpFunc<string, string>> {
            public FSharpFunc<string, FSharpFunc<string, string>> InnerFunction;

            internal CurriedStringFunc(FSharpFunc<string, FSharpFunc<string, string>> innerFunction) {
                this.InnerFunction = innerFunction;
            }

            public override FSharpFunc<string, string> Invoke(string value) {
                return new ForwardingStringFunc(InnerFunction.Invoke(value));
            }
        }

        /// <summary>
        /// Formats one map entry as the key, a colon and a space, then the value.
        /// </summary>
        [Serializable]
        internal sealed class KeyValuePairFormatter4 : FSharpFunc<KeyValuePair<string, string>, string> {
            internal KeyValuePairFormatter4() {
            }

            public override string Invoke(KeyValuePair<string, string> kvp) {
                // The format object is rebuilt on every call and yields a curried function that
                // takes the key and then the value.
                FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                // InvokeFast applies both arguments at once. Example: key "size" with value "42"
                // gives "size: 42".
                return FSharpFunc<string, string>.InvokeFast<string>(new CurriedStringFunc(format), kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Serializes a string map into one line of key: value pairs separated by semicolons.
        /// </summary>
        [Serializable]
        internal sealed class MetaDataSerializer2 : FSharpFunc<FSharpMap<string, string>, string> {
            internal MetaDataSerializer2() {
            }

            public override string Invoke(FSharpMap<string, string> meta) {
                // F# Map enumerates in ascending key order, so a map of b to 2 and a to 1 becomes
                // "a: 1;b: 2"; an empty map yields an empty result.
                return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new KeyValuePairFormatter4(), meta));
            }
        }

        /// <summary>
        /// Same forwarding as ForwardingStringFunc, serving as the last stage of the three-argument
        /// chain.
        /// </summary>
        [Serializable]
        internal sealed class ForwardingStringFunc2 : FSharpFunc<string, string> {
            public FSharpFunc<string, string> InnerFunction;

            internal ForwardingStringFunc2(FSharpFunc<string, string> innerFunction) {
                this.InnerFunction = innerFunction;
            }

            public override string Invoke(string value) {
                return InnerFunction.Invoke(value);
            }
        }

        /// <summary>
        /// Middle stage of the three-argument chain, wrapping the partially applied result in
        /// ForwardingStringFunc2.
        /// </summary>
        [Serializable]
        internal sealed class CurriedStringFunc3 : FSharpFunc<string, FSharpFunc<string, string>> {
            public FSharpFunc<string, FSharpFunc<string, string>> InnerFunction;

            internal CurriedStringFunc3(FSharpFunc<string, FSharpFunc<string, string>> innerFunction) {
                this.InnerFunction = innerFunction;
            }

            public override FSharpFunc<string, string> Invoke(string value) {
                return new ForwardingStringFunc2(InnerFunction.Invoke(value));
            }
        }

        [Serializable]
        internal sealed class CurriedStringFuncThreeArg2 : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> {
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> InnerFunction;

            internal CurriedStringFuncThreeArg2(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> innerFunction) {
                this.InnerFunction = innerFunction;
            }

            public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string value) {
                // Three-argument curried form. Each applied argument returns the next wrapper
                // down, ending in ForwardingStringFunc2.
                return new CurriedStringFunc3(InnerFunction.Invoke(value));
            }
        }

        /// <summary>
        /// Another single-argument forwarder, the end stage returned by CurriedStringFunc4.
        /// </summary>
        [Serializable]
        internal sealed class ForwardingStringFunc3 : FSharpFunc<string, string> {
            public FSharpFunc<string, string> InnerFunction;

            internal ForwardingStringFunc3(FSharpFunc<string, string> innerFunction) {
                this.InnerFunction = innerFunction;
            }

            public override string Invoke(string value) {
                return InnerFunction.Invoke(value);
            }
        }

        /// <summary>
        /// Two-argument curried adapter that pairs with ForwardingStringFunc3.
        /// </summary>
        [Serializable]
        internal sealed class CurriedStringFunc4 : FSharpFunc<string, FSharpFunc<string, string>> {
            public FSharpFunc<string, FSharpFunc<string, string>> InnerFunction;

            internal CurriedStringFunc4(FSharpFunc<string, FSharpFunc<string, string>> innerFunction) {
                this.InnerFunction = innerFunction;
            }

            public override FSharpFunc<string, string> Invoke(string value) {
                return new ForwardingStringFunc3(InnerFunction.Invoke(value));
            }
        }

        /// <summary>
        /// Projects load parameters onto their telemetry and logger adapters, in that order.
        /// </summary>
        [Serializable]
        internal sealed class LoadParametersToAdapters3 : FSharpFunc<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>> {
            internal LoadParametersToAdapters3() {
            }

            public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV1 p) {
                return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
            }
        }

        [Serializable]
        internal sealed partial class ReplyChannelFunction : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs> {
            internal ReplyChannelFunction() {
            }

            /// <summary>
            /// Wraps the reply channel in a GetAdapters message, the shape
            /// MailboxProcessor.PostAndReply expects from its message-building function; the reply
            /// is an optional LoadParametersV1.
            /// </summary>
            public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc) {
                return LoadParameterMsgs.NewGetAdapters(rc);
            }
        }
    }
}
