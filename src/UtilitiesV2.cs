using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Addon.Interfaces.V2;
using AddOn.Interfaces.V1;

namespace Addon.Common
{
  using Microsoft.FSharp.Collections;
  using Microsoft.FSharp.Control;
  using Microsoft.FSharp.Core;
  using AddOn.Interfaces.V1;
  using FSharp.Data.Runtime.BaseTypes;
  using IReaverAdapter.V1;
  using IReaverAdapter.V2;
  using System.Diagnostics;
  using System.Reflection;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;

  /// <summary>
  /// <para>
  /// Contains helper utility functions which are common to all SDK add-ons (updated to use IReaverAdapterV2)
  /// </para>
  /// </summary>
  [CompilationMapping(SourceConstructFlags.Module)]
  public static partial class UtilitiesV2
  {

    /// <summary>
    /// <para>
    /// Used to facilitate thread-safe addon parameters setting where the parameters may not be known at
    /// startup but they are necessary for certain operations
    /// </para>
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public abstract partial class LoadParameterMsgsV2 : IEquatable<LoadParameterMsgsV2>, IStructuralEquatable
    {
      [DebuggerNonUserCode]
      internal LoadParameterMsgsV2() { }
      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      public static LoadParameterMsgsV2 NewLoad(LoadParametersV2 item)
      {
        return new LoadParameterMsgsV2.Load(item);
      }
      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsLoad
      {
        [DebuggerNonUserCode]
        get
        {
          return this is LoadParameterMsgsV2.Load;
        }
      }

      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      public static LoadParameterMsgsV2 NewGetAdapters(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> item)
      {
        return new LoadParameterMsgsV2.GetAdapters(item);
      }
      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsGetAdapters
      {
        [DebuggerNonUserCode]
        get
        {
          return this is LoadParameterMsgsV2.GetAdapters;
        }
      }
      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int Tag
      {
        [DebuggerNonUserCode]
        get
        {
          int result;
          // The union has two cases, so anything that is not GetAdapters is Load and gets tag 0; a
          // new case would need its own tag here.
          if (this is LoadParameterMsgsV2.GetAdapters)
          {
            result = 1;
          }
          else
          {
            result = 0;
          }
          return result;
        }
      }
      [SpecialName]
      [DebuggerNonUserCode]
      internal object __DebugDisplay()
      {
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<LoadParameterMsgsV2, string>>(new PrintfFormat<FSharpFunc<LoadParameterMsgsV2, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
      }
      public override string ToString()
      {
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<LoadParameterMsgsV2, string>>(new PrintfFormat<FSharpFunc<LoadParameterMsgsV2, string>, Unit, string, string, LoadParameterMsgsV2>("%+A")).Invoke(this);
      }
      public int GetHashCode(IEqualityComparer comp)
      {
        // A null receiver hashes to 0 here, which keeps this method consistent with Equals, where
        // a null receiver equals only null.
        if (this != null)
        {
          int getAdaptersTag = 0;
          if (this is LoadParameterMsgsV2.Load)
          {
            LoadParameterMsgsV2.Load load = (LoadParameterMsgsV2.Load)this;
            int loadTag = 0;
            // The hash uses the fixed mixing constant plus the case index; with loadTag = 0 the shift
            // term is 0, so a Load hashes as -1640531527 plus the hash of its item.
            return -1640531527 + (load.item.GetHashCode(comp) + ((loadTag << 6) + (loadTag >> 2)));
          }
          LoadParameterMsgsV2.GetAdapters getAdapters = (LoadParameterMsgsV2.GetAdapters)this;
          getAdaptersTag = 1;
          // The case index 1 adds (1 << 6) + (1 >> 2) = 64 to the mix, so GetAdapters hashes
          // differently from a Load whose item gives the same hash.
          return -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>>>(comp, getAdapters.item) + ((getAdaptersTag << 6) + (getAdaptersTag >> 2)));
        }
        return 0;
      }
      public sealed override int GetHashCode()
      {
        return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }
      public bool Equals(object obj, IEqualityComparer comp)
      {
        if (this != null)
        {
          LoadParameterMsgsV2 other = obj as LoadParameterMsgsV2;
          if (other != null)
          {
            // The case indexes are compared first; only when both values are the same case are the
            // casts below safe, since the union has exactly two cases.
            int thisTag = this is LoadParameterMsgsV2.GetAdapters ? 1 : 0;
            int otherTag = other is LoadParameterMsgsV2.GetAdapters ? 1 : 0;
            if (thisTag == otherTag)
            {
              if (this is LoadParameterMsgsV2.Load)
              {
                LoadParameterMsgsV2.Load load = (LoadParameterMsgsV2.Load)this;
                LoadParameterMsgsV2.Load load2 = (LoadParameterMsgsV2.Load)other;
                return load.item.Equals(load2.item, comp);
              }
              LoadParameterMsgsV2.GetAdapters getAdapters = (LoadParameterMsgsV2.GetAdapters)this;
              LoadParameterMsgsV2.GetAdapters getAdapters2 = (LoadParameterMsgsV2.GetAdapters)other;
              // A GetAdapters message holds a reply channel, and equality falls back to the
              // generic comparer on that channel.
              return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>>>(comp, getAdapters.item, getAdapters2.item);
            }
            return false;
          }
          return false;
        }
        // Reached only when the receiver is null; two nulls are equal, and a null never equals a
        // non-null value.
        return obj == null;
      }

      public bool Equals(LoadParameterMsgsV2 obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            int thisTag = this is LoadParameterMsgsV2.GetAdapters ? 1 : 0;
            int otherTag = obj is LoadParameterMsgsV2.GetAdapters ? 1 : 0;
            if (thisTag == otherTag)
            {
              if (this is LoadParameterMsgsV2.Load)
              {
                LoadParameterMsgsV2.Load load = (LoadParameterMsgsV2.Load)this;
                LoadParameterMsgsV2.Load load2 = (LoadParameterMsgsV2.Load)obj;
                return load.item.Equals(load2.item);
              }
              LoadParameterMsgsV2.GetAdapters getAdapters = (LoadParameterMsgsV2.GetAdapters)this;
              LoadParameterMsgsV2.GetAdapters getAdapters2 = (LoadParameterMsgsV2.GetAdapters)obj;
              // Reply channels have no equality of their own; F# generic equality compares them.
              return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>>>(getAdapters.item, getAdapters2.item);
            }
            return false;
          }
          return false;
        }
        return obj == null;
      }

