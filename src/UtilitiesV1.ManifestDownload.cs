/*
 * Sends log messages to an add-on's logger adapter and runs a guarded manifest download as a chain
 * of steps. For logging, LogWithAdapters asks ParameterStateV1 for the current load parameters and
 * takes their logger adapter. LogMessageToAdapter then sends the message to the Warn, Info, Debug
 * or error writer, together with the add-on's Id and Version. For the download,
 * DownloadGuardHandler, UriParseHandler, DownloadStartHandler and DownloadCompleteHandler are
 * nested FSharpx either binds. Each step runs the next only when it yields a success Choice, so
 * the caller gets the first failure message. The add-on, downloader, URL, trackAction flag and the
 * telemetry and log functions pass unchanged from step to step.
 */
namespace Addon.Common {
    using AddOn.Interfaces.V1;
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Control;
    using Microsoft.FSharp.Core;
    using System;
    
    public static partial class UtilitiesV1 {
        
        /// <summary>
        /// Function object that writes one warning through the captured logger adapter;
        /// LogMessageToAdapter picks it for the Warn level.
        /// </summary>
        [Serializable()]
        internal sealed class WarnLogClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
            
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal WarnLogClosure(AddOn.Interfaces.V1.ILoggerAdapterV1 logger) {
                this.logger = logger;
            }
            
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public AddOn.Interfaces.V1.ILoggerAdapterV1 logger;
            
            /// <summary>
            /// The arguments go straight through in the order id, version, message, and the
            /// adapter's return is not used.
            /// </summary>
            public override Unit Invoke(string id, int version, string message) {
                this.logger.Warn(id ,version ,message);
                // F# Unit is represented as null, so null is the only value returned here and in
                // the Info and Debug writers.
                return null;
            }
        }
        
        /// <summary>
        /// Same shape as WarnLogClosure, but writes through the adapter's Info method.
        /// </summary>
        [Serializable()]
        internal sealed class InfoLogClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
            
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal InfoLogClosure(AddOn.Interfaces.V1.ILoggerAdapterV1 logger) {
                this.logger = logger;
            }
            
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public AddOn.Interfaces.V1.ILoggerAdapterV1 logger;
            
