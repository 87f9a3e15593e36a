/*
 * Closure objects, written as F# function subclasses, do the add-on utilities' logging, telemetry
 * and attempt-limit work. TelemetryActionWorker and LogAddonToLoggers read the add-on's Id and
 * Version late-bound and pass them with a message to the logger and telemetry adapters. The mapper
 * and selector classes pull those adapters out of LoadParametersV1. The two factory classes wrap a
 * reply channel into a GetAdapters message so the parameters can be requested. AttemptCounter
 * advances a counter under one app-state key from missing to 1, 2 and 3, and hands each new count
 * to TrackedAttemptHandler for optional telemetry, while the remaining classes wrap curried printf
 * formatters and join metadata maps into one line of text.
 */
using System;
using System.Collections.Generic;

using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;

using AddOn.Interfaces.V1;

namespace Addon.Common
{
    public static partial class UtilitiesV1
    {
        internal sealed partial class StringCurryOuterWrapper : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
        {
            /// <summary>
            /// Applies the first argument of a three-string curried formatter and wraps the
            /// two-string remainder in StringRelayPartial5, so the later arguments still reach the
            /// same formatter.
            /// </summary>
            public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string arg)
            {
                FSharpFunc<string, FSharpFunc<string, string>> curried = InnerCurry.Invoke(arg);
                return new StringRelayPartial5(curried);
            }
        }

        internal sealed class StringFuncForwarder : FSharpFunc<string, string>
        {
            /// <summary>
            /// Partly applied formatter; if this is null, Invoke throws.
            /// </summary>
            public FSharpFunc<string, string> Inner;

            internal StringFuncForwarder(FSharpFunc<string, string> inner)
            {
                this.Inner = inner;
            }

            public override string Invoke(string arg)
            {
                return Inner.Invoke(arg);
            }
        }

        internal sealed class StringCurryInnerWrapper : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> InnerCurry;

            internal StringCurryInnerWrapper(FSharpFunc<string, FSharpFunc<string, string>> innerCurry)
            {
                this.InnerCurry = innerCurry;
            }

