using AddOn.Interfaces.V1;
using FSharpx;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using EitherBuilder = FSharpx.Choice.EitherBuilder;

namespace Addon.Common
{
    public static partial class UtilitiesV4
    {
        internal sealed partial class LogDownloadCompleteStep : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            /// <summary>
            /// Runs only after file verification succeeded, because it is the continuation bound to
            /// the verify result. A verification failure therefore never logs DownloadComplete.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unit)
            {
                FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAction = this.logAndTrack;
                Utilities.AddonActionStrings action = Utilities.AddonActionStrings.DownloadComplete;
                HttpStatusCode statusCode = this._arg6.StatusCode;
                // The status is logged by enum name in lower case. For example, HttpStatusCode.OK
                // becomes "ok" and PartialContent becomes "partialcontent". Lower-casing with the
                // invariant culture keeps the text the same on every machine locale.
                FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAction, action, FSharpOption<string>.Some(statusCode.ToString().ToLowerInvariant()), this.defaultMetaData, Utilities.LogLevel.Info);
                // F# represents unit as null, so this is the success case carrying unit. It lets
                // the enclosing Bind chain finish as a success.
                return Utilities.either.Return<Unit, Utilities.ChoiceOverload<Unit>>(null);
            }
        }

        /// <summary>
        /// Receives the byte count returned by the write helper. It decides which length the file
        /// is checked against and stores the size only when the server did not report one.
        /// </summary>
        [Serializable]
        internal sealed class StoreContentLengthStep : FSharpFunc<long, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage response;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<long> headerContentLength;
            [DebuggerNonUserCode]
            internal StoreContentLengthStep(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response, FSharpOption<long> headerContentLength)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.verifyFile = verifyFile;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
                this.headerContentLength = headerContentLength;
            }
            /// <summary>
            /// bytesWritten comes from the write helper's success value. This step never runs if
            /// the write failed, because Bind short-circuits on the failure case.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(long bytesWritten)
            {
                EitherBuilder either = Utilities.either;
                FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> verifyResult;
                // When the response carried a Content-Length, that header value is the expected
                // size. The size entry was already stored by HeaderContentLengthHandler before
                // writing, so nothing is stored here.
                if (this.headerContentLength != null)
                {
                    FSharpOption<long> expectedLength = this.headerContentLength;
                    FSharpTypeFunc verify = this.verifyFile;
                    long length = expectedLength.Value;
                    Guid guid = this.requestGuid;
                    // The file is verified against the server-reported length, not against
                    // bytesWritten. A truncated write therefore shows up as a verification
                    // failure.
                    verifyResult = FSharpFunc<long, Guid>.InvokeFast<FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>((FSharpFunc<long, FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>>)verify.Specialize<Unit>(), length, guid);
                }
                else
                {
                    // Without a Content-Length header, the written byte count is the only size
                    // known. It is logged as metadata and persisted so a later resume has a size
                    // to compare against.
                    FSharpMap<string, string> sizeMetaData = new FSharpMap<string, string>(new UtilitiesV4.SizeMetaDataSequence(this.requestGuid, bytesWritten, 0, null));
                    FSharpOption<FSharpMap<string, string>> metaData = FSharpOption<FSharpMap<string, string>>.Some(sizeMetaData);
                    FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack = this.logAndTrack;
                    Utilities.AddonActionStrings action = Utilities.AddonActionStrings.SetAppstateValue;
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAndTrack, action, FSharpOption<string>.Some("size"), metaData, Utilities.LogLevel.Info);
                    IAppStateDataStoreAdapterV1 store = this.appstate;
                    string sizeKey = this.downloaderResources.ContentLengthEntryKey;
                    // Boxing a long never yields null, so only the IFormattable branch can run for
                    // this value.
                    object boxedSize = bytesWritten;
                    string sizeText;
                    if (boxedSize != null)
                    {
                        IFormattable formattable = boxedSize as IFormattable;
                        if (formattable != null)
                        {
                            // The invariant culture keeps the stored text parseable regardless of
                            // the current locale. For example, 1048576 is always stored as
                            // "1048576", with the invariant minus sign for negatives.
                            sizeText = formattable.ToString(null, CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            sizeText = boxedSize.ToString();
                        }
                    }
                    else
                    {
                        sizeText = "";
                    }
                    // The size is saved before verification. It stays in app state even if the
                    // check below fails.
                    store.AddEntry(sizeKey, sizeText);
                    FSharpTypeFunc verify = this.verifyFile;
                    Guid guid = this.requestGuid;
                    // With no header, the file is checked against the count the writer itself
                    // reported. This confirms the file on disk matches what was written.
                    verifyResult = FSharpFunc<long, Guid>.InvokeFast<FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>((FSharpFunc<long, FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>>)verify.Specialize<Unit>(), bytesWritten, guid);
                }
                // Completion is logged only when verification returned success. Otherwise the
                // failure choice passes through unchanged.
                return either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(verifyResult, new UtilitiesV4.LogDownloadCompleteStep(this.logAndTrack, this.defaultMetaData, this.response));
            }
        }

        /// <summary>
        /// Runs after the old download folder was cleared. It persists the reported length and
        /// ETag, then writes the body.
        /// </summary>
        [Serializable]
        internal sealed class ProcessResponseHeadersStep : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage response;
            [DebuggerNonUserCode]
            internal ProcessResponseHeadersStep(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.verifyFile = verifyFile;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
            }
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unit)
            {
                // ContentLength is a nullable long. OfNullable turns a missing header into None,
                // so the handler below simply does nothing in that case.
                FSharpOption<long> castLength = OptionModule.OfNullable<long>(this.response.Content.Headers.ContentLength);
                // The header length is stored before the body is written. The same option is then
                // handed to StoreContentLengthStep, which decides there whether to verify against
                // it or against the written count.
                OptionModule.Iterate<long>(new UtilitiesV4.HeaderContentLengthHandler(this.appstate, this.downloaderResources, this.logAndTrack, this.requestGuid), castLength);
                // An absent ETag header and an empty tag are both treated as missing.
                string tag = this.response.Headers.ETag == null ? null : this.response.Headers.ETag.Tag;
                // A missing ETag is logged as FailureRetrieveEtag, but the download still
                // continues. No ETag entry is written in that case.
                if (string.IsNullOrEmpty(tag))
                {
                    FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAction = this.logAndTrack;
                    Utilities.AddonActionStrings action = Utilities.AddonActionStrings.FailureRetrieveEtag;
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAction, action, FSharpOption<string>.Some("missing"), this.defaultMetaData, Utilities.LogLevel.Info);
                }
                else
                {
                    FSharpMap<string, string> etagMetaData = new FSharpMap<string, string>(new UtilitiesV4.EtagMetaDataSequence(this.requestGuid, tag, 0, null));
                    FSharpOption<FSharpMap<string, string>> metaData = FSharpOption<FSharpMap<string, string>>.Some(etagMetaData);
                    FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAction = this.logAndTrack;
                    Utilities.AddonActionStrings action = Utilities.AddonActionStrings.SetAppstateValue;
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Utilities.LogLevel, Unit>(logAction, action, FSharpOption<string>.Some("etag"), metaData, Utilities.LogLevel.Info);
                    // The ETag is stored before the body is written. The tag is kept exactly as
                    // the header gives it.
                    this.appstate.AddEntry(this.downloaderResources.EtagEntryKey, tag);
                }
                EitherBuilder either = Utilities.either;
                FSharpTypeFunc write = this.writeHelper;
                HttpResponseMessage message = this.response;
                Guid guid = this.requestGuid;
                // Specialize<Unit>() fixes the generic helper's type argument so it can be called
                // with the response and request id. A write failure stops the chain before any
                // size is stored or any verification runs.
                return either.Bind<long, Utilities.ChoiceOverload<Unit>, Unit>(FSharpFunc<HttpResponseMessage, Guid>.InvokeFast<FSharpChoice<long, Utilities.ChoiceOverload<Unit>>>((FSharpFunc<HttpResponseMessage, FSharpFunc<Guid, FSharpChoice<long, Utilities.ChoiceOverload<Unit>>>>)write.Specialize<Unit>(), message, guid), new UtilitiesV4.StoreContentLengthStep(this.appstate, this.downloaderResources, this.logAndTrack, this.verifyFile, this.requestGuid, this.defaultMetaData, this.response, castLength));
            }
        }

        /// <summary>
        /// First step of the chain. Clearing the base directory before anything is stored or
        /// written means a new download never mixes with files left by an earlier one.
        /// </summary>
        [Serializable]
        internal sealed class TryDeleteBaseDirStep : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc tryDeleteBaseDir;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpResponseMessage response;
            [DebuggerNonUserCode]
            internal TryDeleteBaseDirStep(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData, HttpResponseMessage response)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.verifyFile = verifyFile;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
                this.response = response;
            }
            public override FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> Invoke(Unit unitVar)
            {
                EitherBuilder either = Utilities.either;
                FSharpTypeFunc deleteBaseDir = this.tryDeleteBaseDir;
                Guid guid = this.requestGuid;
                // The generic delete helper is specialized at Unit to get a plain function of the
                // request id.
                FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>> deleteFunc = (FSharpFunc<Guid, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>)deleteBaseDir.Specialize<Unit>();
                FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> deleteResult = deleteFunc.Invoke(guid);
                // If the delete fails, Bind returns that failure and the later steps never run.
                // The ETag, size and file all stay untouched.
                return either.Bind<Unit, Utilities.ChoiceOverload<Unit>, Unit>(deleteResult, new UtilitiesV4.ProcessResponseHeadersStep(this.appstate, this.downloaderResources, this.logAndTrack, this.writeHelper, this.verifyFile, this.requestGuid, this.defaultMetaData, this.response));
            }
        }

        [Serializable]
        internal sealed partial class ResponseHeaderHandler : FSharpFunc<HttpResponseMessage, FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public Utilities.ResumeDownloaderResources downloaderResources;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc writeHelper;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc tryDeleteBaseDir;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpTypeFunc verifyFile;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedContentLength;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> cachedEtag;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Guid requestGuid;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> defaultMetaData;
            /// <summary>
            /// cachedContentLength and cachedEtag hold previously stored values as options. None
            /// means no value was saved for this download.
            /// </summary>
            [DebuggerNonUserCode]
            internal ResponseHeaderHandler(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack, FSharpTypeFunc writeHelper, FSharpTypeFunc tryDeleteBaseDir, FSharpTypeFunc verifyFile, FSharpOption<string> cachedContentLength, FSharpOption<string> cachedEtag, Guid requestGuid, FSharpOption<FSharpMap<string, string>> defaultMetaData)
            {
                this.appstate = appstate;
                this.downloaderResources = downloaderResources;
                this.logAndTrack = logAndTrack;
                this.writeHelper = writeHelper;
                this.tryDeleteBaseDir = tryDeleteBaseDir;
                this.verifyFile = verifyFile;
                this.cachedContentLength = cachedContentLength;
                this.cachedEtag = cachedEtag;
                this.requestGuid = requestGuid;
                this.defaultMetaData = defaultMetaData;
            }
        }
    }
}
