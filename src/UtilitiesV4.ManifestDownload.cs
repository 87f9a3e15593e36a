using System;
using System.Linq;
using AddOn.Interfaces.V1;
using System.Diagnostics;
using FSharpx;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Addon.Interfaces.V4;

namespace Addon.Common
{
    /// <summary>
    /// Represents the type UtilitiesV4.
    /// </summary>
    public static partial class UtilitiesV4
    {
        
        /// <summary>
        /// Closure that writes an information entry to a logger.
        /// </summary>
        [Serializable()]
        internal sealed class InfoLogClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            
            /// <summary>
            /// backing store for <c>logger</c>.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;
            
            /// <summary>
            /// initializes a new instance of the <see cref="InfoLogClosure" /> closure.
            /// </summary>
            /// <param name="logger">the incoming value of closure</param>
            [DebuggerNonUserCode()]
            internal InfoLogClosure(ILoggerAdapterV1 logger)
            {
                // Every Invoke writes to this same adapter instance.
                this.logger = logger;
            }
            
            /// <summary>
            /// execute the closure associated with the type
            /// </summary>
            public override Unit Invoke(string id, int version, string message)
            {
                // The three arguments are forwarded to Info in the order they arrive.
                logger.Info(id, version, message);
                // F# represents unit as null in compiled code, so null is the normal result here,
                // not a failure.
                return null;
            }
        }
        
        /// <summary>
        /// Closure that writes a debug entry to a logger.
        /// </summary>
        [Serializable()]
        internal sealed class DebugLogClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            
            /// <summary>
            /// backing store for <c>logger</c>.
            /// </summary>
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;
            
            /// <summary>
            /// initializes a new instance of the <see cref="DebugLogClosure" /> closure.
            /// </summary>
            /// <param name="logger">the incoming value for the closure</param>
            [DebuggerNonUserCode()]
            internal DebugLogClosure(ILoggerAdapterV1 logger)
            {
                // Every Invoke writes debug entries to this same adapter instance.
                this.logger = logger;
            }
            
