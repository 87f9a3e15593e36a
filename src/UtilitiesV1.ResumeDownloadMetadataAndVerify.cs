/*
 * Handles the response of a resumable download as a chain of steps. The header step reads
 * Content-Length and ETag, logs and stores the etag in app state, then writes the body through a
 * supplied writer. It passes the resulting long to a size step that picks the size to verify
 * against and runs the file check. That result goes on to a final step that logs completion with
 * the response status. Each step captures the app state adapter, the downloader resources, the
 * logAndTrack callback and the request id, and passes them on when it builds the next step for
 * either.Bind. The small sequence classes produce the key/value pairs that become the metadata
 * maps for those log calls.
 */
using AddOn.Interfaces.V1;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;

namespace Addon.Common
{
    public static partial class UtilitiesV1
    {
        internal sealed partial class EtagEntries : GeneratedSequenceBase<Tuple<string, string>>
        {
            public Guid requestGuid;
            public string etag;
            /// <summary>
            /// 0 before the first pair, 1 and 2 after each yield, 3 once finished or closed.
            /// </summary>
            public int State;
            /// <summary>
            /// The pair last produced, read back through LastGenerated; null before the first step
            /// and after the end.
            /// </summary>
            public Tuple<string, string> current;

            /// <summary>
            /// Callers start with state 0 and a null current so enumeration begins at the first
            /// pair.
            /// </summary>
            public EtagEntries(Guid requestGuid, string etag, int state, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.etag = etag;
                this.State = state;
                this.current = current;
            }

            /// <summary>
            /// Yields exactly two pairs, request_guid first and then etag, and returns 0 on every
            /// call after that.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (State)
                {
                    case 0:
                        State = 1;
                        // A Guid formatted with a null format gives the default form of 32 hex
                        // digits in hyphenated groups.
                        current = new Tuple<string, string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                    case 1:
                        State = 2;
                        // The tag is kept as the header gives it, quotes included.
                        current = new Tuple<string, string>("etag", etag);
                        return 1;
                    default:
                        // Any state past 1, including the closed state 3, ends the sequence and
                        // clears current.
                        State = 3;
                        current = null;
                        return 0;
                }
            }

            /// <summary>
            /// Closing jumps to the finished state, so any later GenerateNext returns 0 at once.
            /// </summary>
            public override void Close()
            {
                State = 3;
            }

            /// <summary>
            /// No resources are held, so there is nothing to dispose when enumeration stops early.
            /// </summary>
            public override bool CheckClose
            {
                get { return false; }
            }

