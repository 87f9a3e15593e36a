/*
 * Gives V3 add-ons shared helpers that read the telemetry and logger adapters held by the
 * ParameterStateV3 mailbox agent and send action telemetry and log lines through them. It also
 * flattens device and property trees and searches them for a key, and it runs resume downloads,
 * manifest and CSV service tag checks and translations inside the Utilities.either workflow, so
 * failures come back as ChoiceMessage values. The agent, DownloadAllowedV3 and the proxy and ETag
 * functions are all read from Startup.UtilitiesV3, so that module must be initialized before any
 * of them is used. Several helpers reuse UtilitiesV1 and UtilitiesV2 closures and pass them V3 log
 * and telemetry functions.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using AddOn.Interfaces.V1;
using Addon.Interfaces.V3;
using IReaverAdapter.V3;
using FSharp.Data.Runtime.BaseTypes;

namespace Addon.Common
{
  [CompilationMapping(SourceConstructFlags.Module)]
  public static partial class UtilitiesV3
  {
    /// <summary>
    /// Each read returns whatever agent Startup.UtilitiesV3 holds at that moment. Callers talk to
    /// it with LoadParameterMsgsV3 messages, and a GetAdapters reply is an option of
    /// LoadParametersV3.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpMailboxProcessor<Addon.Common.UtilitiesV3.LoadParameterMsgsV3> ParameterStateV3
    {
      get
      {
        return Startup.UtilitiesV3.ParameterStateV3;
      }
    }

    /// <summary>
    /// Delay means the MailboxReceiveFunc closure over the inbox and the parameters held so far is
    /// not invoked until the returned async is run.
    /// </summary>
    internal static FSharpAsync<TResult> LoadParametersAsync<TResult>(FSharpMailboxProcessor<Addon.Common.UtilitiesV3.LoadParameterMsgsV3> inbox, FSharpOption<LoadParametersV3> parameters)
    {
      return ((ExtraTopLevelOperators.DefaultAsyncBuilder).Delay<TResult>(new MailboxReceiveFunc<TResult>(inbox, parameters)));
    }

    /// <summary>
    /// PostAndReply gets None as its timeout, so the caller blocks until the agent replies. Map
    /// turns loaded parameters into the telemetry and logger adapter pair, and Iterate calls
    /// AddonActionHandler only on Some, so an action sent before any parameters are loaded is
    /// silently dropped.
    /// </summary>
    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1 })]
    public static void TelemetryAddonActionV3<T>(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
    {
      OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(
          new AddonActionHandler<T>(action, details, metaData, addon),
          OptionModule.Map<LoadParametersV3, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(
              new LoadParametersToAdapters(),
              ParameterStateV3.PostAndReply<FSharpOption<LoadParametersV3>>(new GetAdaptersFactory(), null)));
    }

    /// <summary>
    /// Works like TelemetryAddonActionV3 but takes only the logger adapter: if the agent replies
    /// None, the message is not logged anywhere.
    /// </summary>
    [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
    public static void LogAddonV3<T>(T addon, Utilities.LogLevel level, string msg)
    {
      OptionModule.Iterate<ILoggerAdapterV1>(
          new LogLevelDispatcher<T>(addon, level, msg),
          OptionModule.Map<LoadParametersV3, ILoggerAdapterV1>(
              new LoggerAdapterExtractor(),
              ParameterStateV3.PostAndReply<FSharpOption<LoadParametersV3>>(new GetLoggerAdaptersMessageFactory(), null)));
    }

    /// <summary>
    /// Builds a pre-order list: the device first, then each child's flattened subtree in child
    /// order. Example: root A with children B (which has child C) and D gives [A; B; C; D].
    /// </summary>
    public static FSharpList<DeviceV3> FlattenDeviceTreeV3(DeviceV3 device)
    {
      return FSharpList<DeviceV3>.Cons(device, SeqModule.ToList<DeviceV3>(SeqModule.Collect<DeviceV3, FSharpList<DeviceV3>, DeviceV3>(new FlattenDeviceChild(), device.children)))
      ;
    }

    /// <summary>
    /// Same pre-order as FlattenDeviceTreeV3, over nested properties: a property P with
    /// sub-properties Q (holding R) and S gives [P; Q; R; S].
    /// </summary>
    public static FSharpList<DevicePropertyV3> FlattenPropertyTreeV3(DevicePropertyV3 property)
    {
      return FSharpList<DevicePropertyV3>.Cons(property, SeqModule.ToList<DevicePropertyV3>(SeqModule.Collect<DevicePropertyV3, FSharpList<DevicePropertyV3>, DevicePropertyV3>(new FlattenDeviceProperties(), property.properties)))
      ;
    }

    [CompilationArgumentCounts(new int[] { 1, 1 })]
    public static FSharpOption<DevicePropertyValueV3> FindDeviceTreePropV3(string key, DeviceV3 device)
    {
      // The device's own properties, nested ones included, are searched before any child device,
      // so a match on the device itself hides any match further down.
      FSharpOption<DevicePropertyV3> result = SeqModule.TryFind<DevicePropertyV3>(new PropertyNameMatches(key), SeqModule.Collect<DevicePropertyV3, FSharpList<DevicePropertyV3>, DevicePropertyV3>(new FlattenDeviceProperties(), device.properties));

      if (result == null)
      {
        // The fold starts from None. The first child in order that gives a value wins, and the
        // later children are not searched.
        return SeqModule.Fold<DeviceV3, FSharpOption<DevicePropertyValueV3>>(new FindInChildDevice(key), null, device.children);
      }
      // A matched property with an empty values sequence gives None here, and in that case the
      // children are not searched either.
      return SeqModule.TryHead<DevicePropertyValueV3>(result.Value.values);
    }

    /// <summary>
    /// A None root gives None without a search. Otherwise the service tag value is looked up in the
    /// tree and its StringValue is returned, or None if no property matches.
    /// </summary>
    public static FSharpOption<string> GetServiceTagV3(FSharpOption<DeviceV3> root)
    {
      return OptionModule
      .Map<DevicePropertyValueV3, string>(new PropertyValueToString(),
          OptionModule
          .Bind<DeviceV3, DevicePropertyValueV3>(new FindServiceTagProperty(), root));
    }

    /// <summary>
    /// The reaver is wrapped in a unit function, so the shared helper gets the version through
    /// GetVersion only when it invokes that function.
    /// </summary>
    [CompilationArgumentCounts(new int[] { 1, 1 })]
    public static FSharpChoice<string, Utilities.ChoiceMessage> BuildLocalDestinationPathV3(IReaverAdapter.V3.IReaverAdapterV3 reaver, string suffix)
    {
      return Utilities.BuildLocalDestinationPathHelper(new VersionProvider(reaver), suffix);
    }

    /// <summary>
    /// Flattens one child device with its whole subtree, keeping the pre-order of
    /// FlattenDeviceTreeV3.
    /// </summary>
    [Serializable]
    internal sealed class FlattenDeviceChild : FSharpFunc<DeviceV3, FSharpList<DeviceV3>>
    {
      [DebuggerNonUserCode]
      internal FlattenDeviceChild()
      {
      }

      public override FSharpList<DeviceV3> Invoke(DeviceV3 device)
      {
        // Calls back into FlattenDeviceTreeV3, so the two recurse together down the tree, one
        // level per child.
        return FlattenDeviceTreeV3(device);
      }
    }

    /// <summary>
    /// Flattens one property with its nested properties, for FlattenPropertyTreeV3 and for the
    /// key search in FindDeviceTreePropV3.
    /// </summary>
    [Serializable]
    internal sealed class FlattenDeviceProperties : FSharpFunc<DevicePropertyV3, FSharpList<DevicePropertyV3>>
    {
      [DebuggerNonUserCode]
      internal FlattenDeviceProperties()
      {
      }

      public override FSharpList<DevicePropertyV3> Invoke(DevicePropertyV3 property)
      {
        // Mutual recursion with FlattenPropertyTreeV3, one call per nested property.
        return FlattenPropertyTreeV3(property);
      }
    }

    /// <summary>
    /// Predicate that TryFind in FindDeviceTreePropV3 uses on the flattened property list; the
    /// first property in pre-order that matches wins.
    /// </summary>
    [Serializable]
    internal sealed class PropertyNameMatches : FSharpFunc<DevicePropertyV3, bool>
    {
      public string key;

      [DebuggerNonUserCode]
      internal PropertyNameMatches(string key)
      {
        this.key = key;
      }

      /// <summary>
      /// Example: a property key "SerialNo " matches the search key "serialno", but "Serial No"
      /// does not, because Trim removes only leading and trailing white space.
      /// </summary>
      public override bool Invoke(DevicePropertyV3 prop)
      {
        // Both sides are trimmed and lowered with invariant culture, as in the V1 search.
        return string.Equals(prop.key.Trim().ToLowerInvariant(), this.key.Trim().ToLowerInvariant());
      }
    }

    /// <summary>
    /// Folds over a device's children and keeps the first value found for the key.
    /// </summary>
    [Serializable]
    internal sealed class FindInChildDevice : OptimizedClosures.FSharpFunc<FSharpOption<DevicePropertyValueV3>, DeviceV3, FSharpOption<DevicePropertyValueV3>>
    {
      public string key;

      [DebuggerNonUserCode]
      internal FindInChildDevice(string key)
      {
        this.key = key;
      }

      public override FSharpOption<DevicePropertyValueV3> Invoke(FSharpOption<DevicePropertyValueV3> prevState, DeviceV3 nextChild)
      {
        // None means no earlier child gave a value, so this child is searched in full, its own
        // properties before its descendants.
        if (prevState == null)
        {
          return FindDeviceTreePropV3(this.key, nextChild);
        }
        return prevState;
      }
    }

    /// <summary>
    /// Map step of GetServiceTagV3 that turns the found value into its StringValue.
    /// </summary>
    [Serializable]
    internal sealed class PropertyValueToString : FSharpFunc<DevicePropertyValueV3, string>
    {
      [DebuggerNonUserCode]
      internal PropertyValueToString()
      {
      }

      public override string Invoke(DevicePropertyValueV3 value)
      {
        return value.StringValue;
      }
    }

    /// <summary>
    /// Bind step of GetServiceTagV3: a None from the tree search makes the whole service tag result
    /// None.
    /// </summary>
    [Serializable]
    internal sealed class FindServiceTagProperty : FSharpFunc<DeviceV3, FSharpOption<DevicePropertyValueV3>>
    {
      [DebuggerNonUserCode]
      internal FindServiceTagProperty()
      {
      }

      /// <summary>
      /// Looks the service tag up under the same key as GetServiceTagV1.
      /// </summary>
      public override FSharpOption<DevicePropertyValueV3> Invoke(DeviceV3 device)
      {
        return FindDeviceTreePropV3(UtilitiesV1.ServiceTagPropertyKey, device);
      }
    }

    /// <summary>
    /// Gives the reaver's version for the destination path, as UtilitiesV1.VersionProvider does
    /// for IReaverAdapterV1.
    /// </summary>
    [Serializable]
    internal sealed class VersionProvider : FSharpFunc<Unit, FSharpOption<Version>>
    {
      public IReaverAdapterV3 reaver;

      [DebuggerNonUserCode]
      internal VersionProvider(IReaverAdapterV3 reaver)
      {
        this.reaver = reaver;
      }

      public override FSharpOption<Version> Invoke(Unit unitVar)
      {
        // GetVersion is called on each invocation, and the result is not cached in this closure.
        return this.reaver.GetVersion();
      }
    }

    /// <summary>
    /// Read from Startup on every access. A Choice1Of2 unit means downloads are allowed, and
    /// ManifestDownloadBody binds on this before doing any work.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<Unit, Utilities.ChoiceMessage>> DownloadAllowedV3
    {
      get
      {
        return Startup.UtilitiesV3.DownloadAllowedV3;
      }
    }

    /// <summary>
    /// Proxy settings function taken from Startup. It maps the app state store to an option, with
    /// None when it gives no settings.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<Utilities.ProxySettings>> GetProxySettingsV3
    {
      get
      {
        return Startup.UtilitiesV3.GetProxySettingsV3;
      }
    }

    /// <summary>
    /// Returns the function held by Startup that builds an optional WebProxy from the app state
    /// store.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<WebProxy>> CreateWebProxyV3
    {
      get
      {
        return Startup.UtilitiesV3.CreateWebProxyV3;
      }
    }

    /// <summary>
    /// Curried: the string argument is given first and the app state store second, and the result
    /// is a Choice of string or ChoiceMessage.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<string, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<string, Utilities.ChoiceMessage>>> ETagRequestV3
    {
      get
      {
        return Startup.UtilitiesV3.ETagRequestV3;
      }
    }

    /// <summary>
    /// Builds the telemetry, log and combined log-and-track closures, then runs
    /// UtilitiesV1.ConditionalResumeDownload with the default resume helper inside the either
    /// workflow.
    /// </summary>
    [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
    public static FSharpChoice<Unit, Utilities.ChoiceMessage> ConditionalDownloadWithResumeV3<T>(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources)
    {
      UtilitiesV1.IDownloadResumeHelper helper;
      helper = new UtilitiesV1.DefaultDownloadResumeHelper();
      FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetry = new TelemetryReporter<T>();

      FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> log = new LogWithAdapters<T>();

      FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack = new LogAndTrackClosure<T>(addon, downloaderResources, telemetry, log);

      FSharpChoice<Unit, Utilities.ChoiceMessage> result;
      try
      {
        // Any exception that escapes the workflow is caught below, so this method returns a Choice
        // in every case instead of throwing.
        result = Utilities.RunEither<Unit, Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV1.ConditionalResumeDownload<T>(addon, helper, appstate, downloaderResources, log, logAndTrack));
      }
      catch (Exception ex)
      {
        // Exceptions thrown as non-Exception objects arrive as RuntimeWrappedException, and they
        // are unwrapped so that the stored error is the thrown object and not the wrapper.
        object wrapped = ex is RuntimeWrappedException ? ((RuntimeWrappedException)ex).WrappedException : ex;
        Exception error = (Exception)wrapped;
        // The tag "failure_download_resume_helper" goes with the exception so callers can tell
        // where the failure came from.
        result = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(error, "failure_download_resume_helper")));
      }
      return result;
    }

    /// <summary>
    /// Builds the write, base-directory delete, size check and ETag HEAD request helpers as type
    /// functions over the same resources and logAndTrack, then runs DownloadWithResumeBody with all
    /// of them.
    /// </summary>
    [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
    public static FSharpChoice<Unit, Utilities.ChoiceMessage> DownloadWithResumeV3<T>(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources)
    {
      FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetry = new TelemetryReporter<T>();

      FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> log = new LogWithAdapters<T>();

      FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack = new LogAndTrackClosure<T>(addon, downloaderResources, telemetry, log);

      FSharpTypeFunc writeHelper = new WriteHelperTypeFunc(downloaderResources, logAndTrack);

      FSharpTypeFunc tryDeleteBaseDir = new TryDeleteBaseDirTypeFunc(downloaderResources, logAndTrack);

      // The size check and the ETag request come from UtilitiesV2 and get the V3 logAndTrack
      // closure.
      FSharpTypeFunc verifyFile = new UtilitiesV2.ResumeSizeValidatorFactory(downloaderResources, logAndTrack);

      FSharpTypeFunc requestHeader = new UtilitiesV2.EtagHeadRequestFactory(appstate, downloaderResources, logAndTrack);

      FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> result;
      try
      {
        result = Utilities.RunEither<Unit, Utilities.ChoiceOverload<Unit>>(Utilities.either, new DownloadWithResumeBody<T>(addon, appstate, downloaderResources, log, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestHeader));
      }
      catch (Exception ex)
      {
        object wrapped = ex is RuntimeWrappedException ? ((RuntimeWrappedException)ex).WrappedException : ex;
        Exception error = (Exception)wrapped;
        result = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(error, "failure_download_resume_helper"))));
      }

      // The ChoiceOverload result is narrowed to a plain ChoiceMessage: only the EarlyFailure case
      // is passed on as a failure.
      if (result is FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.Choice2Of2)
      {
        FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.Choice2Of2 failure = (FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.Choice2Of2)(result);

        if (failure.Item is Utilities.ChoiceOverload<Unit>.EarlyFailure)
        {
          Utilities.ChoiceMessage item = ((Utilities.ChoiceOverload<Unit>.EarlyFailure)(failure.Item)).item;

          return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(item);
        }
      }

      // Reached on success and also on any Choice2Of2 that is not EarlyFailure, so such failures
      // reach the caller as Choice1Of2 unit.
      return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
    }

    /// <summary>
    /// Unlike the two resume downloads, this method has no catch of its own. Whatever the either
    /// workflow does not turn into Choice2Of2 propagates to the caller.
    /// </summary>
    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1 })]
    public static FSharpChoice<byte[], Utilities.ChoiceMessage> DownloadManifestFileV3<T>(bool trackAction, T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl)
    {
      FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetry = new TelemetryDispatcher<T>();

      FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> log = new LogToLoggerAdapters<T>();

      return Utilities.RunEither<byte[], Utilities.ChoiceMessage>(Utilities.either, new ManifestDownloadBody<T>(trackAction, addon, downloader, appstate, manifestUrl, telemetry, log));
    }

    /// <summary>
    /// Entry of the V3 manifest download: the DownloadAllowedV3 check, then DownloadContext
    /// (URL parse, start, download, complete). A refused download returns DownloadNotEnabled
    /// and nothing else runs.
    /// </summary>
    [Serializable]
    internal sealed class ManifestDownloadBody<T> : FSharpFunc<Unit, FSharpChoice<byte[], Utilities.ChoiceMessage>>
    {
      /// <summary>
      /// Passed on to DownloadContext together with the other fields.
      /// </summary>
      public bool trackAction;
      public T addon;
      public IDownloaderV1 downloader;
      public IAppStateDataStoreAdapterV1 appstate;
      public string manifestUrl;
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
      public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

      [DebuggerNonUserCode]
      internal ManifestDownloadBody(bool trackAction, T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
      {
        this.trackAction = trackAction;
        this.addon = addon;
        this.downloader = downloader;
        this.appstate = appstate;
        this.manifestUrl = manifestUrl;
        this.telemetryFunction = telemetryFunction;
        this.logFunction = logFunction;
      }

      public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Unit unitVar)
      {
        // DownloadContext runs only when DownloadAllowedV3 returns Choice1Of2. A Choice2Of2 from
        // the check is returned as is, and no download starts.
        return Utilities.either.Bind<Unit, Utilities.ChoiceMessage, byte[]>(UtilitiesV3.DownloadAllowedV3.Invoke(appstate), new DownloadContext<T>(trackAction, addon, downloader, manifestUrl, telemetryFunction, logFunction));
      }
    }

    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1, 1, 1, 1 })]
    public static FSharpChoice<Unit, Utilities.ChoiceMessage> ServiceTagInCSVV3<T>(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string csvUrl, string serviceTag, string etagKey, string targetedKey, bool trackAction)
    {
      // Curried over addon, downloader, app state and URL to match what CsvDownloadContext calls.
      // The manifest step is always DownloadManifestFileV3.
      FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], Utilities.ChoiceMessage>>>>> downloadManifest;
      downloadManifest = new ServiceTagManifestDownload<T>(trackAction);

      FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> log;
      log = new LogToLoggerAdapters<T>();

      // The check is the V1 one; ETagRequestV3 is ETagRequestV1.
      return Utilities.RunEither<Unit, Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV1.CsvDownloadContext<T>(addon, downloader, appstate, csvUrl, serviceTag, etagKey, targetedKey, downloadManifest, log));
    }

    /// <summary>
    /// The CSV downloader of ServiceTagInCSVV3: DownloadManifestFileV3 with trackAction fixed.
    /// </summary>
    [Serializable]
    internal sealed class ServiceTagManifestDownload<T> : OptimizedClosures.FSharpFunc<T, IDownloaderV1, IAppStateDataStoreAdapterV1, string, FSharpChoice<byte[], Utilities.ChoiceMessage>>
    {
      /// <summary>
      /// Fixed once for each ServiceTagInCSVV3 call, so every manifest fetched during that check
      /// uses the same setting.
      /// </summary>
      public bool trackAction;

      [DebuggerNonUserCode]
      internal ServiceTagManifestDownload(bool trackAction)
      {
        this.trackAction = trackAction;
      }

      public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl)
      {
        return UtilitiesV3.DownloadManifestFileV3<T>(trackAction, addon, downloader, appstate, manifestUrl);
      }
    }

    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1 })]
    public static FSharpChoice<string, Utilities.ChoiceMessage> GetDefaultTranslationV3<T>(T addon, string name, string language, string defaultLanguage, Assembly notificationAssembly)
    {
      // The lookup and any fallback run inside the either workflow and give back a Choice of the
      // text or a ChoiceMessage.
      return Utilities.RunEither<string, Utilities.ChoiceMessage>(Utilities.either, new DefaultTranslationBody<T>(addon, name, language, defaultLanguage, notificationAssembly));
    }

    /// <summary>
    /// UtilitiesV1.DefaultTranslationWorkflow with the fallback lines logged through the logger
    /// loaded in ParameterStateV3.
    /// </summary>
    [Serializable]
    internal sealed class DefaultTranslationBody<T> : FSharpFunc<Unit, FSharpChoice<string, Utilities.ChoiceMessage>>
    {
      public T addon;
      public string name;
      public string language;
      public string defaultLanguage;
      public Assembly notificationAssembly;

      [DebuggerNonUserCode]
      internal DefaultTranslationBody(T addon, string name, string language, string defaultLanguage, Assembly notificationAssembly)
      {
        this.addon = addon;
        this.name = name;
        this.language = language;
        this.defaultLanguage = defaultLanguage;
        this.notificationAssembly = notificationAssembly;
      }

      public override FSharpChoice<string, Utilities.ChoiceMessage> Invoke(Unit unitVar)
      {
        // The requested language is tried first.
        FSharpChoice<string, Utilities.ChoiceMessage> translation = Utilities.GetTranslation(name, language, notificationAssembly);
        // Only a missing string (DoNotTrigger) falls back to defaultLanguage.
        if (translation.IsChoice2Of2 && ((FSharpChoice<string, Utilities.ChoiceMessage>.Choice2Of2)translation).Item.IsDoNotTrigger)
        {
          // The fallback is logged before the second lookup. Example: name "x", language "de" and
          // default "en". A missing "de" string is logged, then the "en" lookup result is returned
          // as is, even if it fails too, with no further fallback.
          UtilitiesV1.LogDefaultLanguageFallback<T>(new LogToLoggerAdapters<T>(), addon, name, language, defaultLanguage);
          return Utilities.GetTranslation(name, defaultLanguage, notificationAssembly);
        }
        // Success, or any failure other than DoNotTrigger, is returned without trying
        // defaultLanguage.
        return translation;
      }
    }

    [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1 })]
    public static FSharpChoice<string, Utilities.ChoiceMessage> GetDefaultTranslationFromJsonV3<T>(T addon, string name, string language, string defaultLanguage, IJsonDocument[] jsonTranslations)
    {
      // Same fallback rule as the assembly-based lookup, taken from the JSON translation
      // documents, with lines logged through the agent's logger.
      FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> log = new LogToLoggerAdapters<T>();

      return Utilities.RunEither<string, Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV1.DefaultTranslationFromJsonWorkflow<T>(addon, name, language, defaultLanguage, jsonTranslations, log));
    }

    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public abstract partial class LoadParameterMsgsV3 : IEquatable<Addon.Common.UtilitiesV3.LoadParameterMsgsV3>, IStructuralEquatable
    {
      [DebuggerNonUserCode]
      internal LoadParameterMsgsV3()
      {
      }

      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      public static LoadParameterMsgsV3 NewLoad(LoadParametersV3 item)
      {
        return new Addon.Common.UtilitiesV3.LoadParameterMsgsV3.Load(item);
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsLoad
      {
        [DebuggerNonUserCode]
        get
        {
          return this is LoadParameterMsgsV3.Load;
        }
      }

      /// <summary>
      /// The channel's type fixes the reply as an option of LoadParametersV3, which is what the
      /// telemetry and log helpers map over.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      public static LoadParameterMsgsV3 NewGetAdapters(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>> item)
      {
        return new Addon.Common.UtilitiesV3.LoadParameterMsgsV3.GetAdapters(item);
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsGetAdapters
      {
        [DebuggerNonUserCode]
        get
        {
          return this is LoadParameterMsgsV3.GetAdapters;
        }
      }

      /// <summary>
      /// Any instance that is not GetAdapters reports 0, so Load is tag 0 and GetAdapters is tag 1.
      /// </summary>
      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int Tag
      {
        [DebuggerNonUserCode]
        get
        {
          int _unionCaseTag;
          if (this is LoadParameterMsgsV3.GetAdapters)
          {
            _unionCaseTag = 1;
          }
          else
          {
            _unionCaseTag = 0;
          }
          return _unionCaseTag;
        }
      }

      [SpecialName]
      [DebuggerNonUserCode]
      internal object __DebugDisplay()
      {
        // DebuggerDisplay uses the "%+0.8A" structured print as the debugger's text for a value.
        PrintfFormat<FSharpFunc<LoadParameterMsgsV3, string>, Unit, string, string, string> debugFormat;
        debugFormat = new PrintfFormat<FSharpFunc<LoadParameterMsgsV3, string>, Unit, string, string, string>("%+0.8A");
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<LoadParameterMsgsV3, string>>(debugFormat).Invoke(this);
      }

      public override string ToString()
      {
        PrintfFormat<FSharpFunc<LoadParameterMsgsV3, string>, Unit, string, string, LoadParameterMsgsV3> format;
        // "%+A" prints the case name and its payload in F# structured form.
        format = new PrintfFormat<FSharpFunc<LoadParameterMsgsV3, string>, Unit, string, string, LoadParameterMsgsV3>("%+A");
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<LoadParameterMsgsV3, string>>(format).Invoke(this);
      }

      /// <summary>
      /// Hash = -1640531527 + (payload hash + (tag &lt;&lt; 6) + (tag &gt;&gt; 2)). Example: a Load
      /// payload with hash 10 gives -1640531517, and a GetAdapters value adds 64 for its tag 1.
      /// </summary>
      public int GetHashCode(IEqualityComparer comp)
      {
        if (this != null)
        {
          int _unionCaseTag = 0;
          if (this is LoadParameterMsgsV3.Load)
          {
            Addon.Common.UtilitiesV3.LoadParameterMsgsV3.Load load = (Addon.Common.UtilitiesV3.LoadParameterMsgsV3.Load)(this);
            _unionCaseTag = 0;
            return -1640531527 + (((load.item.GetHashCode(comp) + (_unionCaseTag << 6)) + (_unionCaseTag >> 2)));
          }
          else
          {
            Addon.Common.UtilitiesV3.LoadParameterMsgsV3.GetAdapters getAdapters = (Addon.Common.UtilitiesV3.LoadParameterMsgsV3.GetAdapters)(this);
            _unionCaseTag = 1;
            // The reply channel has no custom hash, so the generic F# hash with the given comparer
            // is used for it.
            return -1640531527 + (((LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>>>(comp, getAdapters.item) + (_unionCaseTag << 6)) + (_unionCaseTag >> 2)));
          }
        }
        return 0;
      }

      public sealed override int GetHashCode()
      {
        // Uses the F# generic equality comparer, so payload hashes follow F# structural rules.
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }
    }
  }
}