            public override FSharpFunc<string, string> Invoke(string arg)
            {
                FSharpFunc<string, string> applied = InnerCurry.Invoke(arg);
                return new StringFuncForwarder(applied);
            }
        }

        /// <summary>
        /// Closure that logs one add-on action and then reports it to telemetry once it is given
        /// the telemetry and logger adapters. The action, optional details, optional metadata and
        /// add-on are captured when it is built.
        /// </summary>
        internal sealed class TelemetryActionWorker<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
        {
            public Utilities.AddonActionStrings action;
            public FSharpOption<string> details;
            /// <summary>
            /// Optional key/value pairs: when present they are appended to the log line as text,
            /// and they are passed to telemetry unchanged.
            /// </summary>
            public FSharpOption<FSharpMap<string, string>> metaData;
            /// <summary>
            /// Read only through dynamic binding, so any type works that exposes an Id convertible
            /// to string and a Version convertible to int. Other types fail at run time when Invoke
            /// binds them.
            /// </summary>
            public T addon;

            internal TelemetryActionWorker(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                this.action = action;
                this.details = details;
                this.metaData = metaData;
                this.addon = addon;
            }

            /// <summary>
            /// Takes the adapters as one tuple, the same shape LoadParametersToAdaptersMapper
            /// produces.
            /// </summary>
            public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> tupledArg)
            {
                ITelemetryAdapterV1 telemetry = tupledArg.Item1;
                ILoggerAdapterV1 logger = tupledArg.Item2;
                // Late binding lets the generic T carry Id and Version without a type constraint.
                // A missing member throws a RuntimeBinderException here, before anything is logged
                // or tracked.
                dynamic source = addon;
                string id = (string)source.Id;
                int version = (int)source.Version;
                // None stays None; Some map is turned into text by MetadataJoiner, and that result
                // chooses which log format is used below.
                FSharpOption<string> metaText = OptionModule.Map<FSharpMap<string, string>, string>(new UtilitiesV1.MetadataJoiner(), metaData);
                // No details are written as empty text.
                string detailsText = details != null ? details.Value : "";
                // With metadata the log reads "<action>: <details> - k1: v1;k2: v2", without it
                // "<action>: <details>".
                if (metaText != null)
                {
                    // PrintFormatToString with three %s slots yields a curried three-string
                    // function. StringCurryPartial wraps it, and InvokeFast supplies action,
                    // details and metadata text in a single call.
                    FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>, Unit, string, string, Tuple<string, string, string>>("%s: %s - %s"));
                    // Both branches log at Info level whatever the action is.
                    logger.Info(id, version, FSharpFunc<string, string>.InvokeFast<string, string>(new UtilitiesV1.StringCurryPartial(format), action.ToString(), detailsText, metaText.Value));
                }
                else
                {
                    FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    // Same as above with two slots: only the action text and the details text.
                    logger.Info(id, version, FSharpFunc<string, string>.InvokeFast<string>(new UtilitiesV1.StringRelayPartial3(format), action.ToString(), detailsText));
                }
                // Telemetry gets the raw details option and metadata map rather than the formatted
                // text. It runs only after logger.Info returns, so an exception from the logger
                // also skips the telemetry call.
                telemetry.TrackAddonAction(id, version, action.ToString(), details, metaData);
                // Null stands for F# unit, the only value of the return type.
                return null;
            }
        }

        /// <summary>
        /// Projects the load parameters onto the (telemetry, logger) pair, the argument type that
        /// TelemetryActionWorker takes.
        /// </summary>
        internal sealed class LoadParametersToAdaptersMapper : FSharpFunc<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
        {
            internal LoadParametersToAdaptersMapper()
            {
            }

            public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV1 p)
            {
                return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
            }
        }

        /// <summary>
        /// Builds a GetAdapters message around an async reply channel; whoever handles the message
        /// answers on that channel with Some parameters or None.
        /// </summary>
        internal sealed class GetAdaptersReplyFactory : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>
        {
            internal GetAdaptersReplyFactory()
            {
            }

            public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                return LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Writes a message at Error level on the captured logger. The Warn, Info and Debug
        /// handlers below have the same shape and differ only in the logger method they call.
        /// </summary>
        internal sealed class ErrorLogHandler : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal ErrorLogHandler(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string id, int version, string message)
            {
                logger.Error(id, version, message);
                return null;
            }
        }

        /// <summary>
        /// Same shape as ErrorLogHandler, but calls logger.Warn.
        /// </summary>
        internal sealed class WarnLogHandler : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal WarnLogHandler(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string id, int version, string message)
            {
                logger.Warn(id, version, message);
                return null;
            }
        }

        /// <summary>
        /// Same shape as ErrorLogHandler, but calls logger.Info.
        /// </summary>
        internal sealed class InfoLogHandler : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal InfoLogHandler(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string id, int version, string message)
            {
                logger.Info(id, version, message);
                return null;
            }
        }

        /// <summary>
        /// Same shape as ErrorLogHandler, but calls logger.Debug.
        /// </summary>
        internal sealed class DebugLogHandler : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal DebugLogHandler(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string id, int version, string message)
            {
                logger.Debug(id, version, message);
                return null;
            }
        }

        /// <summary>
        /// First of four writers shaped like the handlers above; LogAddonToLoggers picks one of
        /// these four by log level.
        /// </summary>
        internal sealed class LoggerErrorWriter : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal LoggerErrorWriter(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string id, int version, string message)
            {
                logger.Error(id, version, message);
                return null;
            }
        }

        internal sealed class LoggerWarnWriter : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal LoggerWarnWriter(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string id, int version, string message)
            {
                logger.Warn(id, version, message);
                return null;
            }
        }

        internal sealed class LoggerInfoWriter : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal LoggerInfoWriter(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string id, int version, string message)
            {
                logger.Info(id, version, message);
                return null;
            }
        }

        internal sealed class LoggerDebugWriter : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal LoggerDebugWriter(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string id, int version, string message)
            {
                logger.Debug(id, version, message);
                return null;
            }
        }

        /// <summary>
        /// Closure that, given a logger, writes the captured message for the add-on at the captured
        /// level, reading the add-on's Id and Version late-bound.
        /// </summary>
        internal sealed class LogAddonToLoggers<T> : FSharpFunc<ILoggerAdapterV1, Unit>
        {
            public T addon;
            public Utilities.LogLevel level;
            public string msg;

            internal LogAddonToLoggers(T addon, Utilities.LogLevel level, string msg)
            {
                this.addon = addon;
                this.level = level;
                this.msg = msg;
            }

            public override Unit Invoke(ILoggerAdapterV1 logger)
            {
                OptimizedClosures.FSharpFunc<string, int, string, Unit> writer;
                // Warn, Info and Debug each have their own writer, Verbose uses Debug's; any other
                // level goes to Error.
                switch (level.Tag)
                {
                    case Utilities.LogLevel.Tags.Warn: writer = new LoggerWarnWriter(logger); break;
                    case Utilities.LogLevel.Tags.Info: writer = new LoggerInfoWriter(logger); break;
                    case Utilities.LogLevel.Tags.Verbose:
                    case Utilities.LogLevel.Tags.Debug: writer = new LoggerDebugWriter(logger); break;
                    default: writer = new LoggerErrorWriter(logger); break;
                }
                // Bound after the writer is chosen, so a missing Id or Version member throws
                // before anything is written.
                dynamic source = addon;
                string id = (string)source.Id;
                int version = (int)source.Version;
                return writer.Invoke(id, version, msg);
            }
        }

        /// <summary>
        /// Projects the load parameters onto their logger adapter alone, the argument type that
        /// LogAddonToLoggers takes.
        /// </summary>
        internal sealed class LoggerAdapterSelector : FSharpFunc<LoadParametersV1, ILoggerAdapterV1>
        {
            internal LoggerAdapterSelector()
            {
            }

            public override ILoggerAdapterV1 Invoke(LoadParametersV1 p)
            {
                return p.loggerAdapter;
            }
        }

        /// <summary>
        /// Builds the message the same way as GetAdaptersReplyFactory: each call wraps the given
        /// reply channel in a new GetAdapters message.
        /// </summary>
        internal sealed class GetAdaptersRequestFactory : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>
        {
            internal GetAdaptersRequestFactory()
            {
            }

            public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                return LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        internal sealed partial class ParseBoolEntry : FSharpFunc<string, FSharpOption<bool>>
        {
            internal ParseBoolEntry()
            {
            }

            /// <summary>
            /// "true" or "false" in any letter case gives Some; any other text gives None, the same
            /// as a missing key.
            /// </summary>
            public override FSharpOption<bool> Invoke(string s)
            {
                return Utilities.StringToBool(s);
            }
        }

        internal sealed class StringPipelineForwarder : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> Inner;

            internal StringPipelineForwarder(FSharpFunc<string, string> inner)
            {
                this.Inner = inner;
            }

            public override string Invoke(string arg)
            {
                return Inner.Invoke(arg);
            }
        }

        /// <summary>
        /// Applies the key to the "%s_%s" formatter and wraps the rest in StringPipelineForwarder.
        /// TrackedAttemptHandler uses it to build the telemetry details text.
        /// </summary>
        internal sealed class KeyFormattingCurryWrapper : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> InnerCurry;

            internal KeyFormattingCurryWrapper(FSharpFunc<string, FSharpFunc<string, string>> innerCurry)
            {
                this.InnerCurry = innerCurry;
            }

            public override FSharpFunc<string, string> Invoke(string arg)
            {
                FSharpFunc<string, string> applied = InnerCurry.Invoke(arg);
                return new StringPipelineForwarder(applied);
            }
        }

        /// <summary>
        /// Continuation run on a successful attempt count: it optionally reports the count to
        /// telemetry and always succeeds with unit.
        /// </summary>
        internal sealed class TrackedAttemptHandler<T> : FSharpFunc<string, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public T addon;
            /// <summary>
            /// When false, Invoke reports nothing and only returns success.
            /// </summary>
            public bool trackAction;
            public string maxAttemptKey;
            /// <summary>
            /// Curried telemetry call taking action, details, metadata and add-on. Here it is only
            /// ever given SetAppstateValue, with the key and count as details.
            /// </summary>
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;

            internal TrackedAttemptHandler(T addon, bool trackAction, string maxAttemptKey, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction)
            {
                this.addon = addon;
                this.trackAction = trackAction;
                this.maxAttemptKey = maxAttemptKey;
                this.telemetryFunction = telemetryFunction;
            }

            /// <summary>
            /// attemptCount is the count text AttemptCounter has just stored, "1", "2" or "3".
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(string attemptCount)
            {
                FSharpx.Choice.EitherBuilder either = Utilities.either;
                Unit result;
                if (trackAction)
                {
                    FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(
                        new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s_%s"));
                    // Example: key "retries" and count "2" give the details text "retries_2".
                    string telemetryAction = FSharpFunc<string, string>.InvokeFast<string>(new KeyFormattingCurryWrapper(format), maxAttemptKey, attemptCount);
                    // InvokeFast applies all four curried arguments at once; the null metadata
                    // argument is F# None.
                    result = FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(
                        telemetryFunction,
                        Utilities.AddonActionStrings.SetAppstateValue,
                        FSharpOption<string>.Some(telemetryAction),
                        null,
                        addon);
                }
                else
                {
                    result = null;
                }
                // Return wraps unit as Choice1Of2, so this continuation never produces a failure,
                // whatever trackAction is.
                return either.Return<Unit, Utilities.ChoiceMessage>(result);
            }
        }

        /// <summary>
        /// Limits attempts under one app-state key to three. Each call reads the stored count,
        /// writes the next one and passes it on, or fails with MaxAttemptsReached once the count
        /// can no longer advance.
        /// </summary>
        internal sealed class AttemptCounter<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public T addon;
            public bool trackAction;
            /// <summary>
            /// Store that keeps the count between calls; this class both reads and writes the entry
            /// under maxAttemptKey.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;
            public string maxAttemptKey;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;

            internal AttemptCounter(T addon, bool trackAction, IAppStateDataStoreAdapterV1 appstate, string maxAttemptKey, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction)
            {
                this.addon = addon;
                this.trackAction = trackAction;
                this.appstate = appstate;
                this.maxAttemptKey = maxAttemptKey;
                this.telemetryFunction = telemetryFunction;
            }

            /// <summary>
            /// The unit argument only delays the work: the store is read and written each time the
            /// closure is invoked, not when it is built.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                FSharpx.Choice.EitherBuilder either = Utilities.either;
                // None (null) means no attempt has been recorded yet under this key.
                FSharpOption<string> value = appstate.RequestEntry(maxAttemptKey);
                FSharpChoice<string, Utilities.ChoiceMessage> attempt;
                if (value != null)
                {
                    // Exact ordinal comparison, so stored text such as " 1" or "01" is not taken
                    // as a count and ends in MaxAttemptsReached.
                    if (string.Equals(value.Value, "1"))
                    {
                        // The new count is stored before the telemetry continuation runs, so an
                        // exception from the telemetry call still leaves the attempt counted.
                        appstate.AddEntry(maxAttemptKey, "2");
                        attempt = FSharpChoice<string, Utilities.ChoiceMessage>.NewChoice1Of2("2");
                    }
                    else if (string.Equals(value.Value, "2"))
                    {
                        appstate.AddEntry(maxAttemptKey, "3");
                        attempt = FSharpChoice<string, Utilities.ChoiceMessage>.NewChoice1Of2("3");
                    }
                    else
                    {
                        // Reached for "3" and for any other stored text. Nothing is written, so
                        // the entry stays as it is and every later call fails the same way.
                        attempt = FSharpChoice<string, Utilities.ChoiceMessage>.NewChoice2Of2(
                            Utilities.ChoiceMessage.NewAction(
                                new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(
                                    Utilities.AddonActionStrings.MaxAttemptsReached, null, null)));
                    }
                }
                else
                {
                    // Trace for one key: missing becomes "1", then "1" becomes "2", then "2"
                    // becomes "3", and the fourth call fails. Three calls succeed per key.
                    appstate.AddEntry(maxAttemptKey, "1");
                    attempt = FSharpChoice<string, Utilities.ChoiceMessage>.NewChoice1Of2("1");
                }
                // Bind runs TrackedAttemptHandler only on Choice1Of2; a MaxAttemptsReached
                // Choice2Of2 passes straight through, so no telemetry is sent for it.
                return either.Bind<string, Utilities.ChoiceMessage, Unit>(attempt, new TrackedAttemptHandler<T>(addon, trackAction, maxAttemptKey, telemetryFunction));
            }
        }

        internal sealed class KeyValueFormatForwarder : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> Inner;

            internal KeyValueFormatForwarder(FSharpFunc<string, string> inner)
            {
                this.Inner = inner;
            }

            public override string Invoke(string arg)
            {
                return Inner.Invoke(arg);
            }
        }

        /// <summary>
        /// Applies the key to the pair formatter and wraps the rest in KeyValueFormatForwarder.
        /// </summary>
        internal sealed class KeyValueFormatCurryWrapper : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> InnerCurry;

            internal KeyValueFormatCurryWrapper(FSharpFunc<string, FSharpFunc<string, string>> innerCurry)
            {
                this.InnerCurry = innerCurry;
            }

            public override FSharpFunc<string, string> Invoke(string arg)
            {
                FSharpFunc<string, string> applied = InnerCurry.Invoke(arg);
                return new KeyValueFormatForwarder(applied);
            }
        }

        /// <summary>
        /// Formats one map entry as "key: value"; for example, key "a" with value "1" gives "a: 1".
        /// </summary>
        internal sealed class KeyValuePairFormatter : FSharpFunc<KeyValuePair<string, string>, string>
        {
            internal KeyValuePairFormatter()
            {
            }

            public override string Invoke(KeyValuePair<string, string> kvp)
            {
                // The formatter is built anew on each call, so the class holds no state between
                // entries.
                FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(
                    new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                return FSharpFunc<string, string>.InvokeFast<string>(new KeyValueFormatCurryWrapper(format), kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Turns a metadata map into one line: entries are formatted by KeyValuePairFormatter and
        /// joined by ";" with no trailing separator. F# maps enumerate in ascending key order, so
        /// {b→2, a→1} gives "a: 1;b: 2", and an empty map gives empty text.
        /// </summary>
        internal sealed class MetadataJoiner2 : FSharpFunc<FSharpMap<string, string>, string>
        {
            internal MetadataJoiner2()
            {
            }

            public override string Invoke(FSharpMap<string, string> meta)
            {
                return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new KeyValuePairFormatter(), meta));
            }
        }

        /// <summary>
        /// Passes the last string argument to the wrapped function and returns its result
        /// unchanged.
        /// </summary>
        internal sealed class StringChainForwarder : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> Inner;

            internal StringChainForwarder(FSharpFunc<string, string> inner)
            {
                this.Inner = inner;
            }

            public override string Invoke(string arg)
            {
                return Inner.Invoke(arg);
            }
        }

        internal sealed partial class CurriedStringFunc2 : FSharpFunc<string, FSharpFunc<string, string>>
        {
            /// <summary>
            /// Curried two-string function held for later application; the constructor stores it as
            /// given, without checks.
            /// </summary>
            public FSharpFunc<string, FSharpFunc<string, string>> InnerCurry;

            internal CurriedStringFunc2(FSharpFunc<string, FSharpFunc<string, string>> innerCurry)
            {
                this.InnerCurry = innerCurry;
            }
        }
    }
}
