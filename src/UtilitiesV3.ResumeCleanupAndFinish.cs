/*
 * Builds the continuation steps of a resumable HTTP download as F# function objects, chained
 * through Utilities.either so that each step's result feeds the next one. The success path starts
 * at ContentLengthCheckStep, which turns the saved content length into a number. WriteHelperStep
 * then writes the response body, VerifyFileStep checks the file against that length, and
 * LogDownloadCompleteStep logs and returns success. Two cleanup paths remove the saved etag and
 * content-length entries from app state and delete the request's base directory, then end in an
 * early failure tagged either with the response status or as an etag mismatch. The steps share no
 * mutable state: each one keeps the values it needs in fields set by its constructor and passes
 * them on when it builds the next step.
 */
namespace Addon.Common
{
  using AddOn.Interfaces.V1;
  using Microsoft.FSharp.Collections;
  using Microsoft.FSharp.Core;
  using System;
  using System.Net;
  using System.Net.Http;

  public static partial class UtilitiesV3
  {
    internal sealed partial class ResumeCleanupContinuation : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
    {
      /// <summary>
      /// These are the values kept for the 416 path; the response is kept only so that the final
      /// step can read its status code.
      /// </summary>
      public IAppStateDataStoreAdapterV1 appstate;
      public Utilities.ResumeDownloaderResources downloaderResources;
      /// <summary>
      /// This is a generic F# function value; Invoke instantiates it at Unit and casts it to a
      /// function from the request Guid to a choice.
      /// </summary>
      public FSharpTypeFunc tryDeleteBaseDir;
      public Guid requestGuid;
      public FSharpOption<FSharpMap<string, string>> defaultMetaData;
      public HttpResponseMessage response;

      internal ResumeCleanupContinuation(
        IAppStateDataStoreAdapterV1 appstate,
        Utilities.ResumeDownloaderResources downloaderResources,
        FSharpTypeFunc tryDeleteBaseDir,
        Guid requestGuid,
        FSharpOption<FSharpMap<string, string>> defaultMetaData,
        HttpResponseMessage response)
      {
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.tryDeleteBaseDir = tryDeleteBaseDir;
        this.requestGuid = requestGuid;
        this.defaultMetaData = defaultMetaData;
        this.response = response;
      }

      /// <summary>
      /// The 416 handler: the saved offset no longer fits the file on the server, so the saved
      /// state and the partial download are dropped and the attempt fails.
      /// </summary>
      public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
      {
        // Both app-state entries are removed before the directory deletion is called, so they are
        // gone whatever that deletion returns.
        appstate.RemoveEntry(downloaderResources.EtagEntryKey);
        appstate.RemoveEntry(downloaderResources.ContentLengthEntryKey);
        // Specialize<Unit> picks the Unit instance of the generic function; the cast throws
        // InvalidCastException if the stored value has any other shape.
        FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>> deleteBaseDir =
          (FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>)tryDeleteBaseDir.Specialize<Unit>();
        // BaseDirDeletedStep gets the same metadata and response, so the failure it builds can
        // name the HTTP status.
        return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(deleteBaseDir.Invoke(requestGuid), new BaseDirDeletedStep(defaultMetaData, response));
      }
    }

    /// <summary>
    /// The final step of the 416 handler once cleanup has finished. It reports the status so the
    /// caller sees why nothing was downloaded.
    /// </summary>
    internal sealed class BaseDirDeletedStep : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
    {
      public FSharpOption<FSharpMap<string, string>> defaultMetaData;
      public HttpResponseMessage response;

      internal BaseDirDeletedStep(FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
      {
        this.defaultMetaData = defaultMetaData;
        this.response = response;
      }

      public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
      {
        // Always an early failure tagged DownloadComplete with the lower-cased status name, so a
        // 416 reads "requestedrangenotsatisfiable".
        return Utilities.either.ReturnFrom<FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>(
          FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(
            Utilities.ChoiceOverload<Unit>.NewEarlyFailure(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(response.StatusCode.ToString().ToLowerInvariant()), defaultMetaData)))));
      }
    }

    /// <summary>
    /// Ends the etag cleanup path with an early failure tagged FailureRetrieveEtag, with the fixed
    /// detail "mismatch" and the default metadata; it never yields success.
    /// </summary>
    internal sealed class EtagMismatchFailure : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
    {
      public FSharpOption<FSharpMap<string, string>> defaultMetaData;

      internal EtagMismatchFailure(FSharpOption<FSharpMap<string, string>> defaultMetaData)
      {
        this.defaultMetaData = defaultMetaData;
      }

