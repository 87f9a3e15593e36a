/*
 * Handles a full HTTP response as a chain of F# closures. Each closure is joined to the next with
 * the Either builder's Bind, so a later step runs only when the step before it returned the
 * success case. A failure is passed through unchanged. FullResponseHandler runs tryDeleteBaseDir
 * for the request. ResponseHeaderProcessor then records the Content-Length and ETag in app state
 * and hands the response to writeHelper. ContentLengthHandler runs verifyFile on the resulting
 * length, and DownloadCompleteLogger logs the status code. Every step gets the same app-state
 * store, resources, logger, request guid and response through its constructor.
 * ResponseStatusDispatcher holds those dependencies too, plus cached length and ETag text.
 */
namespace Addon.Common
{
    using AddOn.Interfaces.V1;
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Core;
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.Net;
    using System.Net.Http;

    public static partial class UtilitiesV2
    {
        internal sealed partial class DownloadCompleteLogger : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Curried logger that takes an action, optional detail text, optional metadata and a
            /// level. Callers apply all four arguments in one InvokeFast call rather than one at a
            /// time.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            /// <summary>
            /// Passed unchanged as the metadata of the completion entry; no request-specific map is
            /// built for this log line.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;

            /// <summary>
            /// Kept so its status code can be read when the completion is logged.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage response;

            [DebuggerNonUserCode]
            internal DownloadCompleteLogger(FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
            {
                this.logAndTrack = logAndTrack;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
            }

            /// <summary>
            /// Runs only after verification succeeded. It logs once and reports success, so it
            /// never turns a verified download into a failure.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                // The detail is the status enum's name, lowercased: HttpStatusCode.OK becomes "ok"
                // and PartialContent becomes "partialcontent". A value with no enum name prints as
                // its number.
                FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(this.logAndTrack, Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(this.response.StatusCode.ToString().ToLowerInvariant()), this.defaultMetaData, Utilities.LogLevel.Info);
                // Unit is represented as null on the C# side, so this wraps unit in the success
                // case and ends the chain successfully.
                return Utilities.either.Return<Unit, Utilities.ChoiceOverload<Unit>>(null);
            }
        }

        /// <summary>
        /// Continuation that receives the length returned by the write step and decides which
        /// length verifyFile should check.
        /// </summary>
        [Serializable]
        internal sealed class ContentLengthHandler : FSharpFunc<long, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// App-state store that receives the size entry when the response carried no
            /// Content-Length header.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;

            /// <summary>
            /// Supplies ContentLengthEntryKey, the key under which the size text is stored.
            /// </summary>
            public Utilities.ResumeDownloaderResources downloaderResources;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            /// <summary>
            /// Generic closure; it is instantiated at Unit and cast to a function of a length and
            /// the request guid before each call.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage response;

            /// <summary>
            /// Content-Length read from the response headers by ResponseHeaderProcessor, or None
            /// when the header was absent; this alone selects the branch in Invoke.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<long> headerContentLength;

