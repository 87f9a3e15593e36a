/*
 * Downloads a URI to a file with resume support, as a chain of F# function objects bound through
 * an Either builder. Each step's Invoke does one piece of work and binds its result to a new next
 * step, which carries the shared context: the app-state adapter, the resources, logAndTrack, the
 * generic helpers and, once created, the request guid. A Choice1Of2 moves the run on, while a
 * Choice2Of2 holding EarlySuccess or EarlyFailure skips every later step. The steps run in this
 * order: the file-on-disk check, the permission check, the choice of a FULL or PARTIAL request,
 * client creation, the GET, and routing by status code. On the 200 path the base directory is
 * deleted, the ETag and length are saved, the body is written, the size is verified and completion
 * is logged. The ETag and content-length entries stay in app state between calls and drive the
 * next resume decision. DownloadWithResumeV4 catches exceptions and reduces every outcome to Unit
 * or a ChoiceMessage.
 */
using AddOn.Interfaces.V1;
using FSharpx;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using EitherBuilder = FSharpx.Choice.EitherBuilder;

namespace Addon.Common
{
    public static partial class UtilitiesV4
    {
        internal sealed partial class LogDownloadCompleteStep : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Curried logger that takes an action, an optional detail text, an optional metadata
            /// map and a level. The InvokeFast calls in this file pass all four arguments in one
            /// call.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            /// <summary>
            /// On the 200 path this is the guid-only map built in ResumeRequestSender, passed down
            /// through every step.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            /// <summary>
            /// Only its status code is read, so the completion entry names the status the server
            /// sent.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage response;
            /// <summary>
            /// Built by StoreContentLengthStep from the logger, metadata and response that step
            /// already holds.
            /// </summary>
            [DebuggerNonUserCode]
            internal LogDownloadCompleteStep(FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
            {
                this.logAndTrack = logAndTrack;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
            }
            /// <summary>
            /// In the chain shown it is bound after verifyFile, so it runs only when verification
            /// returned Choice1Of2. It logs DownloadComplete with the lower-cased status name, so
            /// HttpStatusCode.OK gives "ok".
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unit)
            {
                FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(this.logAndTrack, Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(this.response.StatusCode.ToString().ToLowerInvariant()), this.defaultMetaData, Utilities.LogLevel.Info);
                // Return gives the success case, with null standing for F# unit here.
                // DownloadWithResumeV4 then maps it to Choice1Of2.
                return Utilities.either.Return<Unit, Utilities.ChoiceOverload<Unit>>(null);
            }
        }

