/*
 * Small F# function objects that report an add-on's activity through logger and telemetry
 * adapters. Some take a LoadParametersV1 and return the adapters it carries, and others wrap a
 * reply channel in a GetAdapters message so those parameters can be requested first and then used.
 * The logging callbacks read Id and Version from the add-on at runtime and pass a fixed message to
 * ILoggerAdapterV1.Info. ActionLogInvoker turns an action, an executable path and optional
 * metadata into one log line, then reports the same action to telemetry. The remaining types apply
 * printf-style "%s: %s" formats one string at a time, each step returning a wrapper that takes the
 * next string.
 */
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Addon.Common
{
  public static partial class UtilitiesV1
  {
    internal sealed partial class LoadParametersToAdapterPair : FSharpFunc<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
    {
      /// <summary>
      /// Returns the telemetry and logger adapters as one pair. The pair's type is exactly the
      /// input of ActionLogInvoker.Invoke, so the two can be chained.
      /// </summary>
      public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV1 p)
      {
        return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
      }
    }

    /// <summary>
    /// Builds a GetAdapters message around a given reply channel, the function shape that F#'s
    /// mailbox PostAndReply calls expect. The reply is an option, so the answer can be None when no
    /// load parameters exist.
    /// </summary>
    [Serializable]
    internal sealed class AdaptersReplyChannelFunc : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>
    {
      [DebuggerNonUserCode]
      internal AdaptersReplyChannelFunc()
      {
      }

      public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
      {
        return LoadParameterMsgs.NewGetAdapters(rc);
      }
    }

    /// <summary>
    /// Logging callback that holds an add-on and a message and writes them once a logger adapter is
    /// supplied.
    /// </summary>
    [Serializable]
    internal sealed class LogMessageCallback<T> : FSharpFunc<ILoggerAdapterV1, Unit>
    {
      /// <summary>
      /// Read only through dynamic binding in Invoke. T therefore needs an Id member convertible to
      /// string and a Version member convertible to int, and nothing checks this when the object is
      /// built.
      /// </summary>
      public T addon;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string msg;

      [DebuggerNonUserCode]
      internal LogMessageCallback(T addon, string msg)
      {
        this.addon = addon;
        this.msg = msg;
      }

      public override Unit Invoke(ILoggerAdapterV1 logger)
      {
        // Member lookup happens at runtime. A T without Id or Version, or with values that cannot
        // convert, throws here when Invoke runs rather than when the code is compiled.
        dynamic source = this.addon;
        string id = (string)source.Id;
        int version = (int)source.Version;
        logger.Info(id, version, this.msg);
        // Null is how F# represents the unit value, so this marks completion and not failure.
        return null;
      }
    }

    /// <summary>
    /// Extracts only the logger adapter, for paths that write a log line without sending telemetry.
    /// </summary>
    [Serializable]
    internal sealed class LoadParametersToLogger : FSharpFunc<LoadParametersV1, ILoggerAdapterV1>
    {
      [DebuggerNonUserCode]
      internal LoadParametersToLogger()
      {
      }

      public override ILoggerAdapterV1 Invoke(LoadParametersV1 p)
      {
        return p.loggerAdapter;
      }
    }

    /// <summary>
    /// Produces the same GetAdapters message as AdaptersReplyChannelFunc from a reply channel.
    /// </summary>
    [Serializable]
    internal sealed class AdaptersReplyChannelHandler : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>
    {
      [DebuggerNonUserCode]
      internal AdaptersReplyChannelHandler()
      {
      }

      public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
      {
        return LoadParameterMsgs.NewGetAdapters(rc);
      }
    }

    /// <summary>
    /// Last step of a two-string format. It forwards the second string to the function that the
    /// first application left behind.
    /// </summary>
    [Serializable]
    internal sealed class StringPassThrough2 : FSharpFunc<string, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> wrappedFunc;

      [DebuggerNonUserCode]
      internal StringPassThrough2(FSharpFunc<string, string> wrappedFunc)
      {
        this.wrappedFunc = wrappedFunc;
      }

      public override string Invoke(string value)
      {
        return this.wrappedFunc.Invoke(value);
      }
    }

    /// <summary>
    /// Applies the first string to a two-argument curried formatter and wraps what remains in
    /// StringPassThrough2, so InvokeFast can supply key and value in turn.
    /// </summary>
    [Serializable]
    internal sealed class StringCurriedPartial : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> curriedFunc;

      [DebuggerNonUserCode]
      internal StringCurriedPartial(FSharpFunc<string, FSharpFunc<string, string>> curriedFunc)
      {
        this.curriedFunc = curriedFunc;
      }

      public override FSharpFunc<string, string> Invoke(string value)
      {
        FSharpFunc<string, string> next = this.curriedFunc.Invoke(value);
        return new StringPassThrough2(next);
      }
    }

    [Serializable]
    internal sealed class KeyValuePairFormatter5 : FSharpFunc<KeyValuePair<string, string>, string>
    {
      [DebuggerNonUserCode]
      internal KeyValuePairFormatter5()
      {
      }

      public override string Invoke(KeyValuePair<string, string> kvp)
      {
        // Builds a "%s: %s" formatter on every call and applies key, then value. For example, key
        // "os" and value "win" give "os: win".
        FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
        return FSharpFunc<string, string>.InvokeFast<string>(new StringCurriedPartial(format), kvp.Key, kvp.Value);
      }
    }

    [Serializable]
    internal sealed class MetadataJoiner6 : FSharpFunc<FSharpMap<string, string>, string>
    {
      [DebuggerNonUserCode]
      internal MetadataJoiner6()
      {
      }

      public override string Invoke(FSharpMap<string, string> meta)
      {
        // Formats each entry and joins the results with ";". Because FSharpMap enumerates in key
        // order, {b→2, a→1} gives "a: 1;b: 2".
        return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new KeyValuePairFormatter5(), meta));
      }
    }

    /// <summary>
    /// Last step of the three-string chain. It forwards the final string after two have already
    /// been applied.
    /// </summary>
    [Serializable]
    internal sealed class StringTransformStep : FSharpFunc<string, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> wrappedFunc;

      [DebuggerNonUserCode]
      internal StringTransformStep(FSharpFunc<string, string> wrappedFunc)
      {
        this.wrappedFunc = wrappedFunc;
      }

      public override string Invoke(string value)
      {
        return this.wrappedFunc.Invoke(value);
      }
    }

    /// <summary>
    /// Middle step of the three-string chain. It applies the second string and wraps the rest in
    /// StringTransformStep.
    /// </summary>
    [Serializable]
    internal sealed class StringTransformPartial : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> wrappedFunc;

      [DebuggerNonUserCode]
      internal StringTransformPartial(FSharpFunc<string, FSharpFunc<string, string>> wrappedFunc)
      {
        this.wrappedFunc = wrappedFunc;
      }

      public override FSharpFunc<string, string> Invoke(string value)
      {
        FSharpFunc<string, string> next = this.wrappedFunc.Invoke(value);
        return new StringTransformStep(next);
      }
    }

    /// <summary>
    /// Outer step for the "%s: %s - %s" format in ActionLogInvoker. It applies the first string and
    /// wraps the rest in StringTransformPartial.
    /// </summary>
    [Serializable]
    internal sealed class StringTransformCurry : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> curriedFunc;

      [DebuggerNonUserCode]
      internal StringTransformCurry(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> curriedFunc)
      {
        this.curriedFunc = curriedFunc;
      }

      public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string value)
      {
        FSharpFunc<string, FSharpFunc<string, string>> next = this.curriedFunc.Invoke(value);
        return new StringTransformPartial(next);
      }
    }

    /// <summary>
    /// Last step of the two-string chain used for action lines without metadata.
    /// </summary>
    [Serializable]
    internal sealed class StringChainStep : FSharpFunc<string, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> wrappedFunc;

      [DebuggerNonUserCode]
      internal StringChainStep(FSharpFunc<string, string> wrappedFunc)
      {
        this.wrappedFunc = wrappedFunc;
      }

      public override string Invoke(string value)
      {
        return this.wrappedFunc.Invoke(value);
      }
    }

    /// <summary>
    /// Applies the action text to the "%s: %s" formatter and leaves the path for StringChainStep.
    /// </summary>
    [Serializable]
    internal sealed class StringChainPartial : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> curriedFunc;

      [DebuggerNonUserCode]
      internal StringChainPartial(FSharpFunc<string, FSharpFunc<string, string>> curriedFunc)
      {
        this.curriedFunc = curriedFunc;
      }

      public override FSharpFunc<string, string> Invoke(string value)
      {
        FSharpFunc<string, string> next = this.curriedFunc.Invoke(value);
        return new StringChainStep(next);
      }
    }

    /// <summary>
    /// Reports one add-on action in two steps: first an Info log line, then a TrackAddonAction
    /// telemetry event, both under the add-on's Id and Version.
    /// </summary>
    [Serializable]
    internal sealed class ActionLogInvoker<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
    {
      public T addon;
      /// <summary>
      /// Appears only in the log line. Telemetry never receives it.
      /// </summary>
      public string executablePath;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Utilities.AddonActionStrings action;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<string> details;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<FSharpMap<string, string>> metaData;

      [DebuggerNonUserCode]
      internal ActionLogInvoker(T addon, string executablePath, Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData)
      {
        this.addon = addon;
        this.executablePath = executablePath;
        this.action = action;
        this.details = details;
        this.metaData = metaData;
      }

      public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> tupledArg)
      {
        // The tuple comes from a LoadParametersToAdapterPair-style function: telemetry first,
        // logger second.
        ITelemetryAdapterV1 telemetryAdapter = tupledArg.Item1;
        ILoggerAdapterV1 loggerAdapter = tupledArg.Item2;
        dynamic source = this.addon;
        string id = (string)source.Id;
        int version = (int)source.Version;
        // A None for metaData (null) stays None, and Some map becomes Some of the joined text. An
        // empty map gives Some "", so the metadata branch still runs and the line ends in " - ".
        FSharpOption<string> metaText = OptionModule.Map<FSharpMap<string, string>, string>(new MetadataJoiner6(), this.metaData);
        // The log reads "ProcessStart: <executablePath>", followed by " - k1: v1;k2: v2" when
        // there is metadata.
        if (metaText != null)
        {
          FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>, Unit, string, string, Tuple<string, string, string>>("%s: %s - %s"));
          // Example: action text "Start", path "tool.exe" and metadata {mode→fast} give "Start:
          // tool.exe - mode: fast".
          loggerAdapter.Info(id, version, FSharpFunc<string, string>.InvokeFast<string, string>(new StringTransformCurry(format), this.action.ToString(), this.executablePath, metaText.Value));
        }
        else
        {
          FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
          // Example: action text "Start" and path "tool.exe" give "Start: tool.exe".
          loggerAdapter.Info(id, version, FSharpFunc<string, string>.InvokeFast<string>(new StringChainPartial(format), this.action.ToString(), this.executablePath));
        }
        // Telemetry gets the action text and the original option values, not the joined text.
        // Because this runs after logging, an exception from Info means no telemetry is sent.
        telemetryAdapter.TrackAddonAction(id, version, this.action.ToString(), this.details, this.metaData);
        return null;
      }
    }

    /// <summary>
    /// Same extraction as LoadParametersToAdapterPair: the telemetry and logger adapters taken from
    /// the load parameters as a pair.
    /// </summary>
    [Serializable]
    internal sealed class LoadParametersToAdapterPair2 : FSharpFunc<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
    {
      [DebuggerNonUserCode]
      internal LoadParametersToAdapterPair2()
      {
      }

      public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV1 p)
      {
        return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
      }
    }

    /// <summary>
    /// Wraps a reply channel in a GetAdapters message, like AdaptersReplyChannelFunc.
    /// </summary>
    [Serializable]
    internal sealed class AdaptersReplyChannelFunc2 : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>
    {
      [DebuggerNonUserCode]
      internal AdaptersReplyChannelFunc2()
      {
      }

      public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
      {
        return LoadParameterMsgs.NewGetAdapters(rc);
      }
    }

    /// <summary>
    /// Forwards the last string of a two-string format to the function left by StringChainPartial2.
    /// </summary>
    [Serializable]
    internal sealed class StringChainStep2 : FSharpFunc<string, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> wrappedFunc;

      [DebuggerNonUserCode]
      internal StringChainStep2(FSharpFunc<string, string> wrappedFunc)
      {
        this.wrappedFunc = wrappedFunc;
      }

      public override string Invoke(string value)
      {
        return this.wrappedFunc.Invoke(value);
      }
    }

    [Serializable]
    internal sealed class StringChainPartial2 : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> curriedFunc;

      [DebuggerNonUserCode]
      internal StringChainPartial2(FSharpFunc<string, FSharpFunc<string, string>> curriedFunc)
      {
        this.curriedFunc = curriedFunc;
      }

      /// <summary>
      /// Applies one string and wraps the rest in StringChainStep2.
      /// </summary>
      public override FSharpFunc<string, string> Invoke(string value)
      {
        FSharpFunc<string, string> next = this.curriedFunc.Invoke(value);
        return new StringChainStep2(next);
      }
    }

    /// <summary>
    /// Writes a fixed message at Info level under the add-on's Id and Version, the same steps as
    /// LogMessageCallback.
    /// </summary>
    [Serializable]
    internal sealed class LogProcessStartMessage<T> : FSharpFunc<ILoggerAdapterV1, Unit>
    {
      public T addon;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string msg;

      [DebuggerNonUserCode]
      internal LogProcessStartMessage(T addon, string msg)
      {
        this.addon = addon;
        this.msg = msg;
      }

      public override Unit Invoke(ILoggerAdapterV1 logger)
      {
        // Id and Version are bound at runtime here too, so a mismatched T fails only when the
        // logger is invoked.
        dynamic source = this.addon;
        string id = (string)source.Id;
        int version = (int)source.Version;
        logger.Info(id, version, this.msg);
        return null;
      }
    }

    /// <summary>
    /// Returns just the logger adapter from the load parameters.
    /// </summary>
    [Serializable]
    internal sealed class LoadParametersToLogger2 : FSharpFunc<LoadParametersV1, ILoggerAdapterV1>
    {
      [DebuggerNonUserCode]
      internal LoadParametersToLogger2()
      {
      }

      public override ILoggerAdapterV1 Invoke(LoadParametersV1 p)
      {
        return p.loggerAdapter;
      }
    }

    /// <summary>
    /// Another reply-channel-to-GetAdapters converter with the same result as
    /// AdaptersReplyChannelHandler.
    /// </summary>
    [Serializable]
    internal sealed class AdaptersReplyChannelHandler2 : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>
    {
      [DebuggerNonUserCode]
      internal AdaptersReplyChannelHandler2()
      {
      }

      public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
      {
        return LoadParameterMsgs.NewGetAdapters(rc);
      }
    }

    /// <summary>
    /// Takes the value string after StringTransformPartial2 has applied the key.
    /// </summary>
    [Serializable]
    internal sealed class StringTransformStep2 : FSharpFunc<string, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> wrappedFunc;

      [DebuggerNonUserCode]
      internal StringTransformStep2(FSharpFunc<string, string> wrappedFunc)
      {
        this.wrappedFunc = wrappedFunc;
      }

      public override string Invoke(string value)
      {
        return this.wrappedFunc.Invoke(value);
      }
    }

    /// <summary>
    /// Applies the key to the "%s: %s" formatter and wraps the rest so the value can follow.
    /// </summary>
    [Serializable]
    internal sealed class StringTransformPartial2 : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> curriedFunc;

      [DebuggerNonUserCode]
      internal StringTransformPartial2(FSharpFunc<string, FSharpFunc<string, string>> curriedFunc)
      {
        this.curriedFunc = curriedFunc;
      }

      public override FSharpFunc<string, string> Invoke(string value)
      {
        FSharpFunc<string, string> next = this.curriedFunc.Invoke(value);
        return new StringTransformStep2(next);
      }
    }

    [Serializable]
    internal sealed class KeyValuePairFormatter6 : FSharpFunc<KeyValuePair<string, string>, string>
    {
      [DebuggerNonUserCode]
      internal KeyValuePairFormatter6()
      {
      }

      public override string Invoke(KeyValuePair<string, string> kvp)
      {
        // Builds a new formatter for each entry. For example, key "mode" and value "fast" give
        // "mode: fast".
        FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
        return FSharpFunc<string, string>.InvokeFast<string>(new StringTransformPartial2(format), kvp.Key, kvp.Value);
      }
    }

    /// <summary>
    /// Turns a metadata map into one string using KeyValuePairFormatter6. For example, {a→1} gives
    /// "a: 1".
    /// </summary>
    [Serializable]
    internal sealed class MetadataJoiner8 : FSharpFunc<FSharpMap<string, string>, string>
    {
      [DebuggerNonUserCode]
      internal MetadataJoiner8()
      {
      }

      public override string Invoke(FSharpMap<string, string> meta)
      {
        // Same joining rule as MetadataJoiner6: ";" with no space, key-ordered entries, and an
        // empty string for an empty map.
        return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new KeyValuePairFormatter6(), meta));
      }
    }

    /// <summary>
    /// Final step of the second three-string chain. It forwards the last string.
    /// </summary>
    [Serializable]
    internal sealed class StringTransformStep3 : FSharpFunc<string, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> wrappedFunc;

      [DebuggerNonUserCode]
      internal StringTransformStep3(FSharpFunc<string, string> wrappedFunc)
      {
        this.wrappedFunc = wrappedFunc;
      }

      public override string Invoke(string value)
      {
        return this.wrappedFunc.Invoke(value);
      }
    }

    /// <summary>
    /// Applies the second string and wraps the remaining function in StringTransformStep3.
    /// </summary>
    [Serializable]
    internal sealed class StringTransformPartial3 : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> wrappedFunc;

      [DebuggerNonUserCode]
      internal StringTransformPartial3(FSharpFunc<string, FSharpFunc<string, string>> wrappedFunc)
      {
        this.wrappedFunc = wrappedFunc;
      }

      public override FSharpFunc<string, string> Invoke(string value)
      {
        FSharpFunc<string, string> next = this.wrappedFunc.Invoke(value);
        return new StringTransformStep3(next);
      }
    }

    /// <summary>
    /// Entry point for a three-string format such as "%s: %s - %s". It applies the first string and
    /// wraps the rest in StringTransformPartial3.
    /// </summary>
    [Serializable]
    internal sealed class StringTransformCurry2 : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> curriedFunc;

      [DebuggerNonUserCode]
      internal StringTransformCurry2(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> curriedFunc)
      {
        this.curriedFunc = curriedFunc;
      }

      public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string value)
      {
        FSharpFunc<string, FSharpFunc<string, string>> next = this.curriedFunc.Invoke(value);
        return new StringTransformPartial3(next);
      }
    }

    /// <summary>
    /// Forwards the second string of a two-string format after StringChainPartial3 has applied the
    /// first.
    /// </summary>
    [Serializable]
    internal sealed class StringChainStep3 : FSharpFunc<string, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> wrappedFunc;

      [DebuggerNonUserCode]
      internal StringChainStep3(FSharpFunc<string, string> wrappedFunc)
      {
        this.wrappedFunc = wrappedFunc;
      }

      public override string Invoke(string value)
      {
        return this.wrappedFunc.Invoke(value);
      }
    }

    /// <summary>
    /// Applies the first of two strings and wraps the remaining function in StringChainStep3, so
    /// InvokeFast can pass both strings in one call.
    /// </summary>
    [Serializable]
    internal sealed class StringChainPartial3 : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> curriedFunc;

      [DebuggerNonUserCode]
      internal StringChainPartial3(FSharpFunc<string, FSharpFunc<string, string>> curriedFunc)
      {
        this.curriedFunc = curriedFunc;
      }

      public override FSharpFunc<string, string> Invoke(string value)
      {
        FSharpFunc<string, string> next = this.curriedFunc.Invoke(value);
        return new StringChainStep3(next);
      }
    }
  }
}
