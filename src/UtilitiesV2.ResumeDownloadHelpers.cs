/*
 * Helpers for a resumable download, written as F# closure and sequence classes in which each step
 * returns an FSharpChoice: Choice1Of2 carries the result and Choice2Of2 carries an EarlyFailure of
 * ChoiceOverload<T>. ResumeFolderCleaner removes the bna folder named by the download resources.
 * ResumeSizeValidator compares the output file's length with the expected length and clears that
 * folder on a mismatch. EtagHeadRequest sends a HEAD request to read the server's ETag and
 * Content-Length. The generic steps come from FSharpTypeFunc factories whose Specialize<T> passes
 * the resources and the curried logAndTrack callback along, and the steps read them back through
 * their factory field. Small GeneratedSequenceBase classes yield key/value string pairs that
 * become FSharpMap metadata for log calls and failure messages.
 */
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;

namespace Addon.Common
{
    public static partial class UtilitiesV2
    {
        internal sealed partial class ResumeFolderCleaner<T> : FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<T>>>
        {
            /// <summary>
            /// Deletes the bna directory and everything in it when it exists, and returns
            /// Choice1Of2 whether or not there was anything to delete. The metadata map is built
            /// before the try, so both the success log and the failure log carry the pairs that
            /// RequestGuidTupleGenerator yields for requestGuid.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<T>> Invoke(Guid requestGuid)
            {
                FSharpMap<string, string> details = new FSharpMap<string, string>(new UtilitiesV2.RequestGuidTupleGenerator(requestGuid, 0, null));
                FSharpOption<FSharpMap<string, string>> metaData = FSharpOption<FSharpMap<string, string>>.Some(details);
                FSharpChoice<Unit, Utilities.ChoiceOverload<T>> result;
                try
                {
                    // A missing folder is not an error: nothing is deleted or logged, and the step
                    // still succeeds.
                    if (Directory.Exists(factory.downloaderResources.bna))
                    {
                        // Passing true makes the delete recursive, removing nested files and
                        // folders; without it Directory.Delete throws on a non-empty folder.
                        Directory.Delete(factory.downloaderResources.bna, true);
                        factory.logAndTrack.Invoke(Utilities.AddonActionStrings.FileDelete).Invoke(FSharpOption<string>.Some("success")).Invoke(metaData).Invoke(Utilities.LogLevel.Info);
                    }
                    // F# represents Unit as null, so Choice1Of2 with null is the plain success
                    // value.
                    result = FSharpChoice<Unit, Utilities.ChoiceOverload<T>>.NewChoice1Of2(null);
                }
                catch (Exception ex)
                {
                    // Any exception from Exists, Delete or the success log ends up here. The
                    // failure is logged at Error level and returned as a value rather than
                    // rethrown.
                    factory.logAndTrack.Invoke(Utilities.AddonActionStrings.FileDelete).Invoke(FSharpOption<string>.Some("failure")).Invoke(metaData).Invoke(Utilities.LogLevel.Error);
                    // The exception travels inside an Except message together with the label
                    // DownloadWithResumeHelperV1, so the caller receives an EarlyFailure instead
                    // of an exception.
                    result = FSharpChoice<Unit, Utilities.ChoiceOverload<T>>.NewChoice2Of2(Utilities.ChoiceOverload<T>.NewEarlyFailure(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(ex, "DownloadWithResumeHelperV1"))));
                }
                return result;
            }
        }

        /// <summary>
        /// A lazy sequence of exactly one pair, ("request_guid", the Guid as text), which
        /// ResumeSizeValidator turns into its metadata map. It is a small state machine driven by
        /// ProgramCounter: state 0 yields the pair, state 1 ends the sequence and state 2 marks it
        /// finished.
        /// </summary>
        [Serializable]
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class RequestGuidPairs : GeneratedSequenceBase<Tuple<string, string>>
        {
            /// <summary>
            /// Captured at construction and copied by GetFreshEnumerator, so every enumeration
            /// yields the same pair.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            /// <summary>
            /// 0 before the pair is yielded, 1 after it, and 2 once the sequence has ended or Close
            /// has run.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public int ProgramCounter;

            /// <summary>
            /// The item LastGenerated hands out; it is null before the first yield and again after
            /// the end.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            public RequestGuidPairs(Guid requestGuid, int programCounter, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                ProgramCounter = programCounter;
                this.current = current;
            }