        /// <summary>
        /// Runs after the body has been written and receives the byte count from writeHelper. It
        /// makes sure a content-length entry exists in app state, then checks the file size before
        /// completion is logged.
        /// </summary>
        [Serializable]
        internal sealed class StoreContentLengthStep : FSharpFunc<long, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Shared app-state store; this step writes ContentLengthEntryKey only when the
            /// response had no Content-Length header.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            /// <summary>
            /// Generic validator made by ResumeSizeValidatorFactory. Specialized at Unit, it takes
            /// the expected size and then the request guid.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;
            /// <summary>
            /// Guid of this attempt, passed to the validator and put in the metadata of the size
            /// log entry.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage response;
            /// <summary>
            /// Some means SizeRecorder already stored the header length. None means the written
            /// byte count has to be stored here instead.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<long> headerContentLength;
            /// <summary>
            /// Created per response by ProcessResponseHeadersStep; all of its values come from that
            /// step.
            /// </summary>
            [DebuggerNonUserCode]
            internal StoreContentLengthStep(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response, FSharpOption<long> headerContentLength)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.verifyFile = verifyFile;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
                this.headerContentLength = headerContentLength;
            }
            /// <summary>
            /// bytesWritten is the value writeHelper returned. Bind calls this step only on
            /// Choice1Of2, so a failed write never reaches it.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(long bytesWritten)
            {
                EitherBuilder either = Utilities.either;
                // Whichever branch runs, this result decides whether LogDownloadCompleteStep is
                // reached.
                FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> verifyResult;
                // When the response carried a Content-Length, that header value is the expected
                // size. The size entry was already stored by SizeRecorder before
                // writing, so nothing is stored here.
                if (this.headerContentLength != null)
                {
                    // The expected size is the length the server announced, not bytesWritten, so
                    // the file is checked against the header value.
                    verifyResult = FSharpFunc<long, Guid>.InvokeFast<FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>((FSharpFunc<long, FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>>)this.verifyFile.Specialize<Unit>(), this.headerContentLength.Value, this.requestGuid);
                }
                else
                {
                    // Without a header, the written byte count is all that is known. It therefore
                    // becomes both the stored length and the expected size; for example, 5000
                    // bytes written gives an entry of "5000" and a check against 5000.
                    FSharpMap<string, string> sizeMetaData = new FSharpMap<string, string>(new UtilitiesV3.MetadataEntries(this.requestGuid, bytesWritten, 0, null));
                    FSharpOption<FSharpMap<string, string>> metaData = FSharpOption<FSharpMap<string, string>>.Some(sizeMetaData);
                    // Logged before the entry is written, with the detail "size" and with the
                    // request guid and byte count as metadata.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(this.logAndTrack, Utilities.AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("size"), metaData, Utilities.LogLevel.Info);
                    // The long is boxed and formatted with the invariant culture, so 1048576 is
                    // stored as "1048576" in any culture. DownloadWithResumeBody reads the entry
                    // back with ParseInt64 on the next call.
                    object boxedSize = bytesWritten;
                    string sizeText;
                    if (boxedSize != null)
                    {
                        IFormattable formattable = boxedSize as IFormattable;
                        if (formattable != null)
                        {
                            sizeText = formattable.ToString(null, CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            sizeText = boxedSize.ToString();
                        }
                    }
                    else
                    {
                        sizeText = "";
                    }
                    // Stored before verification runs, so the entry remains even if verifyFile
                    // then returns a failure.
                    this.appstate.AddEntry(this.downloaderResources.ContentLengthEntryKey, sizeText);
                    // The cast fixes the validator's curried shape at Unit: size first, then guid.
                    // InvokeFast then passes both arguments together.
                    verifyResult = FSharpFunc<long, Guid>.InvokeFast<FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>((FSharpFunc<long, FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>>)this.verifyFile.Specialize<Unit>(), bytesWritten, this.requestGuid);
                }
                // A failure from verifyFile is returned unchanged, and LogDownloadCompleteStep is
                // built and run only for Choice1Of2.
                return either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(verifyResult, new UtilitiesV4.LogDownloadCompleteStep(this.logAndTrack, this.defaultMetaData, this.response));
            }
        }

        /// <summary>
        /// Handles a 200 response once the base directory has been cleared. It saves what the
        /// headers say about length and ETag, writes the body through writeHelper, then passes the
        /// written byte count to StoreContentLengthStep.
        /// </summary>
        [Serializable]
        internal sealed class ProcessResponseHeadersStep : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Receives the ETag entry here and, through SizeRecorder, the length entry.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            /// <summary>
            /// Generic writer from ResponseFileWriterSpecializer. Specialized at Unit, it takes the
            /// response and the guid and returns the number of bytes written as Choice1Of2.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage response;
            /// <summary>
            /// Built by TryDeleteBaseDirStep, and only after the deletion succeeded.
            /// </summary>
            [DebuggerNonUserCode]
            internal ProcessResponseHeadersStep(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.verifyFile = verifyFile;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
            }
            /// <summary>
            /// The header entries are written before the body, so they are already in app state if
            /// the write then fails partway.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unit)
            {
                // OfNullable turns an absent Content-Length, a null long?, into None. A header of
                // 2048 gives Some 2048.
                FSharpOption<long> headerContentLength = OptionModule.OfNullable<long>(this.response.Content.Headers.ContentLength);
                // Iterate calls SizeRecorder only for Some. With no header nothing is recorded
                // here, and StoreContentLengthStep stores the written count instead.
                OptionModule.Iterate<long>(new UtilitiesV3.SizeRecorder(this.appstate, this.downloaderResources, this.logAndTrack, this.requestGuid), headerContentLength);
                // Null-safe read of the tag text; a response without an ETag header gives null.
                string tag = this.response.Headers.ETag == null ? null : this.response.Headers.ETag.Tag;
                // An empty tag counts as missing, so this code never writes an empty ETag entry.
                if (string.IsNullOrEmpty(tag))
                {
                    // Logged at Info only, so a missing ETag does not stop the download. No ETag
                    // entry is written for this response.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(this.logAndTrack, Utilities.AddonActionStrings.FailureRetrieveEtag, FSharpOption<string>.Some("missing"), this.defaultMetaData, Utilities.LogLevel.Info);
                }
                else
                {
                    // The log metadata pairs the request guid with the tag.
                    FSharpMap<string, string> etagMetaData = new FSharpMap<string, string>(new UtilitiesV3.ETagPairSequence(this.requestGuid, tag, 0, null));
                    FSharpOption<FSharpMap<string, string>> metaData = FSharpOption<FSharpMap<string, string>>.Some(etagMetaData);
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(this.logAndTrack, Utilities.AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("etag"), metaData, Utilities.LogLevel.Info);
                    // Saved under EtagEntryKey, the key ResumeRequestTypeStep reads on the next
                    // call to decide whether a resume is possible.
                    this.appstate.AddEntry(this.downloaderResources.EtagEntryKey, tag);
                }
                EitherBuilder either = Utilities.either;
                // writeHelper runs first, and Bind forwards its byte count to
                // StoreContentLengthStep. headerContentLength goes along so that step knows
                // whether a length was already stored. A failed write skips everything after it.
                return either.Bind<long, Utilities.ChoiceOverload<Unit>, Unit>(FSharpFunc<HttpResponseMessage, Guid>.InvokeFast<FSharpChoice<long, Utilities.ChoiceOverload<Unit>>>((FSharpFunc<HttpResponseMessage, FSharpFunc<Guid, FSharpChoice<long, Utilities.ChoiceOverload<Unit>>>>)this.writeHelper.Specialize<Unit>(), this.response, this.requestGuid), new UtilitiesV4.StoreContentLengthStep(this.appstate, this.downloaderResources, this.logAndTrack, this.verifyFile, this.requestGuid, this.defaultMetaData, this.response, headerContentLength));
            }
        }

        /// <summary>
        /// First step of the 200 path. A full body follows, so tryDeleteBaseDir runs before
        /// anything is written, and header processing happens only if the deletion succeeds.
        /// </summary>
        [Serializable]
        internal sealed class TryDeleteBaseDirStep : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;
            /// <summary>
            /// Generic deleter from BaseDirDeleterSpecializer; specialized at Unit, it takes the
            /// request guid.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc tryDeleteBaseDir;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            /// <summary>
            /// The live 200 response, carried unchanged to ProcessResponseHeadersStep; this step
            /// does not read it.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage response;
            /// <summary>
            /// Built in ResponseStatusHandler's 200 branch with the response being handled.
            /// </summary>
            [DebuggerNonUserCode]
            internal TryDeleteBaseDirStep(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.verifyFile = verifyFile;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
            }
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                EitherBuilder either = Utilities.either;
                // The cast gives the deleter the shape Guid to Choice at Unit, matching the
                // single-argument Invoke below.
                FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>> deleteFunc = (FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>)this.tryDeleteBaseDir.Specialize<Unit>();
                FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> deleteResult = deleteFunc.Invoke(this.requestGuid);
                // Bind builds ProcessResponseHeadersStep only when the deletion returned
                // Choice1Of2; otherwise the deletion's failure is this step's result.
                return either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(deleteResult, new UtilitiesV4.ProcessResponseHeadersStep(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.verifyFile, this.requestGuid, this.defaultMetaData, this.response));
            }
        }

        [Serializable]
        internal sealed partial class ResponseStatusHandler : FSharpFunc<HttpResponseMessage, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Shared app-state store, forwarded to whichever status handler runs.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc tryDeleteBaseDir;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;
            /// <summary>
            /// The text values as read from app state, not parsed. This class only forwards them.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedContentLength;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedEtag;
            /// <summary>
            /// Guid of this attempt, passed down to every step on the 200 path.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;
            /// <summary>
            /// Guid-only metadata built by ResumeRequestSender, also used in the default-branch
            /// failure message.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            /// <summary>
            /// Built by ResumeRequestSender once the response headers have arrived.
            /// </summary>
            [DebuggerNonUserCode]
            internal ResponseStatusHandler(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.verifyFile = verifyFile;
                this.cachedContentLength = cachedContentLength;
                this.cachedEtag = cachedEtag;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
            }

            /// <summary>
            /// Routes the GET response by status: 200 starts over, 206 resumes, 416 clears the
            /// saved state. Any other status ends the chain as an early failure.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(HttpResponseMessage response)
            {
                EitherBuilder either = Utilities.either;
                FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> result;
                // Any status other than these three, including other 2xx codes, takes the default
                // branch.
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        // RunEither runs the whole 200 chain right here, and its Choice result
                        // becomes result.
                        result = Utilities.RunEither<Unit, Utilities.ChoiceOverload<Unit>>(Utilities.either, new UtilitiesV4.TryDeleteBaseDirStep(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.tryDeleteBaseDir, this.verifyFile, this.requestGuid, this.defaultMetaData, response));
                        break;
                    // The 206 and 416 handlers are the V3 ones; only the 206 handler gets the
                    // cached length and ETag.
                    case HttpStatusCode.PartialContent:
                        result = Utilities.RunEither<Unit, Utilities.ChoiceOverload<Unit>>(Utilities.either, new UtilitiesV3.EtagFromCache(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.tryDeleteBaseDir, this.verifyFile, this.cachedContentLength, this.cachedEtag, this.requestGuid, this.defaultMetaData, response));
                        break;
                    case HttpStatusCode.RequestedRangeNotSatisfiable:
                        // The 416 handler receives tryDeleteBaseDir but neither writeHelper nor
                        // verifyFile.
                        result = Utilities.RunEither<Unit, Utilities.ChoiceOverload<Unit>>(Utilities.either, new UtilitiesV3.ResumeCleanupContinuation(this.appstate, this.downloaderResources, this.tryDeleteBaseDir, this.requestGuid, this.defaultMetaData, response));
                        break;
                    default:
                        // Tagged DownloadComplete with the lower-cased status name, so 404 reads
                        // "notfound".
                        result = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(response.StatusCode.ToString().ToLowerInvariant()), this.defaultMetaData))));
                        break;
                }
                // ReturnFrom passes the chosen Choice on unchanged, so each branch's outcome is
                // this step's result.
                return either.ReturnFrom<FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>(result);
            }
        }

        /// <summary>
        /// Sets the request headers on the client, logs the start, sends the GET and hands the
        /// reply to ResponseStatusHandler.
        /// </summary>
        [Serializable]
        internal sealed class ResumeRequestSender : FSharpFunc<HttpClient, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc tryDeleteBaseDir;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedContentLength;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedEtag;
            /// <summary>
            /// FULL or PARTIAL; the second item of PARTIAL is the range start.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public UtilitiesV1.REQUEST_TYPE requestType;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;
            /// <summary>
            /// Built by ResumeClientFactory with the chosen request type and a new guid.
            /// </summary>
            [DebuggerNonUserCode]
            internal ResumeRequestSender(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag, UtilitiesV1.REQUEST_TYPE requestType, Guid requestGuid)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.verifyFile = verifyFile;
                this.cachedContentLength = cachedContentLength;
                this.cachedEtag = cachedEtag;
                this.requestType = requestType;
                this.requestGuid = requestGuid;
            }
            /// <summary>
            /// Headers are added to DefaultRequestHeaders, which only this GET uses because
            /// ResumeClientFactory creates a new client for each attempt.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(HttpClient client)
            {
                // Asks the server to close the connection after the response instead of keeping it
                // open.
                client.DefaultRequestHeaders.ConnectionClose = true;
                client.DefaultRequestHeaders.Add("User-Agent", "MelvaTo Addon");
                // Every log entry of this attempt carries the same request guid.
                FSharpOption<FSharpMap<string, string>> defaultMetaData = FSharpOption<FSharpMap<string, string>>.Some(new FSharpMap<string, string>(new UtilitiesV4.RequestGuidSequence(this.requestGuid, 0, null)));
                // Type test on the union case. Any case other than PARTIAL, such as FULL, sends a
                // plain GET with no Range header.
                UtilitiesV1.REQUEST_TYPE.PARTIAL partial = this.requestType as UtilitiesV1.REQUEST_TYPE.PARTIAL;
                if (partial != null)
                {
                    long rangeStart = partial.Item2;
                    // Open-ended range from the size on disk, so 1048576 gives "bytes=1048576-".
                    string range = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<long, string>>(new PrintfFormat<FSharpFunc<long, string>, Unit, string, string, long>("bytes=%i-")).Invoke(rangeStart);
                    client.DefaultRequestHeaders.Add("Range", range);
                    // The partial start carries the size on disk as "size" next to the request
                    // guid.
                    FSharpOption<FSharpMap<string, string>> partialMetaData = FSharpOption<FSharpMap<string, string>>.Some(new FSharpMap<string, string>(new UtilitiesV3.MetadataEntries(this.requestGuid, rangeStart, 0, null)));
                    // The detail "get_partial" here, against "get_full" below, tells the two kinds
                    // of request apart in the log.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(this.logAndTrack, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some("get_partial"), partialMetaData, Utilities.LogLevel.Info);
                }
                else
                {
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(this.logAndTrack, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some("get_full"), defaultMetaData, Utilities.LogLevel.Info);
                }
                // ResponseHeadersRead returns once the headers are in, so the body is streamed by
                // the write step instead of being buffered. A network failure surfaces as an
                // exception here.
                HttpResponseMessage response = Microsoft.FSharp.Control.FSharpAsync.RunSynchronously<HttpResponseMessage>(Microsoft.FSharp.Control.FSharpAsync.AwaitTask<HttpResponseMessage>(client.GetAsync(this.downloaderResources.ResumeUriToDownload, HttpCompletionOption.ResponseHeadersRead)), null, null);
                // The response goes through UseResource, as the client does, so it belongs to
                // ResponseStatusHandler's run. Every step that reads the headers or the body
                // stream runs inside that call.
                return Utilities.UseResource<HttpResponseMessage, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>(Utilities.either, response, new UtilitiesV4.ResponseStatusHandler(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.tryDeleteBaseDir, this.verifyFile, this.cachedContentLength, this.cachedEtag, this.requestGuid, defaultMetaData));
            }
        }

        /// <summary>
        /// Receives the chosen request type, makes a fresh request guid and client (through the
        /// app-state proxy, if any) and passes both to ResumeRequestSender.
        /// </summary>
        [Serializable]
        internal sealed class ResumeClientFactory : FSharpFunc<UtilitiesV1.REQUEST_TYPE, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Shared app-state store; CreateWebProxyV1 reads the proxy settings from it.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc tryDeleteBaseDir;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;
            /// <summary>
            /// Carried through to the 206 handler and not read in this step.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedContentLength;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedEtag;
            /// <summary>
            /// Built by ResumeRequestTypeStep's Bind once the request type is known.
            /// </summary>
            [DebuggerNonUserCode]
            internal ResumeClientFactory(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.verifyFile = verifyFile;
                this.cachedContentLength = cachedContentLength;
                this.cachedEtag = cachedEtag;
            }
            /// <summary>
            /// Called by Bind with the request type chosen in ResumeRequestTypeStep.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(UtilitiesV1.REQUEST_TYPE requestType)
            {
                // A new guid per call, so each attempt has its own id in log metadata and in
                // helper calls.
                Guid requestGuid = Guid.NewGuid();
                // CreateWebProxyV1 returns an optional proxy, and each Map runs only on Some. None
                // therefore stays None and the plain HttpClient below is used; Some proxy becomes
                // a handler and then a client.
                FSharpOption<HttpClient> proxiedClient = OptionModule.Map<HttpClientHandler, HttpClient>(new UtilitiesV2.HttpClientFactory(), OptionModule.Map<WebProxy, HttpClientHandler>(new UtilitiesV2.ProxyHandlerFactory(), UtilitiesV1.CreateWebProxyV1(this.appstate)));
                // The client is new for each attempt and disposed when the attempt ends.
                return Utilities.UseResource<HttpClient, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>(Utilities.either, proxiedClient != null ? proxiedClient.Value : new HttpClient(), new UtilitiesV4.ResumeRequestSender(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.tryDeleteBaseDir, this.verifyFile, this.cachedContentLength, this.cachedEtag, requestType, requestGuid));
            }
        }

        /// <summary>
        /// Picks the request type: a resume is considered only when both a cached ETag and a
        /// non-empty file on disk exist, and is then decided from a HEAD request; otherwise the
        /// download is FULL.
        /// </summary>
        [Serializable]
        internal sealed class ResumeRequestTypeStep : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc tryDeleteBaseDir;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;
            /// <summary>
            /// Generic helper from EtagHeadRequestFactory, passed only to ResumeRequestDecider.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc requestHeader;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedContentLength;
            /// <summary>
            /// Forwarded from DownloadWithResumeBody; its Value becomes the decider's size
            /// argument.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<long> fileSizeOption;
            /// <summary>
            /// Built by ResumePermissionStep once downloads are allowed.
            /// </summary>
            [DebuggerNonUserCode]
            internal ResumeRequestTypeStep(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader, FSharpOption<string> cachedContentLength, FSharpOption<long> fileSizeOption)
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
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                // Read only at this point, after the permission check; None when no ETag was
                // saved.
                FSharpOption<string> cachedEtag = this.appstate.RequestEntry(this.downloaderResources.EtagEntryKey);
                FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>> requestType;
                // Both must be Some. An ETag with no usable file, or a file with no ETag, goes
                // straight to FULL without the decider running.
                if (cachedEtag != null && this.fileSizeOption != null)
                {
                    // RunEither runs the decider now. A failure from it becomes Choice2Of2, which
                    // stops the chain at the Bind below.
                    requestType = Utilities.RunEither<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>(Utilities.either, new UtilitiesV1.ResumeRequestDecider(this.appstate, this.downloaderResources, this.logAndTrack, this.requestHeader, this.fileSizeOption.Value, cachedEtag.Value));
                }
                else
                {
                    requestType = FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(UtilitiesV1.REQUEST_TYPE.FULL);
                }
                // The cached ETag, which may be None, goes on to the 206 handler.
                return Utilities.either.Bind<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>, Unit>(requestType, new UtilitiesV4.ResumeClientFactory(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.tryDeleteBaseDir, this.verifyFile, this.cachedContentLength, cachedEtag));
            }
        }

        /// <summary>
        /// Stops the chain with the DownloadNotEnabled refusal before any request is made when
        /// downloads are disabled in app state.
        /// </summary>
        [Serializable]
        internal sealed class ResumePermissionStep : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Shared app-state store; DownloadAllowedV1 reads the permission from it.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc tryDeleteBaseDir;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc requestHeader;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedContentLength;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<long> fileSizeOption;
            /// <summary>
            /// Built by DownloadWithResumeBody after the on-disk check.
            /// </summary>
            [DebuggerNonUserCode]
            internal ResumePermissionStep(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader, FSharpOption<string> cachedContentLength, FSharpOption<long> fileSizeOption)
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
            /// <summary>
            /// Reached only when the on-disk check did not end the run.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> permission;
                // DownloadAllowedV1 returns a Choice, and only its Choice2Of2 case matters here.
                // Its message is reused as the failure.
                FSharpChoice<Unit, Utilities.ChoiceMessage>.Choice2Of2 refused = UtilitiesV1.DownloadAllowedV1(this.appstate) as FSharpChoice<Unit, Utilities.ChoiceMessage>.Choice2Of2;
                if (refused != null)
                {
                    // EarlyFailure makes Bind skip every later step, and DownloadWithResumeV4 then
                    // returns this message as Choice2Of2.
                    permission = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(refused.Item));
                }
                else
                {
                    permission = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(null);
                }
                // The two values from the entry step are passed on unchanged; the ETag is read in
                // the next step.
                return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(permission, new UtilitiesV4.ResumeRequestTypeStep(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.tryDeleteBaseDir, this.verifyFile, this.requestHeader, this.cachedContentLength, this.fileSizeOption));
            }
        }

        /// <summary>
        /// Entry of DownloadWithResumeV4: logs the URL, reads the cached Content-Length and the
        /// size on disk, and ends early when the file on disk already has the cached length.
        /// </summary>
        [Serializable]
        internal sealed class DownloadWithResumeBody<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Addon passed to logFunction for the single plain log line.
            /// </summary>
            public T addon;
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc tryDeleteBaseDir;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc requestHeader;
            /// <summary>
            /// Built once per DownloadWithResumeV4 call.
            /// </summary>
            [DebuggerNonUserCode]
            internal DownloadWithResumeBody(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader)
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
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                string message = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("DownloadWithResumed called with url: %s")).Invoke(this.downloaderResources.ResumeUriToDownload.ToString());
                FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(this.logFunction, this.addon, Utilities.LogLevel.Info, message);
                // Text stored by an earlier run; None when no length has been saved.
                FSharpOption<string> cachedContentLength = this.appstate.RequestEntry(this.downloaderResources.ContentLengthEntryKey);
                // A missing or empty file gives None, so a resume never starts from byte zero.
                FSharpOption<long> fileSizeOption = null;
                if (System.IO.File.Exists(this.downloaderResources.OutputFilePath))
                {
                    // FileInfo.Length is the byte count currently on disk, whether the file is
                    // partial or complete.
                    long fileLength = new System.IO.FileInfo(this.downloaderResources.OutputFilePath).Length;
                    if (fileLength != 0L)
                    {
                        fileSizeOption = FSharpOption<long>.Some(fileLength);
                    }
                }
                FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> fileOnDiskCheck;
                // ParseInt64 throws on a cached value that is not a number, so a corrupt entry
                // fails here rather than falling through to a download.
                if (cachedContentLength != null && fileSizeOption != null && LanguagePrimitives.ParseInt64(cachedContentLength.Value) == fileSizeOption.Value)
                {
                    // For example, a cached "5000" and a 5000-byte file on disk mean no HTTP
                    // request is made at all. This log call passes null, meaning None, as its
                    // metadata.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(this.logAndTrack, Utilities.AddonActionStrings.Verification, FSharpOption<string>.Some("file_on_disk"), null, Utilities.LogLevel.Info);
                    // EarlySuccess stops the chain: nothing is requested and the result is
                    // success.
                    fileOnDiskCheck = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlySuccess(null));
                }
                else
                {
                    fileOnDiskCheck = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(null);
                }
                // Bind runs ResumePermissionStep only on Choice1Of2, so an EarlySuccess returns
                // straight to DownloadWithResumeV4. From here, cachedContentLength and
                // fileSizeOption travel down the chain.
                return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(fileOnDiskCheck, new UtilitiesV4.ResumePermissionStep(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.tryDeleteBaseDir, this.verifyFile, this.requestHeader, cachedContentLength, fileSizeOption));
            }
        }

        /// <summary>
        /// Downloads ResumeUriToDownload to OutputFilePath and resumes a download that was cut
        /// off. The ETag and size of the file are kept in app state under EtagEntryKey and
        /// ContentLengthEntryKey; with a saved ETag and a partial file on disk a HEAD request
        /// decides between a ranged GET and a new full download. Progress goes to telemetry when
        /// useTelemetry is set, otherwise to the log.
        ///
        /// parameters: addon: the addon to track the telemetry and messages on
        ///             appstate: an instance of the appstate adapter
        ///             downloaderResources: the resources describing the download
        ///
        /// return: Unit or Error Message
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
        public static FSharpChoice<Unit, Utilities.ChoiceMessage> DownloadWithResumeV4<T>(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources)
        {
            // The next two functions are the back ends that TrackOrLogClosure combines into
            // logAndTrack.
            FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetry = new UtilitiesV4.TelemetryToAdapters<T>();
            FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> log = new UtilitiesV4.LogMessageFunction<T>();
            // The one logger every step shares. It captures addon and downloaderResources, so
            // callers pass only the action, detail, metadata and level.
            FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack = new UtilitiesV4.TrackOrLogClosure<T>(addon, downloaderResources, telemetry, log);
            // The four helpers are FSharpTypeFunc values: generic functions that each step
            // specializes at Unit and casts to the curried shape it calls.
            FSharpTypeFunc writeHelper = new UtilitiesV4.ResponseFileWriterSpecializer(downloaderResources, logAndTrack);
            FSharpTypeFunc tryDeleteBaseDir = new UtilitiesV4.BaseDirDeleterSpecializer(downloaderResources, logAndTrack);
            FSharpTypeFunc verifyFile = new UtilitiesV2.ResumeSizeValidatorFactory(downloaderResources, logAndTrack);
            FSharpTypeFunc requestHeader = new UtilitiesV2.EtagHeadRequestFactory(appstate, downloaderResources, logAndTrack);
            FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> result;
            try
            {
                // The whole chain runs inside RunEither within this try, so an exception from any
                // step, such as a failed GET or a cached length that will not parse, reaches the
                // catch below.
                result = Utilities.RunEither<Unit, Utilities.ChoiceOverload<Unit>>(Utilities.either, new UtilitiesV4.DownloadWithResumeBody<T>(addon, appstate, downloaderResources, log, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestHeader));
            }
            catch (Exception ex)
            {
                // A RuntimeWrappedException is unwrapped so that the message carries the thrown
                // object itself.
                object wrapped = ex is System.Runtime.CompilerServices.RuntimeWrappedException ? ((System.Runtime.CompilerServices.RuntimeWrappedException)ex).WrappedException : ex;
                // Any exception becomes an EarlyFailure holding an Except message tagged
                // "failure_download_resume_helper", so the caller receives Choice2Of2 instead of
                // an exception.
                result = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>((Exception)wrapped, "failure_download_resume_helper"))));
            }
            // Only an EarlyFailure is a failure; an EarlySuccess (file already on disk) is
            // success like a finished download.
            FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.Choice2Of2 stopped = result as FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.Choice2Of2;
            if (stopped != null)
            {
                Utilities.ChoiceOverload<Unit>.EarlyFailure failure = stopped.Item as Utilities.ChoiceOverload<Unit>.EarlyFailure;
                if (failure != null)
                {
                    // failure.item is the ChoiceMessage the failure carries, such as the
                    // permission refusal, the Action for an unhandled status, or the Except built
                    // above.
                    return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(failure.item);
                }
            }
            // Reached both for a chain that completed and for any Choice2Of2 that is not an
            // EarlyFailure.
            return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
        }
    }
}
