/*
 * Downloads a file from the resume URI with HTTP range resume, as a chain of function objects
 * joined by the either builder's Bind, where each step builds the next from the same captured
 * fields. DownloadWithResumeBody reads the cached Content-Length and the size on disk, then
 * ResumePermissionStep, ResumeRequestTypeStep, ResumeClientFactory and ResumeRequestSender pick
 * FULL or PARTIAL, build a client and send the GET. ResumeStatusDispatcher routes the reply by
 * status; on 200, FullDownloadRestartStep and EtagRecordingContinuation clear the folder, record
 * size and ETag in app state and write the body. ResumeDownloadContinuation then verifies the
 * written file, and DownloadCompleteLogger logs completion. A Choice2Of2 at any step, whether
 * EarlySuccess or EarlyFailure, skips the steps after it.
 */
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;

using AddOn.Interfaces.V1;
using FSharpx.Control;

using System.Net.Http;
using FSharpx;
using System.Security.Policy;

using FSharp.Data;
using System.Globalization;
using Microsoft.FSharp.Core.CompilerServices;
using System.IO.Compression;

using LogAndTrackFunc = Microsoft.FSharp.Core.FSharpFunc<Addon.Common.Utilities.AddonActionStrings, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, Microsoft.FSharp.Core.FSharpFunc<Addon.Common.Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>>;
using UnitChoice = Microsoft.FSharp.Core.FSharpChoice<Microsoft.FSharp.Core.Unit, Addon.Common.Utilities.ChoiceOverload<Microsoft.FSharp.Core.Unit>>;

namespace Addon.Common
{
    public static partial class UtilitiesV3
    {
        internal sealed partial class ETagPairSequence : GeneratedSequenceBase<Tuple<string, string>>
        {
            /// <summary>
            /// Starts a new enumerator at position 0 with no current pair, so each enumeration of
            /// the same sequence yields its pairs again from the start.
            /// </summary>
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                return new ETagPairSequence(requestGuid, etag, 0, null);
            }
        }

        /// <summary>
        /// Yields the "size" and "request_guid" metadata pairs
        /// </summary>
        [Serializable]
        internal sealed class RequestMetadataSequence : GeneratedSequenceBase<Tuple<string, string>>
        {
            /// <summary>
            /// Guid placed under "request_guid"; it ties the metadata to one download attempt.
            /// </summary>
            public Guid requestGuid;
            /// <summary>
            /// Byte count placed under "size": either the size on the server's reply or the bytes
            /// written.
            /// </summary>
            public long size;
            /// <summary>
            /// Enumeration state: 0 has yielded nothing, 1 has yielded "size", 2 has yielded
            /// "request_guid", and 3 is finished.
            /// </summary>
            public int Position;
            /// <summary>
            /// Pair last produced by GenerateNext. It is null before the first pair and after the
            /// end.
            /// </summary>
            public Tuple<string, string> current;

            /// <summary>
            /// GetFreshEnumerator passes position 0 and a null current. Other values start the
            /// enumeration part way through.
            /// </summary>
            public RequestMetadataSequence(Guid requestGuid, long size, int position, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.size = size;
                this.Position = position;
                this.current = current;
            }

            /// <summary>
            /// Moves one state forward on each call. It returns 1 when it has put a new pair in
            /// current and 0 when the sequence is over, so there are at most two pairs: "size"
            /// first, then "request_guid".
            /// </summary>
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (Position)
                {
                    // After "size", the next call yields the request guid in its default string
                    // format.
                    case 1:
                        Position = 2;
                        current = new Tuple<string, string>("request_guid", requestGuid.ToString());
                        return 1;
                    // The first call after both pairs ends the sequence and moves to the final
                    // state.
                    case 2:
                        Position = 3;
                        current = null;
                        return 0;
                    // Once finished, the enumerator stays finished: repeated calls keep returning
                    // 0 with no current pair.
                    case 3:
                        current = null;
                        return 0;
                    // Position 0, and any value outside 1 to 3, starts the sequence with "size".
                    default:
                        Position = 1;
                        // InvariantCulture keeps the number as plain digits whatever the thread
                        // culture, so 1048576 becomes "1048576" with no group separators.
                        current = new Tuple<string, string>("size", size.ToString(CultureInfo.InvariantCulture));
                        return 1;
                }
            }

