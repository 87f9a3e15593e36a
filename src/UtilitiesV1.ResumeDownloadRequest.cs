/*
 * Sends one HTTP GET for a resumable download and routes the response by its status code.
 * CreateHttpClientForRequest makes a fresh request GUID and a client, proxied when
 * CreateWebProxyV1 yields a proxy. SendDownloadRequest sets the headers, adding a Range header for
 * partial requests, then sends and hands the response to ResponseStatusRouter. A 200 runs
 * DeleteBaseDirStep then EtagCaptureStep, 206 and 416 go to UtilitiesV3 handlers, and any other
 * status becomes an early failure. The steps are chained with Either binds, so the first
 * Choice2Of2 skips every later step; each step copies the shared state, logger and helper
 * functions into its own fields.
 */
namespace Addon.Common
{
  using AddOn.Interfaces.V1;
  using FSharp.Data;
  using Microsoft.FSharp.Collections;
  using Microsoft.FSharp.Control;
  using Microsoft.FSharp.Core;
  using Microsoft.FSharp.Core.CompilerServices;
  using System;
  using System.Diagnostics;
  using System.IO;
  using System.Net;
  using System.Net.Http;
  using System.Net.Http.Headers;
  using System.Runtime.CompilerServices;
  using static Utilities;
  using EitherBuilder = FSharpx.Choice.EitherBuilder;

  /// <summary>
  /// Defines the <see cref="UtilitiesV1" />.
  /// </summary>
  public static partial class UtilitiesV1
  {
    /// <summary>
    /// Handles a full 200 body: records the content length and ETag, then writes the body and
    /// passes the written result to ResumeDownloadSizeHandler.
    /// </summary>
    [Serializable]
    internal sealed class EtagCaptureStep : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
      public IAppStateDataStoreAdapterV1 appstate;

      public ResumeDownloaderResources downloaderResources;

      /// <summary>
      /// Curried logger taking an action, an optional detail string, optional metadata and a level;
      /// InvokeFast below applies all four arguments in one call.
      /// </summary>
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      /// <summary>
      /// Generic function held untyped; Invoke specializes it at Unit and casts it to a function
      /// from response and GUID to Choice of long, so a change to its real signature makes that
      /// cast throw at run time.
      /// </summary>
      public FSharpTypeFunc writeHelper;

      public FSharpTypeFunc verifyFile;

      public Guid requestGuid;

      public FSharpOption<FSharpMap<string, string>> defaultMetaData;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public HttpResponseMessage response;

      [DebuggerNonUserCode]
      internal EtagCaptureStep(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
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

      public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(Unit unitVar)
      {
        FSharpOption<long> contentLength;
        // The Content-Length header is nullable, so a response without it gives None here, and
        // SizeRecorder is then never called.
        contentLength = OptionModule.OfNullable<long>(response.Content.Headers.ContentLength);
        OptionModule.Iterate<long>(new UtilitiesV3.SizeRecorder(appstate, downloaderResources, logAndTrack, requestGuid), contentLength);
        string etag;
        // The ETag header can be absent; Tag keeps the surrounding quotes, so the stored value
        // includes them, and a weak tag's marker is not part of Tag.
        etag = response.Headers.ETag == null ? null : response.Headers.ETag.Tag;
        // A missing ETag is only logged as FailureRetrieveEtag and does not stop the download;
        // nothing is written to app state in that case, so an earlier stored value stays.
        if (string.IsNullOrEmpty(etag))
        {
          FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, LogLevel, Unit>(logAndTrack, AddonActionStrings.FailureRetrieveEtag, FSharpOption<string>.Some("missing"), defaultMetaData, LogLevel.Info);
        }
        else
        {
          FSharpMap<string, string> etagMetaData;
          // Metadata for this log entry is built from the request GUID and the ETag, so the log
          // line can be tied back to this request.
          etagMetaData = new FSharpMap<string, string>(new EtagEntries(requestGuid, etag, 0, null));
          FSharpOption<FSharpMap<string, string>> etagMetaDataOption;
          etagMetaDataOption = FSharpOption<FSharpMap<string, string>>.Some(etagMetaData);
          FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, LogLevel, Unit>(logAndTrack, AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("etag"), etagMetaDataOption, LogLevel.Info);
          // Stored under the resources' ETag key; the 206 path later receives a cached ETag
          // through its own fields.
          appstate.AddEntry(downloaderResources.EtagEntryKey, etag);
        }
        EitherBuilder builder;
        builder = Utilities.either;
        // writeHelper yields a Choice of long; on Choice1Of2 that long goes to
        // ResumeDownloadSizeHandler with the header length, and on Choice2Of2 the bind returns the
        // failure without calling the handler.
        return builder.Bind<long, ChoiceOverload<Unit>, Unit>(FSharpFunc<HttpResponseMessage, Guid>.InvokeFast<FSharpChoice<long, ChoiceOverload<Unit>>>((FSharpFunc<HttpResponseMessage, FSharpFunc<Guid, FSharpChoice<long, ChoiceOverload<Unit>>>>)writeHelper.Specialize<Unit>(), response, requestGuid), new ResumeDownloadSizeHandler(appstate, downloaderResources, logAndTrack, verifyFile, requestGuid, defaultMetaData, response, contentLength));
      }
    }

