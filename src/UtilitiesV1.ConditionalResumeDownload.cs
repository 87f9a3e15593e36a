/*
 * Decides whether a file must be fetched whole, resumed from where it stopped, or left alone, and
 * runs that download as a chain of F# either steps. ConditionalResumeDownload compares the file on
 * disk with the content length and ETag stored in app state, checks that downloads are allowed,
 * and hands the chosen REQUEST_TYPE to ResumeDownloadStep. Each step returns Choice1Of2 to go on
 * or Choice2Of2 to stop, and Bind skips every later step once one stops. LogActionInvoker fetches
 * the adapters from the V1 parameter mailbox, and TelemetryLogAction formats log text through
 * small curried-function wrappers.
 */
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.IO.Compression;
using AddOn.Interfaces.V1;
using FSharp.Data;
using FSharpx;
namespace Addon.Common
{
    public static partial class UtilitiesV1
    {
        internal sealed partial class ResumeDownloadWorkflow : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// These are the values captured when ResumeDownloadStep builds this closure, which it
            /// does only for a request other than NO_REQUEST. Invoke handles PARTIAL on its own
            /// branch and passes any other request straight on.
            /// </summary>
            public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            /// <summary>
            /// The content length parsed from app state, or None when no entry was stored. It is
            /// used only to rebuild the text below.
            /// </summary>
            public FSharpOption<long> expectedFileSize;
            public UtilitiesV1.REQUEST_TYPE requestType;

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal ResumeDownloadWorkflow(UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpOption<long> expectedFileSize, UtilitiesV1.REQUEST_TYPE requestType)
            {
                this.mDownLoaderHelper = mDownLoaderHelper;
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.expectedFileSize = expectedFileSize;
                this.requestType = requestType;
            }

            /// <summary>
            /// Runs a FULL or PARTIAL download with the steps of DownloadWithResumeV1, except that
            /// the base folder is deleted through the helper. A PARTIAL request is checked first
            /// with a HEAD request: a changed ETag turns it into FULL, and a file already at full
            /// length ends without a GET.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                // Each of these is an F# type function. The step that uses it calls Specialize to
                // get a closure for its own result type, as HelperBaseDirCleaner does below. All
                // of them share downloaderResources and logAndTrack, so every step logs to the
                // same sink.
                FSharpTypeFunc writeHelper = new UtilitiesV1.ResumeFileWriter(downloaderResources, logAndTrack);
                FSharpTypeFunc tryDeleteBaseDir = new UtilitiesV1.HelperBaseDirCleaner(mDownLoaderHelper, downloaderResources, logAndTrack);
                FSharpTypeFunc verifyFile = new UtilitiesV2.ResumeSizeValidatorFactory(downloaderResources, logAndTrack);
                FSharpTypeFunc requestHeader = new UtilitiesV2.EtagHeadRequestFactory(appstate, downloaderResources, logAndTrack);
                // The 206 step reads the expected size as the stored text, so the parsed size is
                // turned back into invariant text.
                FSharpOption<string> cachedContentLength = expectedFileSize == null ? null : FSharpOption<string>.Some(expectedFileSize.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                FSharpOption<string> cachedEtag;
                FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>> request;
                // PARTIAL carries the stored ETag as item1 and the byte count already on disk as
                // item2, the order in which ConditionalResumeDownload builds it. For example,
                // PARTIAL("abc", 400000) gives cachedEtag "abc" and hands 400000 and "abc" to the
                // decider.
                if (requestType is UtilitiesV1.REQUEST_TYPE.PARTIAL)
                {
                    UtilitiesV1.REQUEST_TYPE.PARTIAL partial = (UtilitiesV1.REQUEST_TYPE.PARTIAL)requestType;
                    cachedEtag = FSharpOption<string>.Some(partial.item1);
                    // RunEither evaluates the decider through the either builder, so its result is
                    // already a choice that the Bind below can take as it is.
                    request = Utilities.RunEither<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>(Utilities.either, new UtilitiesV1.ResumeRequestDecider(appstate, downloaderResources, logAndTrack, requestHeader, partial.item2, partial.item1));
                }
                else
                {
                    // A FULL request needs no HEAD check, so no ETag is cached and the request
                    // goes to the client step unchanged.
                    cachedEtag = null;
                    request = FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(requestType);
                }
                // Bind runs CreateHttpClient only for Choice1Of2; a Choice2Of2 from the decider
                // passes through untouched. The client step receives all three helpers plus the
                // cached length and ETag.
                FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> outcome = Utilities.either.Bind<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>, Unit>(request, new UtilitiesV1.CreateHttpClient(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag));
                // As in DownloadWithResumeHelperV1, only an EarlyFailure is a failure; an
                // EarlySuccess means the file was already complete.
                if (outcome.IsChoice2Of2)
                {
                    Utilities.ChoiceOverload<Unit> stop = ((FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.Choice2Of2)outcome).Item;
                    if (stop is Utilities.ChoiceOverload<Unit>.EarlyFailure)
                    {
                        return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(((Utilities.ChoiceOverload<Unit>.EarlyFailure)stop).item);
                    }
                }
                // Both a finished download and an EarlySuccess end here. null is F# unit, so the
                // caller sees a plain success.
                return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
            }
        }

