/*
 * Routes add-on log and telemetry calls for the resume downloader, and writes a downloaded
 * response body to disk. Each log or telemetry call first sends a GetAdapters message to the
 * ParameterStateV1 agent and blocks until it replies with an optional LoadParametersV1. On None
 * the call does nothing; on Some the adapters are picked out and the call is passed to them.
 * ResumeDownloadTelemetryContext uses the useTelemetry flag of the shared
 * ResumeDownloaderResources to choose between the telemetry path and a formatted log line.
 * ResumeFileWriter yields a DownloadResponseHandler for each type argument, which streams the body
 * to OutputFilePath and reports the outcome through logAndTrack, tagged with a one-entry
 * request_guid map built from RequestGuidSequence.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;
using AddOn.Interfaces.V1;
using static Addon.Common.Utilities;

namespace Addon.Common
{
    public static partial class UtilitiesV1
    {
        internal sealed partial class TelemetryLogAction2<T> : Microsoft.FSharp.Core.FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Microsoft.FSharp.Core.Unit>
        {
            /// <summary>
            /// Only stores the four arguments of a telemetry call. ResumeDownloadTelemetryFunction
            /// passes the instance to OptionModule.Iterate, so it is applied to the adapter pair
            /// only when the parameter lookup returned Some.
            /// </summary>
            [System.Diagnostics.DebuggerNonUserCode]
            internal TelemetryLogAction2(AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                this.action = action;
                this.details = details;
                this.metaData = metaData;
                this.addon = addon;
            }
        }

        /// <summary>
        /// Projection used by OptionModule.Map: turns the stored parameters into a (telemetry
        /// adapter, logger adapter) pair, while a None lookup stays None.
        /// </summary>
        [Serializable]
        internal sealed class LoadParametersToAdapters4 : Microsoft.FSharp.Core.FSharpFunc<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal LoadParametersToAdapters4()
            {
            }
            public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV1 p)
            {
                return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
            }
        }

        /// <summary>
        /// Wraps the reply channel supplied by PostAndReply in a GetAdapters message, so the
        /// agent's answer arrives as an option of the stored parameters.
        /// </summary>
        [Serializable]
        internal sealed class GetAdaptersMsgFactory2 : Microsoft.FSharp.Core.FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, UtilitiesV1.LoadParameterMsgs>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal GetAdaptersMsgFactory2()
            {
            }
            public override UtilitiesV1.LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                return UtilitiesV1.LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Four-argument telemetry entry point with no fields of its own. It reads the adapters
        /// again on every call, so a change to the stored parameters takes effect on the next call.
        /// </summary>
        [Serializable]
        internal sealed class ResumeDownloadTelemetryFunction<T> : OptimizedClosures.FSharpFunc<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, T, Unit>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal ResumeDownloadTelemetryFunction()
            {
            }
            public override Unit Invoke(AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                // Order matters here. PostAndReply blocks the caller until the agent replies; the
                // null timeout is None, so the agent's default wait applies. Map then projects the
                // adapters, and Iterate runs the stored action only on Some. With None the
                // telemetry event is dropped silently.
                OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new UtilitiesV1.TelemetryLogAction2<T>(action, details, metaData, addon), OptionModule.Map<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new UtilitiesV1.LoadParametersToAdapters4(), UtilitiesV1.ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new UtilitiesV1.GetAdaptersMsgFactory2(), null)));
                // F# unit is null at run time, so null is the normal result here and in every
                // other Unit-returning Invoke below.
                return null;
            }
        }

        /// <summary>
        /// Forwards (id, version, message) to logger.Error and is used for any level that is not
        /// Warn, Info, Verbose or Debug. The three closures that follow have the same shape, each
        /// for a different logger method.
        /// </summary>
        [Serializable]
        internal sealed class ErrorLogFunction2 : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;
            [System.Diagnostics.DebuggerNonUserCode]
            internal ErrorLogFunction2(ILoggerAdapterV1 logger)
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
        /// Forwards to logger.Warn; LogLevelDispatcher uses it only for the Warn level.
        /// </summary>
        [Serializable]
        internal sealed class WarnLogFunction2 : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;
            [System.Diagnostics.DebuggerNonUserCode]
            internal WarnLogFunction2(ILoggerAdapterV1 logger)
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
        /// Forwards to logger.Info; LogLevelDispatcher uses it only for the Info level.
        /// </summary>
        [Serializable]
        internal sealed class InfoLogFunction2 : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;
            [System.Diagnostics.DebuggerNonUserCode]
            internal InfoLogFunction2(ILoggerAdapterV1 logger)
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
        /// Forwards to logger.Debug; LogLevelDispatcher uses it for both the Debug and Verbose
        /// levels.
        /// </summary>
        [Serializable]
        internal sealed class DebugLogFunction2 : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;
            [System.Diagnostics.DebuggerNonUserCode]
            internal DebugLogFunction2(ILoggerAdapterV1 logger)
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
        /// Holds one pending log call (addon, level, text) until the logger adapter is known.
        /// ResumeDownloadLogFunction hands it to OptionModule.Iterate, so Invoke runs only when a
        /// logger was found.
        /// </summary>
        [Serializable]
        internal sealed class LogLevelDispatcher<T> : Microsoft.FSharp.Core.FSharpFunc<ILoggerAdapterV1, Microsoft.FSharp.Core.Unit>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public T addon;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Utilities.LogLevel level;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public string msg;
            [System.Diagnostics.DebuggerNonUserCode]
            internal LogLevelDispatcher(T addon, Utilities.LogLevel level, string msg)
            {
                this.addon = addon;
                this.level = level;
                this.msg = msg;
            }
            public override Unit Invoke(ILoggerAdapterV1 logger)
            {
                // A new forwarding closure is built on every call rather than cached.
                OptimizedClosures.FSharpFunc<string, int, string, Unit> write;
                // Warn, Info and Debug each map to their own method, Verbose to Debug. Every other
                // level goes to Error.
                switch (level.Tag)
                {
                    case Utilities.LogLevel.Tags.Warn: write = new UtilitiesV1.WarnLogFunction2(logger); break;
                    case Utilities.LogLevel.Tags.Info: write = new UtilitiesV1.InfoLogFunction2(logger); break;
                    case Utilities.LogLevel.Tags.Verbose:
                    case Utilities.LogLevel.Tags.Debug: write = new UtilitiesV1.DebugLogFunction2(logger); break;
                    default: write = new UtilitiesV1.ErrorLogFunction2(logger); break;
                }
                // Id and Version are read through dynamic binding at run time, so T needs no
                // common interface. An addon that lacks these members, or whose values do not
                // convert to string and int, throws a runtime binder exception here instead of
                // failing at compile time.
                dynamic source = addon;
                string id = (string)source.Id;
                int version = (int)source.Version;
                // Example: level Verbose with an addon whose Id is "a" and whose Version is 3
                // becomes logger.Debug("a", 3, msg).
                return write.Invoke(id, version, msg);
            }
        }

        /// <summary>
        /// Projection for the log path: keeps only the logger adapter from the stored parameters.
        /// </summary>
        [Serializable]
        internal sealed class LoggerAdapterSelector7 : Microsoft.FSharp.Core.FSharpFunc<LoadParametersV1, ILoggerAdapterV1>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal LoggerAdapterSelector7()
            {
            }
            public override ILoggerAdapterV1 Invoke(LoadParametersV1 p)
            {
                return p.loggerAdapter;
            }
        }

        /// <summary>
        /// Builds the same GetAdapters message as GetAdaptersMsgFactory2, for use on the log path.
        /// </summary>
        [Serializable]
        internal sealed class LoggerGetAdaptersMsgFactory : Microsoft.FSharp.Core.FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, UtilitiesV1.LoadParameterMsgs>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal LoggerGetAdaptersMsgFactory()
            {
            }
            public override UtilitiesV1.LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                return UtilitiesV1.LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Three-argument log entry point (addon, level, text) with no fields of its own; the
        /// logger adapter is looked up anew on every call.
        /// </summary>
        [Serializable]
        internal sealed class ResumeDownloadLogFunction<T> : OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Unit>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal ResumeDownloadLogFunction()
            {
            }
            public override Unit Invoke(T addon, Utilities.LogLevel level, string msg)
            {
                // Same lookup as in ResumeDownloadTelemetryFunction, but only the logger adapter is selected. A None
                // reply from the store means the message is dropped.
                OptionModule.Iterate<ILoggerAdapterV1>(new UtilitiesV1.LogLevelDispatcher<T>(addon, level, msg), OptionModule.Map<LoadParametersV1, ILoggerAdapterV1>(new UtilitiesV1.LoggerAdapterSelector7(), UtilitiesV1.ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new UtilitiesV1.LoggerGetAdaptersMsgFactory(), null)));
                return null;
            }
        }

        [Serializable]
        internal sealed class StringFormatPartial : Microsoft.FSharp.Core.FSharpFunc<string, string>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<string, string> innerFunction;
            [System.Diagnostics.DebuggerNonUserCode]
            internal StringFormatPartial(Microsoft.FSharp.Core.FSharpFunc<string, string> innerFunction)
            {
                this.innerFunction = innerFunction;
            }
            public override string Invoke(string arg)
            {
                return innerFunction.Invoke(arg);
            }
        }

        [Serializable]
        internal sealed class StringFormatCurried : Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>> outerFunction;
            [System.Diagnostics.DebuggerNonUserCode]
            internal StringFormatCurried(Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>> outerFunction)
            {
                this.outerFunction = outerFunction;
            }
            public override Microsoft.FSharp.Core.FSharpFunc<string, string> Invoke(string arg)
            {
                // Example: applying "A" here yields a function that still waits for the
                // description.
                Microsoft.FSharp.Core.FSharpFunc<string, string> applied = outerFunction.Invoke(arg);
                return new UtilitiesV1.StringFormatPartial(applied);
            }
        }

        /// <summary>
        /// Joins the telemetry and log paths for one addon and one resources object. The caller
        /// passes an action, an optional description, optional metadata and a level, and Invoke
        /// decides where they go.
        /// </summary>
        [Serializable]
        internal sealed class ResumeDownloadTelemetryContext<T> : OptimizedClosures.FSharpFunc<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>
        {
            /// <summary>
            /// Passed unchanged to whichever path is taken; the log path reads its Id and Version.
            /// </summary>
            public T addon;
            /// <summary>
            /// Its useTelemetry flag is read on every Invoke, so the choice follows the flag's
            /// value at call time.
            /// </summary>
            public Utilities.ResumeDownloaderResources downloaderResources;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
            [System.Diagnostics.DebuggerNonUserCode]
            internal ResumeDownloadTelemetryContext(T addon, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.addon = addon;
                this.downloaderResources = downloaderResources;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }
            public override Unit Invoke(AddonActionStrings action, FSharpOption<string> description, FSharpOption<FSharpMap<string, string>> metaData, Utilities.LogLevel level)
            {
                // With telemetry on, the event goes only to the telemetry function; level is
                // ignored and nothing is written to the log.
                if (downloaderResources.useTelemetry)
                {
                    return FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(telemetryFunction, action, description, metaData, addon);
                }
                // Boxing lets one branch handle both null and IFormattable. A null action becomes
                // an empty string, and a formattable one is rendered with the invariant culture,
                // so the text does not depend on the machine's locale.
                object boxedAction = action;
                IFormattable formattableAction = boxedAction as IFormattable;
                string actionText;
                if (boxedAction == null)
                {
                    actionText = "";
                }
                else if (formattableAction != null)
                {
                    actionText = formattableAction.ToString((string)null, System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    actionText = boxedAction.ToString();
                }
                string message;
                // An F# None option is null at run time, so this test tells None apart from Some.
                if (description != null)
                {
                    FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    // Example: action text "A" with description Some "success" gives "A: success";
                    // with None the message is only the action text.
                    message = FSharpFunc<string, string>.InvokeFast<string>(new UtilitiesV1.StringFormatCurried(format), actionText, description.Value);
                }
                else
                {
                    message = actionText;
                }
                // The curried log function is applied to addon and level first, then to the
                // message. metaData is not part of the log line.
                return FSharpFunc<T, Utilities.LogLevel>.InvokeFast<FSharpFunc<string, Unit>>(logFunction, addon, level).Invoke(message);
            }
        }

        /// <summary>
        /// Lazy sequence with exactly one item, the pair ("request_guid", guid text). It is passed
        /// to the FSharpMap constructor to build the metadata attached to file-write events.
        /// </summary>
        [Serializable]
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        [System.Runtime.CompilerServices.SpecialName]
        [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Closure)]
        internal sealed class RequestGuidSequence : Microsoft.FSharp.Core.CompilerServices.GeneratedSequenceBase<System.Tuple<string, string>>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public System.Guid requestGuid;
            /// <summary>
            /// State values: 0 means not started, 1 means the pair was yielded, 2 means finished.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public int stateIndex;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public System.Tuple<string, string> current;
            public RequestGuidSequence(System.Guid requestGuid, int stateIndex, System.Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.stateIndex = stateIndex;
                this.current = current;
            }
            /// <summary>
            /// Returns 1 when current holds a new item and 0 when the sequence has ended. next is
            /// never set, because this sequence has no nested sequence.
            /// </summary>
            public override int GenerateNext(ref System.Collections.Generic.IEnumerable<System.Tuple<string, string>> next)
            {
                switch (this.stateIndex)
                {
                    // The call after the item moves to the finished state and falls through to the
                    // end-of-sequence return.
                    case 1:
                        this.stateIndex = 2;
                        break;
                    case 2:
                        break;
                    default:
                        this.stateIndex = 1;
                        // Guid implements IFormattable, so it is rendered with a null format,
                        // which is the standard hyphenated "D" form, under the invariant culture.
                        object boxedGuid = this.requestGuid;
                        System.IFormattable formattableGuid = boxedGuid as System.IFormattable;
                        string guidText;
                        if (formattableGuid != null)
                        {
                            guidText = formattableGuid.ToString((string)null, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            guidText = boxedGuid.ToString();
                        }
                        // Trace: from state 0 this yields the pair and sets state 1. The next call
                        // sets state 2 and returns 0, and every later call also returns 0.
                        this.current = new System.Tuple<string, string>("request_guid", guidText);
                        return 1;
                }
                // Clears current at the end, so LastGenerated does not return a stale pair.
                this.current = null;
                return 0;
            }
            /// <summary>
            /// Close jumps straight to the finished state. CheckClose is false, so no cleanup step
            /// runs.
            /// </summary>
            public override void Close()
            {
                this.stateIndex = 2;
            }
            public override bool CheckClose
            {
                get
                {
                    return false;
                }
            }
            [System.Diagnostics.DebuggerNonUserCode]
            public override System.Tuple<string, string> LastGenerated
            {
                get
                {
                    // Null before the first item and again after the sequence ends.
                    return this.current;
                }
            }
            /// <summary>
            /// Each enumeration gets its own instance at state 0 with the same guid. Enumerating
            /// twice yields the pair twice, and the two enumerations share no state.
            /// </summary>
            [System.Diagnostics.DebuggerNonUserCode]
            public override System.Collections.Generic.IEnumerator<System.Tuple<string, string>> GetFreshEnumerator()
            {
                return new UtilitiesV1.RequestGuidSequence(this.requestGuid, 0, null);
            }
        }

        /// <summary>
        /// Generic type function that holds the shared resources and the logAndTrack callback.
        /// Specialize turns it into a concrete response handler for whichever T the caller
        /// requests.
        /// </summary>
        [Serializable]
        internal sealed class ResumeFileWriter : Microsoft.FSharp.Core.FSharpTypeFunc
        {
            public Utilities.ResumeDownloaderResources downloaderResources;
            /// <summary>
            /// Curried callback taking action, description, metadata and level, the same shape that
            /// ResumeDownloadTelemetryContext accepts.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            [System.Diagnostics.DebuggerNonUserCode]
            internal ResumeFileWriter(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack)
            {
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
            }
            [System.Diagnostics.DebuggerNonUserCode]
            public override object Specialize<T>()
            {
                // Builds a handler for each type argument. Every handler shares the same resources
                // and logAndTrack and keeps this writer as its owner.
                return new UtilitiesV1.DownloadResponseHandler<T>(downloaderResources, logAndTrack, this);
            }
        }
        /// <summary>
        /// Per-T handler that returns Choice1Of2 with the byte count on success, or Choice2Of2 with
        /// a ChoiceOverload&lt;T&gt; failure. T appears only in that failure type.
        /// </summary>
        [Serializable]
        internal sealed class DownloadResponseHandler<T> : OptimizedClosures.FSharpFunc<HttpResponseMessage, Guid, FSharpChoice<long, Utilities.ChoiceOverload<T>>>
        {
            public Utilities.ResumeDownloaderResources downloaderResources;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public ResumeFileWriter owner;
            [System.Diagnostics.DebuggerNonUserCode]
            internal DownloadResponseHandler(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, ResumeFileWriter writer)
            {
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                // A back reference to the writer that created this handler.
                owner = writer;
            }

            /// <summary>
            /// Writes the response body to OutputFilePath, creating its folder, and returns the
            /// number of bytes written. A 206 body is appended to the bytes already on disk; any
            /// other body replaces the file. A failure is logged and returned as EarlyFailure.
            /// </summary>
            public override FSharpChoice<long, Utilities.ChoiceOverload<T>> Invoke(HttpResponseMessage response, Guid requestGuid)
            {
                // The metadata map is built before the try, so the success report and the failure
                // report carry the same request_guid entry.
                FSharpOption<FSharpMap<string, string>> metaData = FSharpOption<FSharpMap<string, string>>.Some(new FSharpMap<string, string>(new UtilitiesV1.RequestGuidSequence(requestGuid, 0, null)));
                try
                {
                    string filePath = downloaderResources.OutputFilePath;
                    // GetDirectoryName gives null or empty for a bare file name or a root path,
                    // and then no folder is created. CreateDirectory does nothing when the folder
                    // already exists.
                    string folder = System.IO.Path.GetDirectoryName(filePath);
                    if (!string.IsNullOrEmpty(folder))
                    {
                        System.IO.Directory.CreateDirectory(folder);
                    }
                    // Only 206 Partial Content appends. A 200 or any other status truncates the
                    // file and starts over, so a full response replaces any partial file.
                    System.IO.FileMode mode = response.StatusCode == System.Net.HttpStatusCode.PartialContent ? System.IO.FileMode.Append : System.IO.FileMode.Create;
                    long written;
                    // The body is streamed to the file; the response itself is disposed by the
                    // caller once the chain returns.
                    using (System.IO.Stream body = FSharpAsync.RunSynchronously<System.IO.Stream>(FSharpAsync.AwaitTask<System.IO.Stream>(response.Content.ReadAsStreamAsync()), null, null))
                    using (System.IO.FileStream file = new System.IO.FileStream(filePath, mode, System.IO.FileAccess.Write, System.IO.FileShare.None))
                    {
                        // Append mode opens the file with its position at the end, so start equals
                        // the length already on disk; Create starts at 0. Example: 1000 bytes on
                        // disk and a 500-byte 206 body give start 1000, end 1500 and written 500.
                        long start = file.Position;
                        // The copy is synchronous. FileShare.None keeps any other opener out of
                        // the file until the using block ends.
                        body.CopyTo(file);
                        written = file.Position - start;
                    }
                    // Success is reported only after both streams are closed, at Info level with
                    // the description "success".
                    FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, AddonActionStrings.FileWrite, FSharpOption<string>.Some("success"), metaData, Utilities.LogLevel.Info);
                    // written counts only the bytes from this response, not the full file length
                    // after an append.
                    return FSharpChoice<long, Utilities.ChoiceOverload<T>>.NewChoice1Of2(written);
                }
                catch (Exception ex)
                {
                    // Any exception raised in the try lands here, whether from path handling,
                    // folder creation, opening the file or reading the body. It is reported at
                    // Error level with the same request_guid metadata.
                    FSharpFunc<AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, AddonActionStrings.FileWrite, FSharpOption<string>.Some("failure"), metaData, Utilities.LogLevel.Error);
                    // The exception and a fixed context string are wrapped as EarlyFailure, so the
                    // caller receives a value instead of a thrown exception.
                    return FSharpChoice<long, Utilities.ChoiceOverload<T>>.NewChoice2Of2(Utilities.ChoiceOverload<T>.NewEarlyFailure(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(ex, "DownloadWithResumeHelperV1"))));
                }
            }
        }

        [Serializable]
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        [System.Runtime.CompilerServices.SpecialName]
        [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Closure)]
        internal sealed partial class RequestGuidSequence2 : Microsoft.FSharp.Core.CompilerServices.GeneratedSequenceBase<System.Tuple<string, string>>
        {
            /// <summary>
            /// Same fields and states as RequestGuidSequence: 0 means not started, 1 means yielded,
            /// 2 means finished.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public System.Guid requestGuid;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public int stateIndex;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public System.Tuple<string, string> current;
            public RequestGuidSequence2(System.Guid requestGuid, int stateIndex, System.Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.stateIndex = stateIndex;
                this.current = current;
            }
            /// <summary>
            /// Same one-item state machine as RequestGuidSequence: state 0 yields the request_guid
            /// pair, and the sequence then ends.
            /// </summary>
            public override int GenerateNext(ref System.Collections.Generic.IEnumerable<System.Tuple<string, string>> next)
            {
                switch (this.stateIndex)
                {
                    case 1:
                        this.stateIndex = 2;
                        break;
                    case 2:
                        break;
                    default:
                        this.stateIndex = 1;
                        // Calls Guid.ToString(format, provider) directly without boxing. The null
                        // format gives the same "D" text as RequestGuidSequence.
                        this.current = new System.Tuple<string, string>("request_guid", this.requestGuid.ToString(null, System.Globalization.CultureInfo.InvariantCulture));
                        return 1;
                }
                // Clears current at the end, so LastGenerated does not return the old pair.
                this.current = null;
                return 0;
            }
            /// <summary>
            /// Close moves straight to the finished state; with CheckClose false there is no
            /// cleanup.
            /// </summary>
            public override void Close()
            {
                this.stateIndex = 2;
            }
            public override bool CheckClose
            {
                get
                {
                    return false;
                }
            }
            [System.Diagnostics.DebuggerNonUserCode]
            public override System.Tuple<string, string> LastGenerated
            {
                get
                {
                    return this.current;
                }
            }
            [System.Diagnostics.DebuggerNonUserCode]
            public override System.Collections.Generic.IEnumerator<System.Tuple<string, string>> GetFreshEnumerator()
            {
                // Each fresh enumerator starts at state 0 with the same guid, so repeated
                // enumerations each yield the one pair.
                return new UtilitiesV1.RequestGuidSequence2(this.requestGuid, 0, null);
            }
        }

    }
}
