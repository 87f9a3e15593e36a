/*
 * Logging and telemetry for resumable add-on downloads, plus the step that writes a downloaded
 * HTTP body to disk. For a log call, AddonLogSink asks ParameterStateV2 for the current load
 * parameters and takes their logger adapter. LogMessageAction then picks the Error, Warn, Info or
 * Debug closure for the level and tags the message with the add-on's Id and Version.
 * LogAndTrackClosure sends each event either to telemetry or to the log, chosen by the resources'
 * useTelemetry flag, never to both. The two factories are generic type functions that build
 * per-type handlers sharing one resources object and one logAndTrack function.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;

using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Microsoft.FSharp.Collections;

using Addon.Interfaces.V2;
using AddOn.Interfaces.V1;

namespace Addon.Common
{
	public static partial class UtilitiesV2
	{
        /// <summary>
        /// Passes (id, version, message) to the logger's Error method. Unit is null at runtime, so
        /// returning null is the F# unit value.
        /// </summary>
        [Serializable]
        internal sealed class ErrorLogClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            /// <summary>
            /// Adapter captured at construction; each Invoke forwards to its Error method and
            /// nothing else.
            /// </summary>
            public ILoggerAdapterV1 logger;

            internal ErrorLogClosure(ILoggerAdapterV1 logger)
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
        /// Same shape as ErrorLogClosure, but forwards to Warn.
        /// </summary>
        [Serializable]
        internal sealed class WarnLogClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal WarnLogClosure(ILoggerAdapterV1 logger)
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
        /// Same shape as ErrorLogClosure, but forwards to Info.
        /// </summary>
        [Serializable]
        internal sealed class InfoLogClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal InfoLogClosure(ILoggerAdapterV1 logger)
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
        /// Same shape as ErrorLogClosure, but forwards to Debug; LogMessageAction also routes
        /// Verbose here.
        /// </summary>
        [Serializable]
        internal sealed class DebugLogClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal DebugLogClosure(ILoggerAdapterV1 logger)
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
        /// Picks the logger method for the level, then writes the message tagged with the addon's
        /// Id and Version.
        /// </summary>
        [Serializable]
        internal sealed class LogMessageAction<T> : FSharpFunc<ILoggerAdapterV1, Unit>
        {
            /// <summary>
            /// Kept as T and read dynamically in Invoke, so any type with Id and Version members
            /// can be logged without sharing an interface.
            /// </summary>
            public T addon;
            /// <summary>
            /// Only its Tag is inspected, so any case not listed in the switch falls through to
            /// Error.
            /// </summary>
            public Utilities.LogLevel level;
            public string msg;

            internal LogMessageAction(T addon, Utilities.LogLevel level, string msg)
            {
                this.addon = addon;
                this.level = level;
                this.msg = msg;
            }

            public override Unit Invoke(ILoggerAdapterV1 logger)
            {
                OptimizedClosures.FSharpFunc<string, int, string, Unit> logMethod;
                // Warn, Info and Debug each map to their own method, Verbose to Debug. Every
                // other tag goes to Error.
                switch (level.Tag)
                {
                    case Utilities.LogLevel.Tags.Warn: logMethod = new WarnLogClosure(logger); break;
                    case Utilities.LogLevel.Tags.Info: logMethod = new InfoLogClosure(logger); break;
                    case Utilities.LogLevel.Tags.Verbose:
                    case Utilities.LogLevel.Tags.Debug: logMethod = new DebugLogClosure(logger); break;
                    default: logMethod = new ErrorLogClosure(logger); break;
                }

                // The addon is read through dynamic, so T must expose a string Id and an int
                // Version at run time. Otherwise the binder throws here rather than at compile
                // time.
                dynamic source = addon;
                // Both casts are explicit: a non-string Id or a Version that does not convert to
                // int throws here, after the closure has already been chosen.
                string id = (string)source.Id;
                int version = (int)source.Version;
                // The Unit result is null; the effect is the single adapter call.
                return logMethod.Invoke(id, version, msg);
            }
        }

        /// <summary>
        /// Projects the logger adapter out of the load parameters so AddonLogSink can map the
        /// optional reply to an optional logger.
        /// </summary>
        [Serializable]
        internal sealed class LoggerAdapterSelector : FSharpFunc<LoadParametersV2, ILoggerAdapterV1>
        {
            internal LoggerAdapterSelector()
            {
            }

            public override ILoggerAdapterV1 Invoke(LoadParametersV2 p)
            {
                return p.loggerAdapter;
            }
        }

        /// <summary>
        /// Wraps the reply channel in a GetAdapters message, so the state holder can answer with
        /// its optional load parameters.
        /// </summary>
        [Serializable]
        internal sealed class GetAdaptersMessageFactory : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>>, LoadParameterMsgsV2>
        {
            internal GetAdaptersMessageFactory()
            {
            }

            public override LoadParameterMsgsV2 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV2>> rc)
            {
                return LoadParameterMsgsV2.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Three-argument sink (add-on, level, message) that reads the logger at call time rather
        /// than capturing one, so each message goes to whatever adapter the current parameters
        /// hold.
        /// </summary>
        [Serializable]
        internal sealed class AddonLogSink<T> : OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Unit>
        {
            internal AddonLogSink()
            {
            }

            public override Unit Invoke(T addon, Utilities.LogLevel level, string msg)
            {
                // PostAndReply waits for the reply to the GetAdapters message; the null timeout
                // argument is the F# None, so no timeout is set. Option.map then turns Some
                // parameters into Some adapter and leaves None as None.
                FSharpOption<ILoggerAdapterV1> logger = OptionModule.Map<LoadParametersV2, ILoggerAdapterV1>(
                    new LoggerAdapterSelector(),
                    UtilitiesV2.ParameterStateV2.PostAndReply<FSharpOption<LoadParametersV2>>(new GetAdaptersMessageFactory(), null));
                // When the reply was None, Iterate skips the action and the message is dropped
                // without error.
                OptionModule.Iterate<ILoggerAdapterV1>(new LogMessageAction<T>(addon, level, msg), logger);
                return null;
            }
        }

        /// <summary>
        /// Telemetry-shaped function (action, details, metadata, add-on) for the resumable
        /// downloads. It hands the call to TelemetryAddonActionV2, which reaches whatever adapters
        /// are loaded at the time of the call.
        /// </summary>
        [Serializable]
        internal sealed class AddonTelemetrySink<T> : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, T, Unit>
        {
            internal AddonTelemetrySink()
            {
            }

            public override Unit Invoke(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                UtilitiesV2.TelemetryAddonActionV2<T>(action, details, metaData, addon);
                return null;
            }
        }

        /// <summary>
        /// Combined log-and-track entry point bound to one add-on and one resources object; callers
        /// pass action, optional description, optional metadata and level.
        /// </summary>
        [Serializable]
        internal sealed class LogAndTrackClosure<T> : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>
        {
            public T addon;
            /// <summary>
            /// Only its useTelemetry flag is read here, and it decides the whole routing of every
            /// call.
            /// </summary>
            public Utilities.ResumeDownloaderResources downloaderResources;
            /// <summary>
            /// Curried telemetry function; it receives the metadata, while the log path never sees
            /// it.
            /// </summary>
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction;
            /// <summary>
            /// Curried log function taking add-on, level, then message text.
            /// </summary>
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

            internal LogAndTrackClosure(
                T addon,
                Utilities.ResumeDownloaderResources downloaderResources,
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction,
                FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
            {
                this.addon = addon;
                this.downloaderResources = downloaderResources;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
            }

            public override Unit Invoke(
                Utilities.AddonActionStrings action,
                FSharpOption<string> description,
                FSharpOption<FSharpMap<string, string>> metaData,
                Utilities.LogLevel level)
            {
                // When useTelemetry is set, the event goes only to telemetry and nothing is logged. The
                // level is not used on that path.
                if (downloaderResources.useTelemetry)
                    return FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast(telemetryFunction, action, description, metaData, addon);

                // Invariant culture keeps the action text the same whatever the thread culture is.
                string actionText = Convert.ToString(action, CultureInfo.InvariantCulture);
                // An F# None option is null at run time, so a null description means none was
                // given. For example, an action that prints as A, given Some "success", yields "A:
                // success"; with None it yields just "A".
                string logMsg = description != null
                    ? String.Format("{0}: {1}", actionText, description.Value)
                    : actionText;

                // InvokeFast applies the add-on and level in one step; the resulting function is
                // then applied to the built message.
                return FSharpFunc<T, Utilities.LogLevel>.InvokeFast(logFunction, addon, level).Invoke(logMsg);
            }
        }

        /// <summary>
        /// Sequence of exactly one pair ("request_guid", the GUID in its default hyphenated form),
        /// used to build the metadata map. GenerateNext returns 1 when it has yielded a value into
        /// current and 0 when it is finished.
        /// </summary>
        [Serializable]
        internal sealed class RequestGuidTupleSequence : GeneratedSequenceBase<Tuple<string, string>>
        {
            public Guid requestGuid;
            public int programCounter;
            public Tuple<string, string> current;

            public RequestGuidTupleSequence(Guid requestGuid, int programCounter, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.programCounter = programCounter;
                this.current = current;
            }

            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                // State 0 is a fresh sequence: yield the pair and move to 1. From 1 or 2 the
                // sequence ends in state 2 with current cleared, so a second call after the yield
                // stops it.
                if (programCounter != 1 && programCounter != 2)
                {
                    programCounter = 1;
                    current = new Tuple<string, string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
                    return 1;
                }
                programCounter = 2;
                current = null;
                return 0;
            }

            public override void Close()
            {
                // Jumping to state 2 makes any further GenerateNext report the end without
                // yielding.
                programCounter = 2;
            }

            public override bool CheckClose
            {
                // False because the sequence holds no resources that Close would need to release.
                get { return false; }
            }

            public override Tuple<string, string> LastGenerated
            {
                get { return current; }
            }

            /// <summary>
            /// Each enumeration starts from a new instance in state 0, so the one pair can be
            /// enumerated again without affecting this object.
            /// </summary>
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                return new RequestGuidTupleSequence(requestGuid, 0, null);
            }
        }

        /// <summary>
        /// Generic type function holding the shared resources and logAndTrack; each request for a
        /// concrete T yields a ResponseHandler for that T.
        /// </summary>
        [Serializable]
        internal sealed class ResponseHandlerFactory : FSharpTypeFunc
        {
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            internal ResponseHandlerFactory(
                Utilities.ResumeDownloaderResources downloaderResources,
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack)
            {
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
            }

            /// <summary>
            /// The handler keeps this factory and reads resources and logAndTrack through it.
            /// </summary>
            public override object Specialize<T>()
            {
                // A new handler is created on each call to Specialize, and this step is passed in
                // as its factory.
                return new ResponseHandler<T>(downloaderResources, logAndTrack, this);
            }
        }

        [Serializable]
        internal sealed partial class ResponseHandler<T> : OptimizedClosures.FSharpFunc<HttpResponseMessage, Guid, FSharpChoice<long, Utilities.ChoiceOverload<T>>>
        {
            /// <summary>
            /// Copied from the factory; Invoke reads the factory's fields instead, which hold the
            /// same values.
            /// </summary>
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            public ResponseHandlerFactory factory;

            internal ResponseHandler(
                Utilities.ResumeDownloaderResources downloaderResources,
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack,
                ResponseHandlerFactory factory)
            {
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.factory = factory;
            }

            /// <summary>
            /// Appends a 206 body to the output file, or writes any other body over it, creating
            /// its folder first, and returns the number of bytes written. Any exception becomes an
            /// EarlyFailure.
            /// </summary>
            public override FSharpChoice<long, Utilities.ChoiceOverload<T>> Invoke(HttpResponseMessage response, Guid requestGuid)
            {
                // The one-entry map tags both the success and the failure event with this
                // request's GUID, so log or telemetry lines can be matched to one request.
                FSharpMap<string, string> details = new FSharpMap<string, string>(new RequestGuidTupleSequence(requestGuid, 0, null));
                FSharpOption<FSharpMap<string, string>> metaData = FSharpOption<FSharpMap<string, string>>.Some(details);
                try
                {
                    // Read from the factory's resources, so every handler that factory creates
                    // writes to the same file.
                    string outputFilePath = factory.downloaderResources.OutputFilePath;
                    // GetFullPath first so a relative output path still gives a directory;
                    // CreateDirectory does nothing if the folder already exists.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(outputFilePath)));
                    long written;
                    // The body is streamed, not buffered: the GET completed on the headers. A
                    // connection cut off midway throws out of CopyTo, and the bytes already
                    // copied stay in the file for the next attempt to resume from.
                    using (System.IO.Stream body = FSharpAsync.RunSynchronously<System.IO.Stream>(FSharpAsync.AwaitTask<System.IO.Stream>(response.Content.ReadAsStreamAsync()), null, null))
                    using (System.IO.FileStream file = new System.IO.FileStream(outputFilePath, response.StatusCode == System.Net.HttpStatusCode.PartialContent ? System.IO.FileMode.Append : System.IO.FileMode.Create, System.IO.FileAccess.Write))
                    {
                        // A 206 body is appended after the bytes already there; any other body
                        // replaces the file, which need not lie in the deleted folder (bna).
                        long start = file.Position;
                        body.CopyTo(file);
                        // Measuring by file position gives the bytes written by this response
                        // only. For example, if 1000 bytes are already on disk and a 206 body of
                        // 500 bytes arrives, start is 1000, the end is 1500 and written is 500. On
                        // Create, start is 0.
                        written = file.Position - start;
                    }
                    // Logged at Info only after both streams are disposed, so the file has been
                    // closed before success is reported.
                    factory.logAndTrack.Invoke(Utilities.AddonActionStrings.FileWrite).Invoke(FSharpOption<string>.Some("success")).Invoke(metaData).Invoke(Utilities.LogLevel.Info);
                    // Choice1Of2 carries the byte count of this response, not the total file size.
                    return FSharpChoice<long, Utilities.ChoiceOverload<T>>.NewChoice1Of2(written);
                }
                catch (Exception ex)
                {
                    // The catch also covers the success log call above, so an exception thrown
                    // there is reported here as a failure too.
                    factory.logAndTrack.Invoke(Utilities.AddonActionStrings.FileWrite).Invoke(FSharpOption<string>.Some("failure")).Invoke(metaData).Invoke(Utilities.LogLevel.Error);
                    // Same fixed tag as the folder cleaner of this chain.
                    return FSharpChoice<long, Utilities.ChoiceOverload<T>>.NewChoice2Of2(Utilities.ChoiceOverload<T>.NewEarlyFailure(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(ex, "DownloadWithResumeHelperV1"))));
                }
            }
        }

        /// <summary>
        /// Same one-pair request_guid sequence as RequestGuidTupleSequence, with the same states: 0
        /// yields the pair, then 1 or 2 ends it.
        /// </summary>
        [Serializable]
        internal sealed class RequestGuidTupleGenerator : GeneratedSequenceBase<Tuple<string, string>>
        {
            public Guid requestGuid;
            public int programCounter;
            public Tuple<string, string> current;

            public RequestGuidTupleGenerator(Guid requestGuid, int programCounter, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                this.programCounter = programCounter;
                this.current = current;
            }

            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                // From a fresh state, yield the pair once; any later call ends the sequence in
                // state 2.
                if (programCounter != 1 && programCounter != 2)
                {
                    programCounter = 1;
                    current = new Tuple<string, string>("request_guid", requestGuid.ToString(null, CultureInfo.InvariantCulture));
                    return 1;
                }
                programCounter = 2;
                current = null;
                return 0;
            }

            public override void Close()
            {
                programCounter = 2;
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
                // A new instance in state 0, so each enumeration yields the pair again.
                return new RequestGuidTupleGenerator(requestGuid, 0, null);
            }
        }

        /// <summary>
        /// Type function like ResponseHandlerFactory, but it produces ResumeFolderCleaner instances
        /// over the same shared resources and logAndTrack.
        /// </summary>
        [Serializable]
        internal sealed class ResumeFolderCleanerFactory : FSharpTypeFunc
        {
            public Utilities.ResumeDownloaderResources downloaderResources;
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            internal ResumeFolderCleanerFactory(
                Utilities.ResumeDownloaderResources downloaderResources,
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack)
            {
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
            }

            public override object Specialize<T>()
            {
                // A new cleaner is built for each specialization, with this factory passed in so
                // it can reach the shared state.
                return new ResumeFolderCleaner<T>(downloaderResources, logAndTrack, this);
            }
        }

        [Serializable]
        internal sealed partial class ResumeFolderCleaner<T> : FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<T>>>
        {
            /// <summary>
            /// Same resources object the factory holds; it carries the output path and the
            /// useTelemetry flag that the download chain shares.
            /// </summary>
            public Utilities.ResumeDownloaderResources downloaderResources;
            /// <summary>
            /// Curried action, description, metadata and level function used to report the
            /// cleaner's events.
            /// </summary>
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            /// <summary>
            /// The factory that built this cleaner; it holds the same resources and logAndTrack as
            /// the fields above.
            /// </summary>
            public ResumeFolderCleanerFactory factory;

            internal ResumeFolderCleaner(
                Utilities.ResumeDownloaderResources downloaderResources,
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack,
                ResumeFolderCleanerFactory factory)
            {
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.factory = factory;
            }
        }
    }
}
