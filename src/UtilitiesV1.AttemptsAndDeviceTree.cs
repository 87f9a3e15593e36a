/*
 * Holds the F# closure objects behind UtilitiesV1. They cover curried string formatting, logging
 * and telemetry for addon actions, a three-step attempt counter kept in app state, and recursive
 * walks over device and device-property trees. Telemetry and logging run only when
 * ParameterStateV1 answers a GetAdapters message with load parameters. The attempt counter feeds
 * its result through the FSharpx EitherBuilder, so a MaxAttemptsReached message skips the tracking
 * step. The tree walkers call back into FlattenDeviceTreeV1, FlattenPropertyTreeV1 and
 * FindDeviceTreePropV1, which recurse through children.
 */
namespace Addon.Common
{
  using System;
  using System.Collections.Concurrent;
  using System.Diagnostics;
  using System.Diagnostics.CodeAnalysis;
  using Microsoft.FSharp.Collections;
  using Microsoft.FSharp.Control;
  using Microsoft.FSharp.Core;
  using Microsoft.FSharp.Reflection;
  using AddOn.Interfaces.V1;
  using EitherBuilder = FSharpx.Choice.EitherBuilder;

  public static partial class UtilitiesV1
  {
    internal sealed partial class CurriedStringFunc2 : FSharpFunc<string, FSharpFunc<string, string>>
    {
      /// <summary>
      /// Applies the first string to InnerCurry and wraps the remaining one-argument function, so
      /// the second argument is forwarded through StringChainForwarder.
      /// </summary>
      public override FSharpFunc<string, string> Invoke(string arg)
      {
        FSharpFunc<string, string> applied = this.InnerCurry.Invoke(arg);
        return new StringChainForwarder(applied);
      }
    }

    /// <summary>
    /// Wraps a one-argument string function and passes each call straight to InnerFunction,
    /// returning its result unchanged.
    /// </summary>
    [Serializable]
    internal sealed class StringFuncAdapter : FSharpFunc<string, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> InnerFunction;
      [DebuggerNonUserCode]
      internal StringFuncAdapter(FSharpFunc<string, string> InnerFunction)
      {
        this.InnerFunction = InnerFunction;
      }

      public override string Invoke(string arg)
      {
        return this.InnerFunction.Invoke(arg);
      }
    }

    /// <summary>
    /// Wraps a two-argument curried string function so that each partial application returns a
    /// StringFuncAdapter around the remaining function.
    /// </summary>
    [Serializable]
    internal sealed class CurriedStringFuncAdapter : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> InnerFunction;
      [DebuggerNonUserCode]
      internal CurriedStringFuncAdapter(FSharpFunc<string, FSharpFunc<string, string>> InnerFunction)
      {
        this.InnerFunction = InnerFunction;
      }