            /// <summary>
            /// Returns 1 after storing a new pair in current and 0 when the sequence is over; the
            /// next parameter is never assigned here.
            /// </summary>
            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (ProgramCounter)
                {
                    case 0:
                    {
                        // The state moves forward before the return, so the following call falls
                        // through to the end of the sequence.
                        ProgramCounter = 1;
                        string key = "request_guid";
                        // A boxed Guid is never null and implements IFormattable, so only the
                        // second branch runs. A null format gives the hyphenated form of 32 hex
                        // digits in 8-4-4-4-12 groups.
                        object boxed = requestGuid;
                        string text;
                        if (boxed == null)
                        {
                            text = "";
                        }
                        else if (boxed is IFormattable)
                        {
                            IFormattable formattable = (IFormattable)boxed;
                            text = formattable.ToString(null, CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            text = boxed.ToString();
                        }
                        current = new Tuple<string, string>(key, text);
                        return 1;
                    }
                    // After the single pair, break out of the switch to finish the sequence.
                    case 1:
                        break;
                }
                // Entering the finished state and clearing current keeps repeated calls returning
                // 0 with no stale item.
                ProgramCounter = 2;
                current = null;
                return 0;
            }

            public override void Close()
            {
                // Jumps straight to the finished state; this sequence has nothing else to release.
                ProgramCounter = 2;
            }