      /// <summary>
      /// Sealed so subclasses cannot change object equality. Anything that is not a
      /// LoadParameterMsgsV2, including null, is unequal.
      /// </summary>
      public sealed override bool Equals(object obj)
      {
        LoadParameterMsgsV2 other = obj as LoadParameterMsgsV2;
        if (other != null)
        {
          return Equals(other);
        }
        return false;
      }

      /// <summary>
      /// Settings for the agent to hold from now on.
      /// </summary>
      [Serializable]
      [SpecialName]
      [DebuggerTypeProxy(typeof(LoadParameterMsgsV2.LoadDebugProxy))]
      [DebuggerDisplay("{__DebugDisplay(),nq}")]
      public class Load : LoadParameterMsgsV2
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly LoadParametersV2 item;
        [DebuggerNonUserCode]
        internal Load(LoadParametersV2 item)
        {
          this.item = item;
        }
        [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
        public LoadParametersV2 Item { [DebuggerNonUserCode] get { return item; } }
      }

      /// <summary>
      /// Asks the agent for its settings; the answer, or None before any Load, comes back on the
      /// channel.
      /// </summary>
      [Serializable]
      [SpecialName]
      [DebuggerTypeProxy(typeof(LoadParameterMsgsV2.GetAdaptersDebugProxy))]
      [DebuggerDisplay("{__DebugDisplay(),nq}")]
      public class GetAdapters : LoadParameterMsgsV2
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> item;
        [DebuggerNonUserCode]
        internal GetAdapters(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> item)
        {
          this.item = item;
        }
        [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
        public FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> Item { [DebuggerNonUserCode] get { return item; } }
      }

      /// <summary>
      /// Debugger view of a Load message, showing only Item.
      /// </summary>
      [SpecialName]
      internal class LoadDebugProxy
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal LoadParameterMsgsV2.Load _obj;
        [DebuggerNonUserCode]
        public LoadDebugProxy(LoadParameterMsgsV2.Load obj)
        {
          _obj = obj;
        }
        [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
        public LoadParametersV2 Item { [DebuggerNonUserCode] get { return _obj.item; } }
      }

