/*
 * Starts the parameter mailboxes for versions V1 to V4 once per AppDomain, along with the function
 * values that later versions share with earlier ones. Each static class builds its agent in its
 * static constructor, so the agent starts on the first access to any of that class's static
 * fields. Its message type and loop object come from the matching Addon.Common class behind the
 * V1, V2 and V3 aliases or, for V4, from the using static import. The V2 helper values wrap the V1
 * functions, and the V3 helpers reuse the V2 alias's values, so the versions call the same code.
 */
namespace Addon.Common.Startup
{
    using static global::Addon.Common.UtilitiesV4;
    using global::Microsoft.FSharp.Control;
    using global::Microsoft.FSharp.Core;
    using global::System.Diagnostics;

    using global::AddOn.Interfaces.V1;
    using global::IReaverAdapter.V1;
    using V1 = global::Addon.Common.UtilitiesV1;
    using V2 = global::Addon.Common.UtilitiesV2;
    using V3 = global::Addon.Common.UtilitiesV3;
    using ChoiceMessage = global::Addon.Common.Utilities.ChoiceMessage;
    using ProxySettings = global::Addon.Common.Utilities.ProxySettings;

    internal static class UtilitiesV1
    {
        /// <summary>
        /// Hidden from debugger variable windows. Reading it runs the static constructor, which
        /// starts the agent.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly FSharpMailboxProcessor<V1.LoadParameterMsgs> ParameterStateV1;
        static UtilitiesV1()
        {
            // One V1 mailbox per AppDomain; it answers None until the host posts a Load.
            ParameterStateV1 = FSharpMailboxProcessor<V1.LoadParameterMsgs>.Start(new V1.MailboxLoopStart(), default(FSharpOption<global::System.Threading.CancellationToken>));
        }
    }

    internal static class UtilitiesV2
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly FSharpMailboxProcessor<V2.LoadParameterMsgsV2> ParameterStateV2;
        /// <summary>
        /// These are function values rather than methods, so callers can pass them around or apply
        /// them partly. Each is readonly and set once in the static constructor.
        /// </summary>
        internal static readonly FSharpFunc<DeviceV1, global::Microsoft.FSharp.Collections.FSharpList<DeviceV1>> FlattenDeviceTreeV2;
        internal static readonly FSharpFunc<DevicePropertyV1, global::Microsoft.FSharp.Collections.FSharpList<DevicePropertyV1>> FlattenPropertyTreeV2;
        internal static readonly FSharpFunc<string, FSharpFunc<DeviceV1, FSharpOption<string>>> FindDeviceTreePropV2;
        internal static readonly FSharpFunc<FSharpOption<DeviceV1>, FSharpOption<string>> GetServiceTagV2;
        internal static readonly FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<Unit, ChoiceMessage>> DownloadAllowedV2;
        internal static readonly FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<ProxySettings>> GetProxySettingsV2;
        internal static readonly FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<global::System.Net.WebProxy>> CreateWebProxyV2;
        internal static readonly FSharpFunc<string, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<string, ChoiceMessage>>> ETagRequestV2;
        static UtilitiesV2()
        {
            // The V2 values are the V1 functions, so both versions behave alike.
            ParameterStateV2 = FSharpMailboxProcessor<V2.LoadParameterMsgsV2>.Start(new V2.MailboxLoopStart(), default(FSharpOption<global::System.Threading.CancellationToken>));
            // These two are already F# closure objects, so they are stored without a FuncConvert
            // wrapper.
            FlattenDeviceTreeV2 = new V1.DeviceToListFunc();
            FlattenPropertyTreeV2 = new V1.DevicePropertyFlattener();
            // FuncConvert.FromFunc with two inputs builds a curried function. FindDeviceTreePropV2
            // takes the property name first and returns a function awaiting the device.
            // ETagRequestV2 likewise takes the string before the app-state store.
            FindDeviceTreePropV2 = FuncConvert.FromFunc<string, DeviceV1, FSharpOption<string>>(V1.FindDeviceTreePropV1);
            GetServiceTagV2 = FuncConvert.FromFunc<FSharpOption<DeviceV1>, FSharpOption<string>>(V1.GetServiceTagV1);
            DownloadAllowedV2 = FuncConvert.FromFunc<IAppStateDataStoreAdapterV1, FSharpChoice<Unit, ChoiceMessage>>(V1.DownloadAllowedV1);
            GetProxySettingsV2 = FuncConvert.FromFunc<IAppStateDataStoreAdapterV1, FSharpOption<ProxySettings>>(V1.GetProxySettingsV1);
            CreateWebProxyV2 = FuncConvert.FromFunc<IAppStateDataStoreAdapterV1, FSharpOption<global::System.Net.WebProxy>>(V1.CreateWebProxyV1);
            ETagRequestV2 = FuncConvert.FromFunc<string, IAppStateDataStoreAdapterV1, FSharpChoice<string, ChoiceMessage>>(V1.ETagRequestV1);
        }
    }

    internal static class UtilitiesV3
    {
        internal static readonly FSharpMailboxProcessor<V3.LoadParameterMsgsV3> ParameterStateV3;
        internal static readonly FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<Unit, ChoiceMessage>> DownloadAllowedV3;
        internal static readonly FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<ProxySettings>> GetProxySettingsV3;
        internal static readonly FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<global::System.Net.WebProxy>> CreateWebProxyV3;
        internal static readonly FSharpFunc<string, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<string, ChoiceMessage>>> ETagRequestV3;
        static UtilitiesV3()
        {
            // The V3 agent has its own loop object and its own queue, separate from the V1 and V2
            // agents.
            ParameterStateV3 = FSharpMailboxProcessor<V3.LoadParameterMsgsV3>.Start(new V3.MailboxLoopFunc(), default(FSharpOption<global::System.Threading.CancellationToken>));
            // These read the fields of the V2 alias, Addon.Common.UtilitiesV2, not the V2 class
            // above. Reading them runs that class's initialiser first, and V3 then shares its
            // function objects.
            DownloadAllowedV3 = V2.DownloadAllowedV2;
            GetProxySettingsV3 = V2.GetProxySettingsV2;
            CreateWebProxyV3 = V2.CreateWebProxyV2;
            ETagRequestV3 = V2.ETagRequestV2;
        }
    }

    internal static class UtilitiesV4
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly FSharpMailboxProcessor<LoadParameterMsgsV4> ParameterStateV4;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static int LoadCount;
        static UtilitiesV4()
        {
            // The static constructor runs once per AppDomain, so only one agent exists and all
            // loads go through its single queue in order; no cancellation token is passed.
            ParameterStateV4 = FSharpMailboxProcessor<LoadParameterMsgsV4>.Start(new MailboxStartClosure(), default(FSharpOption<global::System.Threading.CancellationToken>));
        }
    }
}
