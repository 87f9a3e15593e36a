/*
 * Supplies the F# function objects that the version 1 add-on helpers hand to F# library calls.
 * They format metadata maps and log lines, log and track add-on actions through adapters fetched
 * from ParameterStateV1, run an installer download under a time limit, and turn proxy settings
 * into a WebProxy. The classes store their inputs in public fields at construction and do their
 * work only when Invoke runs. Adapters come from posting a GetAdapters message to ParameterStateV1
 * and are used only when the reply is Some. Download results are choices: Choice1Of2 holds the
 * written path, Choice2Of2 an action message describing the failure.
 */
namespace Addon.Common
{
    using AddOn.Interfaces.V1;
    using FSharpx;
    using Microsoft.FSharp.Control;
    using Microsoft.FSharp.Core;
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Reflection;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Threading;

    public static partial class UtilitiesV1
    {
        internal sealed partial class KeyValuePairFormatter2 : FSharpFunc<KeyValuePair<string, string>, string>
        {
            /// <summary>
            /// Formats a single map entry, so key "a" with value "1" becomes "a: 1".
            /// </summary>
            public override string Invoke(KeyValuePair<string, string> kvp)
            {
                // The format string takes two strings in curried form, so its function receives
                // the key first and then the value.
                FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                // InvokeFast supplies both arguments in one call; the formatter is wrapped in
                // KeyValueStringCurry before they are applied.
                return FSharpFunc<string, string>.InvokeFast<string>(new KeyValueStringCurry(format), kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Join the entries of a map as "key: value" pairs separated by semicolons
        /// </summary>
        [Serializable]
        internal sealed class MetaDataSerializer : FSharpFunc<FSharpMap<string, string>, string>
        {
            /// <summary>
            /// Has no state, so one instance can be reused for any number of maps.
            /// </summary>
            [DebuggerNonUserCode]
            internal MetaDataSerializer()
            {
            }

            /// <param name="meta">map</param>
            /// <returns>the entries of the map as one string</returns>
            public override string Invoke(FSharpMap<string, string> meta)
            {
                // An F# map enumerates its entries in key order, so map [("b","2"); ("a","1")]
                // gives "a: 1;b: 2". An empty map gives an empty string.
                return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new KeyValuePairFormatter2(), meta));
            }
        }

        /// <summary>
        /// Passes each call straight through to Inner. It is the innermost step when the
        /// three-argument log format is applied one argument at a time.
        /// </summary>
        [Serializable]
        internal sealed class StringFuncWrapper : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> Inner;

            [DebuggerNonUserCode]
            internal StringFuncWrapper(FSharpFunc<string, string> inner)
            {
                // Holds the function still waiting for the last argument.
                this.Inner = inner;
            }

            public override string Invoke(string arg)
            {
                // Returns whatever Inner returns, with nothing added or changed.
                return Inner.Invoke(arg);
            }
        }

        /// <summary>
        /// Middle step of the three-argument chain: it applies the second argument and wraps what
        /// is left in StringFuncWrapper.
        /// </summary>
        [Serializable]
        internal sealed class PartialApplyFirstArg : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> CurriedFunc;

            [DebuggerNonUserCode]
            internal PartialApplyFirstArg(FSharpFunc<string, FSharpFunc<string, string>> curriedFunc)
            {
                this.CurriedFunc = curriedFunc;
            }

            public override FSharpFunc<string, string> Invoke(string arg)
            {
                // After this call only the final string argument is still missing.
                FSharpFunc<string, string> applied = CurriedFunc.Invoke(arg);
                return new StringFuncWrapper(applied);
            }
        }

        /// <summary>
        /// Outer step of the three-argument chain. TelemetryActionInvoker passes it the action,
        /// then the details, then the metadata text.
        /// </summary>
        [Serializable]
        internal sealed class CurriedFirstArg : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> CurriedTarget;

            [DebuggerNonUserCode]
            internal CurriedFirstArg(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> curriedTarget)
            {
                this.CurriedTarget = curriedTarget;
            }

