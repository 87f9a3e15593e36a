namespace Addon.Common {
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Control;
    using Microsoft.FSharp.Core;
    using System;
    using System.IO;
    using System.Net;
    using System.Runtime.CompilerServices;
    
    
    /// <summary>
    /// This module holds all of the helper functions that will be used by addons
    ///for doing various tasks
    ///
    ///The design around these functions work heaving around recursion to tell helper functions under what condition
    ///to stop.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    public static partial class UtilitiesV1 {
        
        [CompilationMapping(SourceConstructFlags.Value)]
        public static FSharpMailboxProcessor<LoadParameterMsgs> ParameterStateV1 {
            get {
                // Every V1 helper posts to this one shared mailbox, so reads of the loaded
                // parameters are serialized through it.
                return Startup.UtilitiesV1.ParameterStateV1;
            }
        }
        
        /// <summary>
        /// Delay postpones the parameter-loading workflow until the returned async is started.
        /// </summary>
        internal static FSharpAsync<a> LoadParametersAsync<a>(FSharpMailboxProcessor<LoadParameterMsgs> inbox, FSharpOption<AddOn.Interfaces.V1.LoadParametersV1> parameters) {
            return Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<a>(new Common.UtilitiesV1.ParameterLoadWorkflow<a>(inbox, parameters));
        }
        
        /// <summary>
        ///This function will send a telemetry event to Capi
        ///parameters: action - The Activity Type as defined by the Capi MSR spec 
        ///            details - Optional - The details as they would appear in the message column of Capi
        ///            metadata - Optional - As defined in the Capi MSR spec
        ///            addon - The Addon that the error occurred in
        ///returns: unit
        /// </summary>
        [CompilationArgumentCounts(new int[] {
                1, 
                1, 
                1, 
                1})]
        public static void TelemetryAddonActionV1<T>(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon) {
            // Telemetry is sent only when the parameter mailbox answers Some. Before parameters
            // are loaded, the event is dropped without notice and no error is raised.
            OptionModule.Iterate(new Common.UtilitiesV1.TelemetryActionWorker<T>(action, details, metaData, addon), OptionModule.Map(new Common.UtilitiesV1.LoadParametersToAdaptersMapper(), ParameterStateV1.PostAndReply<FSharpOption<AddOn.Interfaces.V1.LoadParametersV1>>(new Common.UtilitiesV1.GetAdaptersReplyFactory(), null)));
        }
        
        [CompilationArgumentCounts(new int[] {
                1, 
                1, 
                1, 
                1})]
        public static void LogAddonHelperV1<T>(T addon, Utilities.LogLevel level, string msg, AddOn.Interfaces.V1.ILoggerAdapterV1 logger) {
            FSharpFunc<string, FSharpFunc<int, FSharpFunc<string, Microsoft.FSharp.Core.Unit>>> logFunction;
            // Tag 1 is warn, 2 is info, 3 is debug and 4 (verbose) is written as debug. Any other tag
            // (error) falls through to the logger's error entry, so an unknown level still reaches the log.
            switch (level.Tag) {
                case Utilities.LogLevel.Tags.Warn:
                    logFunction = new Common.UtilitiesV1.WarnLogHandler(logger);
                    break;
                case Utilities.LogLevel.Tags.Info:
                    logFunction = new Common.UtilitiesV1.InfoLogHandler(logger);
                    break;
                case Utilities.LogLevel.Tags.Debug:
                case Utilities.LogLevel.Tags.Verbose:
                    logFunction = new Common.UtilitiesV1.DebugLogHandler(logger);
                    break;
                default:
                    logFunction = new Common.UtilitiesV1.ErrorLogHandler(logger);
                    break;
            }
            // The chosen handler gets the add-on's Id and Version, then the message.
            dynamic source = addon;
            string id = (string)source.Id;
            int version = (int)source.Version;
            FSharpFunc<string, int>.InvokeFast<string, Microsoft.FSharp.Core.Unit>(logFunction, id, version, msg);
        }
        
        /// <summary>
        ///Calls LogAddon function that will handle null logger adapter
        ///Parameters: addon - The addon calling this function
        ///            level - The log level to log the message at
        ///            msg - The message to log
        ///
        ///Returns: unit
        /// </summary>
        [CompilationArgumentCounts(new int[] {
                1, 
                1, 
                1})]
        public static void LogAddonV1<T>(T addon, Utilities.LogLevel level, string msg) {
            // The message is dropped when no parameters are loaded, which is how a missing logger
            // adapter is handled without failing.
            OptionModule.Iterate(new Common.UtilitiesV1.LogAddonToLoggers<T>(addon, level, msg), OptionModule.Map(new Common.UtilitiesV1.LoggerAdapterSelector(), ParameterStateV1.PostAndReply<FSharpOption<AddOn.Interfaces.V1.LoadParametersV1>>(new Common.UtilitiesV1.GetAdaptersRequestFactory(), null)));
        }
        
        /// <summary>
        ///Parameters: key - The Key we want to get the value for
        ///returns: True If key is found and value equals true
        ///         None if key not found
        /// </summary>
        [CompilationArgumentCounts(new int[] {
                1, 
                1})]
        public static FSharpOption<bool> RequestAppstateValueBoolV1(Utilities.AppStateKey key, AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appState) {
            // A missing key or a value that cannot be parsed gives None. Only a parsed value gives
            // Some true or Some false.
            return OptionModule.Bind(new Common.UtilitiesV1.ParseBoolEntry(), appState.RequestEntry(Utilities.BuildAppStateKey(key)));
        }
        
        /// <summary>
        ///This function checks the value of a folders appstate value  and looks to see if the
        ///max attempts have not been triggered yet
        ///parameters: appstate - a instance of the appstate adapter
        ///            maxattempt - The app state to check for its attempts 
        ///returns: Unit or message to log
        /// </summary>
        [CompilationArgumentCounts(new int[] {
                1, 
                1})]
        public static FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage> GetMaxAttemptsV1(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, string maxAttemptKey) {
            // A missing key passes. Only the strings "1" and "2" pass once a value is stored. Any
            // other text, such as "3", "0", "" or "01", stops the action with
            // max_attempts_reached.
            FSharpOption<string> attempts = appstate.RequestEntry(maxAttemptKey);
            if ((attempts != null)) {
                // The comparison is an ordinal string match with no parsing, so " 1" or "1.0"
                // count as over the limit.
                if (String.Equals(attempts.Value, "1")) {
                    return FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
                }
                else {
                    if (String.Equals(attempts.Value, "2")) {
                        return FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
                    }
                    else {
                        return FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewDoNotTrigger(new System.Tuple<string, FSharpOption<string>>("max_attempts_reached", null)));
                    }
                }
            }
            else {
                // No stored entry means no attempt has been recorded yet, so the first run always
                // goes ahead.
                return FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
            }
        }
        
        /// <summary>
        ///Parameters: addon - The Addon that calls the function
        ///            TrackAction - should we track the add on action or not
        ///            appstate - A reference to current instance of the Appstate store
        ///            maxAttemptKey - The Key in the appstate to use for incrementing the max attempts
        ///            telemetryFunction - a function to track the max attempts event histogram
        ///
        ///Returns: Unit or a ChoiceMessage
        /// </summary>
        [CompilationArgumentCounts(new int[] {
                1, 
                1, 
                1, 
                1, 
                1})]
        public static FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage> UpdateMaxAttemptsHelperV1<T>(T addon, bool trackAction, AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, string maxAttemptKey, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Microsoft.FSharp.Core.Unit>>>> telemetryFunction) {
            // The telemetry function is passed in so callers can record the attempt event their
            // own way. UpdateMaxAttemptsV1 passes the default one.
            return Utilities.RunEither(Utilities.either, new Common.UtilitiesV1.AttemptCounter<T>(addon, trackAction, appstate, maxAttemptKey, telemetryFunction));
        }
        
        [CompilationArgumentCounts(new int[] {
                1, 
                1, 
                1, 
                1})]
        public static FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage> UpdateMaxAttemptsV1<T>(T addon, bool trackAction, AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, string maxAttemptKey) {
            // The default telemetry function reports the attempt through the adapters loaded in
            // ParameterStateV1, and does nothing before parameters are loaded.
            FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Microsoft.FSharp.Core.Unit>>>> telemetryFunction = new Common.UtilitiesV1.MaxAttemptsTelemetryFunction<T>();
            return Utilities.RunEither(Utilities.either, new Common.UtilitiesV1.MaxAttemptCounter<T>(addon, trackAction, appstate, maxAttemptKey, telemetryFunction));
        }

        public static FSharpList<IReaverAdapter.V1.DeviceV1> FlattenDeviceTreeV1(IReaverAdapter.V1.DeviceV1 device) {
            // The flattened list is preorder: the device comes first, then each child's subtree in
            // child order. The depth of recursion grows with the depth of the tree.
            return FSharpList<IReaverAdapter.V1.DeviceV1>.Cons(device, SeqModule.ToList(SeqModule.Collect<IReaverAdapter.V1.DeviceV1, FSharpList<IReaverAdapter.V1.DeviceV1>, IReaverAdapter.V1.DeviceV1>(new Common.UtilitiesV1.DeviceToListFunc(), device.children)));
        }

        /// <summary>
        ///This function is used to flatten a Reaver DevicePropertyV1 tree structure to a list of all properties in the tree
        ///
        ///Parameters: property - Device Property Tree to flatten
        ///
        ///returns: a list of Device Properties containing the Device Props Tree in a flattened structure
        /// </summary>
        public static FSharpList<IReaverAdapter.V1.DevicePropertyV1> FlattenPropertyTreeV1(IReaverAdapter.V1.DevicePropertyV1 property) {
            // The same preorder flattening as for devices, with the root property first.
            return FSharpList<IReaverAdapter.V1.DevicePropertyV1>.Cons(property, SeqModule.ToList(SeqModule.Collect<IReaverAdapter.V1.DevicePropertyV1, FSharpList<IReaverAdapter.V1.DevicePropertyV1>, IReaverAdapter.V1.DevicePropertyV1>(new Common.UtilitiesV1.DevicePropertyToListFunc(), property.properties)));
        }
        
        /// <summary>
        ///This function will compare the values of two hashes and will update the stored app state if there is a change
        ///
        ///Parameters: addon - The addon to log to
        ///            rootDevice - The system info
        ///            addonHashKey - A key to use for storing a hash created by the function
        ///            appstate - A reference to current instance of the Appstate store
        ///
        ///returns: boolean telling you if there was any change or not
        /// </summary>
        [CompilationArgumentCounts(new int[] {
                1, 
                1, 
                1, 
                1})]
        public static bool VerifySysInfoUpdateV1<T>(T addon, IReaverAdapter.V1.DeviceV1 rootDevice, string addonHashKey, AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate) {
            // The stored key holds this object's hash code as decimal text. Only a stable hash on
            // the device type makes it useful across runs, because a reference-based hash would
            // change on every process start and look like a change each time.
            string hashStr = rootDevice.GetHashCode().ToString();
            string message = Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<string, string>, Microsoft.FSharp.Core.Unit, string, string, string>("Current sysinfo hash: %s")).Invoke(hashStr);
            // The hash is logged through the logger adapter only when the parameter mailbox has
            // loaded parameters. If the reply is None, nothing is logged and the compare still
            // runs.
            OptionModule.Iterate(new Common.UtilitiesV1.LogCurrentSysInfoHash<T>(addon, message), OptionModule.Map(new Common.UtilitiesV1.LoggerFromParamsFunc(), ParameterStateV1.PostAndReply<FSharpOption<AddOn.Interfaces.V1.LoadParametersV1>>(new Common.UtilitiesV1.GetAdaptersReplyFunc(), null)));
            FSharpOption<string> oldHash = appstate.RequestEntry(addonHashKey);
            // %A prints the whole option, so the log shows "None" when no hash is stored and "Some
            // \"...\"" otherwise.
            message = Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<FSharpOption<string>, string>, Microsoft.FSharp.Core.Unit, string, string, FSharpOption<string>>("Cached sysinfo hash: %A")).Invoke(oldHash);
            OptionModule.Iterate(new Common.UtilitiesV1.LogCachedSysInfoHash<T>(addon, message), OptionModule.Map(new Common.UtilitiesV1.LoggerFromParamsSelector(), ParameterStateV1.PostAndReply<FSharpOption<AddOn.Interfaces.V1.LoadParametersV1>>(new Common.UtilitiesV1.GetAdaptersReplyHandler(), null)));
            // With no cached hash, the code falls through and stores the current one, so the first
            // call for a key always reports a change.
            if ((oldHash != null)) {
                if (String.Equals(hashStr, oldHash.Value)) {
                    return false;
                }
            }
            // The entry is written only when the hash differs or is missing, so an unchanged
            // system causes no write to app state.
            appstate.AddEntry(addonHashKey, hashStr);
            return true;
        }
        
        /// <summary>
        ///Parameters: key - The key of the device property to look for
        ///            device - The root device object to start looking at
        ///Returns: the first value in the property's value list or none if the value could not be obtained
        /// </summary>
        [CompilationArgumentCounts(new int[] {
                1, 
                1})]
        public static FSharpOption<string> FindDeviceTreePropV1(string key, IReaverAdapter.V1.DeviceV1 device) {
            // Only this device's own property trees are searched first, flattened depth first.
            // Children are searched only when nothing matches here.
            FSharpOption<IReaverAdapter.V1.DevicePropertyV1> foundProp = SeqModule.TryFind(new Common.UtilitiesV1.DevicePropertyKeyMatcher(key), SeqModule.Collect<IReaverAdapter.V1.DevicePropertyV1, FSharpList<IReaverAdapter.V1.DevicePropertyV1>, IReaverAdapter.V1.DevicePropertyV1>(new Common.UtilitiesV1.DevicePropertyFlattener(), device.properties));
            if ((foundProp == null)) {
                // The fold runs over every child in order. Which match wins when several children
                // hold the key depends on DeviceTreePropFinder keeping the first Some.
                return SeqModule.Fold<IReaverAdapter.V1.DeviceV1, FSharpOption<string>>(new Common.UtilitiesV1.DeviceTreePropFinder(key), null, device.children);
            }
            else {
                IReaverAdapter.V1.DevicePropertyV1 property = foundProp.Value;
                // A property that is found but has an empty value list gives None, the same result
                // as a key that was never found.
                return SeqModule.TryHead(property.values);
            }
        }


        /// <summary>
        /// The device-tree property key that holds the service tag. It is matched trimmed and
        /// case-insensitively, and the first device in pre-order that holds it wins, so a
        /// backplane entry placed before the SMBIOS entry is the one returned.
        /// </summary>
        internal const string ServiceTagPropertyKey = "ServiceTag";

        public static FSharpOption<string> GetServiceTagV1(FSharpOption<IReaverAdapter.V1.DeviceV1> root) {
            // A None root gives None without any lookup.
            return OptionModule.Bind(new Common.UtilitiesV1.DeviceToPropFunc(), root);
        }  

        /// <summary>
        ///This function is used to generate a destination path string for downloading files to.
        ///
        ///Parameters:
        ///
        ///reaver - The reaver adapter used to determine the specific location for the destination path
        ///
        ///suffix - this is used to add the last directory to the file system if the order file system paths caching system is not usable
        ///         on some machines
        ///
        ///returns FSharpChoice<destination filesystem path, error message> 
        /// </summary>
        [CompilationArgumentCounts(new int[] {
                1, 
                1})]
        public static FSharpChoice<string, Utilities.ChoiceMessage> BuildLocalDestinationPathV1(IReaverAdapter.V1.IReaverAdapterV1 reaver, string suffix) {
            // The reaver adapter is wrapped so that the shared helper only needs its version
            // provider.
            return Utilities.BuildLocalDestinationPathHelper(new Common.UtilitiesV1.VersionProvider(reaver), suffix);
        }

        /// <summary>
        ///This function is used to determine if the Addon is allowed to download
        ///
        ///     - The Download is only disabled if the phobos.download value is set to false in the appstate file
        ///
        ///
        ///parameters: appstate: an instance of the appstate adapter
        ///returns: Unit or a Tuple with an ermssage and componenet
        /// </summary>
        public static FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage> DownloadAllowedV1(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate) {
            // An entry that is missing or cannot be parsed gives None and allows the download.
            // Only a value that parses to false blocks it.
            FSharpOption<bool> downloadEnabled = OptionModule.Bind(new Common.UtilitiesV1.ParseDownloadEnabled(), appstate.RequestEntry("phobos.download"));
            if ((downloadEnabled != null)) {
                if (downloadEnabled.Value) {
                    return FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
                }
                else {
                    // The block is returned as a DownloadNotEnabled action, so callers can report
                    // it as telemetry instead of as an error.
                    return FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewAction(new System.Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(Utilities.AddonActionStrings.DownloadNotEnabled, null, null)));
                }
            }
            else {
                return FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
            }
        }
        
        /// <summary>
        /// This function is a help for downloading a file from a url.  It will not overwrite or append to a file so
        /// it is probably best to use ConditionalDownloadWithResumeV1 when possible
        /// It is used to consistently create a downloader with telemetry support for all addons
        /// It accepts a downloader instance and arguments and calls the Download function - returning a destination path on success or Choice Message on failure
        /// 
        ///parameters: addon: the addon to track the telemetry and messages on
        ///            downloader:  an instance of the downloader adapter
        ///            appstate: an instance of the appstate adapter
        ///            cancellationToken:  a reference to a cancellation token
        ///            destDir:  a string with a local file system path of the directory to download a file to
        ///            destFullPath: a string with the local file system path of a file to download a file to
        ///            installerUrl:  the url to download the file from
        ///            trackAction: should we track the add on action or not
        /// 
        ///return: FSharpChoice<string, Utilities.ChoiceMessage> destination path or error and message
        /// </summary>
        [CompilationArgumentCounts(new int[] {
                1, 
                1, 
                1, 
                1, 
                1, 
                1, 
                1, 
                1})]
        public static FSharpChoice<string, Utilities.ChoiceMessage> DownloadFileV1<T>(T addon, AddOn.Interfaces.V1.IDownloaderV1 downloader, AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, System.Threading.CancellationToken cancellationToken, string destDir, string destFullPath, string installerUrl, bool trackAction) {
            return Utilities.RunEither(Utilities.either, new Common.UtilitiesV1.DownloadFileAction<T>(addon, downloader, appstate, cancellationToken, destDir, destFullPath, installerUrl, trackAction));
        }
        
        /// <summary>
        ///Used to read the proxy settings configured in the app state
        ///
        ///
        ///Parameters:
        ///
        ///appstate: an instance of the appstate adapter
        ///
        ///returns -> Option of type ProxySettings
        /// </summary>
        public static FSharpOption<Utilities.ProxySettings> GetProxySettingsV1(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate) {
            FSharpOption<string> proxyType = appstate.RequestEntry("phobos.proxytype");
            if ((proxyType != null)) {
                // The type match ignores case, so "Manual" and "MANUAL" both select the manual
                // proxy. Any other type, or none, means no proxy settings at all.
                if (String.Equals(proxyType.Value.ToLowerInvariant(), "manual")) {
                    // A port that is missing or not numeric becomes None while the proxy is still
                    // returned. Url, user and password can each be None as well.
                    FSharpOption<int> port = OptionModule.Bind(new Common.UtilitiesV1.ParseIntOption(), appstate.RequestEntry("phobos.proxyport"));
                    FSharpOption<string> url = appstate.RequestEntry("phobos.proxyurl");
                    FSharpOption<string> user = appstate.RequestEntry("phobos.proxyuser");
                    FSharpOption<string> password = appstate.RequestEntry("phobos.proxypassword");
                    return FSharpOption<Utilities.ProxySettings>.Some(new Utilities.ProxySettings(url, port, user, password));
                }
                else {
                    return null;
                }
            }
            else {
                return null;
            }
        }
        
        /// <summary>
        ///Used to create a proxyobject by reading the configured app state settings
        ///
        ///
        ///Parameters:
        ///
        ///appstate: an instance of the appstate adapter
        ///
        ///returns -> Option of type webProxy
        /// </summary>
        public static FSharpOption<WebProxy> CreateWebProxyV1(AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate) {
            // No WebProxy is built unless the proxy type is manual. Whether partly filled settings
            // give a proxy is up to ProxySettingsConverter.
            return OptionModule.Bind(new Common.UtilitiesV1.ProxySettingsConverter(), GetProxySettingsV1(appstate));
        }
        
        /// <summary>
        /// This function performs an http head request and returns the evalue of the ETAG http vlaue on success. 
        /// If an eTag value does not exist just return the url value
        /// NOTE: the low level HTTP request automatically tracks type 7, subtype 5 so you do not have to track this 
        ///       unless you want to track failures of sev 2 or higher
        /// parameters: url:  The URL to issue an HTTP HEAD request to
        /// Logging - Success - Type : 7, SubType: 5, AdditonalParams: url -> ETag Value
        /// 
        /// Non-Logged Error: 423 - File not found - condition that addon will ignore such that server down / connection errors can be tracked seperately from file not found errors
        /// returns: string - You can disregard the response of the function - just check for the success
        ///          Choice Message -> In more of a false from F# sense - indicating the reason for the failure
        /// </summary>
        [CompilationArgumentCounts(new int[] {
                1, 
                1})]
        public static FSharpChoice<string, Utilities.ChoiceMessage> ETagRequestV1(string url, AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate) {
            // The HEAD request is made only when downloads are allowed. A blocked download returns
            // the DownloadNotEnabled choice and no network call happens.
            return FSharpx.Choice.bind(new Common.UtilitiesV1.EtagHeadRequest(url, appstate), DownloadAllowedV1(appstate));
        }
        
        /// <summary>
        ///This function is a helper for downloading a file from a url
        ///
        ///It uses the resume downloader component specifically for long downloads (multi-GB) over flakey connection or over VPN or longer networks
        /// 
        /// parameters: addon: The addon to track the telemetry and messages on
        ///             mDownLoaderHelper: The resume download helper to use for the download
        ///             appstate: an instance of the appstate adapter
        ///             downloaderResources: The resources describing the download
        ///             telemetryFunction: a function to track telemetry events
        ///             logFunction: a function to log messages
        /// 
        /// return: Unit or Error Message
        /// </summary>
        [CompilationArgumentCounts(new int[] {
                1, 
                1, 
                1, 
                1, 
                1, 
                1})]
        public static FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage> ConditionalDownloadWithResumeHelperV1<T>(T addon, UtilitiesV1.IDownloadResumeHelper mDownLoaderHelper, AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Microsoft.FSharp.Core.Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Microsoft.FSharp.Core.Unit>>> logFunction) {
            FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>> logTeleAction = new Common.UtilitiesV1.ResumeDownloadTelemetryContext<T>(addon, downloaderResources, telemetryFunction, logFunction);
            FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage> results;
            try {
                // Any exception from the resume download is turned into an Except choice tagged
                // failure_download_resume_helper, so this method does not throw to the addon.
                results = Utilities.RunEither(Utilities.either, new Common.UtilitiesV1.ConditionalResumeDownload<T>(addon, mDownLoaderHelper, appstate, downloaderResources, logFunction, logTeleAction));
            }
            catch (Exception exn) {
                // The tag matches the one in ConditionalDownloadWithResumeV1, so failures from
                // both entry points are grouped together.
                results = FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewExcept(new System.Tuple<Exception, string>(exn, "failure_download_resume_helper")));
            }
            return results;
        }
        [CompilationArgumentCounts(new int[] {
                1, 
                1, 
                1})]
        public static FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage> ConditionalDownloadWithResumeV1<T>(T addon, AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources) {
            // The default helper and the default telemetry and log functions below stand in for
            // the injectable pieces of the helper variant. The flow is the same, with default
            // dependencies; the defaults report through the adapters loaded into ParameterStateV1.
            UtilitiesV1.IDownloadResumeHelper downloadResumeHelper = new UtilitiesV1.DefaultDownloadResumeHelper();
            FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Microsoft.FSharp.Core.Unit>>>> telemetryFunction = new Common.UtilitiesV1.LogActionInvoker<T>();
            FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Microsoft.FSharp.Core.Unit>>> logFunction = new Common.UtilitiesV1.ResumeDownloadLogFunction<T>();
            FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Microsoft.FSharp.Core.Unit>>>> logTeleAction = new Common.UtilitiesV1.ResumeDownloadTelemetryContext<T>(addon, downloaderResources, telemetryFunction, logFunction);
            FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage> results;
            try {
                // Exceptions are caught here as well, so callers always get a Choice back and
                // never an exception.
                results = Utilities.RunEither(Utilities.either, new Common.UtilitiesV1.ConditionalResumeDownload<T>(addon, downloadResumeHelper, appstate, downloaderResources, logFunction, logTeleAction));
            }
            catch (Exception exn) {
                results = FSharpChoice<Microsoft.FSharp.Core.Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewExcept(new System.Tuple<Exception, string>(exn, "failure_download_resume_helper")));
            }
            return results;
        }
    }
}
