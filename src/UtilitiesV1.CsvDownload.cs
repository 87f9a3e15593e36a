/*
 * Performs a byte download for an add-on and records it, and routes the add-on's telemetry and log
 * calls to adapters held in the shared parameter state. DownloadStartHandler2 takes the target
 * Uri, records a start event and asks the downloader for the bytes. Only when bytes come back does
 * it hand them to DownloadCompleteHandler2, which records completion and returns them as the
 * success side of a choice. Each event goes either to the telemetry function or, when trackAction
 * is false, to the log function as an Info line. The telemetry and log paths both post a
 * GetAdapters message to ParameterStateV1 and wait for its reply; when that reply is None their
 * handlers are not called.
 */
namespace Addon.Common
{
    using System;
    using System.Diagnostics;
    using Microsoft.FSharp.Control;
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Core;
    using AddOn.Interfaces.V1;

    public static partial class UtilitiesV1
    {
        internal sealed partial class AdapterPairHandler<T> : Microsoft.FSharp.Core.FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
        {
        }

        /// <summary>
        /// Projects loaded parameters onto the telemetry and logger adapter pair, so the telemetry
        /// path can receive both adapters as one value.
        /// </summary>
        [Serializable]
        internal sealed class LoadParamsToAdapters3 : Microsoft.FSharp.Core.FSharpFunc<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
        {
            [DebuggerNonUserCode]
            internal LoadParamsToAdapters3()
            {
            }

            public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV1 p)
            {
                return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
            }
        }

        /// <summary>
        /// Builds the GetAdapters request from the reply channel that PostAndReply supplies; the
        /// state answers on that channel with the optional load parameters.
        /// </summary>
        [Serializable]
        internal sealed class GetAdaptersMsgFactory : Microsoft.FSharp.Core.FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>
        {
            [DebuggerNonUserCode]
            internal GetAdaptersMsgFactory()
            {
            }

            public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                return LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Four-argument telemetry entry point. It derives from the optimized closure base, so
        /// InvokeFast with all four arguments reaches Invoke directly instead of applying them one
        /// at a time.
        /// </summary>
        [Serializable]
        internal sealed class AddonActionTelemetryHandler<T> : Microsoft.FSharp.Core.OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, T, Unit>
        {
            [DebuggerNonUserCode]
            internal AddonActionTelemetryHandler()
            {
            }

            public override Unit Invoke(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                // Reads from the inside out. It asks the parameter state for its parameters,
                // passing None as the second argument, and waits for the reply. It maps Some
                // parameters to the adapter pair, then runs the pair handler with the event data.
                // A None reply skips the handler entirely.
                OptionModule.Iterate(new AdapterPairHandler<T>(action, details, metaData, addon), OptionModule.Map(new LoadParamsToAdapters3(), ParameterStateV1.PostAndReply(new GetAdaptersMsgFactory(), null)));
                // Unit values are represented as null, so returning null is the normal unit result
                // here and in every writer below.
                return null;
            }
        }

        /// <summary>
        /// Binds a logger so the level-specific call can be made later with id, version and
        /// message. WarnLogWriter, InfoLogWriter and DebugLogWriter differ from this class only in
        /// which logger method they call.
        /// </summary>
        [Serializable]
        internal sealed class ErrorLogWriter2 : Microsoft.FSharp.Core.OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            /// <summary>
            /// Hidden from debugger variable views; the same attribute marks the captured fields
            /// throughout this class.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            [DebuggerNonUserCode]
            internal ErrorLogWriter2(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string id, int version, string message)
            {
                logger.Error(id, version, message);
                return null;
            }
        }