        /// <summary>
        /// The tryDeleteBaseDir of ResumeDownloadWorkflow: gives a step that deletes the base
        /// folder through the download resume helper.
        /// </summary>
        [global::System.Serializable]
        internal sealed class HelperBaseDirCleaner : FSharpTypeFunc
        {
            /// <summary>
            /// Captured so that every specialization shares the same helper, resources and log
            /// sink.
            /// </summary>
            public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal HelperBaseDirCleaner(UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack)
            {
                this.mDownLoaderHelper = mDownLoaderHelper;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
            }

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public override object Specialize<T>()
            {
                // Each call makes a new closure for type T over the same three values. Only the
                // result type differs, so one cleaner fits steps of any result type.
                return new UtilitiesV1.HelperBaseDirCleanup<T>(mDownLoaderHelper, downloaderResources, logAndTrack);
            }
        }

        [global::System.Serializable]
        internal sealed class HelperBaseDirCleanup<T> : FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<T>>>
        {
            public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal HelperBaseDirCleanup(UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack)
            {
                this.mDownLoaderHelper = mDownLoaderHelper;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
            }

            /// <summary>
            /// Deletes the base folder (bna); the helper's failure message becomes an EarlyFailure.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<T>> Invoke(Guid requestGuid)
            {
                // The request GUID is handed to the helper unchanged, together with the folder
                // held in downloaderResources.bna and the same log sink.
                FSharpChoice<Unit, Utilities.ChoiceMessage> deleted = mDownLoaderHelper.TryDeleteDirectory(requestGuid, downloaderResources.bna, logAndTrack);
                if (deleted.IsChoice2Of2)
                {
                    // A failure becomes an EarlyFailure, which stops the chain.
                    // ResumeDownloadWorkflow then reports the helper's message, kept as it is, as
                    // the download's failure.
                    return FSharpChoice<Unit, Utilities.ChoiceOverload<T>>.NewChoice2Of2(Utilities.ChoiceOverload<T>.NewEarlyFailure(((FSharpChoice<Unit, Utilities.ChoiceMessage>.Choice2Of2)deleted).Item));
                }
                // Deletion succeeded: Choice1Of2 unit lets the next step run.
                return FSharpChoice<Unit, Utilities.ChoiceOverload<T>>.NewChoice1Of2(null);
            }
        }