      public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
      {
        return Utilities.either.ReturnFrom<FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>(
          FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(
            Utilities.ChoiceOverload<Unit>.NewEarlyFailure(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FailureRetrieveEtag, FSharpOption<string>.Some("mismatch"), defaultMetaData)))));
      }
    }

    /// <summary>
    /// Does the same cleanup as ResumeCleanupContinuation: it removes the saved etag and
    /// content-length entries and then deletes the base directory. It then goes on to
    /// EtagMismatchFailure instead of reporting a status, so it needs no response.
    /// </summary>
    internal sealed class ResumeCleanupStep : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
    {
      public IAppStateDataStoreAdapterV1 appstate;
      public Utilities.ResumeDownloaderResources downloaderResources;
      public FSharpTypeFunc tryDeleteBaseDir;
      public Guid requestGuid;
      public FSharpOption<FSharpMap<string, string>> defaultMetaData;

      internal ResumeCleanupStep(
        IAppStateDataStoreAdapterV1 appstate,
        Utilities.ResumeDownloaderResources downloaderResources,
        FSharpTypeFunc tryDeleteBaseDir,
        Guid requestGuid,
        FSharpOption<FSharpMap<string, string>> defaultMetaData)
      {
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.tryDeleteBaseDir = tryDeleteBaseDir;
        this.requestGuid = requestGuid;
        this.defaultMetaData = defaultMetaData;
      }

      public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
      {
        // The entries are cleared before the deletion call, so a failing deletion still leaves no
        // saved etag or length behind.
        appstate.RemoveEntry(downloaderResources.EtagEntryKey);
        appstate.RemoveEntry(downloaderResources.ContentLengthEntryKey);
        // The same Unit instantiation and cast as in the 416 path; a value of another shape throws
        // InvalidCastException here.
        FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>> deleteBaseDir =
          (FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>)tryDeleteBaseDir.Specialize<Unit>();
        // either.Bind sequences the directory deletion with the mismatch failure step.
        return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(deleteBaseDir.Invoke(requestGuid), new EtagMismatchFailure(defaultMetaData));
      }
    }

    /// <summary>
    /// This adapter lets OptionModule.Map turn the saved content-length text into a long.
    /// </summary>
    internal sealed class ContentLengthParser : FSharpFunc<string, long>
    {
      internal ContentLengthParser()
      {
      }

      public override long Invoke(string value)
      {
        // F# parsing throws FormatException or OverflowException on text that is not a valid
        // 64-bit integer, such as "12ab", so a bad stored value surfaces as an exception, not as a
        // failure choice; "1048576" gives 1048576.
        return LanguagePrimitives.ParseInt64(value);
      }
    }

    /// <summary>
    /// The last success step logs DownloadComplete at Info level with the lower-cased status name
    /// and then returns success; for example, 206 PartialContent gives "partialcontent" and 200 OK
    /// gives "ok".
    /// </summary>
    internal sealed class LogDownloadCompleteStep : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
    {
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
      public FSharpOption<FSharpMap<string, string>> defaultMetaData;
      public HttpResponseMessage response;

      internal LogDownloadCompleteStep(
        FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack,
        FSharpOption<FSharpMap<string, string>> defaultMetaData,
        HttpResponseMessage response)
      {
        this.logAndTrack = logAndTrack;
        this.defaultMetaData = defaultMetaData;
        this.response = response;
      }

      public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
      {
        HttpStatusCode statusCode = response.StatusCode;
        // InvokeFast applies the curried four-argument logAndTrack in one call instead of four
        // nested Invoke calls.
        FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(
          logAndTrack,
          Utilities.AddonActionStrings.DownloadComplete,
          FSharpOption<string>.Some(statusCode.ToString().ToLowerInvariant()),
          defaultMetaData,
          Utilities.LogLevel.Info);
        // At run time F# represents Unit as null, so this is the success value ().
        return Utilities.either.Return<Unit, Utilities.ChoiceOverload<Unit>>(null);
      }
    }

    /// <summary>
    /// Runs after the write step; verifyFile is called with the captured expectedLength and the
    /// request Guid.
    /// </summary>
    internal sealed class VerifyFileStep : FSharpFunc<long, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
    {
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
      public FSharpTypeFunc verifyFile;
      public Guid requestGuid;
      public FSharpOption<FSharpMap<string, string>> defaultMetaData;
      public HttpResponseMessage response;
      /// <summary>
      /// ContentLengthCheckStep parses this from the cached content-length string, and
      /// WriteHelperStep threads it through to here.
      /// </summary>
      public long expectedLength;

      internal VerifyFileStep(
        FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack,
        FSharpTypeFunc verifyFile,
        Guid requestGuid,
        FSharpOption<FSharpMap<string, string>> defaultMetaData,
        HttpResponseMessage response,
        long expectedLength)
      {
        this.logAndTrack = logAndTrack;
        this.verifyFile = verifyFile;
        this.requestGuid = requestGuid;
        this.defaultMetaData = defaultMetaData;
        this.response = response;
        this.expectedLength = expectedLength;
      }

      public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(long writtenLength)
      {
        // The generic verifyFile is instantiated at Unit and cast to a curried function that takes
        // a length and then a Guid.
        FSharpFunc<long, FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>> verify =
          (FSharpFunc<long, FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>>)verifyFile.Specialize<Unit>();
        // The verify result is bound to LogDownloadCompleteStep, so logging comes after
        // verification.
        return Utilities.either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(
          FSharpFunc<long, Guid>.InvokeFast<FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>(verify, expectedLength, requestGuid),
          new LogDownloadCompleteStep(logAndTrack, defaultMetaData, response));
      }
    }

    /// <summary>
    /// Receives the parsed expected length, writes the response body through writeHelper, and hands
    /// the length on to VerifyFileStep.
    /// </summary>
    internal sealed class WriteHelperStep : FSharpFunc<long, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
    {
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
      public FSharpTypeFunc writeHelper;
      public FSharpTypeFunc verifyFile;
      public Guid requestGuid;
      public FSharpOption<FSharpMap<string, string>> defaultMetaData;
      public HttpResponseMessage response;

      internal WriteHelperStep(
        FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack,
        FSharpTypeFunc writeHelper,
        FSharpTypeFunc verifyFile,
        Guid requestGuid,
        FSharpOption<FSharpMap<string, string>> defaultMetaData,
        HttpResponseMessage response)
      {
        this.logAndTrack = logAndTrack;
        this.writeHelper = writeHelper;
        this.verifyFile = verifyFile;
        this.requestGuid = requestGuid;
        this.defaultMetaData = defaultMetaData;
        this.response = response;
      }

      public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(long expectedLength)
      {
        // writeHelper is instantiated at Unit and cast to a function that takes the response and
        // the Guid and has a long on its success side.
        FSharpFunc<HttpResponseMessage, FSharpFunc<Guid, FSharpChoice<long, Utilities.ChoiceOverload<Unit>>>> write =
          (FSharpFunc<HttpResponseMessage, FSharpFunc<Guid, FSharpChoice<long, Utilities.ChoiceOverload<Unit>>>>)writeHelper.Specialize<Unit>();
        // The bind is at type long, so the write's long result becomes the argument of
        // VerifyFileStep.Invoke; the expected length travels separately, through the new step's
        // constructor.
        return Utilities.either.Bind<long, Utilities.ChoiceOverload<Unit>, Unit>(
          FSharpFunc<HttpResponseMessage, Guid>.InvokeFast<FSharpChoice<long, Utilities.ChoiceOverload<Unit>>>(write, response, requestGuid),
          new VerifyFileStep(logAndTrack, verifyFile, requestGuid, defaultMetaData, response, expectedLength));
      }
    }

    /// <summary>
    /// This is the entry point of the success chain; nothing is written unless a content length was
    /// saved earlier.
    /// </summary>
    internal sealed class ContentLengthCheckStep : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
    {
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
      public FSharpTypeFunc writeHelper;
      public FSharpTypeFunc verifyFile;
      /// <summary>
      /// This is the content length saved in app state, held as text; None means no length was
      /// stored.
      /// </summary>
      public FSharpOption<string> cachedContentLength;
      public Guid requestGuid;
      public FSharpOption<FSharpMap<string, string>> defaultMetaData;
      public HttpResponseMessage response;

      internal ContentLengthCheckStep(
        FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack,
        FSharpTypeFunc writeHelper,
        FSharpTypeFunc verifyFile,
        FSharpOption<string> cachedContentLength,
        Guid requestGuid,
        FSharpOption<FSharpMap<string, string>> defaultMetaData,
        HttpResponseMessage response)
      {
        this.logAndTrack = logAndTrack;
        this.writeHelper = writeHelper;
        this.verifyFile = verifyFile;
        this.cachedContentLength = cachedContentLength;
        this.requestGuid = requestGuid;
        this.defaultMetaData = defaultMetaData;
        this.response = response;
      }

      public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
      {
        // Map parses only when a value is present, so Some "5000" becomes 5000 and is passed to
        // WriteHelperStep. The early failure given to OptionToChoice covers a missing value; it
        // carries FailureAppstate with "content_length_missing" and no metadata, not
        // defaultMetaData.
        return Utilities.either.Bind<long, Utilities.ChoiceOverload<Unit>, Unit>(
          Utilities.OptionToChoice<Utilities.ChoiceOverload<Unit>, long>(
            Utilities.ChoiceOverload<Unit>.NewEarlyFailure(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FailureAppstate, FSharpOption<string>.Some("content_length_missing"), FSharpOption<FSharpMap<string, string>>.None))),
            OptionModule.Map<string, long>(new ContentLengthParser(), cachedContentLength)),
          new WriteHelperStep(logAndTrack, writeHelper, verifyFile, requestGuid, defaultMetaData, response));
      }
    }
  }
}
