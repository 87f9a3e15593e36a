/*
 * Runs one download attempt against the resume URI and sends the HTTP response to the continuation
 * that matches its status, all inside the either (Choice) builder, so a Choice2Of2 at any step
 * ends the chain and is returned. CreateHttpClient builds a proxied or plain HttpClient and hands
 * it to SendDownloadRequest2. SendDownloadRequest2 sets the headers, logs the start, sends a GET
 * and passes the response to ResponseStatusHandler, which branches on the status code. The same
 * captured collaborators (app state, downloader resources, logAndTrack, the write, delete and
 * verify helpers, cached headers, request guid and metadata) are passed by constructor from one
 * closure to the next down this path.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    public static partial class UtilitiesV1
    {
        internal sealed partial class DeleteBaseDirContinuation : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Continuation for a 200 response: it clears the base directory for this request
            /// before the full body is handled.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                FSharpx.Choice.EitherBuilder either = Utilities.either;
                // Bind runs tryDeleteBaseDir for the request guid first. Only a Choice1Of2 result
                // goes on to ResumeDownloadHeaderHandler with the same response. A Choice2Of2 from
                // the delete is returned as it is, and the response is not processed.
                return either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(((FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>)this.tryDeleteBaseDir.Specialize<Unit>()).Invoke(this.requestGuid), new ResumeDownloadHeaderHandler(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.verifyFile, this.requestGuid, this.defaultMetaData, this.response));
            }
        }

        /// <summary>
        /// Closure applied to the HTTP response. It chooses the next step from the status code, and
        /// each step gets only the state it takes in its constructor.
        /// </summary>
        [Serializable]
        internal sealed class ResponseStatusHandler : FSharpFunc<HttpResponseMessage, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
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
            /// Cached Content-Length from an earlier attempt, if any; only the 206 branch reads it.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedContentLength;

            /// <summary>
            /// Cached ETag from an earlier attempt, if any; like the length, it is passed on only
            /// for a 206 response.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedEtag;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            /// <summary>
            /// Metadata built by SendDownloadRequest2 from the request guid. Every branch passes it
            /// on, and the failure message for an unexpected status carries it.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;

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

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(HttpResponseMessage response)
            {
                FSharpx.Choice.EitherBuilder either = Utilities.either;
                FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> result;
                // Only 200, 206 and 416 lead to further work. Every other status, including
                // redirects and other 2xx codes, ends in the early-failure default.
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        // 200 OK means the server sent the whole file, even when a range was
                        // requested. The delete-then-handle continuation therefore starts again
                        // from scratch.
                        result = Utilities.RunEither<Unit, Utilities.ChoiceOverload<Unit>>(Utilities.either, new DeleteBaseDirContinuation(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.tryDeleteBaseDir, this.verifyFile, this.requestGuid, this.defaultMetaData, response));
                        break;
                    case HttpStatusCode.PartialContent:
                        // 206 Partial Content: the server honoured the Range header. This is the
                        // only branch that receives the cached length and ETag, so it can compare
                        // them with the response.
                        result = Utilities.RunEither<Unit, Utilities.ChoiceOverload<Unit>>(Utilities.either, new UtilitiesV3.EtagFromCache(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.tryDeleteBaseDir, this.verifyFile, this.cachedContentLength, this.cachedEtag, this.requestGuid, this.defaultMetaData, response));
                        break;
                    case HttpStatusCode.RequestedRangeNotSatisfiable:
                        // 416 Range Not Satisfiable, for example when the requested start offset
                        // is at or past the end of the resource. This continuation gets only the
                        // delete helper and no write or verify helper.
                        result = Utilities.RunEither<Unit, Utilities.ChoiceOverload<Unit>>(Utilities.either, new UtilitiesV3.ResumeCleanupContinuation(this.appstate, this.downloaderResources, this.tryDeleteBaseDir, this.requestGuid, this.defaultMetaData, response));
                        break;
                    default:
                        // Any other status becomes an EarlyFailure action tagged DownloadComplete,
                        // with the status name in lower case as its detail. For example, 404 gives
                        // HttpStatusCode.NotFound, then "NotFound", then "notfound".
                        result = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(response.StatusCode.ToString().ToLowerInvariant()), this.defaultMetaData))));
                        break;
                }
                // ReturnFrom passes the branch's Choice through unchanged.
                return either.ReturnFrom<FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>(result);
            }
        }

        /// <summary>
        /// Closure that sends the GET on a client it is given. It adds the request-specific headers
        /// and logging, then hands the response to ResponseStatusHandler.
        /// </summary>
        [Serializable]
        internal sealed class SendDownloadRequest2 : FSharpFunc<HttpClient, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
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
            /// Full or partial request; a PARTIAL value carries the byte offset to resume from.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public UtilitiesV1.REQUEST_TYPE requestType;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            internal SendDownloadRequest2(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag, UtilitiesV1.REQUEST_TYPE requestType, Guid requestGuid)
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

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(HttpClient client)
            {
                // Setting ConnectionClose to true sends "Connection: close", so the connection is
                // not kept open after this response.
                client.DefaultRequestHeaders.ConnectionClose = new bool?(true);
                // These go on DefaultRequestHeaders, so they apply to every request sent through
                // this client. Invoking again on the same client would add the values a second
                // time.
                client.DefaultRequestHeaders.Add("User-Agent", "MelvaTo Addon");
                // Base metadata for logging, built from the pairs RequestGuidSequence yields for
                // this request's guid. It is the map every later step and the failure message
                // receive.
                FSharpMap<string, string> requestMetaData = new FSharpMap<string, string>(new RequestGuidSequence(this.requestGuid, 0, null));
                FSharpOption<FSharpMap<string, string>> defaultMetaData = FSharpOption<FSharpMap<string, string>>.Some(requestMetaData);
                if (this.requestType is UtilitiesV1.REQUEST_TYPE.PARTIAL)
                {
                    UtilitiesV1.REQUEST_TYPE.PARTIAL partial = (UtilitiesV1.REQUEST_TYPE.PARTIAL)this.requestType;
                    // The second item of the PARTIAL case is used as the first byte wanted.
                    long rangeStart = partial.item2;
                    // Formats an open-ended byte range. For example, a start of 1048576 gives
                    // "bytes=1048576-", which asks for everything from that offset to the end.
                    string range = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<long, string>>(new PrintfFormat<FSharpFunc<long, string>, Unit, string, string, long>("bytes=%i-")).Invoke(rangeStart);
                    client.DefaultRequestHeaders.Add("Range", range);
                    // The partial-start log uses its own map holding the guid and the range start.
                    // The map passed down the chain stays the guid-only one.
                    FSharpMap<string, string> rangeMetaData = new FSharpMap<string, string>(new RangeStartMetadataPairs(this.requestGuid, rangeStart, 0, null));
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast(this.logAndTrack, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some("get_partial"), FSharpOption<FSharpMap<string, string>>.Some(rangeMetaData), Utilities.LogLevel.Info);
                }
                else
                {
                    // A full request logs "get_full" with the guid-only metadata.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast(this.logAndTrack, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some("get_full"), defaultMetaData, Utilities.LogLevel.Info);
                }
                FSharpx.Choice.EitherBuilder either = Utilities.either;
                // ResponseHeadersRead lets GetAsync finish as soon as the headers arrive. The
                // status can be checked before the body is read, and the body stays on the
                // response for the next steps to stream.
                FSharpAsync<HttpResponseMessage> responseAsync = FSharpAsync.AwaitTask<HttpResponseMessage>(client.GetAsync(this.downloaderResources.ResumeUriToDownload, HttpCompletionOption.ResponseHeadersRead));
                // RunSynchronously blocks the calling thread until the headers arrive. The
                // response is then handed to UseResource with the status handler as the body of
                // the use.
                return Utilities.UseResource<HttpResponseMessage, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>(either, FSharpAsync.RunSynchronously<HttpResponseMessage>(responseAsync, null, null), new ResponseStatusHandler(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.tryDeleteBaseDir, this.verifyFile, this.cachedContentLength, this.cachedEtag, this.requestGuid, defaultMetaData));
            }
        }

        /// <summary>
        /// Entry closure for one attempt. It takes the request type, picks a client and starts the
        /// send.
        /// </summary>
        [Serializable]
        internal sealed class CreateHttpClient : FSharpFunc<UtilitiesV1.REQUEST_TYPE, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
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

            internal CreateHttpClient(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag)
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

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(UtilitiesV1.REQUEST_TYPE requestType)
            {
                // A new guid on each call, so each attempt is tagged separately in the metadata
                // and in tryDeleteBaseDir.
                Guid requestGuid = Guid.NewGuid();
                FSharpx.Choice.EitherBuilder either = Utilities.either;
                // The proxy chain works on options. CreateWebProxyV1 may give a WebProxy, which is
                // turned into a handler and then into a client. If there is no proxy, every Map
                // gives None.
                FSharpOption<HttpClient> proxiedClient = OptionModule.Map<HttpClientHandler, HttpClient>(new UtilitiesV2.HttpClientFactory(), OptionModule.Map<WebProxy, HttpClientHandler>(new UtilitiesV2.ProxyHandlerFactory(), UtilitiesV1.CreateWebProxyV1(this.appstate)));
                // A None option is null at runtime, so the null check falls back to a plain
                // HttpClient with default settings. The client is then handed to UseResource with
                // SendDownloadRequest2 as the body.
                return Utilities.UseResource<HttpClient, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>(either, proxiedClient != null ? proxiedClient.Value : new HttpClient(), new SendDownloadRequest2(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.tryDeleteBaseDir, this.verifyFile, this.cachedContentLength, this.cachedEtag, requestType, requestGuid));
            }
        }

        [Serializable]
        internal sealed partial class DownloadRequestPlanner : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Holds the same collaborators as CreateHttpClient, plus requestHeader and the known
            /// file size.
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
            /// A generic helper kept as a type function, like the write, delete and verify helpers.
            /// It is specialised where it is used.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc requestHeader;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedContentLength;

            /// <summary>
            /// Size of an existing file, if one was found; None when there is none.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<long> fileSizeOption;

            /// <summary>
            /// The constructor only captures state; it does no I/O.
            /// </summary>
            internal DownloadRequestPlanner(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader, FSharpOption<string> cachedContentLength, FSharpOption<long> fileSizeOption)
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
        }
    }
}