        [Serializable]
        internal sealed class WarnLogWriter : Microsoft.FSharp.Core.OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            [DebuggerNonUserCode]
            internal WarnLogWriter(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string id, int version, string message)
            {
                logger.Warn(id, version, message);
                return null;
            }
        }

        [Serializable]
        internal sealed class InfoLogWriter : Microsoft.FSharp.Core.OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            [DebuggerNonUserCode]
            internal InfoLogWriter(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string id, int version, string message)
            {
                logger.Info(id, version, message);
                return null;
            }
        }

        [Serializable]
        internal sealed class DebugLogWriter : Microsoft.FSharp.Core.OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            [DebuggerNonUserCode]
            internal DebugLogWriter(ILoggerAdapterV1 logger)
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
        /// Captures one log call's add-on, level and message. Once a logger adapter is available,
        /// it picks the writer by level and sends the add-on's identity along with the message.
        /// </summary>
        [Serializable]
        internal sealed class LogDispatchHandler<T> : Microsoft.FSharp.Core.FSharpFunc<ILoggerAdapterV1, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public T addon;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Utilities.LogLevel level;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string msg;

            [DebuggerNonUserCode]
            internal LogDispatchHandler(T addon, Utilities.LogLevel level, string msg)
            {
                this.addon = addon;
                this.level = level;
                this.msg = msg;
            }

            public override Unit Invoke(ILoggerAdapterV1 logger)
            {
                OptimizedClosures.FSharpFunc<string, int, string, Unit> write;
                // Warn, Info and Debug each map to their own method, Verbose to Debug. Every other
                // level goes to Error.
                switch (level.Tag)
                {
                    case Utilities.LogLevel.Tags.Warn: write = new WarnLogWriter(logger); break;
                    case Utilities.LogLevel.Tags.Info: write = new InfoLogWriter(logger); break;
                    case Utilities.LogLevel.Tags.Verbose:
                    case Utilities.LogLevel.Tags.Debug: write = new DebugLogWriter(logger); break;
                    default: write = new ErrorLogWriter2(logger); break;
                }
                // T has no constraint, so Id and Version are read through dynamic binding at run
                // time. A T without those members, or a Version that cannot be cast to int, throws
                // here instead of failing to compile.
                dynamic source = addon;
                string id = (string)source.Id;
                int version = (int)source.Version;
                // The chosen writer receives the add-on's id and version ahead of the message
                // text.
                return write.Invoke(id, version, msg);
            }
        }

        /// <summary>
        /// Picks only the logger adapter from the loaded parameters, because the logging path has
        /// no use for telemetry.
        /// </summary>
        [Serializable]
        internal sealed class LoggerAdapterSelector5 : Microsoft.FSharp.Core.FSharpFunc<LoadParametersV1, ILoggerAdapterV1>
        {
            [DebuggerNonUserCode]
            internal LoggerAdapterSelector5()
            {
            }

            public override ILoggerAdapterV1 Invoke(LoadParametersV1 p)
            {
                return p.loggerAdapter;
            }
        }

        /// <summary>
        /// Builds the same GetAdapters request as GetAdaptersMsgFactory, as a separate instance for
        /// the logging path.
        /// </summary>
        [Serializable]
        internal sealed class GetAdaptersMsgSource : Microsoft.FSharp.Core.FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>
        {
            [DebuggerNonUserCode]
            internal GetAdaptersMsgSource()
            {
            }

            public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                return LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Curried log function over add-on, level and message, used by the download handlers. Each
        /// call queries the parameter state again, so a logger loaded later is picked up, and calls
        /// made while the state replies None are dropped.
        /// </summary>
        [Serializable]
        internal sealed class LogFunctionWriter<T> : Microsoft.FSharp.Core.OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Unit>
        {
            [DebuggerNonUserCode]
            internal LogFunctionWriter()
            {
            }

            public override Unit Invoke(T addon, Utilities.LogLevel level, string msg)
            {
                // Follows the same request, map and iterate order as the telemetry path, but the
                // mapping keeps only the logger adapter.
                OptionModule.Iterate(new LogDispatchHandler<T>(addon, level, msg), OptionModule.Map(new LoggerAdapterSelector5(), ParameterStateV1.PostAndReply(new GetAdaptersMsgSource(), null)));
                return null;
            }
        }

        /// <summary>
        /// Forwards its argument to the function produced by applying the first string, which
        /// completes a two-string formatter one argument at a time.
        /// </summary>
        [Serializable]
        internal sealed class BoundStringFunction : Microsoft.FSharp.Core.FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> innerFunction;

            [DebuggerNonUserCode]
            internal BoundStringFunction(FSharpFunc<string, string> innerFunction)
            {
                this.innerFunction = innerFunction;
            }

            public override string Invoke(string arg)
            {
                return innerFunction.Invoke(arg);
            }
        }

        /// <summary>
        /// Adapts a curried two-string formatter. Applying the first string yields the partially
        /// applied inner function, wrapped in BoundStringFunction. FSharpFunc.InvokeFast with two
        /// strings on this object therefore runs the outer application first and then the inner
        /// one.
        /// </summary>
        [Serializable]
        internal sealed class FirstArgCurryFunction : Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> outerFunction;

            [DebuggerNonUserCode]
            internal FirstArgCurryFunction(FSharpFunc<string, FSharpFunc<string, string>> outerFunction)
            {
                this.outerFunction = outerFunction;
            }

            public override FSharpFunc<string, string> Invoke(string arg)
            {
                FSharpFunc<string, string> innerFunction = this.outerFunction.Invoke(arg);
                return new UtilitiesV1.BoundStringFunction(innerFunction);
            }
        }

        /// <summary>
        /// Does the same forwarding as BoundStringFunction, paired with FirstArgCurryFunction2 for
        /// the completion message.
        /// </summary>
        [Serializable]
        internal sealed class BoundStringFunction2 : Microsoft.FSharp.Core.FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> innerFunction;

            [DebuggerNonUserCode]
            internal BoundStringFunction2(FSharpFunc<string, string> innerFunction)
            {
                this.innerFunction = innerFunction;
            }

            public override string Invoke(string arg)
            {
                return innerFunction.Invoke(arg);
            }
        }

        /// <summary>
        /// Works like FirstArgCurryFunction and is used by DownloadCompleteHandler2 to format its
        /// log line.
        /// </summary>
        [Serializable]
        internal sealed class FirstArgCurryFunction2 : Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> outerFunction;

            [DebuggerNonUserCode]
            internal FirstArgCurryFunction2(FSharpFunc<string, FSharpFunc<string, string>> outerFunction)
            {
                this.outerFunction = outerFunction;
            }

            public override FSharpFunc<string, string> Invoke(string arg)
            {
                FSharpFunc<string, string> innerFunction = this.outerFunction.Invoke(arg);
                return new UtilitiesV1.BoundStringFunction2(innerFunction);
            }
        }

        /// <summary>
        /// Continuation run on the downloaded bytes. It records DownloadComplete and passes the
        /// bytes through unchanged as the success side of the choice.
        /// </summary>
        [Serializable]
        internal sealed class DownloadCompleteHandler2<T> : Microsoft.FSharp.Core.FSharpFunc<byte[], FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// When true the event goes only to telemetry; when false it is logged at Info instead.
            /// No event is sent to both.
            /// </summary>
            public bool trackAction;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public T addon;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string manifestUrl;

            /// <summary>
            /// Curried telemetry function taking action, detail, metadata and add-on, in that
            /// order.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<Utilities.AddonActionStrings, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, Microsoft.FSharp.Core.FSharpFunc<T, Unit>>>> telemetryFunction;

            /// <summary>
            /// Curried log function taking add-on, level and message, in that order.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<T, Microsoft.FSharp.Core.FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.FSharpFunc<string, Unit>>> logFunction;

            [DebuggerNonUserCode]
            internal DownloadCompleteHandler2(bool trackAction, T addon, string manifestUrl, Microsoft.FSharp.Core.FSharpFunc<Utilities.AddonActionStrings, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, Microsoft.FSharp.Core.FSharpFunc<T, Unit>>>> telemetryFunction, Microsoft.FSharp.Core.FSharpFunc<T, Microsoft.FSharp.Core.FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(byte[] content)
            {
                if (trackAction)
                {
                    // Sends the manifest URL as the detail and None (null) as the metadata. The
                    // downloaded content is neither inspected nor reported.
                    Microsoft.FSharp.Core.FSharpFunc<Utilities.AddonActionStrings, Microsoft.FSharp.Core.FSharpOption<string>>.InvokeFast(this.telemetryFunction, Utilities.AddonActionStrings.DownloadComplete, Microsoft.FSharp.Core.FSharpOption<string>.Some(this.manifestUrl), (Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>)null, this.addon);
                }
                else
                {
                    // Builds a formatter for "%s: %s". For an action whose ToString text is A and
                    // a manifest URL u, the logged line is "A: u".
                    Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>> format = Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    Microsoft.FSharp.Core.FSharpFunc<T, Utilities.LogLevel>.InvokeFast(this.logFunction, this.addon, Utilities.LogLevel.Info, Microsoft.FSharp.Core.FSharpFunc<string, string>.InvokeFast(new UtilitiesV1.FirstArgCurryFunction2(format), Utilities.AddonActionStrings.DownloadComplete.ToString(), this.manifestUrl));
                }

                // Wraps the bytes as a success. An empty array is returned the same way, because
                // no length check is made.
                return Utilities.either.Return<byte[], Utilities.ChoiceMessage>(content);
            }
        }

        /// <summary>
        /// Start of the download chain, taking the Uri to fetch. It holds the same captured values
        /// as DownloadCompleteHandler2 plus the downloader, and passes them on when it builds that
        /// continuation.
        /// </summary>
        [Serializable]
        internal sealed class DownloadStartHandler2<T> : Microsoft.FSharp.Core.FSharpFunc<Uri, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            public bool trackAction;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public T addon;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public IDownloaderV1 downloader;

            /// <summary>
            /// Used only as event detail and log text; the bytes are fetched from the Uri argument,
            /// not from this value.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string manifestUrl;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<Utilities.AddonActionStrings, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, Microsoft.FSharp.Core.FSharpFunc<T, Unit>>>> telemetryFunction;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<T, Microsoft.FSharp.Core.FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.FSharpFunc<string, Unit>>> logFunction;

            [DebuggerNonUserCode]
            internal DownloadStartHandler2(bool trackAction, T addon, IDownloaderV1 downloader, string manifestUrl, Microsoft.FSharp.Core.FSharpFunc<Utilities.AddonActionStrings, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, Microsoft.FSharp.Core.FSharpFunc<T, Unit>>>> telemetryFunction, Microsoft.FSharp.Core.FSharpFunc<T, Microsoft.FSharp.Core.FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.FSharpFunc<string, Unit>>> logFunction)
            {
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Uri uri)
            {
                FSharpx.Choice.EitherBuilder either = Utilities.either;
                // The start event is recorded before the download begins, so a failed download
                // still leaves a start record but no completion record.
                if (this.trackAction)
                {
                    Microsoft.FSharp.Core.FSharpFunc<Utilities.AddonActionStrings, Microsoft.FSharp.Core.FSharpOption<string>>.InvokeFast(this.telemetryFunction, Utilities.AddonActionStrings.DownloadStart, Microsoft.FSharp.Core.FSharpOption<string>.Some(this.manifestUrl), (Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>)null, this.addon);
                }
                else
                {
                    Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>> format = Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    Microsoft.FSharp.Core.FSharpFunc<T, Utilities.LogLevel>.InvokeFast(this.logFunction, this.addon, Utilities.LogLevel.Info, Microsoft.FSharp.Core.FSharpFunc<string, string>.InvokeFast(new UtilitiesV1.FirstArgCurryFunction(format), Utilities.AddonActionStrings.DownloadStart.ToString(), this.manifestUrl));
                }

                // OptionToChoice receives an Action message naming FailureServiceTagCsv, with
                // detail "downloading" and no metadata, to use when the downloader returns
                // nothing. Bind runs DownloadCompleteHandler2 only on the success side and
                // otherwise returns that failure message unchanged. The failure message does not
                // carry the Uri or the manifest URL.
                return either.Bind(Utilities.OptionToChoice<Utilities.ChoiceMessage, byte[]>(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FailureServiceTagCsv, Microsoft.FSharp.Core.FSharpOption<string>.Some("downloading"), null)), this.downloader.DownloadByteArray(uri)), new UtilitiesV1.DownloadCompleteHandler2<T>(this.trackAction, this.addon, this.manifestUrl, this.telemetryFunction, this.logFunction));
            }
        }
    }
}
