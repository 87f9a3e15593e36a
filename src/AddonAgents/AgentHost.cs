/*
 * Holds add-on agents in static fields; the static constructor runs once, on first use of
 * AgentHost, and sets both agents before any member is read.
 */
using System.Diagnostics;
using Microsoft.FSharp.Core;

namespace AddonAgents {
    static class AgentHost {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly Microsoft.FSharp.Control.FSharpMailboxProcessor<Addon.Common.UtilitiesV3.LoadParameterMsgsV3> ParameterMailbox;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly FSharpx.Control.AutoCancelAgent<NotificationBase.AddonState> AddonStateAgent;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static int AgentCounter;

        static AgentHost() {
            // Copies the reference to the mailbox exposed by UtilitiesV3, so both names point to
            // one agent.
            ParameterMailbox = Addon.Common.UtilitiesV3.ParameterStateV3;
            // Starts a new agent that runs an AddonStateLoop.
            AddonStateAgent = FSharpx.Control.AutoCancelAgent<NotificationBase.AddonState>.Start(new NotificationBase.AddonStateLoop());

        }
    }
}
