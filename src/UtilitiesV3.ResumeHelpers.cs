/*
 * Provides the F# closure objects behind the V3 add-on helpers for logging, telemetry and
 * resumable downloads. The logging and telemetry closures ask ParameterStateV3 for the current
 * load parameters by posting a GetAdapters message and waiting for the reply. They then hand the
 * logger or telemetry adapter to the action that writes the entry, and when no parameters come
 * back nothing happens. LogAndTrackClosure chooses between those two paths using the useTelemetry
 * flag on the downloader resources. The response file writer, built per result type by
 * WriteHelperTypeFunc, streams an HTTP response body into the output file, tags its logAndTrack
 * calls with a one-entry request_guid map, and returns either the byte count or an early failure.
 * The base-folder cleaner factory passes its captured values on to the V2 cleaner factory.
 */
namespace Addon.Common {
    using AddOn.Interfaces.V1;
    using Addon.Interfaces.V3;
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Control;
    using Microsoft.FSharp.Core;
    using Microsoft.FSharp.Core.CompilerServices;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Net.Http;

    public static partial class UtilitiesV3 {
        internal sealed partial class GetAdaptersMessageFactory2 : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>>, UtilitiesV3.LoadParameterMsgsV3> {
            /// <summary>
            /// Wraps the reply channel in a GetAdapters message. PostAndReply is given this factory
            /// to build the message around the channel its reply comes back on, and that reply
            /// carries the load parameters as an option.
            /// </summary>
            public override UtilitiesV3.LoadParameterMsgsV3 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>> rc) {
                return UtilitiesV3.LoadParameterMsgsV3.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Four-argument telemetry closure taking the action, optional details, optional metadata
        /// and the add-on. It holds no state, so one instance can serve every call.
        /// </summary>
        [Serializable]
        internal sealed class TelemetryReporter<T> : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, T, Unit> {
            [DebuggerNonUserCode]
            internal TelemetryReporter() {
            }

            public override Unit Invoke(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon) {
                // Asks ParameterStateV3 for the load parameters and waits for the reply, maps them
                // to the telemetry and logger adapter pair, and hands that pair to
                // AddonActionHandler along with this call's arguments. A None reply makes Map and
                // Iterate skip, so nothing is reported and no error is raised.
                Microsoft.FSharp.Core.OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new UtilitiesV3.AddonActionHandler<T>(action, details, metaData, addon), Microsoft.FSharp.Core.OptionModule.Map<LoadParametersV3, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new UtilitiesV3.LoadParametersToAdapters(), UtilitiesV3.ParameterStateV3.PostAndReply<FSharpOption<LoadParametersV3>>(
                    new UtilitiesV3.GetAdaptersMessageFactory2(), null)));
                // F# represents the unit value as null, so returning null is the unit result that
                // every closure here gives.
                return null;
            }
        }

        /// <summary>
        /// Adapts the logger's Error method to the three-argument shape of id, version and message,
        /// so LogMessageAction can call every level the same way. The Warn, Info and Debug actions
        /// below follow the same pattern.
        /// </summary>
        [Serializable]
        internal sealed class ErrorLogAction : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            [DebuggerNonUserCode]
            internal ErrorLogAction(ILoggerAdapterV1 logger) {
                this.logger = logger;
            }

