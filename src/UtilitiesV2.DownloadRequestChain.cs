/*
 * Runs one resumable HTTP download from its first checks to the handling of the server's reply, as
 * a chain of F# closures. Each closure runs through the either builder and hands its success value
 * to the next one through Bind. The runner may end early when the file on disk already matches the
 * cached length; then the permission check may refuse. After that the resolver picks a full or a
 * ranged request, the starter builds a client, possibly behind a proxy, and the sender sets
 * headers, logs, sends a GET and passes the response to the status dispatcher. A Choice2Of2 value,
 * whether EarlyFailure or EarlySuccess, stops the chain at the next Bind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using Addon.Common;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;

namespace Addon.Common
{
    public static partial class UtilitiesV2
    {
        internal sealed partial class ResponseStatusDispatcher : FSharpFunc<System.Net.Http.HttpResponseMessage, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Picks the handler for the response from its status code alone. 200 goes to
            /// FullResponseHandler. 206 goes to EtagFromCache, the only handler that also receives
            /// the cached Content-Length and ETag. 416 goes to ResumeCleanupContinuation, which
            /// gets tryDeleteBaseDir but not writeHelper or verifyFile. Each handler runs inside
            /// RunEither, so its own Choice2Of2 result becomes this closure's result.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(System.Net.Http.HttpResponseMessage response)
            {
                // The builder is kept in a local so the finished choice can be handed back through
                // ReturnFrom at the end.
                FSharpx.Choice.EitherBuilder either = Utilities.either;
                FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> result;
                // Only three status values get a handler; every other code, including other 2xx
                // and all 3xx, 4xx and 5xx codes, falls to the default branch.
                switch (response.StatusCode)
                {
                    case System.Net.HttpStatusCode.OK:
                        // A plain 200 can arrive for both a full and a ranged request, so this
                        // branch must not assume the request had no Range header.
                        result = Utilities.RunEither<Unit, Utilities.ChoiceOverload<Unit>>(Utilities.either, new UtilitiesV2.FullResponseHandler(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestGuid, defaultMetaData, response));
                        break;
                    case System.Net.HttpStatusCode.PartialContent:
                        // 206 Partial Content answers a Range request; cachedEtag and
                        // cachedContentLength are the values read before the request was sent.
                        result = Utilities.RunEither<Unit, Utilities.ChoiceOverload<Unit>>(Utilities.either, new UtilitiesV3.EtagFromCache(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag, requestGuid, defaultMetaData, response));
                        break;
                    case System.Net.HttpStatusCode.RequestedRangeNotSatisfiable:
                        // 416 means the requested start byte lies outside what the server has.
                        result = Utilities.RunEither<Unit, Utilities.ChoiceOverload<Unit>>(Utilities.either, new UtilitiesV3.ResumeCleanupContinuation(appstate, downloaderResources, tryDeleteBaseDir, requestGuid, defaultMetaData, response));
                        break;
                    default:
                        // Any other status ends the chain as EarlyFailure with a DownloadComplete
                        // action whose label is the status name in lower case. For example,
                        // HttpStatusCode.NotFound gives "NotFound", so the label is "notfound",
                        // and the action carries the request's default metadata.
                        result = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(Utilities.ChoiceMessage.NewAction(new System.Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(response.StatusCode.ToString().ToLowerInvariant()), defaultMetaData))));
                        break;
                }
                // ReturnFrom makes the selected choice this closure's result, so a handler's
                // EarlySuccess or EarlyFailure reaches the caller unchanged.
                return either.ReturnFrom<FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>(result);
            }
        }

        /// <summary>
        /// Receives the HttpClient built by RequestAttemptStarter. It sets the request headers, logs
        /// the start, sends the GET and hands the reply to ResponseStatusDispatcher.
        /// </summary>
        [Serializable]
        internal sealed class ClientRequestSender : FSharpFunc<System.Net.Http.HttpClient, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// App state adapter, passed on to the response handlers.
            /// </summary>
            public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
            /// <summary>
            /// Supplies ResumeUriToDownload, the address this closure sends the GET to.
            /// </summary>
            public Utilities.ResumeDownloaderResources downloaderResources;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpTypeFunc tryDeleteBaseDir;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedContentLength;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedEtag;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public UtilitiesV1.REQUEST_TYPE requestType;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public System.Guid requestGuid;

            /// <summary>
            /// Only stores the captured values; all work happens in Invoke.
            /// </summary>
            [System.Diagnostics.DebuggerNonUserCode]
            internal ClientRequestSender(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag, UtilitiesV1.REQUEST_TYPE requestType, System.Guid requestGuid)
            {
                this.appstate                             =  appstate;
                this.downloaderResources                  =  downloaderResources;
                this.logAndTrack                          =  logAndTrack;
                this.writeHelper                          =  writeHelper;
                this.tryDeleteBaseDir                     =  tryDeleteBaseDir;
                this.verifyFile                           =  verifyFile;
                this.cachedContentLength                  =  cachedContentLength;
                this.cachedEtag                           =  cachedEtag;
                this.requestType                          =  requestType;
                this.requestGuid                          =  requestGuid;
            }

            /// <summary>
            /// Sets the headers on the client, logs which kind of GET is starting, sends the GET
            /// and blocks until the response headers arrive. The response then goes to
            /// ResponseStatusDispatcher through UseResource. The client is always the one
            /// RequestAttemptStarter built for this attempt.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(System.Net.Http.HttpClient client)
            {
                // Sends Connection: close, so the server is asked not to keep the connection open
                // after this reply.
                client.DefaultRequestHeaders.ConnectionClose = true;
                // DefaultRequestHeaders applies to every request this client sends; the client is
                // made per attempt, so the header is added once per send.
                client.DefaultRequestHeaders.Add("User-Agent", "MelvaTo Addon");
                // Base metadata map holding the request GUID. It is the metadata for the
                // full-request log entry and for the dispatcher's non-handled status failure.
                FSharpMap<string, string> details = new FSharpMap<string, string>(new UtilitiesV2.RequestGuidTupleSequence(requestGuid, 0, null));
                FSharpOption<FSharpMap<string, string>> defaultMetaData = FSharpOption<FSharpMap<string, string>>.Some(details);
                // Type test on the F# union: a PARTIAL value is an instance of the nested PARTIAL
                // case class.
                if (requestType is UtilitiesV1.REQUEST_TYPE.PARTIAL)
                {
                    UtilitiesV1.REQUEST_TYPE.PARTIAL partial = (UtilitiesV1.REQUEST_TYPE.PARTIAL)requestType;
                    // Item2 of the PARTIAL case is the byte offset to resume from.
                    long rangeStart = partial.Item2;
                    // Builds an open-ended range starting at that offset. For example, a
                    // rangeStart of 1048576 gives "bytes=1048576-", which asks for everything from
                    // byte 1048576 to the end.
                    string range = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<long, string>>(new PrintfFormat<FSharpFunc<long, string>, Unit, string, string, long>("bytes=%i-")).Invoke(rangeStart);
                    client.DefaultRequestHeaders.Add("Range", range);
                    // The partial-request log entry carries the range start as well as the GUID.
                    // The dispatcher still receives only the base metadata.
                    FSharpMap<string, string> partialMetaData = new FSharpMap<string, string>(new UtilitiesV1.RangeStartMetadataPairs(requestGuid, rangeStart, 0, null));
                    // Logged as DownloadStart with label "get_partial" at Info level before the
                    // request is sent, so the entry exists even if sending throws.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some("get_partial"), FSharpOption<FSharpMap<string, string>>.Some(partialMetaData), Utilities.LogLevel.Info);
                }
                else
                {
                    // A FULL request gets no Range header and is logged with label "get_full" and
                    // the base metadata.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some("get_full"), defaultMetaData, Utilities.LogLevel.Info);
                }
                FSharpx.Choice.EitherBuilder either = Utilities.either;
                // With ResponseHeadersRead, GetAsync completes as soon as the headers are in and
                // leaves the body unread, so the handlers can stream it instead of having it
                // buffered first.
                FSharpAsync<System.Net.Http.HttpResponseMessage> getResponse = FSharpAsync.AwaitTask<System.Net.Http.HttpResponseMessage>(client.GetAsync(this.downloaderResources.ResumeUriToDownload, System.Net.Http.HttpCompletionOption.ResponseHeadersRead));
                // RunSynchronously blocks this thread until the headers arrive; a network error or
                // timeout is rethrown as an exception rather than turned into a Choice2Of2.
                System.Net.Http.HttpResponseMessage response = FSharpAsync.RunSynchronously<System.Net.Http.HttpResponseMessage>(getResponse, null, null);
                // The dispatcher receives the same captured values plus the base metadata; it does
                // not see requestType, so its choice rests only on the status code.
                FSharpFunc<System.Net.Http.HttpResponseMessage, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>> dispatch = new UtilitiesV2.ResponseStatusDispatcher(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag, requestGuid, defaultMetaData);
                // The response is handed to the dispatcher through UseResource together with the
                // either builder.
                return Utilities.UseResource<System.Net.Http.HttpResponseMessage, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>(either, response, dispatch);
            }
        }

        /// <summary>
        /// Builds the HttpClient for one request attempt and hands it to ClientRequestSender. The
        /// request type it receives is the success value of RequestTypeResolver's choice.
        /// </summary>
        [Serializable]
        internal sealed class RequestAttemptStarter : FSharpFunc<UtilitiesV1.REQUEST_TYPE, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpTypeFunc tryDeleteBaseDir;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedContentLength;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedEtag;

            [System.Diagnostics.DebuggerNonUserCode]
            internal RequestAttemptStarter(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag)
            {
                this.appstate                             =  appstate;
                this.downloaderResources                  =  downloaderResources;
                this.logAndTrack                          =  logAndTrack;
                this.writeHelper                          =  writeHelper;
                this.tryDeleteBaseDir                     =  tryDeleteBaseDir;
                this.verifyFile                           =  verifyFile;
                this.cachedContentLength                  =  cachedContentLength;
                this.cachedEtag                           =  cachedEtag;
            }

            /// <summary>
            /// Runs only when the resolver produced a request type; a failure or EarlySuccess from
            /// the resolver never reaches here, so no client is created in that case.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(UtilitiesV1.REQUEST_TYPE requestType)
            {
                // A fresh GUID per attempt, used as the request identifier in every log entry of
                // this attempt.
                Guid guid = Guid.NewGuid();
                FSharpx.Choice.EitherBuilder either = Utilities.either;
                // CreateWebProxyV1 yields an optional proxy. When it is Some, ProxyHandlerFactory
                // turns it into a handler and HttpClientFactory turns that handler into a client;
                // when it is None, both maps keep None.
                FSharpOption<System.Net.Http.HttpClient> proxiedClient = OptionModule.Map<System.Net.Http.HttpClientHandler, System.Net.Http.HttpClient>(new UtilitiesV2.HttpClientFactory(), OptionModule.Map<WebProxy, System.Net.Http.HttpClientHandler>(new UtilitiesV2.ProxyHandlerFactory(), UtilitiesV1.CreateWebProxyV1(appstate)));
                // None is null at runtime, so with no proxy configured a plain HttpClient with
                // default settings is used.
                System.Net.Http.HttpClient client = proxiedClient != null ? proxiedClient.Value : new System.Net.Http.HttpClient();
                // The sender captures this attempt's request type and GUID along with the shared
                // values.
                FSharpFunc<System.Net.Http.HttpClient, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>> sendRequest = new UtilitiesV2.ClientRequestSender(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag, requestType, guid);
                // The client goes to the sender through UseResource, the same way the response is
                // passed in the sender.
                return Utilities.UseResource<System.Net.Http.HttpClient, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>(either, client, sendRequest);
            }
        }

        /// <summary>
        /// Entry of the send chain. It decides between a full and a ranged request from the cached
        /// ETag and local file size, then hands the result to RequestAttemptStarter.
        /// </summary>
        [Serializable]
        internal sealed class RequestTypeResolver : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// App state adapter; this closure reads the stored ETag from it.
            /// </summary>
            public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
            /// <summary>
            /// Supplies EtagEntryKey and is passed on to every later stage.
            /// </summary>
            public Utilities.ResumeDownloaderResources downloaderResources;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpTypeFunc tryDeleteBaseDir;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpTypeFunc requestHeader;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedContentLength;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpOption<long> fileSizeOption;

            [System.Diagnostics.DebuggerNonUserCode]
            internal RequestTypeResolver(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader, FSharpOption<string> cachedContentLength, FSharpOption<long> fileSizeOption)
            {
                this.appstate                             =  appstate;
                this.downloaderResources                  =  downloaderResources;
                this.logAndTrack                          =  logAndTrack;
                this.writeHelper                          =  writeHelper;
                this.tryDeleteBaseDir                     =  tryDeleteBaseDir;
                this.verifyFile                           =  verifyFile;
                this.requestHeader                        =  requestHeader;
                this.cachedContentLength                  =  cachedContentLength;
                this.fileSizeOption                       =  fileSizeOption;
            }

            /// <summary>
            /// Runs after the permission check. It turns the stored ETag and the local file size
            /// into a request type, or into an early end, and binds that to RequestAttemptStarter.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unit)
            {
                // The stored ETag is read from app state under the EtagEntryKey key. F# None
                // is null at runtime, so a null result means no ETag was saved.
                FSharpOption<string> cachedEtag = this.appstate.RequestEntry(this.downloaderResources.EtagEntryKey);
                // Builder used for the Bind at the end of this method.
                FSharpx.Choice.EitherBuilder either = Utilities.either;
                FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>> choice;
                // A resume is considered only when both an ETag was saved and a non-empty partial
                // file exists. If either is missing, the request is FULL.
                if (cachedEtag != null && this.fileSizeOption != null)
                {
                    // Safe to read Value here, since both options were checked for null just
                    // above.
                    long fileSize = this.fileSizeOption.Value;
                    string etag = cachedEtag.Value;
                    // ResumeRequestDecider may return a failure, or EarlySuccess for a file that
                    // is already whole, instead of a request type. The Bind below then passes it
                    // on without creating a client or sending anything.
                    choice = Utilities.RunEither<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>(Utilities.either, new UtilitiesV1.ResumeRequestDecider(this.appstate, this.downloaderResources, this.logAndTrack, this.requestHeader, fileSize, etag));
                }
                else
                {
                    // No ETag or no usable local file means the whole file is fetched again from
                    // byte zero.
                    choice = FSharpChoice<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(UtilitiesV1.REQUEST_TYPE.FULL);
                }
                // The cached ETag is passed on even when FULL was chosen; it can be Some when, for
                // example, the ETag is stored but the file is gone.
                FSharpFunc<UtilitiesV1.REQUEST_TYPE, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>> startAttempt = new UtilitiesV2.RequestAttemptStarter(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag);
                // Bind runs the starter only for a Choice1Of2 request type; any Choice2Of2 from
                // the decider is returned as it is.
                return either.Bind<UtilitiesV1.REQUEST_TYPE, Utilities.ChoiceOverload<Unit>, Unit>(choice, startAttempt);
            }
        }

        [Serializable]
        internal sealed partial class DownloadPermissionCheck : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// App state adapter; its download-allowed setting is checked before anything is sent.
            /// </summary>
            public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpTypeFunc tryDeleteBaseDir;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpTypeFunc requestHeader;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedContentLength;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpOption<long> fileSizeOption;

            [System.Diagnostics.DebuggerNonUserCode]
            internal DownloadPermissionCheck(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader, FSharpOption<string> cachedContentLength, FSharpOption<long> fileSizeOption)
            {
                this.appstate                             =  appstate;
                this.downloaderResources                  =  downloaderResources;
                this.logAndTrack                          =  logAndTrack;
                this.writeHelper                          =  writeHelper;
                this.tryDeleteBaseDir                     =  tryDeleteBaseDir;
                this.verifyFile                           =  verifyFile;
                this.requestHeader                        =  requestHeader;
                this.cachedContentLength                  =  cachedContentLength;
                this.fileSizeOption                       =  fileSizeOption;
            }

            /// <summary>
            /// Runs after the file-on-disk check and before the request type is chosen, so a
            /// refused download sends nothing, not even the HEAD request.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unit)
            {
                // DownloadAllowedV1 answers with Choice1Of2 when downloading is allowed and
                // Choice2Of2 with a message when it is not.
                FSharpChoice<Unit, Utilities.ChoiceMessage> allowed = UtilitiesV1.DownloadAllowedV1(this.appstate);
                FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> permission;
                // Type test against the Choice2Of2 case class; the result is null when the
                // download is allowed.
                FSharpChoice<Unit, Utilities.ChoiceMessage>.Choice2Of2 refused = allowed as FSharpChoice<Unit, Utilities.ChoiceMessage>.Choice2Of2;
                if (refused != null)
                {
                    // The refusal message (DownloadNotEnabled) is wrapped as EarlyFailure, which
                    // stops the chain here.
                    permission = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(refused.Item));
                }
                else
                {
                    // Unit is null at runtime in F#, so Choice1Of2(null) is the plain "continue"
                    // value.
                    permission = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(null);
                }
                // Bind calls RequestTypeResolver only when permission was granted.
                return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(permission, new UtilitiesV2.RequestTypeResolver(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.tryDeleteBaseDir, this.verifyFile, this.requestHeader, this.cachedContentLength, this.fileSizeOption));
            }
        }

        /// <summary>
        /// Entry of the resumable download of DownloadWithResumeV2: logs the URL, takes the cached
        /// Content-Length and the local file size once, and ends early when the file on disk is
        /// already complete. The addon and logFunction are used only for the opening log line.
        /// </summary>
        [Serializable]
        internal sealed class DownloadWithResumeRunner<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Passed only to logFunction for the opening log line.
            /// </summary>
            public T addon;
            public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpTypeFunc tryDeleteBaseDir;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpTypeFunc requestHeader;

            [System.Diagnostics.DebuggerNonUserCode]
            internal DownloadWithResumeRunner(T addon, AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpTypeFunc requestHeader)
            {
                this.addon                                =  addon;
                this.appstate                             =  appstate;
                this.downloaderResources                  =  downloaderResources;
                this.logFunction                          =  logFunction;
                this.logAndTrack                          =  logAndTrack;
                this.writeHelper                          =  writeHelper;
                this.tryDeleteBaseDir                     =  tryDeleteBaseDir;
                this.verifyFile                           =  verifyFile;
                this.requestHeader                        =  requestHeader;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unit)
            {
                string message = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("DownloadWithResume called with url: %s")).Invoke(this.downloaderResources.ResumeUriToDownload.ToString());
                // Writes the opening line at Info level, e.g. "DownloadWithResume called with url:
                // " followed by the download URI's text.
                FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(this.logFunction, this.addon, Utilities.LogLevel.Info, message);
                // Read once here and passed down the chain; only the 206 handler uses it.
                FSharpOption<string> cachedContentLength = this.appstate.RequestEntry(this.downloaderResources.ContentLengthEntryKey);
                // A missing or empty file leaves the size None, so a resume never starts at byte
                // zero.
                FSharpOption<long> fileSizeOption = null;
                // No file at OutputFilePath leaves fileSizeOption as None.
                if (File.Exists(this.downloaderResources.OutputFilePath))
                {
                    // Length is read at this moment and is not read again later in the chain.
                    long fileLength = new FileInfo(this.downloaderResources.OutputFilePath).Length;
                    // A zero-length file is treated like a missing one.
                    if (fileLength != 0L)
                    {
                        // This value later decides whether a resume is attempted and what size is
                        // compared with the cached length.
                        fileSizeOption = FSharpOption<long>.Some(fileLength);
                    }
                }
                // Result of the complete-file check; it decides whether the rest of the chain
                // runs.
                FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> fileOnDiskCheck;
                // The download is skipped when the cached Content-Length equals the size of the
                // file on disk, e.g. cached "1048576" and a 1048576-byte file. ParseInt64 throws
                // on a cached value that is not a number.
                if (cachedContentLength != null && fileSizeOption != null && LanguagePrimitives.ParseInt64(cachedContentLength.Value) == fileSizeOption.Value)
                {
                    // Logs a Verification action labelled "file_on_disk" with no metadata (null is
                    // None), marking that no request was made.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(this.logAndTrack, Utilities.AddonActionStrings.Verification, FSharpOption<string>.Some("file_on_disk"), null, Utilities.LogLevel.Info);
                    // EarlySuccess sits on the Choice2Of2 side, so the Bind below stops the
                    // chain before the permission check and any request.
                    fileOnDiskCheck = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlySuccess(null));
                }
                else
                {
                    // Choice1Of2 with Unit lets Bind go on to the permission check.
                    fileOnDiskCheck = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice1Of2(null);
                }
                // The cached Content-Length and the file size found here are handed down the whole
                // chain, so later stages do not read them again.
                return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(fileOnDiskCheck, new UtilitiesV2.DownloadPermissionCheck(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.tryDeleteBaseDir, this.verifyFile, this.requestHeader, cachedContentLength, fileSizeOption));
            }
        }
    }
}