            public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string arg)
            {
                // Applying the action name here leaves a function of two arguments, wrapped next
                // in PartialApplyFirstArg.
                FSharpFunc<string, FSharpFunc<string, string>> applied = CurriedTarget.Invoke(arg);
                return new PartialApplyFirstArg(applied);
            }
        }

        /// <summary>
        /// Pass-through for the last argument of the two-argument "%s: %s" chain built by
        /// PartialCurriedFunc.
        /// </summary>
        [Serializable]
        internal sealed class StringFuncAdapter2 : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> Target;

            [DebuggerNonUserCode]
            internal StringFuncAdapter2(FSharpFunc<string, string> target)
            {
                this.Target = target;
            }

            public override string Invoke(string arg)
            {
                // Returns Target's result unchanged.
                return Target.Invoke(arg);
            }
        }

        /// <summary>
        /// Applies the first of two string arguments and wraps the rest in StringFuncAdapter2. It
        /// is used for log lines that have no metadata.
        /// </summary>
        [Serializable]
        internal sealed class PartialCurriedFunc : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> CurriedTarget;

            [DebuggerNonUserCode]
            internal PartialCurriedFunc(FSharpFunc<string, FSharpFunc<string, string>> curriedTarget)
            {
                this.CurriedTarget = curriedTarget;
            }

            public override FSharpFunc<string, string> Invoke(string arg)
            {
                // Only the details string is still missing after this call.
                FSharpFunc<string, string> applied = CurriedTarget.Invoke(arg);
                return new StringFuncAdapter2(applied);
            }
        }

        #region Version 1 Logger and Telemetry Helpers

        [Serializable]
        internal sealed partial class TelemetryActionInvoker<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
        {
            /// <summary>
            /// Read through dynamic in Invoke, so any T works as long as it has an Id that casts to
            /// string and a Version that casts to int. Otherwise the runtime binder throws.
            /// </summary>
            public T addon;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Utilities.AddonActionStrings action;
            /// <summary>
            /// Its value goes into the log text through ToString and is passed to telemetry the
            /// same way.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<string> details;
            /// <summary>
            /// When None, only the action and details are logged. When Some, the map is also
            /// appended to the log line and sent unchanged to telemetry.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<FSharpMap<string, string>> metaData;

            [DebuggerNonUserCode]
            internal TelemetryActionInvoker(T addon, Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData)
            {
                this.addon = addon;
                this.action = action;
                this.details = details;
                this.metaData = metaData;
            }

            /// <summary>
            /// Writes one Info log line first and then records the same action with telemetry, both
            /// under the add-on's id and version.
            /// </summary>
            public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> tupledArg)
            {
                ITelemetryAdapterV1 telemetry = tupledArg.Item1;
                ILoggerAdapterV1 logger = tupledArg.Item2;
                dynamic source = addon;
                string id = (string)source.Id;
                int version = (int)source.Version;
                // Maps the metadata only when it is present; None stays None and selects the
                // shorter log format below.
                FSharpOption<string> metaText = OptionModule.Map<FSharpMap<string, string>, string>(new MetaDataSerializer(), metaData);
                // With metadata the log reads "<action>: <details> - k1: v1;k2: v2", without it
                // "<action>: <details>".
                if (metaText != null)
                {
                    // Three curried string arguments: action, details, then the serialized
                    // metadata.
                    FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>, Unit, string, string, Tuple<string, string, string>>("%s: %s - %s"));
                    // details is read through Value. In this file the caller always passes
                    // Some("cancelled").
                    logger.Info(id, version, FSharpFunc<string, string>.InvokeFast<string, string>(new CurriedFirstArg(format), action.ToString(), details.Value, metaText.Value));
                }
                else
                {
                    FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    // Example: action DownloadComplete with details "cancelled" logs
                    // "DownloadComplete: cancelled".
                    logger.Info(id, version, FSharpFunc<string, string>.InvokeFast<string>(new PartialCurriedFunc(format), action.ToString(), details.Value));
                }
                // Telemetry receives the raw options, not the formatted log text, so metadata
                // arrives there as a map.
                telemetry.TrackAddonAction(id, version, action.ToString(), details, metaData);
                // Unit is represented by null here, as with the other unit-returning Invoke
                // methods in this file.
                return null;
            }
        }

        [Serializable]
        internal sealed class LoadParamsToAdapters2 : FSharpFunc<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
        {
            [DebuggerNonUserCode]
            internal LoadParamsToAdapters2()
            {
            }

            /// <summary>
            /// Pairs the telemetry and logger adapters so that TelemetryActionInvoker can use both
            /// from a single option.
            /// </summary>
            public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV1 p)
            {
                return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
            }
        }

        [Serializable]
        internal sealed class GetAdaptersMessageBuilder2 : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>
        {
            [DebuggerNonUserCode]
            internal GetAdaptersMessageBuilder2()
            {
            }

            /// <summary>
            /// Wraps the reply channel in a GetAdapters message; ParameterStateV1 answers through
            /// that channel with the current load parameters, if any.
            /// </summary>
            public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                return LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        [Serializable]
        internal sealed class StringPassThrough : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> Inner;

            [DebuggerNonUserCode]
            internal StringPassThrough(FSharpFunc<string, string> inner)
            {
                this.Inner = inner;
            }

            /// <summary>
            /// Returns Inner's result unchanged; it ends the two-argument chain built by
            /// PartialStringPassThrough.
            /// </summary>
            public override string Invoke(string arg)
            {
                return Inner.Invoke(arg);
            }
        }

        [Serializable]
        internal sealed class PartialStringPassThrough : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> CurriedTarget;

            [DebuggerNonUserCode]
            internal PartialStringPassThrough(FSharpFunc<string, FSharpFunc<string, string>> curriedTarget)
            {
                this.CurriedTarget = curriedTarget;
            }

            /// <summary>
            /// Applies the first string and wraps the remaining one-argument function.
            /// </summary>
            public override FSharpFunc<string, string> Invoke(string arg)
            {
                FSharpFunc<string, string> applied = CurriedTarget.Invoke(arg);
                return new StringPassThrough(applied);
            }
        }

        [Serializable]
        internal sealed partial class LogMessageInvoker<T> : FSharpFunc<ILoggerAdapterV1, Unit>
        {
            public T addon;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string msg;

            [DebuggerNonUserCode]
            internal LogMessageInvoker(T addon, string msg)
            {
                this.addon = addon;
                this.msg = msg;
            }

            /// <summary>
            /// Logs the prepared message as Info. Unlike TelemetryActionInvoker it records nothing
            /// with telemetry.
            /// </summary>
            public override Unit Invoke(ILoggerAdapterV1 logger)
            {
                // Id and Version are resolved at run time, just as in TelemetryActionInvoker.
                dynamic source = addon;
                string id = (string)source.Id;
                int version = (int)source.Version;
                logger.Info(id, version, msg);
                return null;
            }
        }

        [Serializable]
        internal sealed class LoggerAdapterSelector3 : FSharpFunc<LoadParametersV1, ILoggerAdapterV1>
        {
            [DebuggerNonUserCode]
            internal LoggerAdapterSelector3()
            {
            }

            /// <summary>
            /// Picks only the logger adapter, for the path that logs without telemetry.
            /// </summary>
            public override ILoggerAdapterV1 Invoke(LoadParametersV1 p)
            {
                return p.loggerAdapter;
            }
        }

        [Serializable]
        internal sealed class GetAdaptersChannelBuilder : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>
        {
            [DebuggerNonUserCode]
            internal GetAdaptersChannelBuilder()
            {
            }

            /// <summary>
            /// Builds the same GetAdapters message as GetAdaptersMessageBuilder2.
            /// </summary>
            public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                return LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        #endregion

        #region Version 1 Download Helpers

        /// <summary>
        /// Runs one installer download to destFullPath and turns the outcome into a choice. The
        /// download itself happens inside DownloadWorkflowTracked.
        /// </summary>
        [Serializable]
        internal sealed class DownloadInstallerWorkflow<T> : FSharpFunc<Unit, FSharpChoice<string, Utilities.ChoiceMessage>>
        {
            public T addon;
            public IDownloaderV1 downloader;
            public CancellationToken cancellationToken;
            public string destFullPath;
            public string installerUrl;
            /// <summary>
            /// Decides whether a cancellation is also sent to telemetry or only logged.
            /// </summary>
            public bool trackAction;

            [DebuggerNonUserCode]
            internal DownloadInstallerWorkflow(T addon, IDownloaderV1 downloader, CancellationToken cancellationToken, string destFullPath, string installerUrl, bool trackAction)
            {
                this.addon = addon;
                this.downloader = downloader;
                this.cancellationToken = cancellationToken;
                this.destFullPath = destFullPath;
                this.installerUrl = installerUrl;
                this.trackAction = trackAction;
            }

            /// <summary>
            /// Unit input lets this run as the continuation of Bind in DownloadFileAction.
            /// </summary>
            public override FSharpChoice<string, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                // Three days is 259,200,000 milliseconds, which fits in an int. That limit is
                // passed to RunWithTimeout.
                int timeout = (int)TimeSpan.FromDays(3d).TotalMilliseconds;
                FSharpFunc<DownloadProgressChangedEventArgs, Unit> progress = new IgnoreDownloadProgress();
                // Delay keeps the download from starting until RunWithTimeout runs the workflow.
                FSharpAsync<bool> download = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<bool>(new DownloadWorkflowTracked<T>(addon, downloader, destFullPath, installerUrl, trackAction, progress));
                bool downloaded;
                try
                {
                    // Only OperationCanceledException is caught here; any other exception from the
                    // download reaches the caller.
                    downloaded = Utilities.RunWithTimeout<bool>(download, timeout, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    if (trackAction)
                    {
                        // The null second argument passes None as the timeout for this reply. If
                        // the reply is None, Iterate does nothing, so no log or telemetry entry is
                        // written.
                        FSharpOption<LoadParametersV1> parameters = ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new GetAdaptersMessageBuilder2(), null);
                        OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(
                            new TelemetryActionInvoker<T>(addon, Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some("cancelled"), null),
                            OptionModule.Map<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new LoadParamsToAdapters2(), parameters));
                    }
                    else
                    {
                        FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                        // Produces "DownloadComplete: cancelled", the same text the tracked path
                        // logs without metadata.
                        string message = FSharpFunc<string, string>.InvokeFast<string>(new PartialStringPassThrough(format), Utilities.AddonActionStrings.DownloadComplete.ToString(), "cancelled");
                        FSharpOption<LoadParametersV1> parameters = ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new GetAdaptersChannelBuilder(), null);
                        OptionModule.Iterate<ILoggerAdapterV1>(
                            new LogMessageInvoker<T>(addon, message),
                            OptionModule.Map<LoadParametersV1, ILoggerAdapterV1>(new LoggerAdapterSelector3(), parameters));
                    }
                    // A cancellation is handled like a failed download, so the caller gets the
                    // failure choice below.
                    downloaded = false;
                }
                // A false result from RunWithTimeout and a cancellation both reach the failure
                // branch.
                if (downloaded)
                {
                    return Utilities.either.Return<string, Utilities.ChoiceMessage>(destFullPath);
                }
                // The failure carries action DownloadComplete with details "failure_downloading"
                // and no metadata, for the caller to report.
                return Utilities.either.ReturnFrom<FSharpChoice<string, Utilities.ChoiceMessage>>(
                    FSharpChoice<string, Utilities.ChoiceMessage>.NewChoice2Of2(
                        Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(
                            Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some("failure_downloading"), null))));
            }
        }

        /// <summary>
        /// Prepares the destination folder and then downloads only if DownloadAllowedV1 permits it
        /// for the given app state.
        /// </summary>
        [Serializable]
        internal sealed class DownloadFileAction<T> : FSharpFunc<Unit, FSharpChoice<string, Utilities.ChoiceMessage>>
        {
            public T addon;
            public IDownloaderV1 downloader;
            public IAppStateDataStoreAdapterV1 appstate;
            public CancellationToken cancellationToken;
            public string destDir;
            public string destFullPath;
            public string installerUrl;
            public bool trackAction;

            [DebuggerNonUserCode]
            internal DownloadFileAction(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, CancellationToken cancellationToken, string destDir, string destFullPath, string installerUrl, bool trackAction)
            {
                this.addon = addon;
                this.downloader = downloader;
                this.appstate = appstate;
                this.cancellationToken = cancellationToken;
                this.destDir = destDir;
                this.destFullPath = destFullPath;
                this.installerUrl = installerUrl;
                this.trackAction = trackAction;
            }

            public override FSharpChoice<string, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                // Runs before the permission check, so the folder exists even when the download is
                // refused. Creating a folder that already exists does nothing.
                Directory.CreateDirectory(destDir);
                // Bind runs DownloadInstallerWorkflow only when DownloadAllowedV1 returns
                // Choice1Of2; a Choice2Of2 from the check is returned as is.
                return Utilities.either.Bind<Unit, Utilities.ChoiceMessage, string>(UtilitiesV1.DownloadAllowedV1(appstate), new DownloadInstallerWorkflow<T>(addon, downloader, cancellationToken, destFullPath, installerUrl, trackAction));
            }
        }

        [Serializable]
        internal sealed class ParseIntOption : FSharpFunc<string, FSharpOption<int>>
        {
            [DebuggerNonUserCode]
            internal ParseIntOption()
            {
            }

            /// <summary>
            /// Parses a port number written as text.
            /// </summary>
            public override FSharpOption<int> Invoke(string str)
            {
                // Text that is not a valid 32-bit integer gives None, so the proxy settings are
                // still returned, only without a port.
                int port;
                // NumberStyles.Integer allows surrounding whitespace and a leading sign: " 8080 "
                // gives Some 8080. "80a", null and "3000000000" (too large for int) give None.
                if (int.TryParse(str, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out port))
                {
                    return FSharpOption<int>.Some(port);
                }
                return null;
            }
        }

        #endregion

        #region Version 1 Web Request Helpers

        [Serializable]
        internal sealed class ProxySettingsConverter : FSharpFunc<Utilities.ProxySettings, FSharpOption<WebProxy>>
        {
            [DebuggerNonUserCode]
            internal ProxySettingsConverter()
            {
            }

            /// <summary>
            /// Builds a proxy only when both url and port are Some. Url "proxy" with port None
            /// gives None, whatever the credentials are.
            /// </summary>
            public override FSharpOption<WebProxy> Invoke(Utilities.ProxySettings proxySettings)
            {
                FSharpOption<string> url = proxySettings.url;
                FSharpOption<int> port = proxySettings.port;
                FSharpOption<string> username = proxySettings.username;
                FSharpOption<string> password = proxySettings.password;
                if (url != null)
                {
                    if (port != null)
                    {
                        if (username == null)
                        {
                            // With a password but no username, credentials are still attached,
                            // using only the password.
                            if (password != null)
                            {
                                return new FSharpOption<WebProxy>(new WebProxy(url.Value, port.Value) { UseDefaultCredentials = false, Credentials = new NetworkCredential("", password.Value) });
                            }
                            else
                            {
                                // With no username and no password, the proxy keeps WebProxy's
                                // default credential settings.
                                return new FSharpOption<WebProxy>(new WebProxy(url.Value, port.Value));
                            }
                        }
                        else
                        {
                            if (password == null)
                            {
                                // With a username but no password, credentials are built from the
                                // username alone.
                                return new FSharpOption<WebProxy>(new WebProxy(url.Value, port.Value) { UseDefaultCredentials = false, Credentials = new NetworkCredential(username.Value, "") });
                            }
                            else
                            {
                                // Every branch that attaches credentials also sets
                                // UseDefaultCredentials to false, so only the credentials given
                                // here are used.
                                return new FSharpOption<WebProxy>(new WebProxy(url.Value, port.Value) { UseDefaultCredentials = false, Credentials = new NetworkCredential(username.Value, password.Value) });
                            }
                        }
                    }
                }
                // Reached when url or port is None.
                return null;
            }
        }

        [Serializable]
        internal sealed class WebRequestProxyApplier : FSharpFunc<WebProxy, Unit>
        {
            public HttpWebRequest webRequest;

            [DebuggerNonUserCode]
            internal WebRequestProxyApplier(HttpWebRequest webRequest)
            {
                this.webRequest = webRequest;
            }

            public override Unit Invoke(WebProxy proxy)
            {
                // Replaces any proxy the request already had.
                webRequest.Proxy = proxy;
                return null;
            }
        }

        #endregion

        [Serializable]
        internal sealed partial class EtagHeadRequest : FSharpFunc<Unit, FSharpChoice<string, Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// The address the request is sent to.
            /// </summary>
            public string url;
            /// <summary>
            /// App state adapter captured for when the request runs.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;

            [DebuggerNonUserCode]
            internal EtagHeadRequest(string url, IAppStateDataStoreAdapterV1 appstate)
            {
                this.url = url;
                this.appstate = appstate;
            }
        }
    }
}
