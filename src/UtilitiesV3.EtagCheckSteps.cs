/*
 * Checks a resumable download's cached ETag against the server response, then hands on to a
 * content-length check, and builds the key/value metadata that is logged along the way.
 * EtagFromCache starts the chain from the cached ETag option. EtagRetriever then reads the
 * response's ETag header, and EtagCheck compares the two, running ResumeCleanupStep when they
 * differ before ContentLengthCheckStep. Each step is an F# function object that copies into its
 * fields every value the later steps need and passes them to the next step's constructor. The
 * steps are joined by the either builder's Bind, so a Choice2Of2 (EarlyFailure) stops the chain.
 * SizeRecorder stores a content length in app state and logs it with pairs yielded by
 * MetadataEntries; ETagPairSequence yields request and etag pairs in the same state-machine form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using static Addon.Common.Utilities;

namespace Addon.Common
{
  public static partial class UtilitiesV3
  {
    /// <summary>
    /// Last ETag step: invoked with the response's ETag, it runs cleanup when that tag differs from
    /// the cached one, then continues to the content-length check unless the cleanup returned a
    /// failure.
    /// </summary>
    [Serializable]
    internal sealed class EtagCheck : FSharpFunc<string, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
      /// <summary>
      /// appstate and downloaderResources are used here only to build ResumeCleanupStep.
      /// </summary>
      public IAppStateDataStoreAdapterV1 appstate;

      public ResumeDownloaderResources downloaderResources;

      /// <summary>
      /// Curried logger taking action, optional detail, optional metadata and level; passed
      /// unchanged to ContentLengthCheckStep.
      /// </summary>
      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      /// <summary>
      /// writeHelper and verifyFile are only forwarded to ContentLengthCheckStep.
      /// </summary>
      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpTypeFunc writeHelper;

      /// <summary>
      /// Needed only on the changed-ETag path, where it goes to ResumeCleanupStep.
      /// </summary>
      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpTypeFunc tryDeleteBaseDir;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpTypeFunc verifyFile;

      /// <summary>
      /// Forwarded to ContentLengthCheckStep, which receives it whether or not cleanup ran.
      /// </summary>
      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpOption<string> cachedContentLength;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public Guid requestGuid;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> defaultMetaData;

      /// <summary>
      /// The response is not read here; it is kept only for ContentLengthCheckStep.
      /// </summary>
      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public HttpResponseMessage response;

      /// <summary>
      /// ETag captured by EtagRetriever from app state, compared with the response tag in Invoke.
      /// </summary>
      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public string cachedEtagValue;

      [global::System.Diagnostics.DebuggerNonUserCode]
      internal EtagCheck(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response, string cachedEtagValue)
      {
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
        this.writeHelper = writeHelper;
        this.tryDeleteBaseDir = tryDeleteBaseDir;
        this.verifyFile = verifyFile;
        this.cachedContentLength = cachedContentLength;
        this.requestGuid = requestGuid;
        this.defaultMetaData = defaultMetaData;
        this.response = response;
        this.cachedEtagValue = cachedEtagValue;
      }

      public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(string responseEtag)
      {
        FSharpx.Choice.EitherBuilder builder = Utilities.either;
        FSharpChoice<Unit, ChoiceOverload<Unit>> result;
        // string.Equals is ordinal and case-sensitive, so "\"abc\"" against "\"ABC\"" counts as a
        // change and triggers cleanup. HttpClient's Tag keeps the quotes and holds the W/ weak
        // marker separately in IsWeak, so W/"abc" and "abc" compare equal here.
        if (!string.Equals(cachedEtagValue, responseEtag))
        {
          // RunEither executes ResumeCleanupStep inside the either builder; if it yields
          // Choice2Of2, the Bind below returns that failure without checking content length.
          result = Utilities.RunEither<Unit, ChoiceOverload<Unit>>(Utilities.either, new Addon.Common.UtilitiesV3.ResumeCleanupStep(appstate, downloaderResources, tryDeleteBaseDir, requestGuid, defaultMetaData));
        }
        else
        {
          // Matching tags need no cleanup; a Choice1Of2 carrying unit (null) lets the Bind
          // continue.
          result = FSharpChoice<Unit, ChoiceOverload<Unit>>.NewChoice1Of2(null);
        }

        // ContentLengthCheckStep runs only when result is Choice1Of2; otherwise the failure from
        // cleanup is returned as is.
        return builder.Bind<Unit, ChoiceOverload<Unit>, Unit>(result, new Addon.Common.UtilitiesV3.ContentLengthCheckStep(logAndTrack, writeHelper, verifyFile, cachedContentLength, requestGuid, defaultMetaData, response));
      }
    }

    /// <summary>
    /// Middle ETag step: invoked with the cached ETag, it reads the response's ETag header and
    /// passes both values on to EtagCheck.
    /// </summary>
    [Serializable]
    internal sealed class EtagRetriever : FSharpFunc<string, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
      public IAppStateDataStoreAdapterV1 appstate;

      public ResumeDownloaderResources downloaderResources;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpTypeFunc writeHelper;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpTypeFunc tryDeleteBaseDir;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpTypeFunc verifyFile;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpOption<string> cachedContentLength;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public Guid requestGuid;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> defaultMetaData;

      /// <summary>
      /// Source of the ETag header read in Invoke, and forwarded down the chain for the
      /// content-length check.
      /// </summary>
      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public HttpResponseMessage response;

      [global::System.Diagnostics.DebuggerNonUserCode]
      internal EtagRetriever(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
      {
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
        this.writeHelper = writeHelper;
        this.tryDeleteBaseDir = tryDeleteBaseDir;
        this.verifyFile = verifyFile;
        this.cachedContentLength = cachedContentLength;
        this.requestGuid = requestGuid;
        this.defaultMetaData = defaultMetaData;
        this.response = response;
      }

      /// <summary>
      /// cachedEtagValue comes from the Choice1Of2 produced from the cached ETag in EtagFromCache.
      /// </summary>
      public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(string cachedEtagValue)
      {
        FSharpx.Choice.EitherBuilder builder = Utilities.either;
        // An absent ETag header gives a null tag instead of throwing.
        string tag = response.Headers.ETag == null ? null : response.Headers.ETag.Tag;
        FSharpChoice<string, ChoiceOverload<Unit>> item;
        // An empty tag is treated like a missing header: the chain ends with an EarlyFailure
        // tagged FailureRetrieveEtag and detail "missing", and no comparison or cleanup happens.
        if (string.IsNullOrEmpty(tag))
        {
          item = FSharpChoice<string, ChoiceOverload<Unit>>.NewChoice2Of2(ChoiceOverload<Unit>.NewEarlyFailure(ChoiceMessage.NewAction(new Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(AddonActionStrings.FailureRetrieveEtag, FSharpOption<string>.Some("missing"), defaultMetaData))));
        }
        else
        {
          item = FSharpChoice<string, ChoiceOverload<Unit>>.NewChoice1Of2(tag);
        }

        // The cached value reaches EtagCheck through its constructor, while the response tag
        // arrives as the Invoke argument when Bind unwraps item.
        return builder.Bind<string, ChoiceOverload<Unit>, Unit>(item, new Addon.Common.UtilitiesV3.EtagCheck(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, requestGuid, defaultMetaData, response, cachedEtagValue));
      }
    }

    /// <summary>
    /// Entry of the ETag chain, invoked with unit; it turns the cached ETag option into a choice
    /// and continues with EtagRetriever.
    /// </summary>
    [Serializable]
    internal sealed class EtagFromCache : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceOverload<Unit>>>
    {
      public IAppStateDataStoreAdapterV1 appstate;

      public ResumeDownloaderResources downloaderResources;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpTypeFunc writeHelper;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpTypeFunc tryDeleteBaseDir;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpTypeFunc verifyFile;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpOption<string> cachedContentLength;

      /// <summary>
      /// Cached ETag as an option; the only value this step inspects itself.
      /// </summary>
      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpOption<string> cachedEtag;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public Guid requestGuid;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> defaultMetaData;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public HttpResponseMessage response;

      [global::System.Diagnostics.DebuggerNonUserCode]
      internal EtagFromCache(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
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
        this.response = response;
      }

      public override FSharpChoice<Unit, ChoiceOverload<Unit>> Invoke(Unit unitVar)
      {
        // OptionToChoice is given the EarlyFailure tagged FailureAppstate and "etag_missing"
        // together with cachedEtag. When the resulting choice is Choice2Of2, Bind returns it and
        // no EtagRetriever runs, so the response header is never read.
        return Utilities.either.Bind<string, ChoiceOverload<Unit>, Unit>(Utilities.OptionToChoice<ChoiceOverload<Unit>, string>(ChoiceOverload<Unit>.NewEarlyFailure(ChoiceMessage.NewAction(new Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(AddonActionStrings.FailureAppstate, FSharpOption<string>.Some("etag_missing"), defaultMetaData))), cachedEtag), new Addon.Common.UtilitiesV3.EtagRetriever(appstate, downloaderResources, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, cachedContentLength, requestGuid, defaultMetaData, response));
      }
    }

    /// <summary>
    /// Lazily yields ("size", Size) then ("request_guid", requestGuid) as strings. Position tracks
    /// progress: 0 not started, 1 after size, 2 after request_guid, 3 finished.
    /// </summary>
    [Serializable]
    [global::System.Runtime.CompilerServices.SpecialName]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Auto, CharSet = global::System.Runtime.InteropServices.CharSet.Auto)]
    [global::Microsoft.FSharp.Core.CompilationMapping(global::Microsoft.FSharp.Core.SourceConstructFlags.Closure)]
    internal sealed class MetadataEntries : GeneratedSequenceBase<Tuple<string, string>>
    {
      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public Guid requestGuid;

      /// <summary>
      /// Content length reported by SizeRecorder, formatted on demand.
      /// </summary>
      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public long Size;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public int Position;

      /// <summary>
      /// Pair produced by the latest GenerateNext call, read through LastGenerated.
      /// </summary>
      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public Tuple<string, string> current;

      /// <summary>
      /// Callers pass position 0 and current null so enumeration starts at the size pair.
      /// </summary>
      public MetadataEntries(Guid requestGuid, long size, int position, Tuple<string, string> current)
      {
        this.requestGuid = requestGuid;
        this.Size = size;
        this.Position = position;
        this.current = current;
      }

      /// <summary>
      /// Returns 1 after putting a new pair in current, 0 once finished. Switching on Position - 1
      /// maps state 0 to default, 1 to case 0, 2 to case 1 and 3 to case 2.
      /// </summary>
      public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
      {
        switch (Position - 1)
        {
          default:
            // Position advances before the pair is built so the next call resumes at request_guid.
            Position = 1;
            string item = "size";
            object value = Size;
            string text;
            if (value != null)
            {
              IFormattable formattable = value as IFormattable;
              if (formattable != null)
              {
                // Invariant culture fixes the number format; a size of -5 gives "-5" with an ASCII
                // minus whatever the current culture is.
                text = formattable.ToString(null, CultureInfo.InvariantCulture);
              }
              else
              {
                text = value.ToString();
              }
            }
            else
            {
              text = "";
            }

            current = Tuple.Create<string, string>(item, text);
            return 1;
          case 0:
          {
            // Advancing to 2 means the following call goes to the finishing branch.
            Position = 2;
            string item2 = "request_guid";
            object value2 = requestGuid;
            string text2;
            if (value2 != null)
            {
              IFormattable formattable2 = value2 as IFormattable;
              if (formattable2 != null)
              {
                // A Guid formatted with a null format uses the "D" form: 32 hex digits in
                // hyphen-separated groups.
                text2 = formattable2.ToString(null, CultureInfo.InvariantCulture);
              }
              else
              {
                text2 = value2.ToString();
              }
            }
            else
            {
              text2 = "";
            }

            current = Tuple.Create<string, string>(item2, text2);
            return 1;
          }

          case 1:
            // Third call: the state moves to finished and falls through to clear current.
            Position = 3;
            break;
          case 2:
            break;
        }

        // Clearing current makes LastGenerated return null once the sequence is exhausted.
        current = null;
        return 0;
      }

      public override void Close()
      {
        // Jumping to state 3 makes every later GenerateNext call return 0.
        Position = 3;
      }

      public override bool CheckClose
      {
        get
        {
          // No state holds a resource to release, so every Position reports false.
          switch (Position)
          {
            case 0:
              return false;
            case 1:
              return false;
            case 2:
              return false;
            case 3:
              return false;
          }

          return false;
        }
      }

      public override Tuple<string, string> LastGenerated
      {
        [global::System.Diagnostics.DebuggerNonUserCode]
        get
        {
          return current;
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCode]
      public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
      {
        // Each enumeration gets a new instance at position 0 with the same size and GUID, so the
        // sequence can be walked any number of times.
        return new Addon.Common.UtilitiesV3.MetadataEntries(requestGuid, Size, 0, null);
      }
    }

    /// <summary>
    /// Records a content length: writes it to app state as text, then logs the write with size and
    /// request-GUID metadata.
    /// </summary>
    [Serializable]
    internal sealed class SizeRecorder : FSharpFunc<long, Unit>
    {
      public IAppStateDataStoreAdapterV1 appstate;

      public ResumeDownloaderResources downloaderResources;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public Guid requestGuid;

      [global::System.Diagnostics.DebuggerNonUserCode]
      internal SizeRecorder(IAppStateDataStoreAdapterV1 appstate, ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<LogLevel, Unit>>>> logAndTrack, Guid requestGuid)
      {
        this.appstate = appstate;
        this.downloaderResources = downloaderResources;
        this.logAndTrack = logAndTrack;
        this.requestGuid = requestGuid;
      }

      public override Unit Invoke(long size)
      {
        // The app-state key comes from downloaderResources.
        string entryKey = downloaderResources.ContentLengthEntryKey;
        object value = size;
        string text;
        if (value != null)
        {
          IFormattable formattable = value as IFormattable;
          if (formattable != null)
          {
            // Invariant formatting keeps the stored text culture-independent; a size of 2048 is
            // stored as "2048".
            text = formattable.ToString(null, CultureInfo.InvariantCulture);
          }
          else
          {
            text = value.ToString();
          }
        }
        else
        {
          text = "";
        }

        appstate.AddEntry(entryKey, text);
        // FSharpMap enumerates MetadataEntries at construction, giving a map with keys
        // request_guid and size.
        FSharpMap<string, string> metaData = new FSharpMap<string, string>(new Addon.Common.UtilitiesV3.MetadataEntries(requestGuid, size, 0, null));
        // InvokeFast applies all four curried arguments of logAndTrack in one call: action
        // SetAppstateValue, detail "size", the metadata map and Info level; its unit result is
        // returned.
        return FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, LogLevel, Unit>(logAndTrack, AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("size"), FSharpOption<FSharpMap<string, string>>.Some(metaData), LogLevel.Info);
      }
    }

    [Serializable]
    [global::System.Runtime.CompilerServices.SpecialName]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Auto, CharSet = global::System.Runtime.InteropServices.CharSet.Auto)]
    [global::Microsoft.FSharp.Core.CompilationMapping(global::Microsoft.FSharp.Core.SourceConstructFlags.Closure)]
    internal sealed partial class ETagPairSequence : GeneratedSequenceBase<Tuple<string, string>>
    {
      /// <summary>
      /// Same state machine as MetadataEntries, but it yields ("request_guid", requestGuid) first
      /// and then ("etag", etag).
      /// </summary>
      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public Guid requestGuid;

      /// <summary>
      /// The ETag is used as given, with no formatting; a null etag yields ("etag", null).
      /// </summary>
      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public string etag;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public int Position;

      [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public Tuple<string, string> current;

      public ETagPairSequence(Guid requestGuid, string etag, int position, Tuple<string, string> current)
      {
        this.requestGuid = requestGuid;
        this.etag = etag;
        this.Position = position;
        this.current = current;
      }

      /// <summary>
      /// Returns 1 per yielded pair and 0 at the end, with Position - 1 choosing the branch exactly
      /// as in MetadataEntries.
      /// </summary>
      public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
      {
        switch (Position - 1)
        {
          default:
            Position = 1;
            string item = "request_guid";
            object value = requestGuid;
            string text;
            if (value != null)
            {
              IFormattable formattable = value as IFormattable;
              if (formattable != null)
              {
                text = formattable.ToString(null, CultureInfo.InvariantCulture);
              }
              else
              {
                text = value.ToString();
              }
            }
            else
            {
              text = "";
            }

            current = Tuple.Create<string, string>(item, text);
            return 1;
          case 0:
            // The second call emits the ETag pair and moves to state 2, so the next call finishes.
            Position = 2;
            current = Tuple.Create<string, string>("etag", etag);
            return 1;
          case 1:
            Position = 3;
            break;
          case 2:
            break;
        }

        current = null;
        return 0;
      }

      public override void Close()
      {
        // Jumping to state 3 ends the sequence for any later GenerateNext call.
        Position = 3;
      }

      public override bool CheckClose
      {
        get
        {
          // Every Position reports false, as nothing here needs closing.
          switch (Position)
          {
            case 0:
              return false;
            case 1:
              return false;
            case 2:
              return false;
            case 3:
              return false;
          }

          return false;
        }
      }

      public override Tuple<string, string> LastGenerated
      {
        [global::System.Diagnostics.DebuggerNonUserCode]
        get
        {
          // Holds the last yielded pair, or null before the first call and after the end.
          return current;
        }
      }
    }
  }
}