            public override Unit Invoke(string id, int version, string message) {
                this.logger.Info(id ,version ,message);
                return null;
            }
        }
        
        /// <summary>
        /// Same shape again, writing through Debug; LogMessageToAdapter uses it for both the Debug
        /// and Verbose levels.
        /// </summary>
        [Serializable()]
        internal sealed class DebugLogClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
            
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal DebugLogClosure(AddOn.Interfaces.V1.ILoggerAdapterV1 logger) {
                this.logger = logger;
            }
            
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public AddOn.Interfaces.V1.ILoggerAdapterV1 logger;
            
            public override Unit Invoke(string id, int version, string message) {
                this.logger.Debug(id ,version ,message);
                return null;
            }
        }
        
        [Serializable()]
        internal sealed partial class LogMessageToAdapter<T> : FSharpFunc<AddOn.Interfaces.V1.ILoggerAdapterV1, Unit> {
            
            /// <summary>
            /// Captures the add-on, level and text so the message can be delivered later, once a
            /// logger adapter has been found.
            /// </summary>
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal LogMessageToAdapter(T addon, Addon.Common.Utilities.LogLevel level, string msg) {
                this.addon = addon;
                this.level = level;
                this.msg = msg;
            }
            
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public T addon;
            
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Addon.Common.Utilities.LogLevel level;
            
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public string msg;
            
            /// <summary>
            /// Picks a writer from the level's union tag, reads the add-on's identity, then makes a
            /// single write call on the adapter it was given.
            /// </summary>
            public override Unit Invoke(AddOn.Interfaces.V1.ILoggerAdapterV1 logger) {
                OptimizedClosures.FSharpFunc<string, int, string, Unit> write;
                // Warn, Info and Debug each map to their own method, Verbose to Debug. Every other
                // level goes to Error.
                switch (this.level.Tag) {
                    case Addon.Common.Utilities.LogLevel.Tags.Warn: write = new WarnLogClosure(logger); break;
                    case Addon.Common.Utilities.LogLevel.Tags.Info: write = new InfoLogClosure(logger); break;
                    case Addon.Common.Utilities.LogLevel.Tags.Verbose:
                    case Addon.Common.Utilities.LogLevel.Tags.Debug: write = new DebugLogClosure(logger); break;
                    default: write = new ErrorLogWriter(logger); break;
                }
                // T has no constraint, so Id and Version are read through dynamic binding at run
                // time. An add-on type without these members throws a binder exception here, and
                // the casts throw if the values cannot be converted to string and int.
                dynamic source = this.addon;
                string id = (string)source.Id;
                int version = (int)source.Version;
                // For example, level Verbose, add-on Id "a", Version 3 and text "x" end up as
                // logger.Debug("a", 3, "x").
                return write.Invoke(id, version, this.msg);
            }
        }
        
        /// <summary>
        /// Projection used with Option.map to take the logger adapter out of the load parameters.
        /// </summary>
        [Serializable()]
        internal sealed class LoggerAdapterSelector4 : FSharpFunc<AddOn.Interfaces.V1.LoadParametersV1, AddOn.Interfaces.V1.ILoggerAdapterV1> {
            
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal LoggerAdapterSelector4() {
            }
            
            public override AddOn.Interfaces.V1.ILoggerAdapterV1 Invoke(AddOn.Interfaces.V1.LoadParametersV1 p) {
                return p.loggerAdapter;
            }
        }
        
        /// <summary>
        /// Wraps the reply channel that PostAndReply supplies into a GetAdapters request, so the
        /// reply can carry the optional load parameters.
        /// </summary>
        [Serializable()]
        internal sealed class GetAdaptersMessageFactory5 : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs> {
            
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal GetAdaptersMessageFactory5() {
            }
            
            public override LoadParameterMsgs Invoke(Microsoft.FSharp.Control.FSharpAsyncReplyChannel<Microsoft.FSharp.Core.FSharpOption<AddOn.Interfaces.V1.LoadParametersV1>> rc) {
                return LoadParameterMsgs.NewGetAdapters(rc);
            }
        }
        
        /// <summary>
        /// Three-argument logger taking add-on, level and text, built to be invoked with all three
        /// arguments at once.
        /// </summary>
        [Serializable()]
        internal sealed class LogWithAdapters<T> : OptimizedClosures.FSharpFunc<T, Addon.Common.Utilities.LogLevel, string, Unit> {
            
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal LogWithAdapters() {
            }
            
            /// <summary>
            /// Asks for the load parameters, keeps their logger adapter and sends the message only
            /// when one exists. When the reply is None, nothing is written and Unit is returned.
            /// </summary>
            public override Unit Invoke(T addon, Addon.Common.Utilities.LogLevel level, string msg) {
                // The second PostAndReply argument is null, which is None for an F# option.
                OptionModule.Iterate<AddOn.Interfaces.V1.ILoggerAdapterV1>(new LogMessageToAdapter<T>(addon, level, msg), OptionModule.Map<AddOn.Interfaces.V1.LoadParametersV1, AddOn.Interfaces.V1.ILoggerAdapterV1>(new LoggerAdapterSelector4(), ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new GetAdaptersMessageFactory5(), null)));
                return null;
            }
        }
        
        /// <summary>
        /// Wraps the one-argument remainder of the "%s: %s" formatter; invoking it with the second
        /// string yields the finished text.
        /// </summary>
        [Serializable()]
        internal sealed class InnerStringFunction : FSharpFunc<string, string> {
            
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal InnerStringFunction(Microsoft.FSharp.Core.FSharpFunc<string, string> innerFunction) {
                this.innerFunction = innerFunction;
            }
            
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<string, string> innerFunction;
            
            public override string Invoke(string value) {
                return this.innerFunction.Invoke(value);
            }
        }
        
        /// <summary>
        /// Curried adapter over the "%s: %s" formatter used by DownloadStartHandler. The first
        /// string goes to the formatter now, and the result is wrapped so the second string can be
        /// applied next.
        /// </summary>
        [Serializable()]
        internal sealed class FormatStringFunction : FSharpFunc<string, FSharpFunc<string, string>> {
            
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal FormatStringFunction(Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>> outerFunction) {
                this.outerFunction = outerFunction;
            }
            
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>> outerFunction;
            
            /// <summary>
            /// InvokeFast("X", "Y") on a plain FSharpFunc runs as Invoke("X"), then Invoke("Y") on
            /// the returned InnerStringFunction, giving "X: Y".
            /// </summary>
            public override FSharpFunc<string, string> Invoke(string value) {
                Microsoft.FSharp.Core.FSharpFunc<string, string> innerFunction = this.outerFunction.Invoke(value);
                return new InnerStringFunction(innerFunction);
            }
        }
        
        /// <summary>
        /// Behaves exactly like InnerStringFunction, paired with FormatStringFunction2.
        /// </summary>
        [Serializable()]
        internal sealed class InnerStringFunction2 : FSharpFunc<string, string> {
            
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal InnerStringFunction2(Microsoft.FSharp.Core.FSharpFunc<string, string> innerFunction) {
                this.innerFunction = innerFunction;
            }
            
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<string, string> innerFunction;
            
            public override string Invoke(string value) {
                return this.innerFunction.Invoke(value);
            }
        }
        
        /// <summary>
        /// Same currying as FormatStringFunction, used by DownloadCompleteHandler to format the
        /// completion message.
        /// </summary>
        [Serializable()]
        internal sealed class FormatStringFunction2 : FSharpFunc<string, FSharpFunc<string, string>> {
            
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal FormatStringFunction2(Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>> outerFunction) {
                this.outerFunction = outerFunction;
            }
            
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>> outerFunction;
            
            public override FSharpFunc<string, string> Invoke(string value) {
                Microsoft.FSharp.Core.FSharpFunc<string, string> innerFunction = this.outerFunction.Invoke(value);
                return new InnerStringFunction2(innerFunction);
            }
        }
        
        /// <summary>
        /// Last step of the download chain: it receives the downloaded bytes, reports completion
        /// and hands the bytes back as the success result.
        /// </summary>
        [Serializable()]
        internal sealed class DownloadCompleteHandler<T> : FSharpFunc<byte[], FSharpChoice<byte[], Addon.Common.Utilities.ChoiceMessage>> {
            
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal DownloadCompleteHandler(bool trackAction, T addon, string manifestUrl, Microsoft.FSharp.Core.FSharpFunc<Addon.Common.Utilities.AddonActionStrings, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, Microsoft.FSharp.Core.FSharpFunc<T, Unit>>>> telemetryFunction, Microsoft.FSharp.Core.FSharpFunc<T, Microsoft.FSharp.Core.FSharpFunc<Addon.Common.Utilities.LogLevel, Microsoft.FSharp.Core.FSharpFunc<string, Unit>>> logFunction) {
                this.trackAction = trackAction;
                this.addon = addon;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }
            
            public T addon;
            
            public string manifestUrl;
            
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<Addon.Common.Utilities.AddonActionStrings, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, Microsoft.FSharp.Core.FSharpFunc<T, Unit>>>> telemetryFunction;
            
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<T, Microsoft.FSharp.Core.FSharpFunc<Addon.Common.Utilities.LogLevel, Microsoft.FSharp.Core.FSharpFunc<string, Unit>>> logFunction;
            
            /// <summary>
            /// Chooses how both the start and complete steps report: true sends telemetry, false
            /// writes an Info log line instead, and never both.
            /// </summary>
            public bool trackAction;
            
            /// <summary>
            /// Completion is reported only after a successful download, because failures
            /// short-circuit in DownloadStartHandler's bind and never reach this handler.
            /// </summary>
            public override FSharpChoice<byte[], Addon.Common.Utilities.ChoiceMessage> Invoke(byte[] content) {
                if (this.trackAction) {
                    // The telemetry function takes the action, an optional detail, an optional
                    // property map and the add-on. The URL goes in as the detail, and null passes
                    // None for the map.
                    FSharpFunc<Addon.Common.Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(this.telemetryFunction, Addon.Common.Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(this.manifestUrl), null, this.addon);
                }
                else {
                    // A new formatter for "%s: %s" is built each time this branch runs.
                    Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, System.Tuple<string, string>>("%s: %s"));
                    // Logs text at Info level in the form "<DownloadComplete text>:
                    // <manifestUrl>", where the first part comes from the action value's ToString.
                    FSharpFunc<T, Addon.Common.Utilities.LogLevel>.InvokeFast<string, Unit>(this.logFunction, this.addon, Addon.Common.Utilities.LogLevel.Info, FSharpFunc<string, string>.InvokeFast<string>(new FormatStringFunction2(format), Addon.Common.Utilities.AddonActionStrings.DownloadComplete.ToString(), this.manifestUrl));
                }
                // The bytes are returned unchanged as Choice1Of2, so this handler itself never
                // produces a failure.
                return Addon.Common.Utilities.either.Return<byte[], Addon.Common.Utilities.ChoiceMessage>(content);
            }
        }
        
        /// <summary>
        /// Download step of the chain: it takes the parsed absolute Uri, reports the start, fetches
        /// the bytes and binds the result into DownloadCompleteHandler.
        /// </summary>
        [Serializable()]
        internal sealed class DownloadStartHandler<T> : FSharpFunc<Uri, FSharpChoice<byte[], Addon.Common.Utilities.ChoiceMessage>> {
            
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal DownloadStartHandler(bool trackAction, T addon, AddOn.Interfaces.V1.IDownloaderV1 downloader, string manifestUrl, Microsoft.FSharp.Core.FSharpFunc<Addon.Common.Utilities.AddonActionStrings, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, Microsoft.FSharp.Core.FSharpFunc<T, Unit>>>> telemetryFunction, Microsoft.FSharp.Core.FSharpFunc<T, Microsoft.FSharp.Core.FSharpFunc<Addon.Common.Utilities.LogLevel, Microsoft.FSharp.Core.FSharpFunc<string, Unit>>> logFunction) {
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }
            
            public T addon;
            
            public AddOn.Interfaces.V1.IDownloaderV1 downloader;
            
            public string manifestUrl;
            
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<Addon.Common.Utilities.AddonActionStrings, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, Microsoft.FSharp.Core.FSharpFunc<T, Unit>>>> telemetryFunction;
            
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<T, Microsoft.FSharp.Core.FSharpFunc<Addon.Common.Utilities.LogLevel, Microsoft.FSharp.Core.FSharpFunc<string, Unit>>> logFunction;
            
            public bool trackAction;
            
            /// <summary>
            /// The start is reported before the fetch, so a failed download still leaves a start
            /// record with no matching completion.
            /// </summary>
            public override FSharpChoice<byte[], Addon.Common.Utilities.ChoiceMessage> Invoke(Uri uri) {
                FSharpx.Choice.EitherBuilder either = Addon.Common.Utilities.either;
                if (this.trackAction) {
                    FSharpFunc<Addon.Common.Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(this.telemetryFunction, Addon.Common.Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some(this.manifestUrl), null, this.addon);
                }
                else {
                    Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, System.Tuple<string, string>>("%s: %s"));
                    FSharpFunc<T, Addon.Common.Utilities.LogLevel>.InvokeFast<string, Unit>(this.logFunction, this.addon, Addon.Common.Utilities.LogLevel.Info, FSharpFunc<string, string>.InvokeFast<string>(new FormatStringFunction(format), Addon.Common.Utilities.AddonActionStrings.DownloadStart.ToString(), this.manifestUrl));
                }
                // The downloader's result becomes a Choice whose failure side is an Action of
                // FailureServiceTagCsv with detail "downloading" and no properties. On that
                // failure Bind returns it as is, and DownloadCompleteHandler is not called.
                return either.Bind<byte[], Addon.Common.Utilities.ChoiceMessage, byte[]>(Addon.Common.Utilities.OptionToChoice<Addon.Common.Utilities.ChoiceMessage, byte[]>(Addon.Common.Utilities.ChoiceMessage.NewAction(new System.Tuple<Addon.Common.Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Addon.Common.Utilities.AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("downloading"), null)), this.downloader.DownloadByteArray(uri)), new DownloadCompleteHandler<T>(this.trackAction, this.addon, this.manifestUrl, this.telemetryFunction, this.logFunction));
            }
        }
        
        /// <summary>
        /// Parsing step of the chain: it turns the captured manifest URL into an absolute Uri
        /// before any download is reported or attempted.
        /// </summary>
        [Serializable()]
        internal sealed class UriParseHandler<T> : FSharpFunc<Unit, FSharpChoice<byte[], Addon.Common.Utilities.ChoiceMessage>> {
            
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal UriParseHandler(bool trackAction, T addon, AddOn.Interfaces.V1.IDownloaderV1 downloader, string manifestUrl, Microsoft.FSharp.Core.FSharpFunc<Addon.Common.Utilities.AddonActionStrings, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, Microsoft.FSharp.Core.FSharpFunc<T, Unit>>>> telemetryFunction, Microsoft.FSharp.Core.FSharpFunc<T, Microsoft.FSharp.Core.FSharpFunc<Addon.Common.Utilities.LogLevel, Microsoft.FSharp.Core.FSharpFunc<string, Unit>>> logFunction) {
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }
            
            public T addon;
            
            public AddOn.Interfaces.V1.IDownloaderV1 downloader;
            
            public string manifestUrl;
            
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<Addon.Common.Utilities.AddonActionStrings, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, Microsoft.FSharp.Core.FSharpFunc<T, Unit>>>> telemetryFunction;
            
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<T, Microsoft.FSharp.Core.FSharpFunc<Addon.Common.Utilities.LogLevel, Microsoft.FSharp.Core.FSharpFunc<string, Unit>>> logFunction;
            
            public bool trackAction;
            
            public override FSharpChoice<byte[], Addon.Common.Utilities.ChoiceMessage> Invoke(Unit unitVar) {
                Uri uri;
                FSharpChoice<Uri, Addon.Common.Utilities.ChoiceMessage> parsed;
                FSharpx.Choice.EitherBuilder either = Addon.Common.Utilities.either;
                // UriKind.Absolute rejects relative text such as "files/manifest.json", and
                // TryCreate returns false for a null string. Both cases go to the failure branch
                // instead of throwing.
                if (Uri.TryCreate(this.manifestUrl, UriKind.Absolute, out uri)) {
                    parsed = FSharpChoice<Uri, Addon.Common.Utilities.ChoiceMessage>.NewChoice1Of2(uri);
                }
                else {
                    // A parse failure becomes an Action of Parsing with detail "Failed to parse
                    // url"; the URL itself is not included.
                    parsed = FSharpChoice<Uri, Addon.Common.Utilities.ChoiceMessage>.NewChoice2Of2(Addon.Common.Utilities.ChoiceMessage.NewAction(new System.Tuple<Addon.Common.Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Addon.Common.Utilities.AddonActionStrings.Parsing, FSharpOption<string>.Some("Failed to parse url"), null)));
                }
                // On a parse failure Bind returns the error directly, so neither the start report
                // nor the download happens.
                return either.Bind<Uri, Addon.Common.Utilities.ChoiceMessage, byte[]>(parsed, new DownloadStartHandler<T>(this.trackAction, this.addon, this.downloader, this.manifestUrl, this.telemetryFunction, this.logFunction));
            }
        }
        
        /// <summary>
        /// Entry step of the chain: it checks through the app state whether downloading is allowed,
        /// and only then runs the parsing, download and completion steps.
        /// </summary>
        [Serializable()]
        internal sealed class DownloadGuardHandler<T> : FSharpFunc<Unit, FSharpChoice<byte[], Addon.Common.Utilities.ChoiceMessage>> {
            
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            internal DownloadGuardHandler(bool trackAction, T addon, AddOn.Interfaces.V1.IDownloaderV1 downloader, AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, string manifestUrl, Microsoft.FSharp.Core.FSharpFunc<Addon.Common.Utilities.AddonActionStrings, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, Microsoft.FSharp.Core.FSharpFunc<T, Unit>>>> telemetryFunction, Microsoft.FSharp.Core.FSharpFunc<T, Microsoft.FSharp.Core.FSharpFunc<Addon.Common.Utilities.LogLevel, Microsoft.FSharp.Core.FSharpFunc<string, Unit>>> logFunction) {
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.appstate = appstate;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }
            
            public T addon;
            
            public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
            
            public AddOn.Interfaces.V1.IDownloaderV1 downloader;
            
            public string manifestUrl;
            
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<Addon.Common.Utilities.AddonActionStrings, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<string>, Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string, string>>, Microsoft.FSharp.Core.FSharpFunc<T, Unit>>>> telemetryFunction;
            
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Microsoft.FSharp.Core.FSharpFunc<T, Microsoft.FSharp.Core.FSharpFunc<Addon.Common.Utilities.LogLevel, Microsoft.FSharp.Core.FSharpFunc<string, Unit>>> logFunction;
            
            public bool trackAction;
            
            /// <summary>
            /// The Unit argument only defers the work until the chain is invoked, and the app state
            /// is consulted again on each invocation.
            /// </summary>
            public override FSharpChoice<byte[], Addon.Common.Utilities.ChoiceMessage> Invoke(Unit unitVar) {
                // A failure from DownloadAllowedV1 is passed back to the caller unchanged and
                // stops the chain before the URL is parsed.
                return Addon.Common.Utilities.either.Bind<Unit, Addon.Common.Utilities.ChoiceMessage, byte[]>(UtilitiesV1.DownloadAllowedV1(this.appstate), new UriParseHandler<T>(this.trackAction, this.addon, this.downloader, this.manifestUrl, this.telemetryFunction, this.logFunction));
            }
        }
    }
}