            /// <summary>
            /// executes the closure encapsulated in the type.
            /// </summary>
            public override Unit Invoke(string id, int version, string message)
            {
                // This is the only difference from InfoLogClosure: the entry goes to Debug instead
                // of Info.
                logger.Debug(id, version, message);
                // F# unit is null in compiled code, so returning null is the expected result.
                return null;
            }
        }
        
        /// <summary>
        /// Closure that dispatches a message to a logger according to its level.
        /// </summary>
        [Serializable()]
        internal sealed class LogLevelDispatcher<T> : FSharpFunc<ILoggerAdapterV1, Unit>
        {
            
            /// <summary>
            /// backing store for <c>addon</c>.
            /// </summary>
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public T addon;
            
            /// <summary>
            /// backing store for <c>level</c>.
            /// </summary>
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public Utilities.LogLevel level;
            
            /// <summary>
            /// backing store for <c>msg</c>.
            /// </summary>
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public string msg;
            
            /// <summary>
            /// initializes a new instance of the <see cref="LogLevelDispatcher{T}" /> closure.
            /// </summary>
            /// <param name="addon">the incoming value of closure</param>
            /// <param name="level">the incoming value of closure</param>
            /// <param name="msg">the incoming value of closure</param>
            [DebuggerNonUserCode()]
            internal LogLevelDispatcher(T addon, Utilities.LogLevel level, string msg)
            {
                // The call's addon, level and message are captured so they are available when the
                // dispatcher is applied to a logger adapter.
                this.addon = addon;
                this.level = level;
                this.msg = msg;
            }
            
            /// <summary>
            /// Writes the message with the add-on's Id and Version: Warn, Info and Debug go to
            /// their own method, Verbose to Debug, every other level to Error.
            /// </summary>
            public override Unit Invoke(ILoggerAdapterV1 logger)
            {
                OptimizedClosures.FSharpFunc<string, int, string, Unit> write;
                switch (level.Tag)
                {
                    case Utilities.LogLevel.Tags.Warn: write = new LogWarnClosure(logger); break;
                    case Utilities.LogLevel.Tags.Info: write = new InfoLogClosure(logger); break;
                    case Utilities.LogLevel.Tags.Verbose:
                    case Utilities.LogLevel.Tags.Debug: write = new DebugLogClosure(logger); break;
                    default: write = new LogErrorClosure(logger); break;
                }
                dynamic source = addon;
                string id = (string)source.Id;
                int version = (int)source.Version;
                return write.Invoke(id, version, msg);
            }
        }
        
        /// <summary>
        /// Closure that selects the logger adapter from the load parameters.
        /// </summary>
        [Serializable()]
        internal sealed class LoggerAdapterSelector2 : FSharpFunc<LoadParametersV4, ILoggerAdapterV1>
        {
            /// <summary>
            /// This holds no captured state, so every instance selects the adapter in the same way.
            /// </summary>
            [DebuggerNonUserCode()]
            internal LoggerAdapterSelector2() { }

            /// <summary>
            /// executes the closure encapsulated in the type.
            /// </summary>
            /// <param name="p"><c>LoadParametersV4</c> argument.</param>
            /// <returns>The logger adapter of the parameters.</returns>
            public override ILoggerAdapterV1 Invoke(LoadParametersV4 p)
            {
                // Map calls this only when parameters were returned, so p comes from a Some value.
                return p.loggerAdapter;
            }
        }
        
        /// <summary>
        /// Closure that builds the message requesting the adapters.
        /// </summary>
        [Serializable()]
        internal sealed class GetAdaptersMessageFactory2 : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>>, LoadParameterMsgsV4>
        {
            
            /// <summary>
            /// initializes a new instance of the <see cref="GetAdaptersMessageFactory2" /> closure.
            /// </summary>
            [DebuggerNonUserCode()]
            internal GetAdaptersMessageFactory2() { }
            
            /// <summary>
            /// execute the closure associated with the type
            /// </summary>
            /// <param name="rc">the argument passed into func</param>
            /// <returns>an argument of LoadParameterMsgsV4 type</returns>
            public override UtilitiesV4.LoadParameterMsgsV4 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>> rc)
            {
                // The reply channel is wrapped in a GetAdapters request, and the answer is either
                // the loaded parameters or None.
                return LoadParameterMsgsV4.NewGetAdapters(rc);
            }
        }
        
        /// <summary>
        /// Closure that logs a message through the currently loaded logger adapter.
        /// </summary>
        [Serializable()]
        internal sealed class LogToAdapters<T> : OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Unit>
        {
            
            /// <summary>
            /// initializes a new instance of the <see cref="LogToAdapters{T}" /> closure.
            /// </summary>
            [DebuggerNonUserCode()]
            internal LogToAdapters() { }
            
            /// <summary>
            /// execute the closure associated with the type
            /// </summary>
            /// <param name="addon">the closure argument</param>
            /// <param name="level">the closure argument</param>
            /// <param name="msg">the closure argument</param>
            /// <returns>A return value of unit</returns>
            public override Unit Invoke(T addon, Utilities.LogLevel level, string msg)
            {
                // Read from the inside out. First the state is asked for the current load
                // parameters, with null standing for F# None as the optional timeout argument.
                // Then Map picks the logger adapter, and Iterate hands it to the dispatcher. When
                // the reply is None, because no parameters are loaded, Map and Iterate both skip
                // and the message is dropped without an error.
                OptionModule.Iterate<ILoggerAdapterV1>(new UtilitiesV4.LogLevelDispatcher<T>(addon, level, msg), OptionModule.Map<LoadParametersV4, ILoggerAdapterV1>(new UtilitiesV4.LoggerAdapterSelector2(), ParameterStateV4.PostAndReply<FSharpOption<LoadParametersV4>>(new UtilitiesV4.GetAdaptersMessageFactory2(), null)));
                return null;
            }
        }
        
        /// <summary>
        /// Closure that logs and tracks an add-on action through the currently loaded adapters
        /// (TelemetryAddonActionV4); the default telemetry function of DownloadManifestFileV4.
        /// </summary>
        [Serializable()]
        internal sealed class TelemetryToAdapters<T> : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, T, Unit>
        {
            
            /// <summary>
            /// initializes a new instance of the <see cref="TelemetryToAdapters{T}" /> closure.
            /// </summary>
            [DebuggerNonUserCode()]
            internal TelemetryToAdapters() { }
            
            /// <summary>
            /// execute the closure associated with the type
            /// </summary>
            /// <returns>A return value of unit</returns>
            public override Unit Invoke(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                // Nothing is logged or tracked while no parameters are loaded.
                UtilitiesV4.TelemetryAddonActionV4<T>(action, details, metaData, addon);
                return null;
            }
        }
        
        /// <summary>
        /// Closure that applies the wrapped function.
        /// </summary>
        [Serializable()]
        internal sealed class DownloadStartStringPartial : FSharpFunc<string, string>
        {
            
            /// <summary>
            /// backing store for <c>WrappedFunction</c>.
            /// </summary>
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> WrappedFunction;
            
            /// <summary>
            /// initializes a new instance of the <see cref="DownloadStartStringPartial" /> closure.
            /// </summary>
            /// <param name="wrappedFunction">the incoming value of closure</param>
            [DebuggerNonUserCode()]
            internal DownloadStartStringPartial(FSharpFunc<string, string> wrappedFunction)
            {
                // The wrapped function is the formatter after its first string has been applied.
                this.WrappedFunction = wrappedFunction;
            }
            
            /// <summary>
            /// execute the closure associated with the type
            /// </summary>
            public override string Invoke(string argument)
            {
                // Supplying the second string completes the format and yields the finished
                // message.
                return this.WrappedFunction.Invoke(argument);
            }
        }

        /// <summary>
        /// Closure that applies the first argument of a curried formatter.
        /// </summary>
        [Serializable()]
        internal sealed class DownloadStartStringCurry : FSharpFunc<string, FSharpFunc<string, string>>
        {
            
            /// <summary>
            /// backing store for <c>FirstStep</c>.
            /// </summary>
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> FirstStep;
            
            /// <summary>
            /// initializes a new instance of the <see cref="DownloadStartStringCurry" /> closure.
            /// </summary>
            /// <param name="firstStep">the incoming value of closure</param>
            [DebuggerNonUserCode()]
            internal DownloadStartStringCurry(FSharpFunc<string, FSharpFunc<string, string>> firstStep)
            {
                // The formatter is kept uncalled until Invoke receives the first string.
                this.FirstStep = firstStep;
            }
            
            /// <summary>
            /// execute the closure associated with the type
            /// </summary>
            public override FSharpFunc<string, string> Invoke(string argument)
            {
                FSharpFunc<string, string> partial;
                // Applying the first string yields a function that still waits for the second.
                // Wrapping it keeps the two-step application the curried format expects.
                partial = this.FirstStep.Invoke(argument);
                return new UtilitiesV4.DownloadStartStringPartial(partial);
            }
        }
        
        /// <summary>
        /// Closure that applies the wrapped function.
        /// </summary>
        [Serializable()]
        internal sealed class DownloadCompleteStringPartial : FSharpFunc<string, string>
        {
            
            /// <summary>
            /// backing store for <c>WrappedFunction</c>.
            /// </summary>
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> WrappedFunction;
            
            /// <summary>
            /// initializes a new instance of the <see cref="DownloadCompleteStringPartial" /> closure.
            /// </summary>
            /// <param name="wrappedFunction">the incoming value of closure</param>
            [DebuggerNonUserCode()]
            internal DownloadCompleteStringPartial(FSharpFunc<string, string> wrappedFunction)
            {
                // The wrapped function is the completion formatter after its action text has been
                // applied.
                this.WrappedFunction = wrappedFunction;
            }
            
            /// <summary>
            /// execute the closure associated with the type
            /// </summary>
            public override string Invoke(string argument)
            {
                // The second string is applied here, which produces the completion message text.
                return this.WrappedFunction.Invoke(argument);
            }
        }
        
        /// <summary>
        /// Closure that applies the first argument of a curried formatter.
        /// </summary>
        [Serializable()]
        internal sealed class DownloadCompleteStringCurry : FSharpFunc<string, FSharpFunc<string, string>>
        {
            
            /// <summary>
            /// backing store for <c>FirstStep</c>.
            /// </summary>
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> FirstStep;
            
            /// <summary>
            /// initializes a new instance of the <see cref="DownloadCompleteStringCurry" /> closure.
            /// </summary>
            /// <param name="firstStep">the incoming value of closure</param>
            [DebuggerNonUserCode()]
            internal DownloadCompleteStringCurry(FSharpFunc<string, FSharpFunc<string, string>> firstStep)
            {
                // The completion formatter is kept uncalled until Invoke receives the action text.
                this.FirstStep = firstStep;
            }
            
            /// <summary>
            /// execute the closure associated with the type
            /// </summary>
            public override FSharpFunc<string, string> Invoke(string argument)
            {
                FSharpFunc<string, string> partial;
                // The first string is applied here, leaving a function that waits for the address.
                partial = this.FirstStep.Invoke(argument);
                // This copy serves the completion message and behaves like DownloadStartStringCurry.
                return new UtilitiesV4.DownloadCompleteStringPartial(partial);
            }
        }
        
        /// <summary>
        /// Closure that reports a completed download and returns the downloaded bytes.
        /// </summary>
        [Serializable()]
        internal sealed class DownloadCompleteHandler<T> : FSharpFunc<byte[], FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            
            /// <summary>
            /// backing store for <c>trackAction</c>.
            /// </summary>
            public bool trackAction;
            
            /// <summary>
            /// backing store for <c>addon</c>.
            /// </summary>
            public T addon;
            
            /// <summary>
            /// backing store for <c>manifestUrl</c>.
            /// </summary>
            public string manifestUrl;
            
            /// <summary>
            /// backing store for <c>telemetryFunction</c>.
            /// </summary>
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            
            /// <summary>
            /// backing store for <c>logFunction</c>.
            /// </summary>
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
            
            /// <summary>
            /// initializes a new instance of the <see cref="DownloadCompleteHandler{T}" /> closure.
            /// </summary>
            /// <param name="trackAction">the incoming value of closure</param>
            /// <param name="addon">the incoming value of closure</param>
            /// <param name="manifestUrl">the incoming value of closure</param>
            /// <param name="telemetryFunction">the incoming value of closure</param>
            /// <param name="logFunction">the incoming value of closure</param>
            [DebuggerNonUserCode()]
            internal DownloadCompleteHandler(bool trackAction, T addon, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                // All five values come unchanged from DownloadStartHandler. trackAction decides
                // between telemetry and logging for the completion.
                this.trackAction = trackAction;
                this.addon = addon;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }
            
            /// <summary>
            /// execute the closure associated with the type
            /// </summary>
            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(byte[] manifestBytes)
            {
                FSharpChoice<byte[], Utilities.ChoiceMessage> results;
                // trackAction picks exactly one sink. When it is true the completion goes to
                // telemetry, otherwise it goes to an Info log line; it never goes to both.
                if (this.trackAction)
                {
                    // The address is the telemetry detail. None for the map means no extra
                    // properties are attached.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(this.telemetryFunction, Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(this.manifestUrl), null, this.addon);
                }
                else
                {
                    FSharpFunc<string, FSharpFunc<string, string>> format;
                    // The format takes two strings in order: the action text, then the address.
                    format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    // For an address "m.xml" the logged message is the DownloadComplete action's
                    // ToString text followed by ": m.xml".
                    FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(this.logFunction, this.addon, Utilities.LogLevel.Info, FSharpFunc<string, string>.InvokeFast<string>(new UtilitiesV4.DownloadCompleteStringCurry(format), Utilities.AddonActionStrings.DownloadComplete.ToString(), this.manifestUrl));
                }
                // This is reached only after a successful download. The same array is returned as
                // the success case, so the bytes pass through untouched.
                results = Utilities.either.Return<byte[], Utilities.ChoiceMessage>(manifestBytes);
                // The result is the success case carrying the downloaded bytes.
                return results;
            }
        }

        /// <summary>
        /// Closure that reports the start of a download and downloads the manifest.
        /// </summary>
        [Serializable()]
        internal sealed class DownloadStartHandler<T> : FSharpFunc<Uri, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            
            /// <summary>
            /// backing store for <c>trackAction</c>.
            /// </summary>
            public bool trackAction;
            
            /// <summary>
            /// backing store for <c>addon</c>.
            /// </summary>
            public T addon;
            
            /// <summary>
            /// backing store for <c>downloader</c>.
            /// </summary>
            public AddOn.Interfaces.V1.IDownloaderV1 downloader;
            
            /// <summary>
            /// backing store for <c>manifestUrl</c>.
            /// </summary>
            public string manifestUrl;
            
            /// <summary>
            /// backing store for <c>telemetryFunction</c>.
            /// </summary>
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            
            /// <summary>
            /// backing store for <c>logFunction</c>.
            /// </summary>
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
            
            /// <summary>
            /// initializes a new instance of the <see cref="DownloadStartHandler{T}" /> closure.
            /// </summary>
            /// <param name="trackAction">the incoming value of closure</param>
            /// <param name="addon">the incoming value of closure</param>
            /// <param name="downloader">the incoming value of closure</param>
            /// <param name="manifestUrl">the incoming value of closure</param>
            /// <param name="telemetryFunction">the incoming value of closure</param>
            /// <param name="logFunction">the incoming value of closure</param>
            [DebuggerNonUserCode()]
            internal DownloadStartHandler(bool trackAction, T addon, AddOn.Interfaces.V1.IDownloaderV1 downloader, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                // These values are passed on unchanged from ParseUrlAndDownload, and the same set
                // is later handed to DownloadCompleteHandler.
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }
            
            /// <summary>
            /// execute the closure associated with the type
            /// </summary>
            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Uri manifestUri)
            {
                FSharpx.Choice.EitherBuilder either;
                FSharpChoice<byte[], Utilities.ChoiceMessage> results;
                // The shared builder's Bind stops at the first Choice2Of2, and every step in this
                // chain relies on that.
                either = Utilities.either;
                // The same single-sink rule as the completion step applies: telemetry when
                // trackAction is true, an Info log line otherwise.
                if (this.trackAction)
                {
                    // This runs before DownloadByteArray is called, so the start is recorded even
                    // for downloads that later fail.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(this.telemetryFunction, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some(this.manifestUrl), null, this.addon);
                }
                else
                {
                    FSharpFunc<string, FSharpFunc<string, string>> format;
                    // Two string slots: action text first, then the address.
                    format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    // For an address "m.xml" this logs the DownloadStart action's ToString text
                    // followed by ": m.xml".
                    FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(this.logFunction, this.addon, Utilities.LogLevel.Info, FSharpFunc<string, string>.InvokeFast<string>(new UtilitiesV4.DownloadStartStringCurry(format), Utilities.AddonActionStrings.DownloadStart.ToString(), this.manifestUrl));
                }
                // DownloadByteArray returns an option. OptionToChoice turns None into a failure
                // tagged FailureServiceTagCsv with the detail "downloading", and Bind then skips
                // DownloadCompleteHandler. Only Some(bytes) reaches the completion step, so a
                // failed download leaves a start record with no matching completion.
                results = either.Bind<byte[], Utilities.ChoiceMessage, byte[]>(Utilities.OptionToChoice<Utilities.ChoiceMessage, byte[]>(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("downloading"), null)), this.downloader.DownloadByteArray(manifestUri)), new UtilitiesV4.DownloadCompleteHandler<T>(this.trackAction, this.addon, this.manifestUrl, this.telemetryFunction, this.logFunction));
                // This is either the completion handler's success with the bytes or the failure
                // produced by OptionToChoice.
                return results;
            }
        }
        
        /// <summary>
        /// Closure that parses the manifest address and continues with the download.
        /// </summary>
        [Serializable()]
        internal sealed class ParseUrlAndDownload<T> : FSharpFunc<Unit, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            
            /// <summary>
            /// backing store for <c>trackAction</c>.
            /// </summary>
            public bool trackAction;
            
            /// <summary>
            /// backing store for <c>addon</c>.
            /// </summary>
            public T addon;
            
            /// <summary>
            /// backing store for <c>downloader</c>.
            /// </summary>
            public AddOn.Interfaces.V1.IDownloaderV1 downloader;
            
            /// <summary>
            /// backing store for <c>manifestUrl</c>.
            /// </summary>
            public string manifestUrl;
            
            /// <summary>
            /// backing store for <c>telemetryFunction</c>.
            /// </summary>
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            
            /// <summary>
            /// backing store for <c>logFunction</c>.
            /// </summary>
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
            
            /// <summary>
            /// initializes a new instance of the <see cref="ParseUrlAndDownload{T}" /> closure.
            /// </summary>
            /// <param name="trackAction">the incoming value of closure</param>
            /// <param name="addon">the incoming value of closure</param>
            /// <param name="downloader">the incoming value of closure</param>
            /// <param name="manifestUrl">the incoming value of closure</param>
            /// <param name="telemetryFunction">the incoming value of closure</param>
            /// <param name="logFunction">the incoming value of closure</param>
            [DebuggerNonUserCode()]
            internal ParseUrlAndDownload(bool trackAction, T addon, AddOn.Interfaces.V1.IDownloaderV1 downloader, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                // These values come from CheckDownloadAllowed. appstate is not among them, because
                // only the allowance check uses it.
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }
            
            /// <summary>
            /// execute the closure associated with the type
            /// </summary>
            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                FSharpx.Choice.EitherBuilder either;
                Uri manifestUri;
                FSharpChoice<byte[], Utilities.ChoiceMessage> results;
                // This is the shared either builder, whose Bind skips later steps once a failure
                // appears.
                either = Utilities.either;
                FSharpChoice<Uri, Utilities.ChoiceMessage> parsedUri;
                // Only absolute addresses pass. A relative address or a null string makes
                // TryCreate return false, and the chain ends with a Parsing failure.
                if (Uri.TryCreate(this.manifestUrl, UriKind.Absolute, out manifestUri))
                {
                    // A parsed absolute address continues to the start step.
                    parsedUri = FSharpChoice<Uri, Utilities.ChoiceMessage>.NewChoice1Of2(manifestUri);
                }
                else
                {
                    // This failure reaches the caller through Bind unchanged. DownloadStartHandler
                    // is never invoked, so no start is recorded and no download is attempted.
                    parsedUri = FSharpChoice<Uri, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.Parsing, FSharpOption<string>.Some("Failed to parse url"), null)));
                }
                // The download step runs only for a parsed Uri. All captured values are passed on
                // unchanged.
                results = either.Bind<Uri, Utilities.ChoiceMessage, byte[]>(parsedUri, new UtilitiesV4.DownloadStartHandler<T>(this.trackAction, this.addon, this.downloader, this.manifestUrl, this.telemetryFunction, this.logFunction));
                // This is either the download chain's result or the Parsing failure from above.
                return results;
            }
        }
        
        /// <summary>
        /// Closure that checks whether downloading is allowed before downloading.
        /// </summary>
        [Serializable()]
        internal sealed class CheckDownloadAllowed<T> : FSharpFunc<Unit, FSharpChoice<byte[], Utilities.ChoiceMessage>>
        {
            
            /// <summary>
            /// backing store for <c>trackAction</c>.
            /// </summary>
            public bool trackAction;
            
            /// <summary>
            /// backing store for <c>addon</c>.
            /// </summary>
            public T addon;
            
            /// <summary>
            /// backing store for <c>downloader</c>.
            /// </summary>
            public AddOn.Interfaces.V1.IDownloaderV1 downloader;
            
            /// <summary>
            /// backing store for <c>appstate</c>.
            /// </summary>
            public AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate;
            
            /// <summary>
            /// backing store for <c>manifestUrl</c>.
            /// </summary>
            public string manifestUrl;
            
            /// <summary>
            /// backing store for <c>telemetryFunction</c>.
            /// </summary>
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            
            /// <summary>
            /// backing store for <c>logFunction</c>.
            /// </summary>
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
            
            /// <summary>
            /// initializes a new instance of the <see cref="CheckDownloadAllowed{T}" /> closure.
            /// </summary>
            /// <param name="trackAction">the incoming value of closure</param>
            /// <param name="addon">the incoming value of closure</param>
            /// <param name="downloader">the incoming value of closure</param>
            /// <param name="appstate">the incoming value of closure</param>
            /// <param name="manifestUrl">the incoming value of closure</param>
            /// <param name="telemetryFunction">the incoming value of closure</param>
            /// <param name="logFunction">the incoming value of closure</param>
            [DebuggerNonUserCode()]
            internal CheckDownloadAllowed(bool trackAction, T addon, AddOn.Interfaces.V1.IDownloaderV1 downloader, AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                // appstate is kept only at this step; the later steps receive every other captured
                // value but not this one.
                this.trackAction = trackAction;
                this.addon = addon;
                this.downloader = downloader;
                // The store is consulted by DownloadAllowedV1 before any parsing or downloading
                // takes place.
                this.appstate = appstate;
                this.manifestUrl = manifestUrl;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }
            
            /// <summary>
            /// execute the closure associated with the type
            /// </summary>
            public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                FSharpChoice<byte[], Utilities.ChoiceMessage> results;
                // The allowance check runs before anything else. If DownloadAllowedV1 yields the
                // failure case, Bind returns that failure as it is: the address is not parsed,
                // nothing is fetched, and no start or completion is logged or tracked. The full
                // order is allowed, parse, start, download, complete, and each step runs only when
                // the one before it succeeded.
                results = Utilities.either.Bind<Unit, Utilities.ChoiceMessage, byte[]>(UtilitiesV1.DownloadAllowedV1(this.appstate), new UtilitiesV4.ParseUrlAndDownload<T>(this.trackAction, this.addon, this.downloader, this.manifestUrl, this.telemetryFunction, this.logFunction));
                // This is either the allowance failure or whatever the parse and download steps
                // produced.
                return results;
            }
        }
        
        /// <summary>
        /// Downloads the manifest at manifestUrl as bytes: checks that downloads are allowed
        /// (DownloadNotEnabled otherwise), parses the URL (Parsing "Failed to parse url"), reports
        /// the start, downloads (FailureServiceTagCsv "downloading" when the downloader gives
        /// None) and reports the completion. With trackAction the start and completion go to
        /// telemetry, otherwise to the log at Info. There is no catch: an exception from the
        /// downloader or the app state reaches the caller.
        /// </summary>
        /// <param name="trackAction">Whether to invoke addon track or not</param>
        /// <param name="addon">exercise addon actions and logging</param>
        /// <param name="downloader">downloads the manifest bytes</param>
        /// <param name="appstate">app state to determine if download is Allowed</param>
        /// <param name="manifestUrl">URL manifest content</param>
        /// <returns>either byte content of the file downloaded or a detailed exception</returns>
        [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1 })]
        public static FSharpChoice<byte[], Utilities.ChoiceMessage> DownloadManifestFileV4<T>(bool trackAction, T addon, AddOn.Interfaces.V1.IDownloaderV1 downloader, AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, string manifestUrl)
        {
            FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction = new UtilitiesV4.TelemetryToAdapters<T>();
            FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction = new UtilitiesV4.LogToAdapters<T>();
            return Utilities.RunEither<byte[], Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV4.CheckDownloadAllowed<T>(trackAction, addon, downloader, appstate, manifestUrl, telemetryFunction, logFunction));
        }
        
        /// <summary>
        /// Closure that applies the wrapped function.
        /// </summary>
        [Serializable()]
        internal sealed class PartialStringFunctionThird : FSharpFunc<string, string>
        {
            
            /// <summary>
            /// backing store for <c>WrappedFunction</c>.
            /// </summary>
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> WrappedFunction;
            
            /// <summary>
            /// initializes a new instance of the <see cref="PartialStringFunctionThird" /> closure.
            /// </summary>
            /// <param name="wrappedFunction">the incoming value of closure</param>
            [DebuggerNonUserCode()]
            internal PartialStringFunctionThird(FSharpFunc<string, string> wrappedFunction)
            {
                // The wrapped function is a formatter that already holds its first string.
                this.WrappedFunction = wrappedFunction;
            }
            
            /// <summary>
            /// execute the closure associated with the type
            /// </summary>
            public override string Invoke(string argument)
            {
                // This uses the same two-step application as DownloadStartStringPartial: the second
                // string finishes the format.
                return this.WrappedFunction.Invoke(argument);
            }
        }
        
        /// <summary>
        /// Closure that applies the first argument of a curried formatter.
        /// </summary>
        [Serializable()]
        internal sealed partial class CurriedStringFunctionThird : FSharpFunc<string, FSharpFunc<string, string>>
        {
            
            /// <summary>
            /// backing store for <c>FirstStep</c>.
            /// </summary>
            [DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> FirstStep;
            
            /// <summary>
            /// initializes a new instance of the <see cref="CurriedStringFunctionThird" /> closure.
            /// </summary>
            /// <param name="firstStep">the incoming value of closure</param>
            [DebuggerNonUserCode()]
            internal CurriedStringFunctionThird(FSharpFunc<string, FSharpFunc<string, string>> firstStep)
            {
                this.FirstStep = firstStep;
            }
            
            /// <summary>
            /// execute the closure associated with the type
            /// </summary>
            public override FSharpFunc<string, string> Invoke(string argument)
            {
                // Same two-step application as DownloadStartStringCurry.
                FSharpFunc<string, string> partial = this.FirstStep.Invoke(argument);
                return new UtilitiesV4.PartialStringFunctionThird(partial);
            }
        }
    }
}
