/*
 * Builds an F# async workflow that downloads an add-on installer to a given path and yields true
 * only on a clean completion. The F# closures it needs are written as FSharpFunc subclasses.
 * DownloadWorkflowTracked is the entry point: when invoked, it asks ParameterStateV1 for the load
 * parameters through a GetAdapters reply message. It then either logs the DownloadStart action and
 * sends it to telemetry (AddonTelemetryCallback), or only logs it (LoggerMessageAction). After
 * that it chains, through Combine and Delay, to DownloadWorkflowNoTrack, which binds the
 * downloader's DownloadFile async to DownloadSucceededCheck; the curry and applier classes feed
 * two or three strings into F# printf formats one at a time to build the log text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    public static partial class UtilitiesV1
    {
        [Serializable]
        internal sealed partial class VersionProvider : FSharpFunc<Unit, FSharpOption<Version>>
        {
            /// <summary>
            /// The adapter is asked on every Invoke and the answer is not cached, so each call sees
            /// the reaver's current version.
            /// </summary>
            public IReaverAdapter.V1.IReaverAdapterV1 reaver;

            internal VersionProvider(IReaverAdapter.V1.IReaverAdapterV1 reaver)
            {
                this.reaver = reaver;
            }

            /// <summary>
            /// Asks the reaver for its version each time it is called; None when the reaver gives
            /// none.
            /// </summary>
            public override FSharpOption<Version> Invoke(Unit unitVar)
            {
                return this.reaver.GetVersion();
            }
        }

        [Serializable]
        internal sealed class ParseDownloadEnabled : FSharpFunc<string, FSharpOption<bool>>
        {
            internal ParseDownloadEnabled()
            {
            }

            public override FSharpOption<bool> Invoke(string s)
            {
                // Delegates entirely to Utilities.StringToBool, so the accepted spellings and the
                // None case are decided there. Wrapping it as an FSharpFunc lets it be passed
                // wherever an F# function value is expected.
                return Utilities.StringToBool(s);
            }
        }

        [Serializable]
        internal sealed class IgnoreDownloadProgress : FSharpFunc<DownloadProgressChangedEventArgs, Unit>
        {
            internal IgnoreDownloadProgress()
            {
            }

            public override Unit Invoke(DownloadProgressChangedEventArgs args)
            {
                // Returning null is how F# Unit is represented in C#, so this handler accepts
                // every progress event and does nothing with it. Pass it as the
                // downloadProgressCallback when progress reporting is not wanted.
                return null;
            }
        }

        [Serializable]
        internal sealed class StringFuncApplier : FSharpFunc<string, string>
        {
            /// <summary>
            /// Hidden from the debugger's variable view. It holds the printf function after its
            /// first string has been applied, so Invoke supplies the second string and gets the
            /// finished text.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> InnerFunc;

            internal StringFuncApplier(FSharpFunc<string, string> innerFunc)
            {
                this.InnerFunc = innerFunc;
            }

            public override string Invoke(string value)
            {
                // Supplies the second string to the function that StringFuncCurry produced and
                // adds nothing else.
                return InnerFunc.Invoke(value);
            }
        }

        [Serializable]
        internal sealed class StringFuncCurry : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> InnerFunc;

            internal StringFuncCurry(FSharpFunc<string, FSharpFunc<string, string>> innerFunc)
            {
                this.InnerFunc = innerFunc;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                // Applies the first string, then wraps the partly applied result so the second
                // call goes through StringFuncApplier. With format "%s: %s", Invoke("a") then
                // Invoke("1") yields "a: 1".
                FSharpFunc<string, string> next = InnerFunc.Invoke(value);
                return new UtilitiesV1.StringFuncApplier(next);
            }
        }

        [Serializable]
        internal sealed class KeyValueFormatter2 : FSharpFunc<KeyValuePair<string, string>, string>
        {
            internal KeyValueFormatter2()
            {
            }

            public override string Invoke(KeyValuePair<string, string> kvp)
            {
                // A fresh format object is built for every entry; its PrintfFormat type arguments
                // declare that it takes two strings and returns a string.
                var format = ExtraTopLevelOperators.PrintFormatToString
                    (new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string,
                        Tuple<string, string>>("%s: %s"));
                // The format is curried through StringFuncCurry and InvokeFast feeds Key and then
                // Value, so the pair ("size", "10") becomes "size: 10".
                return FSharpFunc<string, string>.InvokeFast(new UtilitiesV1.StringFuncCurry(format), kvp.Key,
                    kvp.Value);
            }
        }

        [Serializable]
        internal sealed class MetadataJoiner4 : FSharpFunc<FSharpMap<string, string>, string>
        {
            internal MetadataJoiner4()
            {
            }

            public override string Invoke(
                FSharpMap<string, string> meta)
            {
                // Entries come out in the map's ascending key order and are joined with ";" and no
                // trailing separator. The map {"a"->"1"; "b"->"2"} gives "a: 1;b: 2", and an empty
                // map gives the empty string.
                return String.Join(";", SeqModule.Map(new UtilitiesV1.KeyValueFormatter2(), meta));
            }
        }

        [Serializable]
        internal sealed class ChainedStringApplier : FSharpFunc<string, string>
        {
            /// <summary>
            /// Holds the format after two of its three strings have been applied; Invoke adds the
            /// third and returns the finished line.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> InnerFunc;

            internal ChainedStringApplier(FSharpFunc<string, string> innerFunc)
            {
                this.InnerFunc = innerFunc;
            }

            public override string Invoke(string value)
            {
                return InnerFunc.Invoke(value);
            }
        }

        [Serializable]
        internal sealed class ChainedStringCurry : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> InnerFunc;

            internal ChainedStringCurry(
                FSharpFunc<string, FSharpFunc<string, string>> innerFunc)
            {
                this.InnerFunc = innerFunc;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                // Second step of the three-string chain that TripleStringCurry starts: it applies
                // the middle string and wraps the rest, so one more call completes the text.
                FSharpFunc<string, string> next = InnerFunc.Invoke(value);
                return new UtilitiesV1.ChainedStringApplier(next);
            }
        }

        [Serializable]
        internal sealed class TripleStringCurry : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> InnerFunc;

            internal TripleStringCurry(
                FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> innerFunc)
            {
                this.InnerFunc = innerFunc;
            }

            public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string value)
            {
                // Takes the first of three strings. With format "%s: %s - %s" and the arguments
                // "DownloadStart", "u" and "m", the chain ends in "DownloadStart: u - m".
                FSharpFunc<string, FSharpFunc<string, string>> next = InnerFunc.Invoke(value);
                return new UtilitiesV1.ChainedStringCurry(next);
            }
        }

        [Serializable]
        internal sealed class PairStringCurry : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> InnerFunc;

            internal PairStringCurry(FSharpFunc<string, FSharpFunc<string, string>> innerFunc)
            {
                this.InnerFunc = innerFunc;
            }

            /// <summary>
            /// Two-argument chain ending in PairStringApplier: it consumes two strings.
            /// </summary>
            public override FSharpFunc<string, string> Invoke(string value)
            {
                FSharpFunc<string, string> next = InnerFunc.Invoke(value);
                return new UtilitiesV1.PairStringApplier(next);
            }
        }

        [Serializable]
        internal sealed class PairStringApplier : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> InnerFunc;

            internal PairStringApplier(FSharpFunc<string, string> innerFunc)
            {
                this.InnerFunc = innerFunc;
            }

            public override string Invoke(string value)
            {
                return InnerFunc.Invoke(value);
            }
        }

        [Serializable]
        internal sealed partial class AddonTelemetryCallback<T> : FSharpFunc<Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1>, Unit>
        {
            /// <summary>
            /// Read only through dynamic binding in Invoke, so T must have Id and Version members
            /// that convert to string and int. Otherwise the binding throws at run time, not at
            /// compile time.
            /// </summary>
            public T addon;
            /// <summary>
            /// Appears only in the log line. Telemetry gets the URL only if the caller also puts it
            /// in details, as DownloadWorkflowTracked does.
            /// </summary>
            public string installerUrl;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Utilities.AddonActionStrings action;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> details;

            /// <summary>
            /// None selects the two-part log format; Some adds the joined metadata after " - ".
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> metaData;

            internal AddonTelemetryCallback(T addon, string installerUrl, Utilities.AddonActionStrings action, FSharpOption<string> details,
                FSharpOption<FSharpMap<string, string>> metaData)
            {
                this.addon = addon;
                this.installerUrl = installerUrl;
                this.action = action;
                this.details = details;
                this.metaData = metaData;
            }

            /// <summary>
            /// Logs the start at Info level as "DownloadStart: &lt;installerUrl&gt;" (plus
            /// " - &lt;metadata&gt;" when there is metadata), then sends it to telemetry.
            /// </summary>
            public override Unit Invoke(Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1> tupledArg)
            {
                AddOn.Interfaces.V1.ITelemetryAdapterV1 telemetry = tupledArg.Item1;
                AddOn.Interfaces.V1.ILoggerAdapterV1 logger = tupledArg.Item2;
                dynamic source = this.addon;
                string id = (string)source.Id;
                int version = (int)source.Version;
                // OptionModule.Map keeps None as None (null in C#) and turns Some map into Some
                // "k: v;..." text, which chooses the branch below. An empty map still gives Some
                // "", so the three-part form is logged with nothing after the dash.
                FSharpOption<string> metaText = OptionModule.Map(new UtilitiesV1.MetadataJoiner4(), this.metaData);
                if (metaText != null)
                {
                    var format = ExtraTopLevelOperators.PrintFormatToString
                        (new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>, Unit, string, string,
                            Tuple<string, string, string>>("%s: %s - %s"));
                    // The log text is "<action>: <url> - <metadata>", for example "DownloadStart:
                    // u - a: 1;b: 2".
                    logger.Info(id, version, FSharpFunc<string, string>.InvokeFast(new UtilitiesV1.TripleStringCurry(format),
                        this.action.ToString(), this.installerUrl, metaText.Value));
                }
                else
                {
                    var format = ExtraTopLevelOperators.PrintFormatToString
                        (new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string,
                            Tuple<string, string>>("%s: %s"));
                    // Without metadata the text is "<action>: <url>", for example "DownloadStart:
                    // u".
                    logger.Info(id, version, FSharpFunc<string, string>.InvokeFast(new UtilitiesV1.PairStringCurry(format),
                        this.action.ToString(), this.installerUrl));
                }
                // Telemetry is sent after logging and receives the raw details and metadata
                // options, not the formatted text. If logger.Info throws, this call is never
                // reached.
                telemetry.TrackAddonAction(id, version, this.action.ToString(), this.details, this.metaData);
                return null;
            }
        }

        [Serializable]
        internal sealed class LoadParametersToAdapters : FSharpFunc<AddOn.Interfaces.V1.LoadParametersV1, Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1>>
        {
            internal LoadParametersToAdapters()
            {
            }

            public override Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1> Invoke(
                AddOn.Interfaces.V1.LoadParametersV1 p)
            {
                // Packs the two adapters in the order AddonTelemetryCallback unpacks them:
                // telemetry first, logger second.
                return new Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1>(
                    p.telemetryAdapter, p.loggerAdapter);
            }
        }

        [Serializable]
        internal sealed class GetAdaptersMessageFactory2 : FSharpFunc<Microsoft.FSharp.Control.FSharpAsyncReplyChannel<FSharpOption<AddOn.Interfaces.V1.LoadParametersV1>>, UtilitiesV1.LoadParameterMsgs>
        {
            internal GetAdaptersMessageFactory2()
            {
            }

            public override UtilitiesV1.LoadParameterMsgs Invoke(
                Microsoft.FSharp.Control.FSharpAsyncReplyChannel<FSharpOption<AddOn.Interfaces.V1.LoadParametersV1>> rc)
            {
                // Wraps the reply channel that PostAndReply supplies in a GetAdapters message. The
                // reply is answered with an optional LoadParametersV1.
                return UtilitiesV1.LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        [Serializable]
        internal sealed partial class KeyValuePairFormatter2 : FSharpFunc<KeyValuePair<string, string>, string>
        {
            internal KeyValuePairFormatter2()
            {
            }
        }

        [Serializable]
        internal sealed class ActionUrlStringApplier : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> InnerFunc;

            internal ActionUrlStringApplier(FSharpFunc<string, string> innerFunc)
            {
                this.InnerFunc = innerFunc;
            }

            public override string Invoke(string value)
            {
                // Last step of ActionUrlFormatter's chain: it applies the URL and returns the
                // finished message.
                return InnerFunc.Invoke(value);
            }
        }

        [Serializable]
        internal sealed class ActionUrlFormatter : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> InnerFunc;

            internal ActionUrlFormatter(FSharpFunc<string, FSharpFunc<string, string>> innerFunc)
            {
                this.InnerFunc = innerFunc;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                // Same two-string chain as StringFuncCurry, used here to build the untracked
                // DownloadStart message.
                FSharpFunc<string, string> next = InnerFunc.Invoke(value);
                return new UtilitiesV1.ActionUrlStringApplier(next);
            }
        }

        [Serializable]
        internal sealed partial class LoggerMessageAction<T> : FSharpFunc<AddOn.Interfaces.V1.ILoggerAdapterV1, Unit>
        {
            public T addon;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string msg;

            internal LoggerMessageAction(T addon, string msg)
            {
                this.addon = addon;
                this.msg = msg;
            }

            public override Unit Invoke(AddOn.Interfaces.V1.ILoggerAdapterV1 logger)
            {
                // As in AddonTelemetryCallback, Id and Version are bound dynamically and must
                // convert to string and int.
                dynamic source = this.addon;
                string id = (string)source.Id;
                int version = (int)source.Version;
                // Only logs; no telemetry is sent on this path.
                logger.Info(id, version, this.msg);
                return null;
            }
        }

        [Serializable]
        internal sealed class LoggerAdapterSelector2 : FSharpFunc<AddOn.Interfaces.V1.LoadParametersV1, AddOn.Interfaces.V1.ILoggerAdapterV1>
        {
            internal LoggerAdapterSelector2()
            {
            }

            public override AddOn.Interfaces.V1.ILoggerAdapterV1 Invoke(AddOn.Interfaces.V1.LoadParametersV1 p)
            {
                // Takes only the logger, because the untracked branch sends no telemetry.
                return p.loggerAdapter;
            }
        }

        [Serializable]
        internal sealed class GetAdaptersMessageBuilder : FSharpFunc<Microsoft.FSharp.Control.FSharpAsyncReplyChannel<FSharpOption<AddOn.Interfaces.V1.LoadParametersV1>>, LoadParameterMsgs>
        {
            internal GetAdaptersMessageBuilder()
            {
            }

            public override LoadParameterMsgs Invoke(
                Microsoft.FSharp.Control.FSharpAsyncReplyChannel<FSharpOption<AddOn.Interfaces.V1.LoadParametersV1>>
                    rc)
            {
                // Builds the same GetAdapters message as GetAdaptersMessageFactory2; the untracked
                // branch of DownloadWorkflowTracked uses this one.
                return LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        [Serializable]
        internal sealed class DownloadSucceededCheck : FSharpFunc<FSharpOption<Tuple<bool, Exception>>, FSharpAsync<bool>>
        {
            internal DownloadSucceededCheck()
            {
            }

            public override FSharpAsync<bool> Invoke(FSharpOption<Tuple<bool, Exception>> completion)
            {
                // True only for Some with a false first item and a null exception. Some(false,
                // null) gives true; Some(true, null), Some(false, ex) and None (null here) all
                // give false.
                if (completion != null && !completion.Value.Item1 && completion.Value.Item2 == null)
                {
                    // Return wraps the ready bool so the caller's Bind can continue with it; no
                    // further async work happens here.
                    return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(true);
                }
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(false);
            }
        }

        [Serializable]
        internal sealed partial class DownloadWorkflowNoTrack<T> : FSharpFunc<Unit, FSharpAsync<bool>>
        {
            public T addon;
            public AddOn.Interfaces.V1.IDownloaderV1 downloader;
            public string destFullPath;
            public string installerUrl;

            public FSharpFunc<DownloadProgressChangedEventArgs, Unit> downloadProgressCallback;

            internal DownloadWorkflowNoTrack(T addon, AddOn.Interfaces.V1.IDownloaderV1 downloader, string destFullPath, string installerUrl,
                FSharpFunc<DownloadProgressChangedEventArgs, Unit> downloadProgressCallback)
            {
                this.addon = addon;
                this.downloader = downloader;
                this.destFullPath = destFullPath;
                this.installerUrl = installerUrl;
                this.downloadProgressCallback = downloadProgressCallback;
            }

            /// <summary>
            /// Starts the downloader's file download when the async runs and turns its completion
            /// value into true (done) or false (cancelled, failed or no completion value).
            /// </summary>
            public override FSharpAsync<bool> Invoke(Unit unitVar)
            {
                FSharpAsyncBuilder builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
                // Because DownloadWorkflowTracked hands this object to Delay, DownloadFile is only
                // called once the delayed part of the workflow starts. Bind then passes the
                // completion option it produces to DownloadSucceededCheck.
                return builder.Bind(this.downloader.DownloadFile(this.installerUrl, this.destFullPath, this.downloadProgressCallback), new DownloadSucceededCheck());
            }
        }

        [Serializable]
        internal sealed class DownloadWorkflowTracked<T> : FSharpFunc<Unit, FSharpAsync<bool>>
        {
            public T addon;
            public AddOn.Interfaces.V1.IDownloaderV1 downloader;
            public string destFullPath;
            public string installerUrl;
            /// <summary>
            /// True also sends the start action to telemetry; false only writes it to the log.
            /// </summary>
            public bool trackAction;

            public FSharpFunc<DownloadProgressChangedEventArgs, Unit> downloadProgressCallback;

            internal DownloadWorkflowTracked(T addon, AddOn.Interfaces.V1.IDownloaderV1 downloader, string destFullPath, string installerUrl,
                bool trackAction, FSharpFunc<DownloadProgressChangedEventArgs, Unit> downloadProgressCallback)
            {
                this.addon = addon;
                this.downloader = downloader;
                this.destFullPath = destFullPath;
                this.installerUrl = installerUrl;
                this.trackAction = trackAction;
                this.downloadProgressCallback = downloadProgressCallback;
            }

            public override FSharpAsync<bool> Invoke(Unit unitVar)
            {
                FSharpAsyncBuilder builder = ExtraTopLevelOperators.DefaultAsyncBuilder;
                FSharpAsync<Unit> reportStart;
                // The start is reported while Invoke builds the async, not when the returned async
                // is started. Either way, reportStart is just an empty async.
                if (this.trackAction)
                {
                    Utilities.AddonActionStrings action = Utilities.AddonActionStrings.DownloadStart;
                    FSharpOption<string> details = FSharpOption<string>.Some(this.installerUrl);
                    // With metaData None, AddonTelemetryCallback logs the two-part "DownloadStart:
                    // <url>" form, and telemetry receives the URL as details.
                    FSharpOption<FSharpMap<string, string>> metaData = null;
                    // The null second argument is F#'s None for PostAndReply's optional parameter.
                    // A None reply makes Map yield None, and Iterate then skips the callback, so
                    // nothing is logged or tracked.
                    OptionModule.Iterate(new UtilitiesV1.AddonTelemetryCallback<T>(this.addon, this.installerUrl, action, details, metaData),
                        OptionModule.Map(new UtilitiesV1.LoadParametersToAdapters(), UtilitiesV1.ParameterStateV1.PostAndReply(new GetAdaptersMessageFactory2(), null)));
                    reportStart = ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }
                else
                {
                    var format = ExtraTopLevelOperators.PrintFormatToString
                        (new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string,
                            Tuple<string, string>>("%s: %s"));
                    // Builds the same "DownloadStart: <url>" text the tracked branch logs, but up
                    // front, so LoggerMessageAction only has to pass it on.
                    string msg = FSharpFunc<string, string>.InvokeFast(new UtilitiesV1.ActionUrlFormatter(format),
                        Utilities.AddonActionStrings.DownloadStart.ToString(), this.installerUrl);
                    // As above, a None reply from ParameterStateV1 means Iterate does nothing and
                    // no log line is written.
                    OptionModule.Iterate(new UtilitiesV1.LoggerMessageAction<T>(this.addon, msg),
                        OptionModule.Map(new UtilitiesV1.LoggerAdapterSelector2(), UtilitiesV1.ParameterStateV1.PostAndReply(new GetAdaptersMessageBuilder(), null)));
                    reportStart = ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }
                // Combine runs the empty reportStart and then the delayed download. Delay
                // postpones building DownloadWorkflowNoTrack's async, and so the DownloadFile
                // call, until the combined async is run; its bool becomes the workflow's result.
                return builder.Combine(reportStart, ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new DownloadWorkflowNoTrack<T>(this.addon, this.downloader, this.destFullPath, this.installerUrl, this.downloadProgressCallback)));
            }
        }

        [Serializable]
        internal sealed class KeyValueStringApplier : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> InnerFunc;

            internal KeyValueStringApplier(FSharpFunc<string, string> innerFunc)
            {
                this.InnerFunc = innerFunc;
            }

            public override string Invoke(string value)
            {
                // Completes the call with the second string and returns the text the underlying
                // format produces.
                return InnerFunc.Invoke(value);
            }
        }

        [Serializable]
        internal sealed class KeyValueStringCurry : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> InnerFunc;

            internal KeyValueStringCurry(FSharpFunc<string, FSharpFunc<string, string>> innerFunc)
            {
                this.InnerFunc = innerFunc;
            }

            /// <summary>
            /// Same two-step currying pattern: the first string is applied here, the second by
            /// KeyValueStringApplier.
            /// </summary>
            public override FSharpFunc<string, string> Invoke(string value)
            {
                FSharpFunc<string, string> next = InnerFunc.Invoke(value);
                return new UtilitiesV1.KeyValueStringApplier(next);
            }
        }
    }
}