            /// <summary>
            /// Closing moves straight to the finished state, so a later GenerateNext yields
            /// nothing.
            /// </summary>
            public override void Close()
            {
                Position = 3;
            }

            /// <summary>
            /// Close has nothing to release, so the sequence does not need to be closed.
            /// </summary>
            public override bool CheckClose
            {
                get { return false; }
            }

            /// <summary>
            /// Whatever the last GenerateNext put in current; after the end this is null.
            /// </summary>
            public override Tuple<string, string> LastGenerated
            {
                get { return current; }
            }

            /// <summary>
            /// Copies requestGuid and size into a new instance at position 0, which leaves this
            /// instance's state untouched.
            /// </summary>
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                return new RequestMetadataSequence(requestGuid, size, 0, null);
            }
        }

        /// <summary>
        /// Logs the completed download with the response status
        /// </summary>
        [Serializable]
        internal sealed class DownloadCompleteLogger : FSharpFunc<Unit, UnitChoice>
        {
            /// <summary>
            /// Curried logger, applied in order to the action, an optional detail string, optional
            /// metadata and a level.
            /// </summary>
            public LogAndTrackFunc logAndTrack;
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            /// <summary>
            /// The reply whose status code becomes the detail of the completion log.
            /// </summary>
            public HttpResponseMessage response;

            internal DownloadCompleteLogger(LogAndTrackFunc logAndTrack, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
            {
                this.logAndTrack = logAndTrack;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
            }

            /// <summary>
            /// Runs after verification in ResumeDownloadContinuation's Bind, so the completion
            /// entry is written only after the written file has passed verifyFile.
            /// </summary>
            public override UnitChoice Invoke(Unit unitArg)
            {
                // The status name is lower-cased, so 200 is logged as "ok" and 206 as
                // "partialcontent".
                logAndTrack.Invoke(Utilities.AddonActionStrings.DownloadComplete).Invoke(FSharpOption<string>.Some(response.StatusCode.ToString().ToLowerInvariant())).Invoke(defaultMetaData).Invoke(Utilities.LogLevel.Info);
                // Returns success with a null Unit, which ends the download chain as a success.
                return Utilities.either.Return<Unit, Utilities.ChoiceOverload<Unit>>(null);
            }
        }

        /// <summary>
        /// Verifies the written file, recording the written size when the response had no content length
        /// </summary>
        [Serializable]
        internal sealed class ResumeDownloadContinuation : FSharpFunc<long, UnitChoice>
        {
            /// <summary>
            /// App state where the written size is stored when the reply had no Content-Length.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public LogAndTrackFunc logAndTrack;
            public FSharpTypeFunc verifyFile;
            public Guid requestGuid;
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            public HttpResponseMessage response;
            /// <summary>
            /// The reply's Content-Length, or None when the header was absent; this picks the size
            /// that the file is verified against.
            /// </summary>
            public FSharpOption<long> headerContentLength;

            internal ResumeDownloadContinuation(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, LogAndTrackFunc logAndTrack, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response, FSharpOption<long> headerContentLength)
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
            /// Both branches of Invoke use this helper, so the file is checked the same way
            /// whichever expected size is chosen.
            /// </summary>
            private UnitChoice Verify(long expectedSize)
            {
                // verifyFile is generic, so it is specialized at Unit and cast to a curried
                // function of expected size and request guid. The cast throws if the function has
                // another shape.
                var verify = (FSharpFunc<long, FSharpFunc<Guid, UnitChoice>>)verifyFile.Specialize<Unit>();
                return verify.Invoke(expectedSize).Invoke(requestGuid);
            }

            /// <summary>
            /// writtenSize is the byte count that writeHelper reports once the body is on disk; it
            /// is bound here from EtagRecordingContinuation.
            /// </summary>
            public override UnitChoice Invoke(long writtenSize)
            {
                UnitChoice verified;
                // With a Content-Length header, SizeRecorder has already stored the header size, so
                // the file is checked against what the server announced rather than what was
                // written.
                if (headerContentLength != null)
                {
                    verified = Verify(headerContentLength.Value);
                }
                else
                {
                    // Metadata for the log carries the written size next to the request guid, for
                    // example size "5000" and the attempt's guid after writing 5000 bytes.
                    var sizeMetaData = FSharpOption<FSharpMap<string, string>>.Some(new FSharpMap<string, string>(new RequestMetadataSequence(requestGuid, writtenSize, 0, null)));
                    logAndTrack.Invoke(Utilities.AddonActionStrings.SetAppstateValue).Invoke(FSharpOption<string>.Some("size")).Invoke(sizeMetaData).Invoke(Utilities.LogLevel.Info);
                    // The written size becomes the cached Content-Length, so on the next run
                    // DownloadWithResumeBody can compare it with the file length. A 5000-byte file
                    // with entry "5000" then ends early as already downloaded.
                    appstate.AddEntry(downloaderResources.ContentLengthEntryKey, writtenSize.ToString(CultureInfo.InvariantCulture));
                    verified = Verify(writtenSize);
                }
                // The completion log is bound to the verification result, so a failed verification
                // passes its failure on and no completion entry is written.
                return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(verified, new DownloadCompleteLogger(logAndTrack, defaultMetaData, response));
            }
        }

        /// <summary>
        /// Records the content length and etag of the response, then writes the response to disk
        /// </summary>
        [Serializable]
        internal sealed class EtagRecordingContinuation : FSharpFunc<Unit, UnitChoice>
        {
            /// <summary>
            /// App state where the ETag goes and, through SizeRecorder, the header size.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public LogAndTrackFunc logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc verifyFile;
            public Guid requestGuid;
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            public HttpResponseMessage response;

            internal EtagRecordingContinuation(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, LogAndTrackFunc logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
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
            /// Size and ETag are saved before the body is written, so if writing fails part way,
            /// app state already holds an ETag and the partial file can be resumed on a later run.
            /// </summary>
            public override UnitChoice Invoke(Unit unitArg)
            {
                // A missing Content-Length header becomes None, and SizeRecorder is then skipped.
                FSharpOption<long> headerContentLength = Microsoft.FSharp.Core.OptionModule.OfNullable<long>(response.Content.Headers.ContentLength);
                // SizeRecorder runs before the ETag is read and before the body is written, with
                // the same request guid as the other log entries.
                Microsoft.FSharp.Core.OptionModule.Iterate<long>(new SizeRecorder(appstate, downloaderResources, logAndTrack, requestGuid), headerContentLength);

                // The ETag comes from the response headers, not the content headers; no ETag
                // header gives null.
                var etagHeader = response.Headers.ETag;
                string etagValue = etagHeader == null ? null : etagHeader.Tag;
                // A missing header and an empty tag are treated alike: the etag is logged as
                // "missing" and nothing is stored under EtagEntryKey.
                if (String.IsNullOrEmpty(etagValue))
                    logAndTrack.Invoke(Utilities.AddonActionStrings.FailureRetrieveEtag).Invoke(FSharpOption<string>.Some("missing")).Invoke(defaultMetaData).Invoke(Utilities.LogLevel.Info);
                else
                {
                    // The log metadata pairs the ETag value with the request guid, built from
                    // ETagPairSequence.
                    var etagMetaData = new FSharpMap<string, string>(new ETagPairSequence(requestGuid, etagValue, 0, null));
                    logAndTrack.Invoke(Utilities.AddonActionStrings.SetAppstateValue).Invoke(FSharpOption<string>.Some("etag")).Invoke(FSharpOption<FSharpMap<string, string>>.Some(etagMetaData)).Invoke(Utilities.LogLevel.Info);
                    // The stored value is what ResumeRequestTypeStep reads back under EtagEntryKey
                    // to decide whether a later attempt can resume.
                    appstate.AddEntry(downloaderResources.EtagEntryKey, etagValue);
                }

                // writeHelper is specialized at Unit and cast to a function of the reply and
                // request guid. It gives the written byte count on success or a failure choice.
                var write = (FSharpFunc<HttpResponseMessage, FSharpFunc<Guid, FSharpChoice<long, Utilities.ChoiceOverload<Unit>>>>)writeHelper.Specialize<Unit>();
                var written = write.Invoke(response).Invoke(requestGuid);
                // Verification gets headerContentLength. When it is None, the continuation records
                // and checks the written size instead.
                return Utilities.either.Bind<long, Utilities.ChoiceOverload<Unit>, Unit>(written, new ResumeDownloadContinuation(appstate, downloaderResources, logAndTrack, verifyFile, requestGuid, defaultMetaData, response, headerContentLength));
            }
        }

        [Serializable]
        internal sealed partial class FullDownloadRestartStep : FSharpFunc<Unit, UnitChoice>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public LogAndTrackFunc logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            public Guid requestGuid;
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            public HttpResponseMessage response;

            internal FullDownloadRestartStep(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, LogAndTrackFunc logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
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

            /// <summary>
            /// The 200 handler: a full answer restarts the download. The base folder is cleared
            /// first; only when that succeeds are the size and ETag recorded and the body written.
            /// </summary>
            public override UnitChoice Invoke(Unit unitArg)
            {
                // tryDeleteBaseDir is specialized at Unit and cast to a function of the request
                // guid. Its failure stops the chain before anything is recorded or written.
                var deleteBaseDir = (FSharpFunc<Guid, UnitChoice>)tryDeleteBaseDir.Specialize<Unit>();
                // Bind runs EtagRecordingContinuation only when the delete returned success;
                // otherwise the delete's failure is the result of the 200 handler.
                return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(deleteBaseDir.Invoke(requestGuid), new EtagRecordingContinuation(appstate, downloaderResources, logAndTrack, writeHelper, verifyFile, requestGuid, defaultMetaData, response));
            }
        }

        /// <summary>
        /// Routes the GET response by status: 200 starts over, 206 resumes, 416 clears the saved
        /// state. Any other status ends the chain as an early failure.
        /// </summary>
        [Serializable]
        internal sealed class ResumeStatusDispatcher : FSharpFunc<HttpResponseMessage, UnitChoice>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public LogAndTrackFunc logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            /// <summary>
            /// Cached Content-Length read at the start of the download; it is None when app state
            /// has no entry.
            /// </summary>
            public FSharpOption<string> cachedContentLength;
            /// <summary>
            /// ETag read from app state in ResumeRequestTypeStep; it may be None.
            /// </summary>
            public FSharpOption<string> cachedEtag;
            public Guid requestGuid;
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;

            internal ResumeStatusDispatcher(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, LogAndTrackFunc logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData)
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
            /// The reply is disposed when this returns, because ResumeRequestSender hands it in
            /// through UseResource. Each handler must finish with the body inside this call.
            /// </summary>
            public override UnitChoice Invoke(HttpResponseMessage response)
            {
                UnitChoice result;
                // Status names come from HttpStatusCode, so any code without a named member, and
                // every named code not listed here, goes to the default branch.
                switch (response.StatusCode)
                {
                    case System.Net.HttpStatusCode.OK:
                        // Each handler runs through RunEither, so its early success or failure is
                        // settled into a plain choice before it is returned here.
                        result = Utilities.RunEither<Unit, Utilities.ChoiceOverload<Unit>>(Utilities.either, new FullDownloadRestartStep(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestGuid, defaultMetaData, response));
                        break;
                    // Only the 206 handler gets the cached length and ETag to check the reply
                    // against.
                    case System.Net.HttpStatusCode.PartialContent:
                        result = Utilities.RunEither<Unit, Utilities.ChoiceOverload<Unit>>(Utilities.either, new EtagFromCache(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag, requestGuid, defaultMetaData, response));
                        break;
                    // The 416 handler gets neither the writer nor the verifier, only what it needs
                    // to clear saved state.
                    case System.Net.HttpStatusCode.RequestedRangeNotSatisfiable:
                        result = Utilities.RunEither<Unit, Utilities.ChoiceOverload<Unit>>(Utilities.either, new ResumeCleanupContinuation(appstate, downloaderResources, tryDeleteBaseDir, requestGuid, defaultMetaData, response));
                        break;
                    default:
                        // Tagged DownloadComplete with the lower-cased status name, so 404 reads
                        // "notfound".
                        result = UnitChoice.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(response.StatusCode.ToString().ToLowerInvariant()), defaultMetaData))));
                        break;
                }
                // ReturnFrom passes the chosen handler's choice through unchanged as the result of
                // the attempt.
                return Utilities.either.ReturnFrom<UnitChoice>(result);
            }
        }

        /// <summary>
        /// Sets the request headers on the client, logs the start, sends the GET and hands the
        /// reply to ResumeStatusDispatcher.
        /// </summary>
        [Serializable]
        internal sealed class ResumeRequestSender : FSharpFunc<HttpClient, UnitChoice>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public LogAndTrackFunc logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            public FSharpOption<string> cachedContentLength;
            public FSharpOption<string> cachedEtag;
            public UtilitiesV1.REQUEST_TYPE requestType;
            public Guid requestGuid;

            internal ResumeRequestSender(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, LogAndTrackFunc logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag, UtilitiesV1.REQUEST_TYPE requestType, Guid requestGuid)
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

            public override UnitChoice Invoke(HttpClient client)
            {
                // ConnectionClose asks for the connection to be closed after this reply instead of
                // being kept for reuse.
                client.DefaultRequestHeaders.ConnectionClose = true;
                // Headers are added to DefaultRequestHeaders of a client that ResumeClientFactory
                // creates for this attempt only, so the fixed User-Agent and Range are not carried
                // over between attempts.
                client.DefaultRequestHeaders.Add("User-Agent", "MelvaTo Addon");
                // Every log entry of this attempt carries the same request guid.
                var defaultMetaData = FSharpOption<FSharpMap<string, string>>.Some(new FSharpMap<string, string>(new RequestGuidSequence(requestGuid, 0, null)));
                // Only a PARTIAL request type sends a Range header; FULL, and any other case,
                // sends a plain GET logged as "get_full".
                var partial = requestType as UtilitiesV1.REQUEST_TYPE.PARTIAL;
                if (partial != null)
                {
                    // Item2 of the PARTIAL case is the byte offset that the range starts at.
                    long rangeStart = partial.Item2;
                    // Open-ended range from the size on disk, so 1048576 gives "bytes=1048576-".
                    string range = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<long, string>>(new PrintfFormat<FSharpFunc<long, string>, Unit, string, string, long>("bytes=%i-")).Invoke(rangeStart);
                    client.DefaultRequestHeaders.Add("Range", range);
                    // The partial start carries the size on disk as "size" next to the request
                    // guid.
                    var partialMetaData = FSharpOption<FSharpMap<string, string>>.Some(new FSharpMap<string, string>(new MetadataEntries(requestGuid, rangeStart, 0, null)));
                    logAndTrack.Invoke(Utilities.AddonActionStrings.DownloadStart).Invoke(FSharpOption<string>.Some("get_partial")).Invoke(partialMetaData).Invoke(Utilities.LogLevel.Info);
                }
                else
                {
                    // A full request logs only the request guid, without a size.
                    logAndTrack.Invoke(Utilities.AddonActionStrings.DownloadStart).Invoke(FSharpOption<string>.Some("get_full")).Invoke(defaultMetaData).Invoke(Utilities.LogLevel.Info);
                }
                // ResponseHeadersRead returns once the headers are in, so the body is streamed by
                // the write step instead of being buffered. A network failure surfaces as an
                // exception here.
                var response = FSharpAsync.RunSynchronously<HttpResponseMessage>(FSharpAsync.AwaitTask<HttpResponseMessage>(client.GetAsync(downloaderResources.ResumeUriToDownload, HttpCompletionOption.ResponseHeadersRead)), null, null);
                // UseResource wraps the reply around the dispatcher, in the same way the client is
                // wrapped in ResumeClientFactory.
                return Utilities.UseResource<HttpResponseMessage, UnitChoice>(Utilities.either, response, new ResumeStatusDispatcher(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag, requestGuid, defaultMetaData));
            }
        }

        /// <summary>
        /// Receives the chosen request type, makes a fresh request guid and client (through the
        /// app-state proxy, if any) and passes both to ResumeRequestSender.
        /// </summary>
        [Serializable]
        internal sealed class ResumeClientFactory : FSharpFunc<UtilitiesV1.REQUEST_TYPE, UnitChoice>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public LogAndTrackFunc logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            public FSharpOption<string> cachedContentLength;
            public FSharpOption<string> cachedEtag;

            internal ResumeClientFactory(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, LogAndTrackFunc logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag)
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

            public override UnitChoice Invoke(UtilitiesV1.REQUEST_TYPE requestType)
            {
                // The guid is created once per attempt and carried by every step and log entry
                // after this one.
                Guid requestGuid = Guid.NewGuid();
                // CreateWebProxyV3 gives an optional proxy from app state. Each Map lifts it to a
                // handler and then to a client, so no proxy leaves proxiedClient as None.
                var proxiedClient = OptionModule.Map<HttpClientHandler, HttpClient>(new UtilitiesV2.HttpClientFactory(), OptionModule.Map<System.Net.WebProxy, HttpClientHandler>(new UtilitiesV2.ProxyHandlerFactory(), UtilitiesV3.CreateWebProxyV3.Invoke(appstate)));
                // The client is new for each attempt and disposed when the attempt ends.
                return Utilities.UseResource<HttpClient, UnitChoice>(Utilities.either, proxiedClient != null ? proxiedClient.Value : new HttpClient(), new ResumeRequestSender(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag, requestType, requestGuid));
            }
        }

        /// <summary>
        /// Picks the request type: a resume is considered only when both a cached ETag and a
        /// non-empty file on disk exist; otherwise the download is FULL.
        /// </summary>
        [Serializable]
        internal sealed class ResumeRequestTypeStep : FSharpFunc<Unit, UnitChoice>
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

            internal ResumeRequestTypeStep(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, LogAndTrackFunc logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader, FSharpOption<string> cachedContentLength, FSharpOption<long> fileSizeOption)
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

            public override UnitChoice Invoke(Unit unitArg)
            {
                // The ETag saved by an earlier attempt; no entry gives None and forces a full
                // download.
                FSharpOption<string> cachedEtag = appstate.RequestEntry(downloaderResources.EtagEntryKey);
                FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>> requestType;
                // The file size is None for a missing or empty file, so an ETag alone never leads
                // to a resume.
                if (cachedEtag != null && fileSizeOption != null)
                {
                    // ResumeRequestDecider gets the file size and cached ETag and returns the
                    // request type or a failure. RunEither settles its early exits into a plain
                    // choice.
                    requestType = Utilities.RunEither<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>(Utilities.either, new UtilitiesV1.ResumeRequestDecider(appstate, downloaderResources, logAndTrack, requestHeader, fileSizeOption.Value, cachedEtag.Value));
                }
                else
                {
                    // Without both values the request type is FULL and the decider is not called.
                    requestType = FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(UtilitiesV1.REQUEST_TYPE.FULL);
                }
                // The cached ETag, which may be None, goes on to the 206 handler.
                return Utilities.either.Bind<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>, Unit>(requestType, new ResumeClientFactory(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag));
            }
        }

        /// <summary>
        /// Stops the chain with the DownloadNotEnabled refusal before any request is made when
        /// downloads are disabled in app state.
        /// </summary>
        [Serializable]
        internal sealed class ResumePermissionStep : FSharpFunc<Unit, UnitChoice>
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

            internal ResumePermissionStep(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, LogAndTrackFunc logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader, FSharpOption<string> cachedContentLength, FSharpOption<long> fileSizeOption)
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

            public override UnitChoice Invoke(Unit unitArg)
            {
                UnitChoice permission;
                // DownloadAllowedV3 returns Unit for allowed or a ChoiceMessage for refused; only
                // the refused case matches this cast.
                var refused = UtilitiesV3.DownloadAllowedV3.Invoke(appstate) as FSharpChoice<Unit, Utilities.ChoiceMessage>.Choice2Of2;
                if (refused != null)
                {
                    // The refusal message becomes an EarlyFailure, so no later step runs and no
                    // client is created.
                    permission = UnitChoice.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(refused.Item));
                }
                else
                {
                    // null is the Unit value, so allowed continues the chain with nothing to pass
                    // on.
                    permission = UnitChoice.NewChoice1Of2(null);
                }
                // This check runs after the on-disk check, so a file that is already complete ends
                // as success even when downloads are disabled.
                return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(permission, new ResumeRequestTypeStep(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestHeader, cachedContentLength, fileSizeOption));
            }
        }

        /// <summary>
        /// Entry of DownloadWithResumeV3: logs the URL, reads the cached Content-Length and the
        /// size on disk, and ends early when the file on disk already has the cached length.
        /// </summary>
        [Serializable]
        internal sealed class DownloadWithResumeBody<T> : FSharpFunc<Unit, UnitChoice>
        {
            /// <summary>
            /// Value given to logFunction first, before the level and message.
            /// </summary>
            public T addon;
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
            public LogAndTrackFunc logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            public FSharpTypeFunc requestHeader;

            internal DownloadWithResumeBody(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction, LogAndTrackFunc logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader)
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

            public override UnitChoice Invoke(Unit unitArg)
            {
                // The URI is formatted into the message with %s, using its ToString form.
                var message = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("DownloadWithResumed called with url: %s")).Invoke(downloaderResources.ResumeUriToDownload.ToString());
                logFunction.Invoke(addon).Invoke(Utilities.LogLevel.Info).Invoke(message);
                // Content-Length saved by an earlier attempt, from the header or from the written
                // size; None when no attempt stored one.
                var cachedContentLength = appstate.RequestEntry(downloaderResources.ContentLengthEntryKey);
                // A missing or empty file gives None, so a resume never starts from byte zero.
                FSharpOption<long> fileSizeOption = null;
                // The size on disk is only the starting offset of a resume. Whether it is used is
                // left to ResumeRequestTypeStep and the decider.
                if (System.IO.File.Exists(downloaderResources.OutputFilePath))
                {
                    long fileLength = new System.IO.FileInfo(downloaderResources.OutputFilePath).Length;
                    // A file of 0 bytes is treated as absent.
                    if (fileLength != 0L)
                    {
                        fileSizeOption = FSharpOption<long>.Some(fileLength);
                    }
                }
                UnitChoice fileOnDiskCheck;
                // ParseInt64 throws on a cached value that is not a number, so a corrupt entry
                // fails here rather than falling through to a download.
                if (cachedContentLength != null && fileSizeOption != null && LanguagePrimitives.ParseInt64(cachedContentLength.Value) == fileSizeOption.Value)
                {
                    // The Verification log has no metadata (None), so it carries no request guid;
                    // the guid is only made later in ResumeClientFactory.
                    logAndTrack.Invoke(Utilities.AddonActionStrings.Verification).Invoke(FSharpOption<string>.Some("file_on_disk")).Invoke(null).Invoke(Utilities.LogLevel.Info);
                    // EarlySuccess stops the chain: nothing is requested and the result is
                    // success.
                    fileOnDiskCheck = UnitChoice.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlySuccess(null));
                }
                else
                {
                    fileOnDiskCheck = UnitChoice.NewChoice1Of2(null);
                }
                // The cached length and size on disk go on unchanged. The request type step uses
                // the size, and the 206 handler receives the cached length.
                return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(fileOnDiskCheck, new ResumePermissionStep(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestHeader, cachedContentLength, fileSizeOption));
            }
        }
    }
}