    /// <summary>
    /// First step of the 200 path: runs tryDeleteBaseDir for this request and, only if it succeeds,
    /// continues with EtagCaptureStep.
    /// </summary>
    [Serializable]
    internal sealed class DeleteBaseDirStep : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
      public IAppStateDataStoreAdapterV1 appstate;

      public ResumeDownloaderResources downloaderResources;

      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      public FSharpTypeFunc writeHelper;

      /// <summary>
      /// Generic function specialized at Unit into a function from the request GUID to Choice of
      /// Unit; its failure ends the 200 path before anything is written.
      /// </summary>
      public FSharpTypeFunc tryDeleteBaseDir;

      public FSharpTypeFunc verifyFile;

      public Guid requestGuid;

      public FSharpOption<FSharpMap<string, string>> defaultMetaData;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public HttpResponseMessage response;

      [DebuggerNonUserCode]
      internal DeleteBaseDirStep(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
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

      public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(Unit unitVar)
      {
        EitherBuilder builder;
        builder = Utilities.either;
        // The deletion runs before the body is written, so EtagCaptureStep never starts until the
        // delete result is Choice1Of2.
        return builder.Bind<Unit, ChoiceOverload<Unit>, Unit>(((FSharpFunc<Guid, FSharpChoice<Unit, ChoiceOverload<Unit>>>)tryDeleteBaseDir.Specialize<Unit>()).Invoke(requestGuid), new EtagCaptureStep(appstate, downloaderResources, logAndTrack, writeHelper, verifyFile, requestGuid, defaultMetaData, response));
      }
    }

    /// <summary>
    /// Picks the continuation for a response by status code; it is the body that
    /// SendDownloadRequest passes to UseResource with the response.
    /// </summary>
    [Serializable]
    internal sealed class ResponseStatusRouter : FSharpFunc<HttpResponseMessage, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
      public IAppStateDataStoreAdapterV1 appstate;

      public ResumeDownloaderResources downloaderResources;

      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      public FSharpTypeFunc writeHelper;

      public FSharpTypeFunc tryDeleteBaseDir;

      public FSharpTypeFunc verifyFile;

      /// <summary>
      /// Cached length and ETag are passed on only in the 206 branch; the other branches ignore
      /// them.
      /// </summary>
      public FSharpOption<string> cachedContentLength;

      public FSharpOption<string> cachedEtag;

      public Guid requestGuid;

      public FSharpOption<FSharpMap<string, string>> defaultMetaData;

      [DebuggerNonUserCode]
      internal ResponseStatusRouter(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData)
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

