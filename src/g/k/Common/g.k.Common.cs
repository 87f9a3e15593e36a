namespace g.k.Common
{
    using global::Addon.Common.UtilitiesV5;
    using global::Microsoft.FSharp.Control;
    using global::Microsoft.FSharp.Core;
    using global::System.Diagnostics;

    internal static class UtilitiesV5
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly FSharpMailboxProcessor<LoadParameterMsgsV5> LoadMailbox;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static int LoadCount;
        static UtilitiesV5()
        {
            // The static constructor runs once per AppDomain, so only one agent exists and all
            // loads go through its single queue in order; no cancellation token is passed.
            LoadMailbox = FSharpMailboxProcessor<LoadParameterMsgsV5>.Start(new MailboxLoop(), default(FSharpOption<global::System.Threading.CancellationToken>));
        }
    }
}