            /// <summary>
            /// The enumerator reads the current pair from here after each GenerateNext that
            /// returned 1.
            /// </summary>
            [DebuggerNonUserCode]
            public override Tuple<string, string> LastGenerated
            {
                get { return current; }
            }

            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                // Like SizeMetadataEntries, each enumeration restarts from state 0 with the
                // captured request id and etag.
                return new EtagEntries(requestGuid, etag, 0, null);
            }
        }

        /// <summary>
        /// Metadata for logging the content length as it is saved to app state: size first, then
        /// request_guid, both as invariant strings. Once turned into an FSharpMap the pairs are
        /// ordered by key, not by yield order.
        /// </summary>
        [Serializable]
        internal sealed class SizeMetadataEntries : GeneratedSequenceBase<Tuple<string, string>>
        {
            public Guid requestGuid;
            public long size;
            public int State;
            public Tuple<string, string> current;

            public SizeMetadataEntries(Guid requestGuid, long size, int state, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.size = size;
                this.State = state;
                this.current = current;
            }

            /// <summary>
            /// Returns 1 when a new pair is in current and 0 when the sequence has ended. With size
            /// 2048 it yields ("size", "2048") and then ("request_guid", the id in hyphenated
            /// form).
            /// </summary>
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (State)
                {
                    case 0:
                        State = 1;
                        current = new Tuple<string, string>("size", size.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                    case 1:
                        State = 2;
                        current = new Tuple<string, string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                    default:
                        State = 3;
                        current = null;
                        return 0;
                }
            }

            public override void Close()
            {
                State = 3;
            }

            public override bool CheckClose
            {
                get { return false; }
            }

            [DebuggerNonUserCode]
            public override Tuple<string, string> LastGenerated
            {
                get { return current; }
            }

            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                // A new enumerator at state 0 reads the same captured values, so enumerating twice
                // gives the same two pairs.
                return new SizeMetadataEntries(requestGuid, size, 0, null);
            }
        }

        /// <summary>
        /// The metadata of a ranged request's start entry: request_guid, then range_start, the
        /// byte offset the Range header starts at.
        /// </summary>
        [Serializable]
        internal sealed class RangeStartMetadataPairs : GeneratedSequenceBase<Tuple<string, string>>
        {
            public Guid requestGuid;
            public long rangeStart;
            public int State;
            public Tuple<string, string> current;

            public RangeStartMetadataPairs(Guid requestGuid, long rangeStart, int state, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.rangeStart = rangeStart;
                this.State = state;
                this.current = current;
            }

            /// <summary>
            /// Steps the same way as the other entry sequences, with request_guid yielded before
            /// range_start.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (State)
                {
                    case 0:
                        State = 1;
                        current = new Tuple<string, string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                    case 1:
                        State = 2;
                        // Invariant culture, so 1048576 is logged as "1048576".
                        current = new Tuple<string, string>("range_start", rangeStart.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                    default:
                        State = 3;
                        current = null;
                        return 0;
                }
            }

            public override void Close()
            {
                State = 3;
            }

            public override bool CheckClose
            {
                get { return false; }
            }

            [DebuggerNonUserCode]
            public override Tuple<string, string> LastGenerated
            {
                get { return current; }
            }

            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                return new RangeStartMetadataPairs(requestGuid, rangeStart, 0, null);
            }
        }

        /// <summary>
        /// Final step once verification has produced its result: it logs DownloadComplete at Info,
        /// with the response status as the detail string.
        /// </summary>
        [Serializable]
        internal sealed class LogDownloadCompleteAction : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Curried logger taking an action, an optional detail string, optional metadata and a
            /// log level.
            /// </summary>
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            /// <summary>
            /// Passed unchanged as the metadata of the completion log entry.
            /// </summary>
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            public HttpResponseMessage response;

            internal LogDownloadCompleteAction(FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
            {
                this.logAndTrack = logAndTrack;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unit)
            {
                // The enum name of the status code is lower-cased, so OK becomes "ok" and
                // PartialContent becomes "partialcontent". A code with no named member prints as
                // its number.
                string status = response.StatusCode.ToString().ToLowerInvariant();
                // InvokeFast applies all four curried arguments of logAndTrack in one call.
                FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(status), defaultMetaData, Utilities.LogLevel.Info);
                // Returns unit through either.Return; null is how the Unit value is passed here.
                return Utilities.either.Return<Unit, Utilities.ChoiceOverload<Unit>>(null);
            }
        }

        /// <summary>
        /// Takes the long produced by the writer and chooses the size to verify against. That is
        /// the Content-Length header when the response carried one; otherwise it is the written
        /// count, which is then also logged and saved to app state.
        /// </summary>
        [Serializable]
        internal sealed class ResumeDownloadSizeHandler : FSharpFunc<long, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            public FSharpTypeFunc verifyFile;
            public Guid requestGuid;
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            public HttpResponseMessage response;
            /// <summary>
            /// Content-Length as read by the header step; None when the response had no such
            /// header.
            /// </summary>
            public FSharpOption<long> headerContentLength;

            internal ResumeDownloadSizeHandler(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response, FSharpOption<long> headerContentLength)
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
            /// Instantiates the generic verifyFile at Unit and casts it to a curried function of
            /// expected size and request id. It then applies both arguments together.
            /// </summary>
            private FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Verify(long expectedSize)
            {
                var verify = (FSharpFunc<long, FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>>)verifyFile.Specialize<Unit>();
                return FSharpFunc<long, Guid>.InvokeFast<FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>(verify, expectedSize, requestGuid);
            }

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(long size)
            {
                FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> verified;
                // With a header length of 5000, the file is checked against 5000 whatever the
                // writer returned, and this branch writes nothing to app state itself.
                if (headerContentLength != null)
                {
                    verified = Verify(headerContentLength.Value);
                }
                else
                {
                    // Without the header, a written count of 5000 is logged as size "5000"
                    // together with the request id. It is stored as "5000" under
                    // ContentLengthEntryKey, and the file is then checked against 5000.
                    FSharpMap<string, string> metaData = new FSharpMap<string, string>(new SizeMetadataEntries(requestGuid, size, 0, null));
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, Utilities.AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("size"), FSharpOption<FSharpMap<string, string>>.Some(metaData), Utilities.LogLevel.Info);
                    // The count is formatted in invariant culture, so the stored string has no
                    // group separators on any locale.
                    appstate.AddEntry(downloaderResources.ContentLengthEntryKey, size.ToString(null, CultureInfo.InvariantCulture));
                    verified = Verify(size);
                }
                // The verification result is handed to either.Bind with LogDownloadCompleteAction
                // as the continuation.
                return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(verified, new LogDownloadCompleteAction(logAndTrack, defaultMetaData, response));
            }
        }

        /// <summary>
        /// First step of the chain: it captures everything the later steps need and builds the size
        /// step from it.
        /// </summary>
        [Serializable]
        internal sealed class ResumeDownloadHeaderHandler : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc verifyFile;
            public Guid requestGuid;
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            public HttpResponseMessage response;

            internal ResumeDownloadHeaderHandler(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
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

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unit)
            {
                // ContentLength is a nullable long, so the option is None when the header is
                // absent.
                FSharpOption<long> headerContentLength = OptionModule.OfNullable<long>(response.Content.Headers.ContentLength);
                // SizeRecorder runs only when a Content-Length was present; Iterate skips it for
                // None.
                OptionModule.Iterate<long>(new UtilitiesV3.SizeRecorder(appstate, downloaderResources, logAndTrack, requestGuid), headerContentLength);

                // A missing ETag header and an empty tag string are both handled as no etag.
                EntityTagHeaderValue etagHeader = response.Headers.ETag;
                string etag = etagHeader == null ? null : etagHeader.Tag;
                if (string.IsNullOrEmpty(etag))
                {
                    // A missing etag is logged at Info with the detail "missing", no app state
                    // entry is written, and the download still goes on to the write step.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, Utilities.AddonActionStrings.FailureRetrieveEtag, FSharpOption<string>.Some("missing"), defaultMetaData, Utilities.LogLevel.Info);
                }
                else
                {
                    // The tag as the header gives it is logged with the request id, then saved
                    // under EtagEntryKey.
                    FSharpMap<string, string> metaData = new FSharpMap<string, string>(new EtagEntries(requestGuid, etag, 0, null));
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, Utilities.AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("etag"), FSharpOption<FSharpMap<string, string>>.Some(metaData), Utilities.LogLevel.Info);
                    appstate.AddEntry(downloaderResources.EtagEntryKey, etag);
                }

                // writeHelper is instantiated at Unit and cast to a curried function of response
                // and request id. It yields a long, which the size step takes as the size.
                var write = (FSharpFunc<HttpResponseMessage, FSharpFunc<Guid, FSharpChoice<long, Utilities.ChoiceOverload<Unit>>>>)writeHelper.Specialize<Unit>();
                FSharpChoice<long, Utilities.ChoiceOverload<Unit>> written = FSharpFunc<HttpResponseMessage, Guid>.InvokeFast<FSharpChoice<long, Utilities.ChoiceOverload<Unit>>>(write, response, requestGuid);
                // The size step receives headerContentLength so it can prefer the header value
                // over the returned count.
                return Utilities.either.Bind<long, Utilities.ChoiceOverload<Unit>, Unit>(written, new ResumeDownloadSizeHandler(appstate, downloaderResources, logAndTrack, verifyFile, requestGuid, defaultMetaData, response, headerContentLength));
            }
        }

        [Serializable]
        internal sealed partial class DeleteBaseDirContinuation : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Holds the same captured values as ResumeDownloadHeaderHandler, with tryDeleteBaseDir
            /// added.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            public FSharpTypeFunc writeHelper;
            public FSharpTypeFunc tryDeleteBaseDir;
            public FSharpTypeFunc verifyFile;
            public Guid requestGuid;
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            public HttpResponseMessage response;

            /// <summary>
            /// Stores each argument unchanged; nothing is read or called during construction.
            /// </summary>
            internal DeleteBaseDirContinuation(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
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
        }
    }
}