            public override Unit Invoke(string id, int version, string message) {
                this.logger.Error(id, version, message);
                return null;
            }
        }

        [Serializable]
        internal sealed class WarnLogAction : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            [DebuggerNonUserCode]
            internal WarnLogAction(ILoggerAdapterV1 logger) {
                this.logger = logger;
            }

            public override Unit Invoke(string id, int version, string message) {
                this.logger.Warn(id, version, message);
                return null;
            }
        }

        [Serializable]
        internal sealed class InfoLogAction : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            [DebuggerNonUserCode]
            internal InfoLogAction(ILoggerAdapterV1 logger) {
                this.logger = logger;
            }

            public override Unit Invoke(string id, int version, string message) {
                this.logger.Info(id, version, message);
                return null;
            }
        }

        /// <summary>
        /// Also serves the Verbose level, since the switch in LogMessageAction sends Verbose here.
        /// </summary>
        [Serializable]
        internal sealed class DebugLogAction : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            [DebuggerNonUserCode]
            internal DebugLogAction(ILoggerAdapterV1 logger) {
                this.logger = logger;
            }

            public override Unit Invoke(string id, int version, string message) {
                this.logger.Debug(id, version, message);
                return null;
            }
        }

        /// <summary>
        /// Holds the add-on, level and text of a single log call until LogWithAdapters supplies the
        /// logger adapter to run it against.
        /// </summary>
        [Serializable]
        internal sealed class LogMessageAction<T> : FSharpFunc<ILoggerAdapterV1, Unit> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public T addon;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Utilities.LogLevel level;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string msg;

            [DebuggerNonUserCode]
            internal LogMessageAction(T addon, Utilities.LogLevel level, string msg) {
                this.addon = addon;
                this.level = level;
                this.msg = msg;
            }

            /// <summary>
            /// Builds the write action for the level first, then reads the add-on's Id and Version,
            /// and writes the message last.
            /// </summary>
            public override Unit Invoke(ILoggerAdapterV1 logger) {
                OptimizedClosures.FSharpFunc<string, int, string, Unit> write;
                // Warn, Info and Debug each map to their own method, Verbose to Debug. Every other
                // level goes to Error.
                switch (this.level.Tag) {
                    case Utilities.LogLevel.Tags.Warn: write = new UtilitiesV3.WarnLogAction(logger); break;
                    case Utilities.LogLevel.Tags.Info: write = new UtilitiesV3.InfoLogAction(logger); break;
                    case Utilities.LogLevel.Tags.Verbose:
                    case Utilities.LogLevel.Tags.Debug: write = new UtilitiesV3.DebugLogAction(logger); break;
                    default: write = new UtilitiesV3.ErrorLogAction(logger); break;
                }
                // T has no constraint, so Id and Version are looked up at run time through
                // dynamic. An add-on without these members, or with values that do not cast to
                // string and int, throws here before anything is written.
                dynamic source = this.addon;
                string id = (string)source.Id;
                int version = (int)source.Version;
                return write.Invoke(id, version, this.msg);
            }
        }

        /// <summary>
        /// Picks only the logger adapter out of the load parameters, for the logging path that
        /// needs no telemetry adapter.
        /// </summary>
        [Serializable]
        internal sealed class LoggerAdapterSelector : FSharpFunc<LoadParametersV3, ILoggerAdapterV1> {
            [DebuggerNonUserCode]
            internal LoggerAdapterSelector() {
            }

            public override ILoggerAdapterV1 Invoke(LoadParametersV3 p) {
                return p.loggerAdapter;
            }
        }

        /// <summary>
        /// Builds the same GetAdapters message as GetAdaptersMessageFactory2, for use by
        /// LogWithAdapters.
        /// </summary>
        [Serializable]
        internal sealed class GetAdaptersMessageFactory3 : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>>, UtilitiesV3.LoadParameterMsgsV3> {
            [DebuggerNonUserCode]
            internal GetAdaptersMessageFactory3() {
            }

            public override UtilitiesV3.LoadParameterMsgsV3 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>> rc) {
                return UtilitiesV3.LoadParameterMsgsV3.NewGetAdapters(rc);
            }
        }

        [Serializable]
        internal sealed class LogWithAdapters<T> : OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Unit> {
            [DebuggerNonUserCode]
            internal LogWithAdapters() {
            }

            public override Unit Invoke(T addon, Utilities.LogLevel level, string msg) {
                // Does the same lookup as TelemetryReporter but keeps only the logger adapter, and
                // a None reply drops the message silently. The lookup runs again on every call
                // rather than being kept here.
                Microsoft.FSharp.Core.OptionModule.Iterate<ILoggerAdapterV1>(new UtilitiesV3.LogMessageAction<T>(addon, level, msg), Microsoft.FSharp.Core.OptionModule.Map<LoadParametersV3, ILoggerAdapterV1>(
                    new UtilitiesV3.LoggerAdapterSelector(), UtilitiesV3.ParameterStateV3.PostAndReply<FSharpOption<LoadParametersV3>>(new UtilitiesV3.GetAdaptersMessageFactory3(), null)));
                return null;
            }
        }

        /// <summary>
        /// Forwards its string to the one-argument function that the curry step got back, so the
        /// two-argument formatter can be run through InvokeFast.
        /// </summary>
        [Serializable]
        internal sealed class LogAndTrackLineForwarder : FSharpFunc<string, string> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> innerFunction;

            [DebuggerNonUserCode]
            internal LogAndTrackLineForwarder(FSharpFunc<string, string> innerFunction) {
                this.innerFunction = innerFunction;
            }

            public override string Invoke(string value) {
                return this.innerFunction.Invoke(value);
            }
        }

        /// <summary>
        /// Applies the first format argument to the outer formatter and wraps the one-argument
        /// function it returns in a forwarder.
        /// </summary>
        [Serializable]
        internal sealed class LogAndTrackLineCurryStep : FSharpFunc<string, FSharpFunc<string, string>> {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> outerFunction;

            [DebuggerNonUserCode]
            internal LogAndTrackLineCurryStep(FSharpFunc<string, FSharpFunc<string, string>> outerFunction) {
                this.outerFunction = outerFunction;
            }

            public override FSharpFunc<string, string> Invoke(string value) {
                FSharpFunc<string, string> next = this.outerFunction.Invoke(value);
                return new UtilitiesV3.LogAndTrackLineForwarder(next);
            }
        }

        /// <summary>
        /// Chooses between telemetry and logging for one add-on. The telemetry and log functions
        /// are stored curried and called through InvokeFast, which takes a direct path when the
        /// stored function is an optimized closure of matching arity.
        /// </summary>
        [Serializable]
        internal sealed class LogAndTrackClosure<T> : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit> {
            public T addon;
            public Utilities.ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            [DebuggerNonUserCode]
            internal LogAndTrackClosure(T addon, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction) {
                this.addon = addon;
                this.downloaderResources = downloaderResources;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            public override Unit Invoke(Utilities.AddonActionStrings action, FSharpOption<string> description, FSharpOption<FSharpMap<string, string>> metaData, Utilities.LogLevel level) {
                // When the useTelemetry flag on the downloader resources is set, the call goes to telemetry
                // only and nothing is logged, so the level argument has no effect on that path.
                if (this.downloaderResources.useTelemetry) {
                    // The telemetry function takes the add-on last, after the action, description
                    // and metadata.
                    return FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(this.telemetryFunction, action, description, metaData, this.addon);
                }

                string message;
                // Uses the invariant culture when the action is IFormattable, so the text does not
                // change with the machine's culture. Otherwise the action's own ToString is used,
                // and null gives an empty string.
                object box = action;
                IFormattable formattable = box as IFormattable;
                string actionText;
                if (formattable != null) {
                    actionText = formattable.ToString(null, CultureInfo.InvariantCulture);
                } else {
                    actionText = box != null ? box.ToString() : "";
                }

                // F# represents None as null, so this test means Some. In that case the message is
                // the action text and the description joined by a colon and a space; for example,
                // action text X with description failure gives "X: failure". With None, only the
                // action text is logged.
                if (description != null) {
                    string descriptionValue = description.Value;
                    FSharpFunc<string, FSharpFunc<string, string>> msgPrependFormat = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    LogAndTrackLineCurryStep curryStep = new UtilitiesV3.LogAndTrackLineCurryStep(msgPrependFormat);
                    // actionText fills the first %s and descriptionValue the second, in that
                    // order.
                    message = FSharpFunc<string, string>.InvokeFast<string>(curryStep, actionText, descriptionValue);
                } else {
                    message = actionText;
                }

                // Supplies the add-on and level first and the message last, matching the curried
                // order of logFunction.
                FSharpFunc<string, Unit> func = FSharpFunc<T, Utilities.LogLevel>.InvokeFast<FSharpFunc<string, Unit>>(this.logFunction, this.addon, level);
                return func.Invoke(message);
            }
        }

        /// <summary>
        /// Lazy sequence of a single pair, request_guid and the request's Guid as text. The
        /// response file writer turns it into the FSharpMap it uses as metadata.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class RequestGuidSequence : GeneratedSequenceBase<Tuple<string, string>> {
            /// <summary>
            /// pc 0 with a null current is the fresh state, and GetFreshEnumerator starts from
            /// exactly these values.
            /// </summary>
            public RequestGuidSequence(Guid requestGuid, int pc, Tuple<string, string> current) {
                this.requestGuid = requestGuid;
                this.pc = pc;
                this.current = current;
            }

            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next) {
                // pc is 0 on a fresh enumerator. The first call yields the pair and sets pc to 1,
                // and any later call, or one after Close, sets pc to 2 and returns 0 to end the
                // sequence, so exactly one item is produced.
                if (this.pc != 1 && this.pc != 2) {
                    this.pc = 1;
                    object box = this.requestGuid;
                    IFormattable formattable = box as IFormattable;
                    string str;
                    if (formattable != null) {
                        // Guid implements IFormattable, and a null format gives its default
                        // hyphenated form, so the text is the same on every culture.
                        str = formattable.ToString(null, CultureInfo.InvariantCulture);
                    } else {
                        str = box != null ? box.ToString() : "";
                    }

                    this.current = new Tuple<string, string>("request_guid", str);
                    return 1;
                }

                this.pc = 2;
                this.current = null;
                return 0;
            }

            public override void Close() {
                this.pc = 2;
            }

            /// <summary>
            /// Nothing is held open, so there is no cleanup to run when the enumerator is disposed.
            /// </summary>
            public override bool CheckClose {
                get {
                    return false;
                }
            }

            public override Tuple<string, string> LastGenerated {
                [DebuggerNonUserCode]
                get {
                    return this.current;
                }
            }

            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator() {
                // Each enumeration gets a new instance starting at pc 0, so the map constructor or
                // any other reader can walk the sequence again and still see the one pair.
                return new UtilitiesV3.RequestGuidSequence(this.requestGuid, 0, null);
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int pc;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;
        }

        /// <summary>
        /// Generic factory for the response file writer. The resources and logAndTrack are captured
        /// once, and each Specialize call builds a new ResponseFileWriter for the requested result
        /// type.
        /// </summary>
        [Serializable]
        internal sealed class WriteHelperTypeFunc : FSharpTypeFunc {
            [DebuggerNonUserCode]
            internal WriteHelperTypeFunc(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack) {
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
            }

            [DebuggerNonUserCode]
            public override object Specialize<T>() {
                // Passes itself in as the builder argument of the new writer.
                return new UtilitiesV3.ResponseFileWriter<T>(this.downloaderResources, this.logAndTrack, this);
            }

            public Utilities.ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
        }

        /// <summary>
        /// Holds what the response file writer needs: the downloader resources, logAndTrack and the
        /// builder that made it. Its result is either a long or a ChoiceOverload&lt;T&gt;.
        /// </summary>
        [Serializable]
        internal sealed class ResponseFileWriter<T> : OptimizedClosures.FSharpFunc<HttpResponseMessage, Guid, FSharpChoice<long, Utilities.ChoiceOverload<T>>> {
            [DebuggerNonUserCode]
            internal ResponseFileWriter(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, UtilitiesV3.WriteHelperTypeFunc builder) {
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.builder = builder;
            }

            /// <summary>
            /// Writes the response body to the output file and returns the number of bytes
            /// written. A 206 answer is appended to the partial file already on disk; any other
            /// answer starts the file afresh. The folder of the file is created when missing.
            /// </summary>
            public override FSharpChoice<long, Utilities.ChoiceOverload<T>> Invoke(HttpResponseMessage response, Guid requestGuid) {
                // The metadata map holds a single entry, request_guid, so both the success record
                // and the failure record can be matched to this request.
                FSharpMap<string, string> requestMetaData = new FSharpMap<string, string>(new UtilitiesV3.RequestGuidSequence(requestGuid, 0, null));
                FSharpOption<FSharpMap<string, string>> metaData = FSharpOption<FSharpMap<string, string>>.Some(requestMetaData);
                FSharpChoice<long, Utilities.ChoiceOverload<T>> result;
                try {
                    string outputFilePath = this.downloaderResources.OutputFilePath;
                    // GetDirectoryName gives null or empty for a bare file name, and then folder
                    // creation is skipped. CreateDirectory does nothing when the folder already
                    // exists.
                    string folder = System.IO.Path.GetDirectoryName(outputFilePath);
                    if (!string.IsNullOrEmpty(folder)) {
                        System.IO.Directory.CreateDirectory(folder);
                    }

                    // Only a 206 Partial Content answer appends. A 200 or any other status
                    // truncates the file, so a server that ignores the range and sends the full
                    // body does not leave old bytes in front of it.
                    System.IO.FileMode mode = response.StatusCode == System.Net.HttpStatusCode.PartialContent ? System.IO.FileMode.Append : System.IO.FileMode.Create;
                    // written counts only this response's bytes, not the file's length. For
                    // example, with 500 bytes already on disk and a 206 body of 300, the file ends
                    // at 800 bytes and the result is 300. Getting the body stream blocks the
                    // calling thread until it is ready.
                    long written = 0L;
                    // The body is copied as it arrives. If the connection breaks part way, the
                    // bytes already written stay in the file, so the next attempt can resume
                    // from them.
                    using (System.IO.Stream body = FSharpAsync.RunSynchronously<System.IO.Stream>(FSharpAsync.AwaitTask<System.IO.Stream>(response.Content.ReadAsStreamAsync()), null, null))
                    using (System.IO.FileStream file = new System.IO.FileStream(outputFilePath, mode, System.IO.FileAccess.Write, System.IO.FileShare.None)) {
                        // Each read asks for up to 81920 bytes and may get fewer, and the loop
                        // stops only when Read returns 0 at the end of the body. For example,
                        // reads of 81920, 81920 and 36160 bytes give written = 200000.
                        // FileShare.None makes other attempts to open the file fail while it is
                        // being written.
                        byte[] buffer = new byte[81920];
                        int read;
                        while ((read = body.Read(buffer, 0, buffer.Length)) > 0) {
                            file.Write(buffer, 0, read);
                            written += read;
                        }
                    }

                    // Runs only after both streams are disposed, so the file is closed and flushed
                    // before success is reported. If this call itself throws, the catch below runs
                    // and the result becomes a failure even though the bytes are already on disk.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(this.logAndTrack, Utilities.AddonActionStrings.FileWrite, FSharpOption<string>.Some("success"), metaData, Utilities.LogLevel.Info);
                    // Choice1Of2 carries the byte count, and the caller tells success from failure
                    // by which case it receives.
                    result = FSharpChoice<long, Utilities.ChoiceOverload<T>>.NewChoice1Of2(written);
                } catch (Exception ex) {
                    // Every exception raised in the try lands here, whether it comes from folder
                    // creation, the body read, the file write or the success log. It is logged at
                    // Error level with the same request_guid metadata, and any bytes written
                    // before the failure stay in the file.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(this.logAndTrack, Utilities.AddonActionStrings.FileWrite, FSharpOption<string>.Some("failure"), metaData, Utilities.LogLevel.Error);
                    // Tagged like the other resume steps, so the source reads
                    // "DownloadWithResumeHelperV1".
                    result = FSharpChoice<long, Utilities.ChoiceOverload<T>>.NewChoice2Of2(Utilities.ChoiceOverload<T>.NewEarlyFailure(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(ex, "DownloadWithResumeHelperV1"))));
                }

                return result;
            }

            public Utilities.ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public UtilitiesV3.WriteHelperTypeFunc builder;
        }

        /// <summary>
        /// Same one-item request_guid sequence as RequestGuidSequence, with the same pc steps and
        /// the same fresh-enumerator rule.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class RequestGuidTupleSequence : GeneratedSequenceBase<Tuple<string, string>> {
            public RequestGuidTupleSequence(Guid requestGuid, int pc, Tuple<string, string> current) {
                this.requestGuid = requestGuid;
                this.pc = pc;
                this.current = current;
            }

            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next) {
                if (this.pc != 1 && this.pc != 2) {
                    this.pc = 1;
                    object box = this.requestGuid;
                    IFormattable formattable = box as IFormattable;
                    string str;
                    if (formattable != null) {
                        str = formattable.ToString(null, CultureInfo.InvariantCulture);
                    } else {
                        str = box != null ? box.ToString() : "";
                    }

                    this.current = new Tuple<string, string>("request_guid", str);
                    return 1;
                }

                this.pc = 2;
                this.current = null;
                return 0;
            }

            public override void Close() {
                this.pc = 2;
            }

            public override bool CheckClose {
                get {
                    return false;
                }
            }

            public override Tuple<string, string> LastGenerated {
                [DebuggerNonUserCode]
                get {
                    return this.current;
                }
            }

            [DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator() {
                return new UtilitiesV3.RequestGuidTupleSequence(this.requestGuid, 0, null);
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int pc;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;
        }

        [Serializable]
        internal sealed partial class TryDeleteBaseDirTypeFunc : FSharpTypeFunc {
            /// <summary>
            /// Captured once and passed unchanged to the V2 cleaner factory on each Specialize
            /// call.
            /// </summary>
            public Utilities.ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            /// <summary>
            /// Each Specialize call makes a new UtilitiesV2.ResumeFolderCleanerFactory from these
            /// two values and returns whatever its own Specialize gives for T.
            /// </summary>
            [DebuggerNonUserCode]
            internal TryDeleteBaseDirTypeFunc(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack) {
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
            }

            /// <summary>
            /// Builds the base-folder cleaner (tryDeleteBaseDir) for the requested result type.
            /// </summary>
            [DebuggerNonUserCode]
            public override object Specialize<T>() {
                // The cleaner is the V2 one: same folder, same logging.
                return new UtilitiesV2.ResumeFolderCleanerFactory(this.downloaderResources, this.logAndTrack).Specialize<T>();
            }
        }
    }
}