            [DebuggerNonUserCode]
            internal ContentLengthHandler(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response, FSharpOption<long> headerContentLength)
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
            /// writtenLength is the value produced by writeHelper once the body step has succeeded.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(long writtenLength)
            {
                FSharpx.Choice.EitherBuilder either = Utilities.either;
                FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> choice;
                // An FSharpOption of None is null on the C# side, so a non-null value means the
                // header announced a length.
                if (this.headerContentLength != null)
                {
                    // Specialize<Unit> instantiates the generic closure; the cast throws if the
                    // instantiated closure does not have exactly this function type.
                    FSharpFunc<long, FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>> verify = (FSharpFunc<long, FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>>)this.verifyFile.Specialize<Unit>();
                    long expectedLength = this.headerContentLength.Value;
                    // verifyFile receives the announced header length instead of writtenLength, so
                    // in this branch the count returned by the write step plays no part in
                    // verification.
                    choice = FSharpFunc<long, Guid>.InvokeFast<FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>(verify, expectedLength, this.requestGuid);
                }
                else
                {
                    // The announced length was already stored by SizeRecorder before the body was
                    // written, so this branch stores the size only when the header was absent and
                    // nothing has been recorded yet.
                    FSharpMap<string, string> newMetaData = new FSharpMap<string, string>(new UtilitiesV3.RequestMetadataSequence(this.requestGuid, writtenLength, 0, null));
                    // The metadata map pairs the request guid with writtenLength, so the log entry
                    // shows which request the stored size belongs to.
                    FSharpOption<FSharpMap<string, string>> meta = FSharpOption<FSharpMap<string, string>>.Some(newMetaData);
                    // The log entry for the "size" value is written before AddEntry, so the store
                    // call comes after its log line.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(this.logAndTrack, Utilities.AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("size"), meta, Utilities.LogLevel.Info);
                    // The invariant culture keeps the stored text the same whatever locale the
                    // process runs under.
                    string size = writtenLength.ToString(CultureInfo.InvariantCulture);
                    // The size goes under the ContentLengthEntryKey key before verification runs,
                    // so it is kept even when the file then fails the size check.
                    this.appstate.AddEntry(this.downloaderResources.ContentLengthEntryKey, size);
                    FSharpFunc<long, FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>> verify = (FSharpFunc<long, FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>>)this.verifyFile.Specialize<Unit>();
                    // Example: with no header and 4096 bytes written, the stored text is "4096"
                    // and verifyFile is called with 4096 and the request guid.
                    choice = FSharpFunc<long, Guid>.InvokeFast<FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>(verify, writtenLength, this.requestGuid);
                }
                // If verifyFile returns the failure case, Bind returns that failure as is and no
                // completion entry is logged.
                return either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(choice, new UtilitiesV2.DownloadCompleteLogger(this.logAndTrack, this.defaultMetaData, this.response));
            }
        }

        /// <summary>
        /// Middle step of the chain: it captures the header values, stores what it can in app
        /// state, then starts the write step.
        /// </summary>
        [Serializable]
        internal sealed class ResponseHeaderProcessor : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;

            public Utilities.ResumeDownloaderResources downloaderResources;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            /// <summary>
            /// Generic write closure; once specialized at Unit it takes the response and request
            /// guid and returns either a length or a failure.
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

            [DebuggerNonUserCode]
            internal ResponseHeaderProcessor(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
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

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                // ContentLength is a nullable long; OfNullable gives None when the header is
                // missing, and that None is later passed to ContentLengthHandler.
                FSharpOption<long> headerContentLength = OptionModule.OfNullable<long>(this.response.Content.Headers.ContentLength);
                // Iterate calls SizeRecorder only for Some, so a missing header stores nothing
                // here.
                OptionModule.Iterate<long>(new UtilitiesV3.SizeRecorder(this.appstate, this.downloaderResources, this.logAndTrack, this.requestGuid), headerContentLength);
                // A missing ETag header and a header with a null tag both end up as null here.
                string tag = this.response.Headers.ETag == null ? null : this.response.Headers.ETag.Tag;
                // A missing or empty tag is logged at Info level and is not an error: nothing is
                // stored and the write still goes ahead.
                if (string.IsNullOrEmpty(tag))
                {
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(this.logAndTrack, Utilities.AddonActionStrings.FailureRetrieveEtag, FSharpOption<string>.Some("missing"), this.defaultMetaData, Utilities.LogLevel.Info);
                }
                else
                {
                    // Metadata for the log entry pairs the request guid with the tag being stored.
                    FSharpMap<string, string> newMetaData = new FSharpMap<string, string>(new UtilitiesV3.ETagPairSequence(this.requestGuid, tag, 0, null));
                    FSharpOption<FSharpMap<string, string>> meta = FSharpOption<FSharpMap<string, string>>.Some(newMetaData);
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(this.logAndTrack, Utilities.AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("etag"), meta, Utilities.LogLevel.Info);
                    // The tag goes under the EtagEntryKey key before the body is written, so if the write
                    // is interrupted the stored tag still describes the response that was started.
                    this.appstate.AddEntry(this.downloaderResources.EtagEntryKey, tag);
                }
                FSharpx.Choice.EitherBuilder either = Utilities.either;
                // Same Specialize-and-cast pattern as verifyFile; a closure of a different shape
                // would make this cast throw.
                FSharpFunc<HttpResponseMessage, FSharpFunc<Guid, FSharpChoice<long, Utilities.ChoiceOverload<Unit>>>> write = (FSharpFunc<HttpResponseMessage, FSharpFunc<Guid, FSharpChoice<long, Utilities.ChoiceOverload<Unit>>>>)this.writeHelper.Specialize<Unit>();
                // ContentLengthHandler receives the written length only if the write succeeds.
                // headerContentLength is handed over here, so the later step reuses this read of
                // the header instead of reading the headers again.
                return either.Bind<long, Utilities.ChoiceOverload<Unit>, Unit>(FSharpFunc<HttpResponseMessage, Guid>.InvokeFast<FSharpChoice<long, Utilities.ChoiceOverload<Unit>>>(write, this.response, this.requestGuid), new UtilitiesV2.ContentLengthHandler(this.appstate, this.downloaderResources, this.logAndTrack, this.verifyFile, this.requestGuid, this.defaultMetaData, this.response, headerContentLength));
            }
        }

        /// <summary>
        /// Entry of this chain: it carries every dependency the later steps need and builds the
        /// first continuation.
        /// </summary>
        [Serializable]
        internal sealed class FullResponseHandler : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;

            public Utilities.ResumeDownloaderResources downloaderResources;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;

            /// <summary>
            /// Generic closure that takes the request guid once it is specialized at Unit.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc tryDeleteBaseDir;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage response;

            [DebuggerNonUserCode]
            internal FullResponseHandler(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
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
                FSharpx.Choice.EitherBuilder either = Utilities.either;
                // The cast fixes the closure's shape to a function of the guid returning a Choice;
                // any other shape throws here.
                FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>> deleteBaseDir = (FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>)this.tryDeleteBaseDir.Specialize<Unit>();
                // Header recording, writing and verification all depend on this Bind: if
                // tryDeleteBaseDir fails, no app-state entry is written and the response is not
                // touched.
                return either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(deleteBaseDir.Invoke(this.requestGuid), new UtilitiesV2.ResponseHeaderProcessor(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.verifyFile, this.requestGuid, this.defaultMetaData, this.response));
            }
        }

        [Serializable]
        internal sealed partial class ResponseStatusDispatcher : FSharpFunc<HttpResponseMessage, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Same app-state store that the handlers in this chain write their size and ETag
            /// entries to.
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
            /// Held as optional text, matching the string form in which ContentLengthHandler stores
            /// a size, unlike the long that verifyFile receives.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedContentLength;

            /// <summary>
            /// Optional ETag text of the same form that ResponseHeaderProcessor stores under
            /// EtagEntryKey.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedEtag;

            /// <summary>
            /// Guid identifying the request; the handlers here pass it to each step closure and
            /// include it in their metadata maps.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;

            [DebuggerNonUserCode]
            internal ResponseStatusDispatcher(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData)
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
        }
    }
}