            public override bool CheckClose
            {
                // False, because Close only changes the state and holds no resources.
                get { return false; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            public override Tuple<string, string> LastGenerated
            {
                get { return current; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                // Each enumeration starts again at state 0 with no current item, which lets
                // FSharpMap read the sequence independently of any earlier pass.
                return new UtilitiesV2.RequestGuidPairs(requestGuid, 0, null);
            }
        }

        /// <summary>
        /// Yields three pairs in order, expected_size, actual_size and request_guid, each formatted
        /// with the invariant culture. For an expected length of 2048 and a file of 1500 bytes the
        /// pairs are ("expected_size","2048"), ("actual_size","1500") and the Guid text.
        /// </summary>
        [Serializable]
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class ResumeSizePairs : GeneratedSequenceBase<Tuple<string, string>>
        {
            /// <summary>
            /// The length the caller expected, reported under expected_size.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public long expectedLength;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            /// <summary>
            /// The length measured on disk, reported under actual_size.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public long fileSize;

            /// <summary>
            /// States 0, 1 and 2 each yield one pair, state 3 ends the sequence and state 4 means
            /// finished or closed.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public int ProgramCounter;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            public ResumeSizePairs(long expectedLength, Guid requestGuid, long fileSize, int programCounter, Tuple<string, string> current)
            {
                this.expectedLength = expectedLength;
                this.requestGuid = requestGuid;
                this.fileSize = fileSize;
                ProgramCounter = programCounter;
                this.current = current;
            }

            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (ProgramCounter)
                {
                    case 0:
                    {
                        ProgramCounter = 1;
                        string key = "expected_size";
                        // The invariant culture keeps the text independent of the thread's
                        // culture; for example, 1048576 gives "1048576".
                        object boxed = expectedLength;
                        string text;
                        if (boxed == null)
                        {
                            text = "";
                        }
                        else if (boxed is IFormattable)
                        {
                            IFormattable formattable = (IFormattable)boxed;
                            text = formattable.ToString(null, CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            text = boxed.ToString();
                        }
                        current = new Tuple<string, string>(key, text);
                        return 1;
                    }
                    case 1:
                    {
                        // The second pair carries the measured file size.
                        ProgramCounter = 2;
                        string key = "actual_size";
                        object boxed = fileSize;
                        string text;
                        if (boxed == null)
                        {
                            text = "";
                        }
                        else if (boxed is IFormattable)
                        {
                            IFormattable formattable = (IFormattable)boxed;
                            text = formattable.ToString(null, CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            text = boxed.ToString();
                        }
                        current = new Tuple<string, string>(key, text);
                        return 1;
                    }
                    case 2:
                    {
                        // The third and last pair carries the request Guid.
                        ProgramCounter = 3;
                        string key = "request_guid";
                        object boxed = requestGuid;
                        string text;
                        if (boxed == null)
                        {
                            text = "";
                        }
                        else if (boxed is IFormattable)
                        {
                            IFormattable formattable = (IFormattable)boxed;
                            text = formattable.ToString(null, CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            text = boxed.ToString();
                        }
                        current = new Tuple<string, string>(key, text);
                        return 1;
                    }
                    // After the third pair, break out of the switch so the sequence ends.
                    case 3:
                        break;
                }
                // Setting state 4 and clearing current leaves the sequence finished for any later
                // call.
                ProgramCounter = 4;
                current = null;
                return 0;
            }

            public override void Close()
            {
                // Moves to the finished state at once, skipping any pairs not yet yielded.
                ProgramCounter = 4;
            }

            public override bool CheckClose
            {
                get { return false; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            public override Tuple<string, string> LastGenerated
            {
                get { return current; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                // A new instance at state 0 with the same three values, so every enumeration
                // yields the same three pairs.
                return new UtilitiesV2.ResumeSizePairs(expectedLength, requestGuid, fileSize, 0, null);
            }
        }

        /// <summary>
        /// A generic function value. Specialize&lt;T&gt; builds a ResumeSizeValidator&lt;T&gt; for
        /// whatever result type the caller chooses, handing over the resources, the logger and the
        /// factory itself.
        /// </summary>
        [Serializable]
        internal sealed class ResumeSizeValidatorFactory : FSharpTypeFunc
        {
            /// <summary>
            /// Supplies OutputFilePath, the file whose length is checked, and bna, the folder
            /// removed when the sizes differ.
            /// </summary>
            public Utilities.ResumeDownloaderResources downloaderResources;

            /// <summary>
            /// A curried logger applied to an action, an outcome text, optional metadata and a
            /// level, in that order.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            [System.Diagnostics.DebuggerNonUserCode]
            internal ResumeSizeValidatorFactory(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack)
            {
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
            }

            [System.Diagnostics.DebuggerNonUserCode]
            public override object Specialize<T>()
            {
                // The factory passes itself along, and the validator reads the resources and the
                // logger back through it.
                return new UtilitiesV2.ResumeSizeValidator<T>(downloaderResources, logAndTrack, this);
            }
        }

        /// <summary>
        /// A two-argument step taking the expected length and a request Guid; it succeeds only when
        /// the output file has exactly that length.
        /// </summary>
        [Serializable]
        internal sealed class ResumeSizeValidator<T> : OptimizedClosures.FSharpFunc<long, Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<T>>>
        {
            public Utilities.ResumeDownloaderResources downloaderResources;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            /// <summary>
            /// Invoke reads the resources and the logger from this field rather than from the
            /// copies above; both hold the values the factory passed in Specialize.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public UtilitiesV2.ResumeSizeValidatorFactory factory;

            [System.Diagnostics.DebuggerNonUserCode]
            internal ResumeSizeValidator(Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, UtilitiesV2.ResumeSizeValidatorFactory factory)
            {
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.factory = factory;
            }

            /// <summary>
            /// On a length match this logs a FileWrite success and returns Unit. Otherwise it tries
            /// to delete the bna folder, logs how that went, and returns an EarlyFailure with a
            /// FileWrite action tagged invalid_size, carrying both sizes.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<T>> Invoke(long expectedLength, Guid requestGuid)
            {
                FSharpMap<string, string> details = new FSharpMap<string, string>(new UtilitiesV2.RequestGuidPairs(requestGuid, 0, null));
                FSharpOption<FSharpMap<string, string>> metaData = FSharpOption<FSharpMap<string, string>>.Some(details);
                // FileInfo.Length throws when the output file does not exist. This read sits
                // outside the try, so that exception reaches the caller instead of becoming a
                // Choice2Of2.
                long length = new FileInfo(factory.downloaderResources.OutputFilePath).Length;
                // Only an exact match passes: a file even one byte shorter or longer is treated as
                // bad.
                if (length == expectedLength)
                {
                    factory.logAndTrack.Invoke(Utilities.AddonActionStrings.FileWrite).Invoke(FSharpOption<string>.Some("success")).Invoke(metaData).Invoke(Utilities.LogLevel.Info);
                    return FSharpChoice<Unit, Utilities.ChoiceOverload<T>>.NewChoice1Of2(null);
                }
                try
                {
                    // The folder's existence is not checked first. A missing folder throws, the
                    // exception is caught and logged as a failure, and the step still goes on to
                    // report the size mismatch.
                    Directory.Delete(factory.downloaderResources.bna, true);
                    factory.logAndTrack.Invoke(Utilities.AddonActionStrings.FileDelete).Invoke(FSharpOption<string>.Some("success")).Invoke(metaData).Invoke(Utilities.LogLevel.Info);
                }
                catch (Exception)
                {
                    // The exception itself is dropped; only a FileDelete failure with the request
                    // Guid metadata is logged.
                    factory.logAndTrack.Invoke(Utilities.AddonActionStrings.FileDelete).Invoke(FSharpOption<string>.Some("failure")).Invoke(metaData).Invoke(Utilities.LogLevel.Error);
                }
                // Built from the measured length. For example, an expected length of 2048 and an
                // actual length of 1500 give expected_size "2048", actual_size "1500" and
                // request_guid.
                FSharpMap<string, string> sizes = new FSharpMap<string, string>(new UtilitiesV2.ResumeSizePairs(expectedLength, requestGuid, length, 0, null));
                // The result is invalid_size whether or not the folder deletion succeeded.
                return FSharpChoice<Unit, Utilities.ChoiceOverload<T>>.NewChoice2Of2(Utilities.ChoiceOverload<T>.NewEarlyFailure(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FileWrite, FSharpOption<string>.Some("invalid_size"), FSharpOption<FSharpMap<string, string>>.Some(sizes)))));
            }
        }

        /// <summary>
        /// Same single-pair shape as RequestGuidPairs, yielding only ("request_guid", the Guid
        /// text). EtagHeadRequest attaches it as the metadata of its failures.
        /// </summary>
        [Serializable]
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class RequestGuidOnlyPairs : GeneratedSequenceBase<Tuple<string, string>>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Guid requestGuid;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public int ProgramCounter;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            public RequestGuidOnlyPairs(Guid requestGuid, int programCounter, Tuple<string, string> current)
            {
                this.requestGuid = requestGuid;
                ProgramCounter = programCounter;
                this.current = current;
            }

            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                // State 0 yields the pair, state 1 ends the sequence and state 2 is finished or
                // closed.
                switch (ProgramCounter)
                {
                    case 0:
                    {
                        ProgramCounter = 1;
                        string key = "request_guid";
                        object boxed = requestGuid;
                        string text;
                        if (boxed == null)
                        {
                            text = "";
                        }
                        else if (boxed is IFormattable)
                        {
                            IFormattable formattable = (IFormattable)boxed;
                            text = formattable.ToString(null, CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            text = boxed.ToString();
                        }
                        current = new Tuple<string, string>(key, text);
                        return 1;
                    }
                    case 1:
                        break;
                }
                ProgramCounter = 2;
                current = null;
                return 0;
            }

            public override void Close()
            {
                // Moves to the finished state; nothing else needs releasing.
                ProgramCounter = 2;
            }

            public override bool CheckClose
            {
                get { return false; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            public override Tuple<string, string> LastGenerated
            {
                get { return current; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                // Restarts at state 0 with the same Guid, so each enumeration yields the same
                // single pair.
                return new UtilitiesV2.RequestGuidOnlyPairs(requestGuid, 0, null);
            }
        }

        /// <summary>
        /// A function value that wraps a handler in a new HttpClient; OptionModule.Map calls it
        /// only when a handler is present.
        /// </summary>
        [Serializable]
        internal sealed class HttpClientFactory : FSharpFunc<HttpClientHandler, HttpClient>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal HttpClientFactory()
            {
            }

            public override HttpClient Invoke(HttpClientHandler handler)
            {
                // This constructor leaves the client owning the handler, so disposing the client
                // also disposes the handler.
                return new HttpClient(handler);
            }
        }

        /// <summary>
        /// A function value that turns a WebProxy into a handler whose requests go through that
        /// proxy.
        /// </summary>
        [Serializable]
        internal sealed class ProxyHandlerFactory : FSharpFunc<WebProxy, HttpClientHandler>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal ProxyHandlerFactory()
            {
            }

            public override HttpClientHandler Invoke(WebProxy proxy)
            {
                return new HttpClientHandler
                {
                    Proxy = proxy
                };
            }
        }

        /// <summary>
        /// Generic factory for the ETag HEAD request; Specialize binds the app state, resources and
        /// logger to the requested result type.
        /// </summary>
        [Serializable]
        internal sealed class EtagHeadRequestFactory : FSharpTypeFunc
        {
            /// <summary>
            /// Passed to UtilitiesV1.CreateWebProxyV1 to decide whether the HEAD request uses a
            /// proxy.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;

            /// <summary>
            /// Supplies ResumeUriToDownload, the address the HEAD request targets.
            /// </summary>
            public Utilities.ResumeDownloaderResources downloaderResources;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            [System.Diagnostics.DebuggerNonUserCode]
            internal EtagHeadRequestFactory(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
            }

            [System.Diagnostics.DebuggerNonUserCode]
            public override object Specialize<T>()
            {
                // EtagHeadRequest reads appstate, the resources and the logger back through this
                // factory reference.
                return new UtilitiesV2.EtagHeadRequest<T>(appstate, downloaderResources, logAndTrack, this);
            }
        }

        [Serializable]
        internal sealed class EtagHeadRequest<T> : FSharpFunc<Unit, FSharpChoice<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<T>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;

            public Utilities.ResumeDownloaderResources downloaderResources;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;

            /// <summary>
            /// Invoke takes appstate, the resources and the logger from here rather than from the
            /// copies above.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public UtilitiesV2.EtagHeadRequestFactory factory;

            [System.Diagnostics.DebuggerNonUserCode]
            internal EtagHeadRequest(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, UtilitiesV2.EtagHeadRequestFactory factory)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.factory = factory;
            }

            /// <summary>
            /// Sends a HEAD request for the download URL and returns the server's ETag and
            /// Content-Length, each None when the header is absent. A failed request or a status
            /// other than 2xx becomes an EarlyFailure tagged FailureRetrieveEtag.
            /// </summary>
            public override FSharpChoice<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<T>> Invoke(Unit unitVar)
            {
                // A fresh Guid on every call. It appears only in the failure metadata; the
                // Verification log on success does not carry it.
                Guid requestGuid = Guid.NewGuid();
                FSharpOption<FSharpMap<string, string>> defaultMetaData = FSharpOption<FSharpMap<string, string>>.Some(new FSharpMap<string, string>(new UtilitiesV2.RequestGuidOnlyPairs(requestGuid, 0, null)));
                try
                {
                    // Same client as the GET: proxy-backed when CreateWebProxyV1 returns Some,
                    // plain otherwise.
                    FSharpOption<HttpClient> proxiedClient = OptionModule.Map<HttpClientHandler, HttpClient>(new UtilitiesV2.HttpClientFactory(), OptionModule.Map<WebProxy, HttpClientHandler>(new UtilitiesV2.ProxyHandlerFactory(), UtilitiesV1.CreateWebProxyV1(factory.appstate)));
                    // An F# None is null at runtime, so this null check falls back to a plain
                    // client with no proxy.
                    using (HttpClient client = proxiedClient != null ? proxiedClient.Value : new HttpClient())
                    {
                        // Sends Connection: close, so the connection is not kept open after this
                        // single request.
                        client.DefaultRequestHeaders.ConnectionClose = true;
                        client.DefaultRequestHeaders.Add("User-Agent", "MelvaTo Addon");
                        // HEAD asks for headers only, so no body is transferred. RunSynchronously
                        // blocks the calling thread until the response arrives, and the usings
                        // dispose the response, the request and then the client in that order.
                        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Head, factory.downloaderResources.ResumeUriToDownload))
                        using (HttpResponseMessage response = Microsoft.FSharp.Control.FSharpAsync.RunSynchronously<HttpResponseMessage>(Microsoft.FSharp.Control.FSharpAsync.AwaitTask<HttpResponseMessage>(client.SendAsync(request)), null, null))
                        {
                            // Only a 2xx status gets past this point; for example, a 404 returns a
                            // failure before any header is read.
                            if (!response.IsSuccessStatusCode)
                            {
                                // The status name in lower case, e.g. NotFound gives "notfound".
                                return FSharpChoice<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<T>>.NewChoice2Of2(Utilities.ChoiceOverload<T>.NewEarlyFailure(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FailureRetrieveEtag, FSharpOption<string>.Some(response.StatusCode.ToString().ToLowerInvariant()), defaultMetaData))));
                            }
                            // Tag keeps the quotes, the same form the 200 handler stores, so the
                            // two compare directly. An empty tag counts as missing.
                            string tag = response.Headers.ETag == null ? null : response.Headers.ETag.Tag;
                            FSharpOption<string> etag = string.IsNullOrEmpty(tag) ? null : FSharpOption<string>.Some(tag);
                            // ContentLength is a nullable long, and OfNullable turns a missing
                            // header into None; for example, 1048576 becomes Some 1048576.
                            FSharpOption<long> contentLength = OptionModule.OfNullable<long>(response.Content.Headers.ContentLength);
                            // The size is logged only when it is known, under the key size via
                            // FileSizePairs; a missing ETag is not logged here.
                            if (contentLength != null)
                            {
                                factory.logAndTrack.Invoke(Utilities.AddonActionStrings.Verification).Invoke(FSharpOption<string>.Some("head")).Invoke(FSharpOption<FSharpMap<string, string>>.Some(new FSharpMap<string, string>(new UtilitiesV2.FileSizePairs(contentLength.Value, 0, null)))).Invoke(Utilities.LogLevel.Info);
                            }
                            // A response with neither header still returns Choice1Of2 holding
                            // (None, None).
                            return FSharpChoice<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<T>>.NewChoice1Of2(new Tuple<FSharpOption<string>, FSharpOption<long>>(etag, contentLength));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception message is the detail, e.g. a refused connection.
                    return FSharpChoice<Tuple<FSharpOption<string>, FSharpOption<long>>, Utilities.ChoiceOverload<T>>.NewChoice2Of2(Utilities.ChoiceOverload<T>.NewEarlyFailure(Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.FailureRetrieveEtag, FSharpOption<string>.Some(ex.Message), defaultMetaData))));
                }
            }
        }

        /// <summary>
        /// A single pair ("size", the length as text); for example, 1048576 gives
        /// ("size","1048576"). EtagHeadRequest uses it to log the Content-Length it read.
        /// </summary>
        [Serializable]
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class FileSizePairs : GeneratedSequenceBase<Tuple<string, string>>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public long fSize;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public int ProgramCounter;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Tuple<string, string> current;

            public FileSizePairs(long fSize, int programCounter, Tuple<string, string> current)
            {
                this.fSize = fSize;
                ProgramCounter = programCounter;
                this.current = current;
            }

            public override int GenerateNext(ref IEnumerable<Tuple<string, string>> next)
            {
                switch (ProgramCounter)
                {
                    case 0:
                    {
                        // The state moves forward before returning the pair, so the next call ends
                        // the sequence.
                        ProgramCounter = 1;
                        string key = "size";
                        object boxed = fSize;
                        string text;
                        if (boxed == null)
                        {
                            text = "";
                        }
                        else if (boxed is IFormattable)
                        {
                            IFormattable formattable = (IFormattable)boxed;
                            // A long always takes this branch, and the invariant culture keeps the
                            // text independent of the thread's culture.
                            text = formattable.ToString(null, CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            text = boxed.ToString();
                        }
                        current = new Tuple<string, string>(key, text);
                        return 1;
                    }
                    case 1:
                        break;
                }
                // The finished state with current cleared, so later calls keep returning 0.
                ProgramCounter = 2;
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

            [System.Diagnostics.DebuggerNonUserCode]
            public override Tuple<string, string> LastGenerated
            {
                get { return current; }
            }

            [System.Diagnostics.DebuggerNonUserCode]
            public override IEnumerator<Tuple<string, string>> GetFreshEnumerator()
            {
                // Restarts at state 0 with the same size, so each enumeration yields the same
                // pair.
                return new UtilitiesV2.FileSizePairs(fSize, 0, null);
            }
        }
    }
}
