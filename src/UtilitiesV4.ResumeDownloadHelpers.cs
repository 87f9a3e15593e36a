/*
 * Provides F# function objects for logging, routing actions to telemetry or the log, building
 * request-guid metadata, and two resume-download steps: writing a response body to the output file
 * and deleting the base folder. Each step builds a one-entry metadata map from its request guid.
 * It reports success or failure through logAndTrack, which has the same shape as
 * TrackOrLogClosure. TrackOrLogClosure either calls a telemetry function or a curried log function
 * whose shape matches LogMessageFunction. LogMessageFunction asks ParameterStateV4 for the logger
 * adapter, and LogToAdapter picks the closure for the message's level. The steps catch their own
 * exceptions and return them as an EarlyFailure choice instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;

using AddOn.Interfaces.V1;
using Addon.Interfaces.V4;

using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;


namespace Addon.Common
{
    public static partial class UtilitiesV4
    {
        #region Logger level closures

        internal sealed partial class LogErrorClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal LogErrorClosure(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            /// <summary>
            /// Forwards id, version and message to the adapter's Error method and returns null, the
            /// value F# uses for unit, so this fits any F# function that returns unit.
            /// </summary>
            public override Unit Invoke(string id, int version, string message)
            {
                logger.Error(id, version, message);
                return null;
            }
        }

        /// <summary>
        /// Same shape as LogErrorClosure but writes through Warn. LogToAdapter builds one of these
        /// four closures for each log call, holding the adapter it was given.
        /// </summary>
        [Serializable]
        internal sealed class LogWarnClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal LogWarnClosure(ILoggerAdapterV1 logger)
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
        /// Info variant of the level closures; it holds only the adapter passed in by LogToAdapter.
        /// </summary>
        [Serializable]
        internal sealed class LogInfoClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal LogInfoClosure(ILoggerAdapterV1 logger)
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
        /// Debug variant; LogToAdapter falls back to this one for every level that is not error,
        /// warn or info.
        /// </summary>
        [Serializable]
        internal sealed class LogDebugClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal LogDebugClosure(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string id, int version, string message)
            {
                logger.Debug(id, version, message);
                return null;
            }
        }

        #endregion

        #region Log message pipeline

        /// <summary>
        /// Holds an add-on, a level and a message until a logger adapter is available. When invoked
        /// with that adapter, it writes the message at the chosen level.
        /// </summary>
        [Serializable]
        internal sealed class LogToAdapter<T> : FSharpFunc<ILoggerAdapterV1, Unit>
        {
            public T addon;

            public Utilities.LogLevel level;

            public string msg;

            internal LogToAdapter(T addon, Utilities.LogLevel level, string msg)
            {
                this.addon = addon;
                this.level = level;
                this.msg = msg;
            }

            public override Unit Invoke(ILoggerAdapterV1 logger)
            {
                OptimizedClosures.FSharpFunc<string, int, string, Unit> log;
                // Levels are tested in the order error, warn, info; any other level ends in the
                // Debug closure.
                if (level.IsError)
                    log = new LogErrorClosure(logger);
                else
                if (level.IsWarn)
                    log = new LogWarnClosure(logger);
                else
                if (level.IsInfo)
                    log = new LogInfoClosure(logger);
                else
                    log = new LogDebugClosure(logger);

                // Id and Version are read through dynamic binding, so T needs no shared interface.
                // A T without a readable Id, or whose Version cannot be cast to int, fails at run
                // time with a binder exception, not at compile time.
                dynamic source = addon;
                string id = (string)source.Id;
                int version = (int)source.Version;
                return log.Invoke(id, version, msg);
            }
        }

        /// <summary>
        /// Projects the logger adapter out of the load parameters; used with Option.map, so missing
        /// parameters stay None.
        /// </summary>
        [Serializable]
        internal sealed class LoggerAdapterSelector : FSharpFunc<LoadParametersV4, ILoggerAdapterV1>
        {
            internal LoggerAdapterSelector()
            {
            }

            public override ILoggerAdapterV1 Invoke(LoadParametersV4 p)
            {
                return p.loggerAdapter;
            }
        }

        /// <summary>
        /// Wraps the reply channel in a GetAdapters message, the form PostAndReply needs to build
        /// its request.
        /// </summary>
        [Serializable]
        internal sealed class GetAdaptersMessageFactory : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>>, LoadParameterMsgsV4>
        {
            internal GetAdaptersMessageFactory()
            {
            }

            public override LoadParameterMsgsV4 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>> rc)
            {
                return LoadParameterMsgsV4.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Curried function of add-on, level and message whose shape matches the logFunction field
        /// of TrackOrLogClosure.
        /// </summary>
        [Serializable]
        internal sealed class LogMessageFunction<T> : OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Unit>
        {
            internal LogMessageFunction()
            {
            }

            public override Unit Invoke(T addon, Utilities.LogLevel level, string msg)
            {
                // Reads inside out: PostAndReply sends GetAdapters and waits for ParameterStateV4
                // to answer with optional load parameters, and Map turns Some parameters into Some
                // adapter. Iterate then runs LogToAdapter only for Some, so when no parameters are
                // held the message is dropped silently. The null fills PostAndReply's optional
                // timeout argument.
                OptionModule.Iterate<ILoggerAdapterV1>(
                    new LogToAdapter<T>(addon, level, msg),
                    OptionModule.Map<LoadParametersV4, ILoggerAdapterV1>(
                        new LoggerAdapterSelector(),
                        ParameterStateV4.PostAndReply<FSharpOption<LoadParametersV4>>(new GetAdaptersMessageFactory(), null)));

                return null;
            }
        }


        #endregion

        #region Action tracking or logging

        /// <summary>
        /// Forwards a string to an inner string function; CurriedFormatClosure returns one of these
        /// after receiving its first argument.
        /// </summary>
        [Serializable]
        internal sealed class StringTransformClosure : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> InnerFunction;

            internal StringTransformClosure(FSharpFunc<string, string> innerFunction)
            {
                this.InnerFunction = innerFunction;
            }

            public override string Invoke(string value)
            {
                return InnerFunction.Invoke(value);
            }
        }

        /// <summary>
        /// Adapts the curried "%s: %s" formatter. Applying the first string yields the partly
        /// applied formatter, wrapped in StringTransformClosure, which then takes the second
        /// string.
        /// </summary>
        [Serializable]
        internal sealed class CurriedFormatClosure : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> OuterFunction;

            internal CurriedFormatClosure(FSharpFunc<string, FSharpFunc<string, string>> outerFunction)
            {
                this.OuterFunction = outerFunction;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                FSharpFunc<string, string> inner = OuterFunction.Invoke(value);
                return new StringTransformClosure(inner);
            }
        }

        /// <summary>
        /// Sends an action either to telemetry or to the log, depending on useTelemetry in the downloader
        /// resources.
        /// </summary>
        [Serializable]
        internal sealed class TrackOrLogClosure<T> : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>
        {
            public T addon;

            /// <summary>
            /// Only its useTelemetry flag is read here.
            /// </summary>
            public Utilities.ResumeDownloaderResources downloaderResources;

            /// <summary>
            /// Curried telemetry call taking action, description, metadata and then the add-on.
            /// </summary>
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;

            /// <summary>
            /// Curried log call taking add-on, then level, then the message text.
            /// </summary>
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            internal TrackOrLogClosure(T addon, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.addon = addon;
                this.downloaderResources = downloaderResources;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            public override Unit Invoke(Utilities.AddonActionStrings action, FSharpOption<string> description, FSharpOption<FSharpMap<string, string>> metaData, Utilities.LogLevel level)
            {
                // When useTelemetry is set, the call goes only to the telemetry function, with action,
                // description, metadata and addon. The level is ignored and nothing is written to
                // the log.
                if (this.downloaderResources.useTelemetry)
                    return FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, T, Unit>(this.telemetryFunction, action, description, metaData, this.addon);

                // Boxing lets one null check cover the action, so a null action gives an empty
                // text rather than an exception.
                object boxedAction = action;
                string actionText;
                if (boxedAction == null)
                    actionText = "";
                else
                {
                    IFormattable formattable = boxedAction as IFormattable;
                    // IFormattable values are rendered with the invariant culture, so the text
                    // does not vary with the machine's locale; other values fall back to ToString.
                    actionText = (formattable != null) ? formattable.ToString(null, CultureInfo.InvariantCulture) : boxedAction.ToString();
                }

                string msg;
                // F# represents None as null, so a null description means none was given.
                if (description != null)
                {
                    FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    // Example: with action text "A" and description "success" the message is "A:
                    // success"; with no description it is just "A". Metadata never appears in the
                    // log text.
                    msg = FSharpFunc<string, string>.InvokeFast<string>(new CurriedFormatClosure(format), actionText, description.Value);
                }
                else
                    msg = actionText;

                // The log function is applied to add-on and level first, and the function that
                // returns receives the message.
                return FSharpFunc<T, Utilities.LogLevel>.InvokeFast<FSharpFunc<string, Unit>>(this.logFunction, this.addon, level).Invoke(msg);
            }
        }

        #endregion

        #region Request guid sequences

        /// <summary>
        /// One-element F# sequence holding the pair ("request_guid", guid text), which
        /// ResponseFileWriter turns into its metadata map. ProgramCounter drives it: 0 yields the
        /// pair, 1 moves to the end, and 2 stays ended.
        /// </summary>
        [Serializable]
        internal sealed class RequestGuidSequence : GeneratedSequenceBase<Tuple<string, string>>
        {
            public Guid requestGuid;

            public int ProgramCounter;

            public Tuple<string, string> current;

            public RequestGuidSequence(Guid requestGuid, int programCounter, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.ProgramCounter = programCounter;
                this.current = current;
            }

            /// <summary>
            /// Trace: a first call with counter 0 takes the default branch, sets current to the
            /// pair and the counter to 1, and returns 1 so the pair is handed out. The second call
            /// sees 1, sets 2, clears current and returns 0, ending the sequence; later calls see 2
            /// and keep returning 0.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (ProgramCounter)
                {
                    case 1:
                        ProgramCounter = 2;
                        break;
                    case 2:
                        break;
                    default:
                        ProgramCounter = 1;
                        // Guid.ToString with a null format uses the standard "D" form of
                        // hyphen-separated hex digits.
                        current = new Tuple<string, string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                }

                current = null;
                return 0;
            }

            /// <summary>
            /// Close jumps straight to the finished state, so no pair is produced afterwards.
            /// </summary>
            public override void Close()
            {
                ProgramCounter = 2;
            }

            /// <summary>
            /// Nothing is held that needs releasing, so no close check is requested.
            /// </summary>
            public override bool CheckClose
            {
                get { return false; }
            }

            public override Tuple<string, string> LastGenerated
            {
                get { return current; }
            }

            /// <summary>
            /// Each fresh enumeration starts at counter 0 with no current value, so every
            /// enumerator yields the pair once, whatever happened to earlier ones.
            /// </summary>
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                return new RequestGuidSequence(requestGuid, 0, null);
            }
        }

        /// <summary>
        /// Same one-pair request_guid sequence as RequestGuidSequence, used by BaseDirDeleter for
        /// its metadata.
        /// </summary>
        [Serializable]
        internal sealed class BaseDirDeleterGuidSequence : GeneratedSequenceBase<Tuple<string, string>>
        {
            public Guid requestGuid;

            public int ProgramCounter;

            public Tuple<string, string> current;

            public BaseDirDeleterGuidSequence(Guid requestGuid, int programCounter, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.ProgramCounter = programCounter;
                this.current = current;
            }

            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (ProgramCounter)
                {
                    case 1:
                        ProgramCounter = 2;
                        break;
                    case 2:
                        break;
                    default:
                        ProgramCounter = 1;
                        current = new Tuple<string, string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
                        return 1;
                }

                current = null;
                return 0;
            }

            public override void Close()
            {
                ProgramCounter = 2;
            }

            public override bool CheckClose
            {
                get { return false; }
            }

            public override Tuple<string, string> LastGenerated
            {
                get { return current; }
            }

            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                return new BaseDirDeleterGuidSequence(requestGuid, 0, null);
            }
        }

        #endregion

        #region Resume downloader pipelines

        /// <summary>
        /// F# type function that stores the resources and logAndTrack once and builds a
        /// ResponseFileWriter for whichever TChoice the caller needs.
        /// </summary>
        [Serializable]
        internal sealed class ResponseFileWriterSpecializer : FSharpTypeFunc
        {
            public Utilities.ResumeDownloaderResources downloaderResources;

            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            internal ResponseFileWriterSpecializer(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack)
            {
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
            }

            /// <summary>
            /// Each call creates a new writer that shares these two values and points back to this
            /// specializer.
            /// </summary>
            public override object Specialize<TChoice>()
            {
                return new ResponseFileWriter<TChoice>(this.downloaderResources, this.logAndTrack, this);
            }
        }

        [Serializable]
        internal sealed partial class ResponseFileWriter<TChoice> : OptimizedClosures.FSharpFunc<HttpResponseMessage, Guid, FSharpChoice<long, Utilities.ChoiceOverload<TChoice>>>
        {
            public Utilities.ResumeDownloaderResources downloaderResources;

            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            /// <summary>
            /// Back reference to the specializer that built this writer.
            /// </summary>
            public ResponseFileWriterSpecializer SourceSpecializer;

            internal ResponseFileWriter(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, ResponseFileWriterSpecializer sourceSpecializer)
            {
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.SourceSpecializer = sourceSpecializer;
            }

            /// <summary>
            /// Writes the response body to the output file and returns the number of bytes
            /// written. A 206 answer is appended to the partial file already on disk; any other
            /// answer starts the file afresh. The folder of the file is created when missing.
            /// </summary>
            public override FSharpChoice<long, Utilities.ChoiceOverload<TChoice>> Invoke(HttpResponseMessage response, Guid requestGuid)
            {
                // Built before the try, so the success and failure entries both carry the same
                // request_guid entry.
                FSharpOption<FSharpMap<string, string>> metaData = FSharpOption<FSharpMap<string, string>>.Some(new FSharpMap<string, string>(new RequestGuidSequence(requestGuid, 0, null)));
                FSharpChoice<long, Utilities.ChoiceOverload<TChoice>> result;
                try
                {
                    string outputFilePath = this.downloaderResources.OutputFilePath;
                    // GetDirectoryName gives null or empty for a bare file name or a root path,
                    // and then no folder is created; CreateDirectory does nothing when the folder
                    // already exists.
                    string folder = System.IO.Path.GetDirectoryName(outputFilePath);
                    if (!string.IsNullOrEmpty(folder))
                        System.IO.Directory.CreateDirectory(folder);

                    // 206 Partial Content is the answer to a range request. Append also creates
                    // the file when it is absent. Any other status, error codes included, makes
                    // Create truncate or create the file.
                    System.IO.FileMode mode = response.StatusCode == System.Net.HttpStatusCode.PartialContent ? System.IO.FileMode.Append : System.IO.FileMode.Create;
                    long written = 0L;
                    // The body is copied as it arrives. If the connection breaks part way, the
                    // bytes already written stay in the file, so the next attempt can resume from
                    // them.
                    using (System.IO.Stream body = FSharpAsync.RunSynchronously<System.IO.Stream>(FSharpAsync.AwaitTask<System.IO.Stream>(response.Content.ReadAsStreamAsync()), null, null))
                    using (System.IO.FileStream file = new System.IO.FileStream(outputFilePath, mode, System.IO.FileAccess.Write, System.IO.FileShare.None))
                    {
                        // The body is copied in chunks of at most the buffer's length, and the
                        // loop stops when Read returns 0 at the end of the body.
                        byte[] buffer = new byte[81920];
                        int read;
                        while ((read = body.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            file.Write(buffer, 0, read);
                            // Example: reads of 81920, 81920 and 100 bytes leave written at
                            // 163940.
                            written += read;
                        }
                    }

                    // The success entry is sent only after both streams are closed. If this call
                    // throws, control goes to the catch, so the result is a failure even though
                    // the file is complete.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(this.logAndTrack, Utilities.AddonActionStrings.FileWrite, FSharpOption<string>.Some("success"), metaData, Utilities.LogLevel.Info);
                    // The count covers only this response's bytes, not any earlier part already
                    // present in an appended file.
                    result = FSharpChoice<long, Utilities.ChoiceOverload<TChoice>>.NewChoice1Of2(written);
                }
                catch (Exception ex)
                {
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(this.logAndTrack, Utilities.AddonActionStrings.FileWrite, FSharpOption<string>.Some("failure"), metaData, Utilities.LogLevel.Error);
                    // Tagged like the other resume steps, so the source reads
                    // "DownloadWithResumeHelperV1".
                    result = FSharpChoice<long, Utilities.ChoiceOverload<TChoice>>.NewChoice2Of2(Utilities.ChoiceOverload<TChoice>.NewEarlyFailure(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(ex, "DownloadWithResumeHelperV1"))));
                }

                return result;
            }
        }

        #endregion

        #region Base directory deleter

        /// <summary>
        /// Type function for the base-folder delete step, holding the resources and logAndTrack
        /// shared by every BaseDirDeleter it builds.
        /// </summary>
        [Serializable]
        internal sealed class BaseDirDeleterSpecializer : FSharpTypeFunc
        {
            public Utilities.ResumeDownloaderResources downloaderResources;

            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            internal BaseDirDeleterSpecializer(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack)
            {
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
            }

            /// <summary>
            /// Each call builds a new BaseDirDeleter for the requested type. It shares these
            /// resources and logAndTrack, and gets this specializer as SourceSpecializer.
            /// </summary>
            public override object Specialize<TChoice>()
            {
                return new BaseDirDeleter<TChoice>(this.downloaderResources, this.logAndTrack, this);
            }
        }

        [Serializable]
        internal sealed partial class BaseDirDeleter<TChoice> : FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<TChoice>>>
        {
            /// <summary>
            /// Only its bna path is used here.
            /// </summary>
            public Utilities.ResumeDownloaderResources downloaderResources;

            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            /// <summary>
            /// Back reference to the specializer that built this deleter.
            /// </summary>
            public BaseDirDeleterSpecializer SourceSpecializer;

            internal BaseDirDeleter(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, BaseDirDeleterSpecializer sourceSpecializer)
            {
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.SourceSpecializer = sourceSpecializer;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceOverload<TChoice>> Invoke(Guid requestGuid)
            {
                // Built before the try, so the failure entry also carries the request_guid
                // metadata.
                FSharpOption<FSharpMap<string, string>> metaData = FSharpOption<FSharpMap<string, string>>.Some(new FSharpMap<string, string>(new BaseDirDeleterGuidSequence(requestGuid, 0, null)));
                FSharpChoice<Unit, Utilities.ChoiceOverload<TChoice>> result;
                try
                {
                    // A missing folder is not an error: the delete and the log entry are skipped
                    // and the result is still success.
                    if (System.IO.Directory.Exists(this.downloaderResources.bna))
                    {
                        // The delete is recursive, so everything under the base folder goes.
                        System.IO.Directory.Delete(this.downloaderResources.bna, true);
                        FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(this.logAndTrack, Utilities.AddonActionStrings.FileDelete, FSharpOption<string>.Some("success"), metaData, Utilities.LogLevel.Info);
                    }

                    // Choice1Of2 with null is the unit success value, returned both after a delete
                    // and when the folder was absent.
                    result = FSharpChoice<Unit, Utilities.ChoiceOverload<TChoice>>.NewChoice1Of2(null);
                }
                catch (Exception ex)
                {
                    // Any exception from the existence check, the delete or the success log ends
                    // here, for example a file held open elsewhere or missing permission; the
                    // folder may then be partly deleted.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(this.logAndTrack, Utilities.AddonActionStrings.FileDelete, FSharpOption<string>.Some("failure"), metaData, Utilities.LogLevel.Error);
                    // The exception is wrapped with the fixed tag "DownloadWithResumeHelperV1",
                    // the same as the other resume steps.
                    result = FSharpChoice<Unit, Utilities.ChoiceOverload<TChoice>>.NewChoice2Of2(Utilities.ChoiceOverload<TChoice>.NewEarlyFailure(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(ex, "DownloadWithResumeHelperV1"))));
                }

                return result;
            }
        }

        #endregion
    }
}