      /// <summary>
      /// Debugger view of a GetAdapters message, showing only its reply channel.
      /// </summary>
      [SpecialName]
      internal class GetAdaptersDebugProxy
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal LoadParameterMsgsV2.GetAdapters _obj;
        [DebuggerNonUserCode]
        public GetAdaptersDebugProxy(LoadParameterMsgsV2.GetAdapters obj)
        {
          _obj = obj;
        }
        [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
        public FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> Item { [DebuggerNonUserCode] get { return _obj.item; } }
      }
    }

    /// <summary>
    /// Body handed to the V2 mailbox. It starts the receive loop with no settings loaded.
    /// </summary>
    [Serializable]
    internal sealed class MailboxLoopStart : FSharpFunc<FSharpMailboxProcessor<LoadParameterMsgsV2>, FSharpAsync<Unit>>
    {
      [DebuggerNonUserCode]
      internal MailboxLoopStart()
      {
      }

      public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<LoadParameterMsgsV2> inbox)
      {
        // The agent starts with None (null), so GetAdapters answers None until a Load arrives.
        return UtilitiesV2.CreateParameterStateWorkflow<Unit>(inbox, null);
      }
    }

    /// <summary>
    /// Handles one received message and returns the loop continued with the resulting settings.
    /// </summary>
    [Serializable]
    internal sealed class ReceiveDispatch<TResult> : FSharpFunc<LoadParameterMsgsV2, FSharpAsync<TResult>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpMailboxProcessor<LoadParameterMsgsV2> inbox;
      public FSharpOption<LoadParametersV2> parameters;

      [DebuggerNonUserCode]
      internal ReceiveDispatch(FSharpMailboxProcessor<LoadParameterMsgsV2> inbox, FSharpOption<LoadParametersV2> parameters)
      {
        this.inbox = inbox;
        this.parameters = parameters;
      }

      public override FSharpAsync<TResult> Invoke(LoadParameterMsgsV2 message)
      {
        LoadParameterMsgsV2.GetAdapters getAdapters = message as LoadParameterMsgsV2.GetAdapters;
        if (getAdapters != null)
        {
          // A read: the reply goes out before the loop re-arms, and the held settings pass on
          // unchanged.
          getAdapters.item.Reply(parameters);
          return UtilitiesV2.CreateParameterStateWorkflow<TResult>(inbox, parameters);
        }
        // The union has two cases, so anything that is not GetAdapters is a Load. The newest Load
        // replaces the held settings.
        LoadParameterMsgsV2.Load load = (LoadParameterMsgsV2.Load)message;
        return UtilitiesV2.CreateParameterStateWorkflow<TResult>(inbox, FSharpOption<LoadParametersV2>.Some(load.item));
      }
    }

    /// <summary>
    /// Invoking this waits for the next message and hands it to ReceiveDispatch with the settings
    /// held so far.
    /// </summary>
    [Serializable]
    internal sealed class ParameterLoadWorkflow<TResult> : FSharpFunc<Unit, FSharpAsync<TResult>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpMailboxProcessor<LoadParameterMsgsV2> inbox;
      public FSharpOption<LoadParametersV2> parameters;

      [DebuggerNonUserCode]
      internal ParameterLoadWorkflow(FSharpMailboxProcessor<LoadParameterMsgsV2> inbox, FSharpOption<LoadParametersV2> parameters)
      {
        this.inbox = inbox;
        this.parameters = parameters;
      }

      public override FSharpAsync<TResult> Invoke(Unit unitVar)
      {
        // Takes one message per step, with no timeout; the settings travel in the arguments of
        // the next step, not in shared fields.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<LoadParameterMsgsV2, TResult>(inbox.Receive(null), new UtilitiesV2.ReceiveDispatch<TResult>(inbox, parameters));
      }
    }

    /// <summary>
    /// Takes the telemetry and logger adapters out of the loaded parameters as a pair, telemetry
    /// first; it is used with Option.map.
    /// </summary>
    [Serializable]
    internal sealed class AdapterPairSelector : FSharpFunc<LoadParametersV2, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
    {
      [DebuggerNonUserCode]
      internal AdapterPairSelector()
      {
      }

      public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV2 p)
      {
        return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
      }
    }

    /// <summary>
    /// Parameter inbox
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpMailboxProcessor<LoadParameterMsgsV2> ParameterStateV2
    {
      get
      {
        return Startup.UtilitiesV2.ParameterStateV2;
      }
    }

    internal static FSharpAsync<TResult> CreateParameterStateWorkflow<TResult>(FSharpMailboxProcessor<LoadParameterMsgsV2> inbox, FSharpOption<LoadParametersV2> parameters)
    {
      // Delay builds the workflow without running it, so the mailbox loop starts only when the
      // async is started, with parameters holding the current state (None before the first Load).
      return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<TResult>(new UtilitiesV2.ParameterLoadWorkflow<TResult>(inbox, parameters));
    }

    /// <summary>
    /// <para>
    /// Logs ProductTelemetryV1.NewAddonAction (informational logging level) with given back-trace details if telemetry in UtilitiesV2.ParameterStateV2 is initialized.
    /// </para>
    /// <para>Throws an exception if the something goes wrong.</para>
    /// </summary>
    /// <param name="action">AddonActionStrings value as action to log</param>
    /// <param name="details">Backtrace strings as single string to log</param>
    /// <param name="metaData">Dictionary of meta data to log</param>
    /// <param name="addon">Helps figure out the addonId for which the telemetry is logged</param>
    [CompilationArgumentCounts(new int[]
    {
      1,
      1,
      1,
      1
    })]
    public static void TelemetryAddonActionV2<T>(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
    {
      // PostAndReply blocks the calling thread until the mailbox answers; if no parameters have
      // been loaded yet the reply is None and nothing is logged.
      OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new UtilitiesV1.TelemetryActionWorker<T>(action, details, metaData, addon), OptionModule.Map<LoadParametersV2, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new UtilitiesV2.AdapterPairSelector(), UtilitiesV2.ParameterStateV2.PostAndReply<FSharpOption<LoadParametersV2>>(new UtilitiesV2.GetAdaptersMessageFactory(), null)));
    }

    /// <summary>
    /// <para>Logs given message if logger is available in UtilitiesV2.ParameterStateV2.</para>
    /// <para>Throws an exception if the something goes wrong.</para>
    /// </summary>
    /// <param name="addon">Helps figure out the addonId that logged the message</param>
    /// <param name="level">Verbose, Warn, Error, Info or DebugInfo</param>
    /// <param name="msg">Message to log</param>
    [CompilationArgumentCounts(new int[]
    {
      1,
      1,
      1
    })]
    public static void LogAddonV2<T>(T addon, Utilities.LogLevel level, string msg)
    {
      // This blocks on the mailbox reply like the telemetry call; a None reply means no logger is
      // set, and the message is dropped without error.
      OptionModule.Iterate<ILoggerAdapterV1>(new UtilitiesV2.LogMessageAction<T>(addon, level, msg), OptionModule.Map<LoadParametersV2, ILoggerAdapterV1>(new UtilitiesV2.LoggerAdapterSelector(), UtilitiesV2.ParameterStateV2.PostAndReply<FSharpOption<LoadParametersV2>>(new UtilitiesV2.GetAdaptersMessageFactory(), null)));
    }

    /// <summary>
    /// <para>This function flattens a given device tree into a list of devices by recurvisely visiting all the devices in a given device tree.</para>
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<DeviceV1, FSharpList<DeviceV1>> FlattenDeviceTreeV2
    {
      get
      {
        return Startup.UtilitiesV2.FlattenDeviceTreeV2;
      }
    }

    /// <summary>
    /// <para>This function flattens a given property tree into a list of properties by recurvisely visiting all the properties in a given device tree.</para>
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<DevicePropertyV1, FSharpList<DevicePropertyV1>> FlattenPropertyTreeV2
    {
      get
      {
        return Startup.UtilitiesV2.FlattenPropertyTreeV2;
      }
    }

    /// <summary>
    /// Returns the first device in a given device tree which has the given non-empty key string and a non-empty associated value.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<string, FSharpFunc<DeviceV1, FSharpOption<string>>> FindDeviceTreePropV2
    {
      get
      {
        return Startup.UtilitiesV2.FindDeviceTreePropV2;
      }
    }

    /// <summary>
    /// Returns the service tag value from the backplane in the Device tree if it is available otherwise falls back to SMBios
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<FSharpOption<DeviceV1>, FSharpOption<string>> GetServiceTagV2
    {
      get
      {
        return Startup.UtilitiesV2.GetServiceTagV2;
      }
    }

    /// <summary>
    /// Builds local Upload/Destination path as torritix/suffix
    /// </summary>
    /// <param name="reaver">IReaver adapter</param>
    /// <param name="suffix">Download folder name under torritix folder</param>
    /// <returns>destDir on success, or error</returns>
    [CompilationArgumentCounts(new int[]
    {
      1,
      1
    })]
    public static FSharpChoice<string, Utilities.ChoiceMessage> BuildLocalDestinationPathV2(IReaverAdapterV2 reaver, string suffix)
    {
      // The path rule is shared with the V1 helper, and only the way the version is taken from
      // the IReaverAdapterV2 differs.
      return Utilities.BuildLocalDestinationPathHelper(new UtilitiesV2.VersionProvider(reaver), suffix);
    }

    /// <summary>
    /// Gives the reaver's version for the destination path, as UtilitiesV1.VersionProvider does
    /// for IReaverAdapterV1.
    /// </summary>
    [Serializable]
    internal sealed class VersionProvider : FSharpFunc<Unit, FSharpOption<Version>>
    {
      public IReaverAdapterV2 reaver;

      [DebuggerNonUserCode]
      internal VersionProvider(IReaverAdapterV2 reaver)
      {
        this.reaver = reaver;
      }

      public override FSharpOption<Version> Invoke(Unit unitVar)
      {
        return this.reaver.GetVersion();
      }
    }

    /// <summary>
    /// Determines if it is OK to download using the given Azure App State data store
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<Unit, Utilities.ChoiceMessage>> DownloadAllowedV2
    {
      get
      {
        return Startup.UtilitiesV2.DownloadAllowedV2;
      }
    }

    /// <summary>
    /// Gets proxy server settings information from the Azure App State Data Store.
    /// </summary>
    /// <string>key</string>
    /// <returns>proxy server settings</returns>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<Utilities.ProxySettings>> GetProxySettingsV2
    {
      get
      {
        return Startup.UtilitiesV2.GetProxySettingsV2;
      }
    }

    /// <summary>
    /// <para>Returns a web proxy based on the settings in the Azure App State Data Store.</para>
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<WebProxy>> CreateWebProxyV2
    {
      get
      {
        return Startup.UtilitiesV2.CreateWebProxyV2;
      }
    }

    /// <summary>
    /// HTTP Request function to determine if ETag changed on a given URL.
    /// </summary>
    /// <param name="url">Get ETag information for this given URL</param>
    /// <returns>ETag information or exception</returns>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<string, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<string, Utilities.ChoiceMessage>>> ETagRequestV2
    {
      get
      {
        return Startup.UtilitiesV2.ETagRequestV2;
      }
    }

    /// <summary>
    /// <para>
    /// This function conditionally downloads content from an resourceful source URL to the given target location.
    /// The functions calls utility function utilConditionalDownloadWithResume to do the job.
    /// </para>
    /// </summary>
    /// <param name="addon">exercise addon actions and logging</param>
    /// <param name="appstate">app state to determine if download is Allowed</param>
    /// <param name="downloaderResources">Contains all the Azure resources required to conduct a resumable download.</param>
    /// <returns>either accomplish the download or return a detailed exception</returns>
    [CompilationArgumentCounts(new int[]
    {
      1,
      1,
      1
    })]
    public static FSharpChoice<Unit, Utilities.ChoiceMessage> ConditionalDownloadWithResumeV2<T>(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources)
    {
      // A new default resume helper is made on every call, so no resume state is held across calls
      // by this method.
      UtilitiesV1.IDownloadResumeHelper downloadResumeHelper = new UtilitiesV1.DefaultDownloadResumeHelper();
      FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> track = new UtilitiesV2.AddonTelemetrySink<T>();
      FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> log = new UtilitiesV2.AddonLogSink<T>();
      // logAndTrack binds the addon, resources and both sinks so that later steps only supply the
      // action, details, metadata and log level.
      FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack = new UtilitiesV2.LogAndTrackClosure<T>(addon, downloaderResources, track, log);
      FSharpChoice<Unit, Utilities.ChoiceMessage> result;
      try
      {
        // Runner failures come back as Choice2Of2; only exceptions that escape the runner reach
        // the catch below.
        result = Utilities.RunEither<Unit, Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV1.ConditionalResumeDownload<T>(addon, downloadResumeHelper, appstate, downloaderResources, log, logAndTrack));
      }
      catch (Exception ex)
      {
        // RuntimeWrappedException carries a thrown object that does not derive from Exception;
        // unwrapping it gives the real payload so the error message below holds the thrown value
        // rather than the wrapper.
        object wrapped = ex is RuntimeWrappedException ? ((RuntimeWrappedException)ex).WrappedException : ex;
        Exception error = (Exception)wrapped;
        // The cast cannot fail when ex is not a RuntimeWrappedException; for a wrapped value that
        // is not an Exception it would throw InvalidCastException from inside this catch block.
        result = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(error, "failure_download_resume_helper")));
      }
      return result;
    }

    /// <summary>
    /// <para>
    /// This function conditionally downloads content from an resourceful source URL to the given target location.
    /// The functions calls utility function utilConditionalDownloadWithResume to do the job.
    /// </para>
    /// </summary>
    /// <param name="addon">exercise addon actions and logging</param>
    /// <param name="appstate">app state to determine if download is Allowed</param>
    /// <param name="downloaderResources">Contains all the Azure resources required to conduct a resumable download.</param>
    /// <returns>either accomplish the download or return a detailed exception</returns>
    [CompilationArgumentCounts(new int[]
    {
      1,
      1,
      1
    })]
    public static FSharpChoice<Unit, Utilities.ChoiceMessage> DownloadWithResumeV2<T>(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources)
    {
      FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> track = new UtilitiesV2.AddonTelemetrySink<T>();
      FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> log = new UtilitiesV2.AddonLogSink<T>();
      FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack = new UtilitiesV2.LogAndTrackClosure<T>(addon, downloaderResources, track, log);
      // The four step functions are built up front from the same resources and tracker, then
      // handed to the runner, which decides their order of use.
      FSharpTypeFunc writeHelper = new UtilitiesV2.ResponseHandlerFactory(downloaderResources, logAndTrack);
      FSharpTypeFunc tryDeleteBaseDir = new UtilitiesV2.ResumeFolderCleanerFactory(downloaderResources, logAndTrack);
      FSharpTypeFunc verifyFile = new UtilitiesV2.ResumeSizeValidatorFactory(downloaderResources, logAndTrack);
      FSharpTypeFunc requestHeader = new UtilitiesV2.EtagHeadRequestFactory(appstate, downloaderResources, logAndTrack);
      FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> result;
      try
      {
        result = Utilities.RunEither<Unit, Utilities.ChoiceOverload<Unit>>(Utilities.either, new UtilitiesV2.DownloadWithResumeRunner<T>(addon, appstate, downloaderResources, log, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestHeader));
      }
      catch (Exception ex)
      {
        // The RuntimeWrappedException is unwrapped here for the same reason as in
        // ConditionalDownloadWithResumeV2, so the early failure records the thrown value rather
        // than the wrapper.
        object wrapped = ex is RuntimeWrappedException ? ((RuntimeWrappedException)ex).WrappedException : ex;
        Exception error = (Exception)wrapped;
        // A thrown exception is reported as an EarlyFailure so that the match below turns it into
        // Choice2Of2 exactly like a failure returned by the runner.
        result = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(error, "failure_download_resume_helper"))));
      }
      FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.Choice2Of2 failure;
      // Only an EarlyFailure inside Choice2Of2 is passed back to the caller as an error; every
      // other outcome, including other ChoiceOverload cases, is reported as success.
      if ((failure = (result as FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.Choice2Of2)) != null)
      {
        Utilities.ChoiceOverload<Unit> overload = failure.Item;
        if (overload is Utilities.ChoiceOverload<Unit>.EarlyFailure)
        {
          Utilities.ChoiceOverload<Unit>.EarlyFailure earlyFailure = (Utilities.ChoiceOverload<Unit>.EarlyFailure)overload;
          return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(earlyFailure.item);
        }
      }
      // Reached on Choice1Of2 and on any Choice2Of2 that is not EarlyFailure, so callers see a
      // plain unit success in both cases.
      return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
    }

    /// <summary>
    /// <para>
    /// This function conditionally downloads manifest content from manifestUrl to the given destination location.
    /// The functions calls utility function utilConditionalDownload to do the job.
    /// </para>
    /// </summary>
    /// <param name="trackAction">Whether to invoke addon track or not</param>
    /// <param name="addon">exercise addon actions and logging</param>
    /// <param name="appstate">app state to determine if download is Allowed</param>
    /// <param name="manifestUrl">URL manifest content</param>
    /// <returns>either byte content of the file downloaded or a detailed exception</returns>
    [CompilationArgumentCounts(new int[]
    {
      1,
      1,
      1,
      1,
      1
    })]
    public static FSharpChoice<byte[], Utilities.ChoiceMessage> DownloadManifestFileV2<T>(bool trackAction, T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl)
    {
      FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> track = new UtilitiesV2.AddonTelemetrySink<T>();
      FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> log = new UtilitiesV2.AddonLogSink<T>();
      // Unlike the resume downloads, this call has no catch, so an exception thrown by the runner
      // reaches the caller. The chain is the V1 one (allowed check, URL parse, start, download,
      // complete); DownloadAllowedV2 is DownloadAllowedV1.
      return Utilities.RunEither<byte[], Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV1.DownloadGuardHandler<T>(trackAction, addon, downloader, appstate, manifestUrl, track, log));
    }

    /// <summary>
    ///  <para>Downloads the CSV containing the system agents specific to the service tag and updates the state data store with the information</para>
    /// </summary>
    /// <param name="addon">Provides the id in the logging context</param>
    /// <param name="downloader">Performs the downloads It has 3 methods and the type is destructured as   {Download, TryDownloadWithRetryTimeOut, ETagRequest}</param>
    /// <param name="appstate">App State persistence store</param>
    /// <param name="csvUrl">Url pointing to the CSV file that has the details for the system agents</param>
    /// <param name="serviceTag"> Service tag that can be used for matching to determine the specific system agent to download </param>
    /// <param name="etagKey">Key to store the etag in app State</param>
    /// <param name="targetedKey">Key to update for the deviceSpecificSystemAgent In app State</param>
    [CompilationArgumentCounts(new int[]
    {
      1,
      1,
      1,
      1,
      1,
      1,
      1,
      1
    })]
    public static FSharpChoice<Unit, Utilities.ChoiceMessage> ServiceTagInCSVV2<T>(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string csvUrl, string serviceTag, string etagKey, string targetedKey, bool trackAction)
    {
      // trackAction is captured when the manifest downloader is built, so the CSV fetch goes
      // through the manifest download path with the same tracking choice.
      FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], Utilities.ChoiceMessage>>>>> manifestDownloader = new UtilitiesV2.ManifestDownloader<T>(trackAction);
      FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> log = new UtilitiesV2.AddonLogSink<T>();
      // This has no catch either; exceptions from the download, the CSV matching or the app state
      // update propagate to the caller. The check is the V1 one; ETagRequestV2 is ETagRequestV1.
      return Utilities.RunEither<Unit, Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV1.CsvDownloadContext<T>(addon, downloader, appstate, csvUrl, serviceTag, etagKey, targetedKey, manifestDownloader, log));
    }

    /// <summary>
    /// The CSV downloader of ServiceTagInCSVV2: DownloadManifestFileV2 with trackAction fixed, so
    /// the list is fetched, tracked and logged like a manifest.
    /// </summary>
    [Serializable]
    internal sealed class ManifestDownloader<T> : OptimizedClosures.FSharpFunc<T, IDownloaderV1, IAppStateDataStoreAdapterV1, string, FSharpChoice<byte[], Utilities.ChoiceMessage>>
    {
      public bool trackAction;

      [DebuggerNonUserCode]
      internal ManifestDownloader(bool trackAction)
      {
        this.trackAction = trackAction;
      }

      public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl)
      {
        return UtilitiesV2.DownloadManifestFileV2<T>(trackAction, addon, downloader, appstate, manifestUrl);
      }
    }

    /// <summary>
    /// <para>This function retrieves the specific language translation for a given notification based on the language firtly via the <code>Reaver</code> interface followed by calling the <code>GetOverrideTranslation</code> function.</para>
    /// </summary>
    /// <param name="addon">Used to invoke actions and logging on the addon.</param>
    /// <param name="name">NotificationName for which we need the translation string.</param>
    /// <param name="language">Language for which we need to get the translation.</param>
    /// <param name="defaultLanguage">Language to use if the language specific translation is not obtained.</param>
    /// <param name="notificationAssembly">Assembly which contains the XNotification embedded resource.</param>
    /// <returns>return either an exception together with a backtrace or the specific language translation of the given notification.</returns>
    [CompilationArgumentCounts(new int[]
    {
      1,
      1,
      1,
      1,
      1
    })]
    public static FSharpChoice<string, Utilities.ChoiceMessage> GetDefaultTranslationV2<T>(T addon, string name, string language, string defaultLanguage, Assembly notificationAssembly)
    {
      // The result is Choice1Of2 with the translation, or Choice2Of2 with the error message built
      // by the runner.
      return Utilities.RunEither<string, Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV2.TranslationRunner<T>(addon, name, language, defaultLanguage, notificationAssembly));
    }

    /// <summary>
    /// UtilitiesV1.DefaultTranslationWorkflow with the fallback lines logged through the logger
    /// loaded in ParameterStateV2.
    /// </summary>
    [Serializable]
    internal sealed class TranslationRunner<T> : FSharpFunc<Unit, FSharpChoice<string, Utilities.ChoiceMessage>>
    {
      public T addon;
      public string name;
      public string language;
      public string defaultLanguage;
      public Assembly notificationAssembly;

      [DebuggerNonUserCode]
      internal TranslationRunner(T addon, string name, string language, string defaultLanguage, Assembly notificationAssembly)
      {
        this.addon = addon;
        this.name = name;
        this.language = language;
        this.defaultLanguage = defaultLanguage;
        this.notificationAssembly = notificationAssembly;
      }

      public override FSharpChoice<string, Utilities.ChoiceMessage> Invoke(Unit unitVar)
      {
        FSharpChoice<string, Utilities.ChoiceMessage> translation = Utilities.GetTranslation(name, language, notificationAssembly);
        // Only a missing string (DoNotTrigger) falls back to defaultLanguage.
        if (translation.IsChoice2Of2 && ((FSharpChoice<string, Utilities.ChoiceMessage>.Choice2Of2)translation).Item.IsDoNotTrigger)
        {
          UtilitiesV1.LogDefaultLanguageFallback<T>(new UtilitiesV2.AddonLogSink<T>(), addon, name, language, defaultLanguage);
          return Utilities.GetTranslation(name, defaultLanguage, notificationAssembly);
        }
        return translation;
      }
    }

    /// <summary>
    /// <para>This function retrieves the specific language translation for a given notification based on the language firtly via the <code>Reaver</code> interface followed by calling the <code>GetOverrideTranslation</code> function.</para>
    /// </summary>
    /// <param name="addon">Used to invoke actions and logging on the addon.</param>
    /// <param name="name">NotificationName for which we need the translation string.</param>
    /// <param name="language">Language for which we need to get the translation.</param>
    /// <param name="defaultLanguage">Language to use if the language specific translation is not obtained.</param>
    /// <param name="jsonTranslations">JSON documents which contain the translations.</param>
    /// <returns>return either an exception together with a backtrace or the specific language translation of the given notification.</returns>
    [CompilationArgumentCounts(new int[]
    {
      1,
      1,
      1,
      1,
      1
    })]
    public static FSharpChoice<string, Utilities.ChoiceMessage> GetDefaultTranslationFromJson<T>(T addon, string name, string language, string defaultLanguage, IJsonDocument[] jsonTranslations)
    {
      FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> log = new UtilitiesV2.AddonLogSink<T>();
      // Same contract as GetDefaultTranslationV2, but the translations come from the given JSON
      // documents instead of an embedded assembly resource.
      return Utilities.RunEither<string, Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV1.DefaultTranslationFromJsonWorkflow<T>(addon, name, language, defaultLanguage, jsonTranslations, log));
    }
  }
}