      /// <summary>
      /// Applying the first argument yields the inner function's partial result, which is wrapped
      /// again, so the chain of wrappers mirrors the chain of arguments.
      /// </summary>
      public override FSharpFunc<string, string> Invoke(string arg)
      {
        FSharpFunc<string, string> applied = this.InnerFunction.Invoke(arg);
        return new StringFuncAdapter(applied);
      }
    }

    /// <summary>
    /// Wraps a three-argument curried formatter, such as the one built from "%s: %s - %s", so that
    /// InvokeFast can apply it one string at a time.
    /// </summary>
    [Serializable]
    internal sealed class CurriedStringFuncThreeArg : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> InnerFunction;
      [DebuggerNonUserCode]
      internal CurriedStringFuncThreeArg(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> InnerFunction)
      {
        this.InnerFunction = InnerFunction;
      }

      /// <summary>
      /// After the first argument two strings remain, so the partial result goes into a
      /// CurriedStringFuncAdapter, which in turn yields a StringFuncAdapter.
      /// </summary>
      public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string arg)
      {
        FSharpFunc<string, FSharpFunc<string, string>> applied = this.InnerFunction.Invoke(arg);
        return new CurriedStringFuncAdapter(applied);
      }
    }

    /// <summary>
    /// Forwards each call on one string to InnerFunction and returns its result unchanged.
    /// </summary>
    [Serializable]
    internal sealed class StringFuncForwarder2 : FSharpFunc<string, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> InnerFunction;
      [DebuggerNonUserCode]
      internal StringFuncForwarder2(FSharpFunc<string, string> InnerFunction)
      {
        this.InnerFunction = InnerFunction;
      }

      public override string Invoke(string arg)
      {
        return this.InnerFunction.Invoke(arg);
      }
    }

    /// <summary>
    /// Wraps a two-argument curried formatter. Applying the first string returns a
    /// StringFuncForwarder2 around the partial result.
    /// </summary>
    [Serializable]
    internal sealed class CurriedStringFuncForwarder : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> InnerFunction;
      [DebuggerNonUserCode]
      internal CurriedStringFuncForwarder(FSharpFunc<string, FSharpFunc<string, string>> InnerFunction)
      {
        this.InnerFunction = InnerFunction;
      }

      public override FSharpFunc<string, string> Invoke(string arg)
      {
        FSharpFunc<string, string> applied = this.InnerFunction.Invoke(arg);
        return new StringFuncForwarder2(applied);
      }
    }

    /// <summary>
    /// Captures one addon action, its optional details and metadata, and the addon, and reports
    /// them once it is given a telemetry adapter and a logger.
    /// </summary>
    [Serializable]
    internal sealed class AddonActionNotifier<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Utilities.AddonActionStrings action;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<string> details;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> metaData;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public T addon;
      [DebuggerNonUserCode]
      internal AddonActionNotifier(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
      {
        this.action = action;
        this.details = details;
        this.metaData = metaData;
        this.addon = addon;
      }

      /// <summary>
      /// Receives the telemetry and logger pair from the loaded parameters, logs the action at
      /// Info level and sends it to telemetry.
      /// </summary>
      public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> tupledArg)
      {
        ITelemetryAdapterV1 telemetry = tupledArg.Item1;
        ILoggerAdapterV1 logger = tupledArg.Item2;
        // The addon is read through dynamic binding, so T must expose an Id convertible to string
        // and a Version convertible to int at run time, or the call fails at run time.
        dynamic source = this.addon;
        string id = (string)source.Id;
        int version = (int)source.Version;
        // OptionModule.Map keeps None as None, so metaText is Some only when metaData is Some, and
        // that choice selects the format below.
        FSharpOption<string> metaText = OptionModule.Map<FSharpMap<string, string>, string>(new MetadataJoiner2(), this.metaData);
        // With metadata the log reads "<action>: <details> - k1: v1;k2: v2", without it
        // "<action>: <details>".
        if (metaText != null)
        {
          // Both formats read details.Value, so this notifier expects details to be Some.
          // TrackedAttemptCheck, for example, always passes Some.
          FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>, Unit, string, string, Tuple<string, string, string>>("%s: %s - %s"));
          logger.Info(id, version, FSharpFunc<string, string>.InvokeFast<string, string>(new CurriedStringFuncThreeArg(format), this.action.ToString(), this.details.Value, metaText.Value));
        }
        else
        {
          FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
          logger.Info(id, version, FSharpFunc<string, string>.InvokeFast<string>(new CurriedStringFuncForwarder(format), this.action.ToString(), this.details.Value));
        }
        // Telemetry gets the raw details option and the metadata map, not the formatted log text,
        // and is sent after the log line in both branches.
        telemetry.TrackAddonAction(id, version, this.action.ToString(), this.details, this.metaData);
        // Null is the value of F# unit here, so the closure returns nothing meaningful.
        return null;
      }
    }

    /// <summary>
    /// Projects load parameters down to the telemetry adapter and logger pair that
    /// AddonActionNotifier consumes.
    /// </summary>
    [Serializable]
    internal sealed class LoadParamsToAdapters : FSharpFunc<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
    {
      [DebuggerNonUserCode]
      internal LoadParamsToAdapters()
      {
      }

      public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV1 p)
      {
        return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
      }
    }

    /// <summary>
    /// Builds a GetAdapters message around the reply channel that the parameter state uses to send
    /// back its optional load parameters.
    /// </summary>
    [Serializable]
    internal sealed class GetAdaptersMessageFactory : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>
    {
      [DebuggerNonUserCode]
      internal GetAdaptersMessageFactory()
      {
      }

      public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
      {
        return LoadParameterMsgs.NewGetAdapters(rc);
      }
    }

    /// <summary>
    /// Takes its four arguments in one call and reports the addon action through whichever adapters
    /// ParameterStateV1 currently holds.
    /// </summary>
    [Serializable]
    internal sealed class MaxAttemptsTelemetryFunction<T> : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, T, Unit>
    {
      [DebuggerNonUserCode]
      internal MaxAttemptsTelemetryFunction()
      {
      }

      public override Unit Invoke(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
      {
        // Reads right to left: post GetAdapters and wait for the reply, with null meaning no value
        // for the optional argument. Then map Some parameters to the adapter pair and run the
        // notifier only when that pair exists. If the reply is None, nothing is logged or tracked.
        OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new AddonActionNotifier<T>(action, details, metaData, addon), OptionModule.Map<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new LoadParamsToAdapters(), ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new GetAdaptersMessageFactory(), null)));
        return null;
      }
    }

    /// <summary>
    /// Forwards one string to InnerFunction. It is the last link of the "%s_%s" key formatter.
    /// </summary>
    [Serializable]
    internal sealed class StringFuncPassThrough : FSharpFunc<string, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> InnerFunction;
      [DebuggerNonUserCode]
      internal StringFuncPassThrough(FSharpFunc<string, string> InnerFunction)
      {
        this.InnerFunction = InnerFunction;
      }

      public override string Invoke(string arg)
      {
        return this.InnerFunction.Invoke(arg);
      }
    }

    /// <summary>
    /// Wraps the curried "%s_%s" formatter. Applying the first string returns a
    /// StringFuncPassThrough for the second.
    /// </summary>
    [Serializable]
    internal sealed class CurriedKeyFormatter : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> InnerFunction;
      [DebuggerNonUserCode]
      internal CurriedKeyFormatter(FSharpFunc<string, FSharpFunc<string, string>> InnerFunction)
      {
        this.InnerFunction = InnerFunction;
      }

      public override FSharpFunc<string, string> Invoke(string arg)
      {
        FSharpFunc<string, string> applied = this.InnerFunction.Invoke(arg);
        return new StringFuncPassThrough(applied);
      }
    }

    /// <summary>
    /// Runs after a successful attempt count and optionally records the attempt through the
    /// telemetry function. It always ends in the success branch.
    /// </summary>
    [Serializable]
    internal sealed class TrackedAttemptCheck<T> : FSharpFunc<string, FSharpChoice<Unit, Utilities.ChoiceMessage>>
    {
      public T addon;
      public bool trackAction;
      public string maxAttemptKey;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
      [DebuggerNonUserCode]
      internal TrackedAttemptCheck(T addon, bool trackAction, string maxAttemptKey, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction)
      {
        this.addon = addon;
        this.trackAction = trackAction;
        this.maxAttemptKey = maxAttemptKey;
        this.telemetryFunction = telemetryFunction;
      }

      public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(string attemptCount)
      {
        EitherBuilder eitherBuilder = Utilities.either;
        Unit result;
        // With trackAction false, no telemetry is sent and the step still succeeds with unit.
        if (this.trackAction)
        {
          FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s_%s"));
          // Reports SetAppstateValue with details "<key>_<count>" and no metadata. For example,
          // key "retry" with count "2" gives details "retry_2".
          result = FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(this.telemetryFunction, Utilities.AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some(FSharpFunc<string, string>.InvokeFast<string>(new CurriedKeyFormatter(format), this.maxAttemptKey, attemptCount)), null, this.addon);
        }
        else
        {
          result = null;
        }
        // Return wraps unit as Choice1Of2, so tracking never turns the outcome into a failure.
        return eitherBuilder.Return<Unit, Utilities.ChoiceMessage>(result);
      }
    }

    /// <summary>
    /// Counts attempts under maxAttemptKey in app state and allows up to three before it returns a
    /// MaxAttemptsReached message.
    /// </summary>
    [Serializable]
    internal sealed class MaxAttemptCounter<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
    {
      public T addon;
      public bool trackAction;
      public IAppStateDataStoreAdapterV1 appstate;
      public string maxAttemptKey;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
      [DebuggerNonUserCode]
      internal MaxAttemptCounter(T addon, bool trackAction, IAppStateDataStoreAdapterV1 appstate, string maxAttemptKey, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction)
      {
        this.addon = addon;
        this.trackAction = trackAction;
        this.appstate = appstate;
        this.maxAttemptKey = maxAttemptKey;
        this.telemetryFunction = telemetryFunction;
      }

      public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar)
      {
        EitherBuilder eitherBuilder = Utilities.either;
        // The stored value is the previous attempt number as text. A missing entry means no
        // attempt has been recorded yet.
        FSharpOption<string> storedAttempt = this.appstate.RequestEntry(this.maxAttemptKey);
        FSharpChoice<string, Utilities.ChoiceMessage> attempt;
        if (storedAttempt != null)
        {
          // Each recognised value is advanced by one and written back before the new count is
          // returned. Starting from an empty store, successive calls yield "1", "2" and "3".
          if (string.Equals(storedAttempt.Value, "1"))
          {
            this.appstate.AddEntry(this.maxAttemptKey, "2");
            attempt = FSharpChoice<string, Utilities.ChoiceMessage>.NewChoice1Of2("2");
          }
          else
          {
            if (string.Equals(storedAttempt.Value, "2"))
            {
              this.appstate.AddEntry(this.maxAttemptKey, "3");
              attempt = FSharpChoice<string, Utilities.ChoiceMessage>.NewChoice1Of2("3");
            }
            else
            {
              // Any stored value other than "1" or "2", such as "3" after the third call, fails
              // with MaxAttemptsReached and no details. The entry is left unchanged, so every
              // later call fails the same way.
              attempt = FSharpChoice<string, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.MaxAttemptsReached, null, null)));
            }
          }
        }
        else
        {
          // This is the first attempt: the entry is created as "1" and the call succeeds.
          this.appstate.AddEntry(this.maxAttemptKey, "1");
          attempt = FSharpChoice<string, Utilities.ChoiceMessage>.NewChoice1Of2("1");
        }
        // Bind runs TrackedAttemptCheck only on Choice1Of2, passing it the new count. A
        // MaxAttemptsReached result passes through untouched, so no tracking happens on failure.
        return eitherBuilder.Bind<string, Utilities.ChoiceMessage, Unit>(attempt, new TrackedAttemptCheck<T>(this.addon, this.trackAction, this.maxAttemptKey, this.telemetryFunction));
      }
    }

    /// <summary>
    /// Maps each child device to its flattened subtree so that a collect over the children can
    /// concatenate the results.
    /// </summary>
    [Serializable]
    internal sealed class DeviceToListFunc : FSharpFunc<IReaverAdapter.V1.DeviceV1, FSharpList<IReaverAdapter.V1.DeviceV1>>
    {
      [DebuggerNonUserCode]
      internal DeviceToListFunc()
      {
      }

      /// <summary>
      /// Flattens one child with its whole subtree, so the collect over the children keeps the
      /// pre-order of FlattenDeviceTreeV1.
      /// </summary>
      public override FSharpList<IReaverAdapter.V1.DeviceV1> Invoke(IReaverAdapter.V1.DeviceV1 device)
      {
        return UtilitiesV1.FlattenDeviceTreeV1(device);
      }
    }

    /// <summary>
    /// Maps each child property to its flattened subtree by recursing through
    /// FlattenPropertyTreeV1.
    /// </summary>
    [Serializable]
    internal sealed class DevicePropertyToListFunc : FSharpFunc<IReaverAdapter.V1.DevicePropertyV1, FSharpList<IReaverAdapter.V1.DevicePropertyV1>>
    {
      [DebuggerNonUserCode]
      internal DevicePropertyToListFunc()
      {
      }

      public override FSharpList<IReaverAdapter.V1.DevicePropertyV1> Invoke(IReaverAdapter.V1.DevicePropertyV1 property)
      {
        return UtilitiesV1.FlattenPropertyTreeV1(property);
      }
    }

    /// <summary>
    /// Writes a message that holds the current system info hash at Info level.
    /// </summary>
    [Serializable]
    internal sealed class LogCurrentSysInfoHash<T> : FSharpFunc<ILoggerAdapterV1, Unit>
    {
      public T addon;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string msg;
      [DebuggerNonUserCode]
      internal LogCurrentSysInfoHash(T addon, string msg)
      {
        this.addon = addon;
        this.msg = msg;
      }

      /// <summary>
      /// The addon's Id and Version are resolved dynamically, so an addon without them fails here
      /// at run time. The message is logged as given.
      /// </summary>
      public override Unit Invoke(ILoggerAdapterV1 logger)
      {
        dynamic source = this.addon;
        string id = (string)source.Id;
        int version = (int)source.Version;
        logger.Info(id, version, this.msg);
        return null;
      }
    }

    /// <summary>
    /// Selects only the logger from the load parameters, for callers that need no telemetry.
    /// </summary>
    [Serializable]
    internal sealed class LoggerFromParamsFunc : FSharpFunc<LoadParametersV1, ILoggerAdapterV1>
    {
      [DebuggerNonUserCode]
      internal LoggerFromParamsFunc()
      {
      }

      public override ILoggerAdapterV1 Invoke(LoadParametersV1 p)
      {
        return p.loggerAdapter;
      }
    }

    /// <summary>
    /// Builds a GetAdapters request from a reply channel, in the same way as
    /// GetAdaptersMessageFactory.
    /// </summary>
    [Serializable]
    internal sealed class GetAdaptersReplyFunc : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>
    {
      [DebuggerNonUserCode]
      internal GetAdaptersReplyFunc()
      {
      }

      public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
      {
        return LoadParameterMsgs.NewGetAdapters(rc);
      }
    }

    /// <summary>
    /// Writes a message that holds the cached system info hash at Info level.
    /// </summary>
    [Serializable]
    internal sealed class LogCachedSysInfoHash<T> : FSharpFunc<ILoggerAdapterV1, Unit>
    {
      public T addon;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string msg;
      [DebuggerNonUserCode]
      internal LogCachedSysInfoHash(T addon, string msg)
      {
        this.addon = addon;
        this.msg = msg;
      }

      /// <summary>
      /// Same steps as LogCurrentSysInfoHash.Invoke: Id and Version come from dynamic binding, then
      /// msg is logged unchanged at Info level.
      /// </summary>
      public override Unit Invoke(ILoggerAdapterV1 logger)
      {
        dynamic source = this.addon;
        string id = (string)source.Id;
        int version = (int)source.Version;
        logger.Info(id, version, this.msg);
        return null;
      }
    }

    /// <summary>
    /// Returns the loggerAdapter field of the given load parameters.
    /// </summary>
    [Serializable]
    internal sealed class LoggerFromParamsSelector : FSharpFunc<LoadParametersV1, ILoggerAdapterV1>
    {
      [DebuggerNonUserCode]
      internal LoggerFromParamsSelector()
      {
      }

      public override ILoggerAdapterV1 Invoke(LoadParametersV1 p)
      {
        return p.loggerAdapter;
      }
    }

    /// <summary>
    /// Wraps the reply channel in a GetAdapters message for the parameter state.
    /// </summary>
    [Serializable]
    internal sealed class GetAdaptersReplyHandler : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>
    {
      [DebuggerNonUserCode]
      internal GetAdaptersReplyHandler()
      {
      }

      public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
      {
        return LoadParameterMsgs.NewGetAdapters(rc);
      }
    }

    /// <summary>
    /// Tests whether a device property has the stored key.
    /// </summary>
    [Serializable]
    internal sealed class DevicePropertyKeyMatcher : FSharpFunc<IReaverAdapter.V1.DevicePropertyV1, bool>
    {
      public string key;
      [DebuggerNonUserCode]
      internal DevicePropertyKeyMatcher(string key)
      {
        this.key = key;
      }

      public override bool Invoke(IReaverAdapter.V1.DevicePropertyV1 prop)
      {
        // Both sides are trimmed and lower-cased with the invariant culture, so " Service Tag "
        // matches "service tag". Characters inside the key must still match exactly.
        return string.Equals(prop.key.Trim().ToLowerInvariant(), this.key.Trim().ToLowerInvariant());
      }
    }

    /// <summary>
    /// Flattens a property together with its whole subtree through FlattenPropertyTreeV1.
    /// </summary>
    [Serializable]
    internal sealed class DevicePropertyFlattener : FSharpFunc<IReaverAdapter.V1.DevicePropertyV1, FSharpList<IReaverAdapter.V1.DevicePropertyV1>>
    {
      [DebuggerNonUserCode]
      internal DevicePropertyFlattener()
      {
      }

      public override FSharpList<IReaverAdapter.V1.DevicePropertyV1> Invoke(IReaverAdapter.V1.DevicePropertyV1 property)
      {
        return UtilitiesV1.FlattenPropertyTreeV1(property);
      }
    }

    /// <summary>
    /// A fold step over a device's children that carries the first value found for the key.
    /// </summary>
    [Serializable]
    internal sealed class DeviceTreePropFinder : OptimizedClosures.FSharpFunc<FSharpOption<string>, IReaverAdapter.V1.DeviceV1, FSharpOption<string>>
    {
      public string key;
      [DebuggerNonUserCode]
      internal DeviceTreePropFinder(string key)
      {
        this.key = key;
      }

      public override FSharpOption<string> Invoke(FSharpOption<string> prevState, IReaverAdapter.V1.DeviceV1 nextChild)
      {
        // Searches the next child's subtree only while nothing has been found. After the first
        // Some, the remaining children are not searched, so the earliest child in fold order wins.
        if (prevState == null)
        {
          return UtilitiesV1.FindDeviceTreePropV1(this.key, nextChild);
        }
        // The found value is carried forward as a new Some with the same string.
        return FSharpOption<string>.Some(prevState.Value);
      }
    }

    /// <summary>
    /// Maps a device to the value of its service-tag property, searched through its subtree.
    /// </summary>
    [Serializable]
    internal sealed class DeviceToPropFunc : FSharpFunc<IReaverAdapter.V1.DeviceV1, FSharpOption<string>>
    {
      [DebuggerNonUserCode]
      internal DeviceToPropFunc()
      {
      }

      /// <summary>
      /// Looks the service tag up in the tree under the given root device.
      /// </summary>
      public override FSharpOption<string> Invoke(IReaverAdapter.V1.DeviceV1 device)
      {
        return UtilitiesV1.FindDeviceTreePropV1(UtilitiesV1.ServiceTagPropertyKey, device);
      }
    }
  }
}