      public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(HttpResponseMessage response)
      {
        EitherBuilder builder;
        builder = Utilities.either;
        HttpStatusCode statusCode;
        statusCode = response.StatusCode;
        FSharpChoice<Unit, ChoiceOverload<Unit>> result;
        switch (statusCode)
        {
          // A 200 means the server sent the whole resource, which leads through DeleteBaseDirStep
          // before the body is written.
          case HttpStatusCode.OK:
            result = Utilities.RunEither<Unit, ChoiceOverload<Unit>>(Utilities.either, new DeleteBaseDirStep(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestGuid, defaultMetaData, response));
            break;
          // A 206 means the Range header was honoured; EtagFromCache receives the cached length
          // and ETag along with the response.
          case HttpStatusCode.PartialContent:
            result = Utilities.RunEither<Unit, ChoiceOverload<Unit>>(Utilities.either, new UtilitiesV3.EtagFromCache(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag, requestGuid, defaultMetaData, response));
            break;
          // A 416 means the requested start offset was not acceptable to the server; that branch
          // gets no writer or verifier, only the delete function.
          case HttpStatusCode.RequestedRangeNotSatisfiable:
            result = Utilities.RunEither<Unit, ChoiceOverload<Unit>>(Utilities.either, new UtilitiesV3.ResumeCleanupContinuation(appstate, downloaderResources, tryDeleteBaseDir, requestGuid, defaultMetaData, response));
            break;
          // Any other status, including redirects and errors, is not retried here and becomes an
          // early failure.
          default:
            AddonActionStrings action;
            action = AddonActionStrings.DownloadComplete;
            HttpStatusCode failedStatus;
            failedStatus = response.StatusCode;
            // The failure detail is the enum name in lower case, e.g. HttpStatusCode.NotFound
            // gives "notfound"; a status with no enum name gives its number as text.
            result = FSharpChoice<Unit, ChoiceOverload<Unit>>.NewChoice2Of2(ChoiceOverload<Unit>.NewEarlyFailure(ChoiceMessage.NewAction(Tuple.Create<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(action, FSharpOption<string>.Some(failedStatus.ToString().ToLowerInvariant()), defaultMetaData))));
            break;
        }
        // Each branch already produced a finished Choice, and ReturnFrom passes it out through the
        // builder.
        return builder.ReturnFrom<FSharpChoice<Unit, ChoiceOverload<Unit>>>(result);
      }
    }

    /// <summary>
    /// Sends the GET with the client it is given and hands the response to ResponseStatusRouter.
    /// </summary>
    [Serializable]
    internal sealed class SendDownloadRequest : FSharpFunc<HttpClient, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
      public IAppStateDataStoreAdapterV1 appstate;

      public ResumeDownloaderResources downloaderResources;

      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      public FSharpTypeFunc writeHelper;

      public FSharpTypeFunc tryDeleteBaseDir;

      public FSharpTypeFunc verifyFile;

      public FSharpOption<string> cachedContentLength;

      public FSharpOption<string> cachedEtag;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public REQUEST_TYPE requestType;

      public Guid requestGuid;

      [DebuggerNonUserCode]
      internal SendDownloadRequest(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag, REQUEST_TYPE requestType, Guid requestGuid)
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