        [global::System.Serializable]
        internal sealed class ResumeDownloadStep : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            public FSharpOption<long> expectedFileSize;
            public UtilitiesV1.REQUEST_TYPE requestType;
            
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal ResumeDownloadStep(UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpOption<long> expectedFileSize, UtilitiesV1.REQUEST_TYPE requestType)
            {
                this.mDownLoaderHelper = mDownLoaderHelper;
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.expectedFileSize = expectedFileSize;
                this.requestType = requestType;
            }
            
            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                FSharpx.Choice.EitherBuilder builder = Utilities.either;
                FSharpChoice<Unit, Utilities.ChoiceMessage> result;
                // NO_REQUEST means the file on disk already matches the stored length. It succeeds
                // without building the workflow or sending any request; any other request runs
                // ResumeDownloadWorkflow at once.
                if (requestType is UtilitiesV1.REQUEST_TYPE._NO_REQUEST)
                {
                    result = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
                }
                else
                {
                    FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>> download = new UtilitiesV1.ResumeDownloadWorkflow(mDownLoaderHelper, appstate, downloaderResources, logAndTrack, expectedFileSize, requestType);
                    result = download.Invoke(null);
                }
                // ReturnFrom hands back the choice as it is, so a workflow failure reaches the
                // caller unchanged.
                return builder.ReturnFrom<FSharpChoice<Unit, Utilities.ChoiceMessage>>(result);
            }
        }

        /// <summary>
        /// Entry closure for a conditional resumable download. Invoke returns Choice1Of2 unit when
        /// the file is complete or was downloaded, or Choice2Of2 with the message of the first step
        /// that failed.
        /// </summary>
        [global::System.Serializable]
        internal sealed class ConditionalResumeDownload<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// addon is only passed to logFunction. logAndTrack is passed on to every later step.
            /// </summary>
            public T addon;
            public UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper;
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal ConditionalResumeDownload(T addon, UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack)
            {
                this.addon = addon;
                this.mDownLoaderHelper = mDownLoaderHelper;
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logFunction = logFunction;
                this.logAndTrack = logAndTrack;
            }
            
            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                // Logs the URL at Info before anything else, so the call is recorded even when no
                // download follows.
                FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(logFunction, addon, Utilities.LogLevel.Info, ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("ConditionalDownloadWithResume called with url: %s")).Invoke((downloaderResources.ResumeUriToDownload).ToString()));
                // A None size from the helper rules out both NO_REQUEST and PARTIAL, leaving FULL.
                FSharpOption<long> sizeOnDisk = mDownLoaderHelper.GetFileSize(downloaderResources.OutputFilePath);
                // The stored content length is text. ContentLengthParser maps it to a number only
                // when the entry exists, and a missing entry stays None and so can never match the
                // size on disk.
                FSharpOption<long> expectedSize = OptionModule.Map<string, long>(new UtilitiesV3.ContentLengthParser(), appstate.RequestEntry(downloaderResources.ContentLengthEntryKey));
                FSharpOption<string> resumeTag = appstate.RequestEntry(downloaderResources.EtagEntryKey);
                UtilitiesV1.REQUEST_TYPE request;
                // Completeness is checked before resuming. Stored length 1048576 and a
                // 1048576-byte file give NO_REQUEST; a 400000-byte file with stored ETag "abc"
                // gives PARTIAL("abc", 400000); no file or no ETag gives FULL. Equal sizes of zero
                // also count as complete, and a file longer than the stored length still resumes
                // when an ETag exists.
                if (sizeOnDisk != null && expectedSize != null && expectedSize.Value == sizeOnDisk.Value)
                {
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, Utilities.AddonActionStrings.Verification, FSharpOption<string>.Some("file_on_disk"), null, Utilities.LogLevel.Info);
                    request = UtilitiesV1.REQUEST_TYPE.NO_REQUEST;
                }
                else if (sizeOnDisk != null && resumeTag != null)
                {
                    request = UtilitiesV1.REQUEST_TYPE.NewPARTIAL(resumeTag.Value, sizeOnDisk.Value);
                }
                else
                {
                    request = UtilitiesV1.REQUEST_TYPE.FULL;
                }
                FSharpx.Choice.EitherBuilder builder = Utilities.either;
                FSharpChoice<Unit, Utilities.ChoiceMessage> allowed;
                // The download-allowed check is skipped for NO_REQUEST, so a complete file is
                // accepted even when DownloadAllowedV1 would refuse.
                if (request is UtilitiesV1.REQUEST_TYPE._NO_REQUEST)
                {
                    allowed = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
                }
                else
                {
                    allowed = UtilitiesV1.DownloadAllowedV1(appstate);
                }
                // Bind runs ResumeDownloadStep only if the check passed; a refusal from
                // DownloadAllowedV1 is returned unchanged and no request is sent. expectedSize
                // goes on as a number and is turned back into text inside the workflow.
                return builder.Bind<Unit, Utilities.ChoiceMessage, Unit>(allowed, new UtilitiesV1.ResumeDownloadStep(mDownLoaderHelper, appstate, downloaderResources, logAndTrack, expectedSize, request));
            }
        }

        /// <summary>
        /// Holds the last stage of a curried two-string format and forwards the final argument to
        /// it. StringFuncCurried returns it after applying the first argument.
        /// </summary>
        [global::System.Serializable]
        internal sealed class StringFuncWrapper2 : FSharpFunc<String, String>
        {
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> InnerFunction;
            
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal StringFuncWrapper2(FSharpFunc<string, string> InnerFunction)
            {
                this.InnerFunction = InnerFunction;
            }
            
            public override string Invoke(string arg)
            {
                return InnerFunction.Invoke(arg);
            }
        }

        [global::System.Serializable]
        internal sealed class StringFuncCurried : FSharpFunc<String, FSharpFunc<String, String>>
        {
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> InnerFunction;
            
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal StringFuncCurried(FSharpFunc<string, FSharpFunc<string, string>> InnerFunction)
            {
                this.InnerFunction = InnerFunction;
            }
            
            /// <summary>
            /// Applies the first %s to the format and wraps the remaining one-argument function, so
            /// InvokeFast can feed both strings through in one call.
            /// </summary>
            public override FSharpFunc<string, string> Invoke(string arg)
            {
                FSharpFunc<string, string> applied = InnerFunction.Invoke(arg);
                return new UtilitiesV1.StringFuncWrapper2(applied);
            }
        }

        [global::System.Serializable]
        internal sealed class KeyValueToString : FSharpFunc<KeyValuePair<string, string>, string>
        {
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal KeyValueToString()
            {
            }
            
            public override string Invoke(KeyValuePair<string, string> kvp)
            {
                // The format is built on every call. With key "size" and value "42" the result is
                // "size: 42".
                FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                return FSharpFunc<string, string>.InvokeFast<string>(new UtilitiesV1.StringFuncCurried(format), kvp.Key, kvp.Value);
            }
        }

        [global::System.Serializable]
        internal sealed class MetadataToString : FSharpFunc<FSharpMap<string, string>, string>
        {
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal MetadataToString()
            {
            }
            
            public override string Invoke(FSharpMap<string, string> meta)
            {
                // Entries come in the F# map's key order and are joined with ";" and no space.
                // {b=2, a=1} gives "a: 1;b: 2", and an empty map gives an empty string.
                return String.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new UtilitiesV1.KeyValueToString(), meta));
            }
        }

        /// <summary>
        /// StringFuncForwarder3 and StringFuncCurried2 repeat the two-stage forwarding of
        /// StringFuncWrapper2 and StringFuncCurried.
        /// </summary>
        [global::System.Serializable]
        internal sealed class StringFuncForwarder3 : FSharpFunc<String, String>
        {
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> InnerFunction;
            
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal StringFuncForwarder3(FSharpFunc<string, string> InnerFunction)
            {
                this.InnerFunction = InnerFunction;
            }
            
            public override string Invoke(string arg)
            {
                return InnerFunction.Invoke(arg);
            }
        }

        [global::System.Serializable]
        internal sealed class StringFuncCurried2 : FSharpFunc<String, FSharpFunc<String, String>>
        {
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> InnerFunction;
            
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal StringFuncCurried2(FSharpFunc<string, FSharpFunc<string, string>> InnerFunction)
            {
                this.InnerFunction = InnerFunction;
            }
            
            public override FSharpFunc<string, string> Invoke(string arg)
            {
                FSharpFunc<string, string> applied = InnerFunction.Invoke(arg);
                return new UtilitiesV1.StringFuncForwarder3(applied);
            }
        }

        [global::System.Serializable]
        internal sealed class StringFuncTransform : FSharpFunc<String, String>
        {
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> InnerFunction;
            
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal StringFuncTransform(FSharpFunc<string, string> InnerFunction)
            {
                this.InnerFunction = InnerFunction;
            }
            
            public override string Invoke(string arg)
            {
                return InnerFunction.Invoke(arg);
            }
        }

        [global::System.Serializable]
        internal sealed class CurriedStringPipeline : FSharpFunc<String, FSharpFunc<String, String>>
        {
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> InnerFunction;
            
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal CurriedStringPipeline(FSharpFunc<string, FSharpFunc<string, string>> InnerFunction)
            {
                this.InnerFunction = InnerFunction;
            }
            
            public override FSharpFunc<string, string> Invoke(string arg)
            {
                FSharpFunc<string, string> applied = InnerFunction.Invoke(arg);
                return new UtilitiesV1.StringFuncTransform(applied);
            }
        }

        /// <summary>
        /// Three-stage wrapper used for the "%s: %s - %s" log line. Each stage applies one string
        /// and wraps the rest, passing through CurriedStringPipeline and then StringFuncTransform.
        /// </summary>
        [global::System.Serializable]
        internal sealed class StringFuncNested : FSharpFunc<String, FSharpFunc<String, FSharpFunc<String, String>>>
        {
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> InnerFunction;
            
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal StringFuncNested(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> InnerFunction)
            {
                this.InnerFunction = InnerFunction;
            }
            
            public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string arg)
            {
                FSharpFunc<string, FSharpFunc<string, string>> applied = InnerFunction.Invoke(arg);
                return new UtilitiesV1.CurriedStringPipeline(applied);
            }
        }

        /// <summary>
        /// StringFuncCurriedMapper and StringFuncMapper are the two-stage pair for the "%s: %s" log
        /// line without metadata.
        /// </summary>
        [global::System.Serializable]
        internal sealed class StringFuncMapper : FSharpFunc<String, String>
        {
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> InnerFunction;
            
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal StringFuncMapper(FSharpFunc<string, string> InnerFunction)
            {
                this.InnerFunction = InnerFunction;
            }
            
            public override string Invoke(string arg)
            {
                return InnerFunction.Invoke(arg);
            }
        }

        [global::System.Serializable]
        internal sealed class StringFuncCurriedMapper : FSharpFunc<String, FSharpFunc<String, String>>
        {
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> InnerFunction;
            
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal StringFuncCurriedMapper(FSharpFunc<string, FSharpFunc<string, string>> InnerFunction)
            {
                this.InnerFunction = InnerFunction;
            }
            
            public override FSharpFunc<string, string> Invoke(string arg)
            {
                FSharpFunc<string, string> applied = InnerFunction.Invoke(arg);
                return new UtilitiesV1.StringFuncMapper(applied);
            }
        }

        [global::System.Serializable]
        internal sealed class TelemetryLogAction<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
        {
            /// <summary>
            /// The four values captured from LogActionInvoker. The adapters arrive later as the
            /// tuple argument.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public Utilities.AddonActionStrings action;
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpOption<string> details;
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> metaData;
            [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public T addon;
            
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal TelemetryLogAction(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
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
                // addon is read through dynamic, so T only needs readable Id and Version members
                // at run time. A T without them, or with values that cannot be cast to string and
                // int, throws when the log is written.
                dynamic source = addon;
                string id = (string)source.Id;
                int version = (int)source.Version;
                // The metadata is joined into one string only for the log text. None metadata
                // stays None and selects the shorter format.
                FSharpOption<string> metaText = OptionModule.Map<FSharpMap<string, string>, string>(new UtilitiesV1.MetadataToString(), metaData);
                // With metadata the log reads "<action>: <details> - k1: v1;k2: v2", without it
                // "<action>: <details>".
                if (metaText != null)
                {
                    FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>, Unit, string, string, Tuple<string, string, string>>("%s: %s - %s"));
                    // Both branches read details.Value, so callers pass details as Some.
                    logger.Info(id, version, FSharpFunc<string, string>.InvokeFast<string, string>(new UtilitiesV1.StringFuncNested(format), action.ToString(), details.Value, metaText.Value));
                }
                else
                {
                    FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    logger.Info(id, version, FSharpFunc<string, string>.InvokeFast<string>(new UtilitiesV1.StringFuncCurriedMapper(format), action.ToString(), details.Value));
                }
                // Telemetry gets the metadata map itself, not the joined text used for the log.
                telemetry.TrackAddonAction(id, version, action.ToString(), details, metaData);
                // null is F# unit.
                return null;
            }
        }

        [global::System.Serializable]
        internal sealed class LoadParametersToAdapters2 : FSharpFunc<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
        {
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal LoadParametersToAdapters2()
            {
            }
            
            public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV1 p)
            {
                // Telemetry comes first and the logger second, matching how TelemetryLogAction
                // unpacks the tuple.
                return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
            }
        }

        [global::System.Serializable]
        internal sealed class GetAdaptersMessageFactory3 : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, UtilitiesV1.LoadParameterMsgs>
        {
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal GetAdaptersMessageFactory3()
            {
            }
            
            public override UtilitiesV1.LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                // PostAndReply creates the reply channel and passes it in here; the mailbox
                // answers through it.
                return UtilitiesV1.LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// A four-argument closure over action, details, metadata and the add-on, called in one
        /// step through OptimizedClosures instead of four nested calls.
        /// </summary>
        [global::System.Serializable]
        internal sealed class LogActionInvoker<T> : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, T, Unit>
        {
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal LogActionInvoker()
            {
            }
            
            public override Unit Invoke(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                // PostAndReply blocks until the V1 mailbox replies, with no timeout because none
                // is given. If the reply is None, Map and Iterate skip TelemetryLogAction, so
                // nothing is logged or tracked. Otherwise the adapters from the posted Load
                // receive the message.
                OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new UtilitiesV1.TelemetryLogAction<T>(action, details, metaData, addon), OptionModule.Map<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new UtilitiesV1.LoadParametersToAdapters2(), UtilitiesV1.ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new UtilitiesV1.GetAdaptersMessageFactory3(), null)));
                return null;
            }
        }
    }
}