      public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(HttpClient client)
      {
        // These headers go on the client's defaults, so they apply to every request sent by this
        // client, which CreateHttpClientForRequest makes for a single request.
        client.DefaultRequestHeaders.ConnectionClose = true;
        client.DefaultRequestHeaders.Add("User-Agent", "MelvaTo Addon");
        FSharpMap<string, string> requestMetaData;
        // Default metadata holds the request GUID; every later log call for this request that has
        // no metadata of its own uses it.
        requestMetaData = new FSharpMap<string, string>(new RequestGuidSequence(requestGuid, 0, null));
        FSharpOption<FSharpMap<string, string>> defaultMetaData;
        defaultMetaData = FSharpOption<FSharpMap<string, string>>.Some(requestMetaData);
        REQUEST_TYPE.PARTIAL partialRequest;
        long rangeStart;
        string rangeHeader;
        FSharpMap<string, string> rangeMetaData;
        FSharpOption<FSharpMap<string, string>> rangeMetaDataOption;
        if (requestType is REQUEST_TYPE.PARTIAL)
        {
          partialRequest = (REQUEST_TYPE.PARTIAL)requestType;
          rangeStart = partialRequest.item2;
          // Builds an open-ended range from the offset to the end of the resource, e.g. an offset
          // of 1048576 gives "bytes=1048576-".
          rangeHeader = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<long, string>>(new PrintfFormat<FSharpFunc<long, string>, Unit, string, string, long>("bytes=%i-")).Invoke(rangeStart);
          client.DefaultRequestHeaders.Add("Range", rangeHeader);
          // Partial requests log with metadata that adds the range start to the GUID, while full
          // requests log with the default metadata.
          rangeMetaData = new FSharpMap<string, string>(new RangeStartMetadataPairs(requestGuid, rangeStart, 0, null));
          rangeMetaDataOption = FSharpOption<FSharpMap<string, string>>.Some(rangeMetaData);
          FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, LogLevel, Unit>(logAndTrack, AddonActionStrings.DownloadStart, FSharpOption<string>.Some("get_partial"), rangeMetaDataOption, LogLevel.Info);
        }
        else
          FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, LogLevel, Unit>(logAndTrack, AddonActionStrings.DownloadStart, FSharpOption<string>.Some("get_full"), defaultMetaData, LogLevel.Info);
        EitherBuilder builder;
        builder = Utilities.either;
        FSharpAsync<HttpResponseMessage> responseTask;
        // ResponseHeadersRead makes GetAsync finish once headers arrive, so the body is still
        // unread when the router and writer run.
        responseTask = FSharpAsync.AwaitTask<HttpResponseMessage>(client.GetAsync(downloaderResources.ResumeUriToDownload, HttpCompletionOption.ResponseHeadersRead));
        // RunSynchronously blocks this thread until headers arrive, and network errors surface
        // here as exceptions rather than as Choice2Of2.
        return Utilities.UseResource<HttpResponseMessage, FSharpChoice<Unit, ChoiceOverload<Unit>>>(builder, FSharpAsync.RunSynchronously<HttpResponseMessage>(responseTask, null, null), new ResponseStatusRouter(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag, requestGuid, defaultMetaData));
      }
    }

    /// <summary>
    /// Entry function for one download attempt: given the request type, it makes a GUID and a
    /// client and runs SendDownloadRequest with them.
    /// </summary>
    [Serializable]
    internal sealed class CreateHttpClientForRequest : FSharpFunc<REQUEST_TYPE, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
      public IAppStateDataStoreAdapterV1 appstate;

      public ResumeDownloaderResources downloaderResources;

      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      public FSharpTypeFunc writeHelper;

      public FSharpTypeFunc tryDeleteBaseDir;

      public FSharpTypeFunc verifyFile;

      public FSharpOption<string> cachedContentLength;

      public FSharpOption<string> cachedEtag;

      [DebuggerNonUserCode]
      internal CreateHttpClientForRequest(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag)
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

      public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(REQUEST_TYPE requestType)
      {
        Guid requestGuid;
        // A new GUID per attempt, so retries of the same download log under different request IDs.
        requestGuid = Guid.NewGuid();
        EitherBuilder builder;
        builder = Utilities.either;
        FSharpOption<HttpClient> proxiedClient;
        // The proxy lookup returns an option, and each Map runs only on Some, so a missing proxy
        // gives None without building a handler.
        proxiedClient = OptionModule.Map<HttpClientHandler, HttpClient>(new UtilitiesV2.HttpClientFactory(), OptionModule.Map<WebProxy, HttpClientHandler>(new UtilitiesV2.ProxyHandlerFactory(), UtilitiesV1.CreateWebProxyV1(appstate)));
        // An F# None is null, which is why the null test picks a default HttpClient with no proxy
        // when no proxy is configured.
        return Utilities.UseResource<HttpClient, FSharpChoice<Unit, ChoiceOverload<Unit>>>(builder, proxiedClient != null ? proxiedClient.Value : new HttpClient(), new SendDownloadRequest(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, cachedEtag, requestType, requestGuid));
      }
    }
  }
}
