/*
 * Runs a mailbox-processor loop that keeps the most recently loaded parameter set and hands it out
 * on request, and provides closures that render string maps as "key: value" pairs joined by
 * semicolons. MailboxLoopStart starts the loop through LoadParametersAsync with no parameters.
 * ParameterLoadWorkflow waits for one message and hands it to ReceiveDispatch. ReceiveDispatch
 * either replies with the current parameters or takes the new ones, then continues through
 * LoadParametersAsync. The current parameters are not kept in a shared mutable field: each turn
 * passes them along as an argument. The formatter closures build a two-argument sprintf function
 * and apply the key and then the value through wrappers that only forward their arguments.
 */
using Microsoft.FSharp.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
namespace Addon.Common
{
    public static partial class UtilitiesV1
    {
        public abstract partial class LoadParameterMsgs : IEquatable<LoadParameterMsgs>, IStructuralEquatable
        {
            /// <summary>
            /// Returns false for null or for any object that is not a LoadParameterMsgs, because
            /// the "as" cast yields null for both; otherwise it defers to the typed Equals
            /// overload.
            /// </summary>
            public sealed override Boolean Equals(object obj)
            {
                LoadParameterMsgs other = obj as LoadParameterMsgs;
                if (other != null)
                {
                    return Equals(other);
                }
                return false;
            }

            /// <summary>
            /// Message case that supplies a new parameter set; ReceiveDispatch makes it the current
            /// state, replacing any earlier one.
            /// </summary>
            [DebuggerTypeProxy(typeof(LoadParameterMsgs.LoadDebugProxy))]
            public class Load : LoadParameterMsgs
            {
                /// <summary>
                /// Set once in the constructor; ReceiveDispatch wraps this exact reference in Some
                /// and carries it forward as the state.
                /// </summary>
                internal readonly LoadParametersV1 item;
                internal Load(LoadParametersV1 item)
                {
                    this.item = item;
                }
                public LoadParametersV1 Item { get { return item; } }
            }
            /// <summary>
            /// Request case that asks the loop for its current parameters; the answer comes back
            /// through the carried reply channel rather than as a return value.
            /// </summary>
            [DebuggerTypeProxy(typeof(LoadParameterMsgs.GetAdaptersDebugProxy))]
            public class GetAdapters : LoadParameterMsgs
            {
                /// <summary>
                /// ReceiveDispatch calls Reply on this channel with the option it currently holds,
                /// so the requester gets None if no Load has been processed yet.
                /// </summary>
                internal readonly FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> item;
                internal GetAdapters(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> item)
                {
                    this.item = item;
                }
                public FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> Item { get { return item; } }
            }

            /// <summary>
            /// Debugger view for Load, shown because of the DebuggerTypeProxy attribute on that
            /// class; it exposes only the carried parameters.
            /// </summary>
            internal class LoadDebugProxy
            {
                /// <summary>
                /// Hidden from the debugger so the proxy shows Item alone instead of both the
                /// wrapped message and its contents.
                /// </summary>
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal LoadParameterMsgs.Load _obj;
                public LoadDebugProxy(LoadParameterMsgs.Load obj)
                {
                    _obj = obj;
                }
                public LoadParametersV1 Item { get { return _obj.item; } }
            }
            /// <summary>
            /// Debugger view for GetAdapters that exposes only the reply channel, with the wrapped
            /// message hidden the same way.
            /// </summary>
            internal class GetAdaptersDebugProxy
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal LoadParameterMsgs.GetAdapters _obj;
                public GetAdaptersDebugProxy(LoadParameterMsgs.GetAdapters obj)
                {
                    _obj = obj;
                }
                public FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> Item { get { return _obj.item; } }
            }
        }
        
        /// <summary>
        /// Body function for the mailbox processor: given the inbox, it produces the asynchronous
        /// loop that serves messages.
        /// </summary>
        internal sealed class MailboxLoopStart : FSharpFunc<FSharpMailboxProcessor<LoadParameterMsgs>, FSharpAsync<Unit>>
        {
            public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<LoadParameterMsgs> inbox)
            {
                // A null FSharpOption is F#'s None, so the loop starts with no parameters; a
                // GetAdapters sent before any Load is answered with None.
                return UtilitiesV1.LoadParametersAsync<Unit>(inbox, null);
            }
        }

        /// <summary>
        /// Handles one received message and returns the async computation for the next turn,
        /// passing the inbox on and keeping or replacing the state.
        /// </summary>
        internal sealed class ReceiveDispatch<TResult> : FSharpFunc<LoadParameterMsgs, FSharpAsync<TResult>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] 
            public FSharpMailboxProcessor<LoadParameterMsgs> inbox;
            /// <summary>
            /// State for this turn: None until a Load arrives, then Some of the most recently
            /// loaded parameters.
            /// </summary>
            public FSharpOption<LoadParametersV1> parameters;
            internal ReceiveDispatch(FSharpMailboxProcessor<LoadParameterMsgs> inbox, FSharpOption<LoadParametersV1> parameters)
            {
                this.inbox = inbox;
                this.parameters = parameters;
            }
            public override FSharpAsync<TResult> Invoke(LoadParameterMsgs message)
            {
                // A GetAdapters request leaves the state unchanged and only answers the requester.
                if (message is LoadParameterMsgs.GetAdapters) {
                    LoadParameterMsgs.GetAdapters getAdaptersMsg = (LoadParameterMsgs.GetAdapters)message;
                    FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> channel = getAdaptersMsg.item;
                    // Replying comes before the next turn is built, so the waiting caller is
                    // released without having to wait for another message to arrive.
                    channel.Reply(parameters);
                    return UtilitiesV1.LoadParametersAsync<TResult>(inbox, parameters);
                }
                else {
                    // Any message that is not GetAdapters is cast to Load here, so a message of
                    // some other subclass would throw InvalidCastException.
                    LoadParameterMsgs.Load loadMsg = (LoadParameterMsgs.Load)message;
                    LoadParametersV1 load = loadMsg.item;
                    // The new parameters replace the old ones outright. For example, with state
                    // Some(p), Load(q) makes the state Some(q), and a later GetAdapters is
                    // answered with Some(q).
                    return UtilitiesV1.LoadParametersAsync<TResult>(inbox, new FSharpOption<LoadParametersV1>(load));
                }
            }
        }
        /// <summary>
        /// Deferred step, run when the unit argument is applied, that receives one message from the
        /// inbox and continues with ReceiveDispatch using the same inbox and state.
        /// </summary>
        internal sealed class ParameterLoadWorkflow<TResult> : FSharpFunc<Unit, FSharpAsync<TResult>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] 
            public FSharpMailboxProcessor<LoadParameterMsgs> inbox;
            public FSharpOption<LoadParametersV1> parameters;
            internal ParameterLoadWorkflow(FSharpMailboxProcessor<LoadParameterMsgs> inbox, FSharpOption<LoadParametersV1> parameters)
            {
                this.inbox = inbox;
                this.parameters = parameters;
            }
            public override FSharpAsync<TResult> Invoke(Unit unit)
            {
                // Receive with a null (None) timeout waits as long as it takes for the next
                // message. Bind runs ReceiveDispatch only after a message has been dequeued, so
                // messages are handled one at a time in arrival order.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<LoadParameterMsgs, TResult>(inbox.Receive(null), new UtilitiesV1.ReceiveDispatch<TResult>(inbox, parameters));
            }
        }

        /// <summary>
        /// Forwards its string argument to the wrapped one-argument function and returns the result
        /// unchanged.
        /// </summary>
        internal sealed class StringPassThrough3 : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] 
            public FSharpFunc<string, string> wrapped;
            internal StringPassThrough3(FSharpFunc<string, string> wrapped)
            {
                this.wrapped = wrapped;
            }
            public override string Invoke(string arg)
            {
                return this.wrapped.Invoke(arg);
            }
        }
        /// <summary>
        /// Applies the first string to the wrapped curried function and wraps what remains in
        /// StringPassThrough3, so applying both arguments gives the same result as calling the
        /// wrapped function directly.
        /// </summary>
        internal sealed class StringPartialApply : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] 
            public FSharpFunc<string, FSharpFunc<string, string>> wrapped;
            internal StringPartialApply(FSharpFunc<string, FSharpFunc<string, string>> wrapped)
            {
                this.wrapped = wrapped;
            }
            public override FSharpFunc<string, string> Invoke(string arg)
            {
                FSharpFunc<string, string> inner = this.wrapped.Invoke(arg);
                return new UtilitiesV1.StringPassThrough3(inner);
            }
        }

        /// <summary>
        /// Renders one map entry as its key, a colon and a space, then its value.
        /// </summary>
        internal sealed class KeyValueFormatter : FSharpFunc<KeyValuePair<string, string>, string>
        {
            public override string Invoke(KeyValuePair<string, string> kvp)
            {
                FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                // The key is applied first and the value second. For example, key "mode" and value
                // "fast" give "mode: fast"; the key and value are inserted as they are, with no
                // escaping.
                return FSharpFunc<string, string>.InvokeFast<string>(new UtilitiesV1.StringPartialApply(format), kvp.Key, kvp.Value);
            }
        }
        /// <summary>
        /// Renders a whole string map as a single line of entries.
        /// </summary>
        internal sealed class MetadataJoiner : FSharpFunc<FSharpMap<string, string>, string>
        {
            public override string Invoke(FSharpMap<string, string> meta)
            {
                // F# maps enumerate in ascending key order, so the map {"b"->"2"; "a"->"1"} gives
                // "a: 1;b: 2". An empty map gives "". A key or value that itself contains ";" or
                // ": " makes the line ambiguous to split.
                return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new UtilitiesV1.KeyValueFormatter(), meta));
            }
        }
        /// <summary>
        /// Forwards its argument to the wrapped one-argument string function with no change.
        /// </summary>
        internal sealed class StringRelay : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] 
            public FSharpFunc<string, string> wrapped;
            internal StringRelay(FSharpFunc<string, string> wrapped)
            {
                this.wrapped = wrapped;
            }
            public override string Invoke(string arg)
            {
                return this.wrapped.Invoke(arg);
            }
        }
        /// <summary>
        /// Applies the first string to the wrapped curried function and wraps the remaining
        /// one-argument function in StringRelay, so the final result matches calling the wrapped
        /// function directly.
        /// </summary>
        internal sealed class StringRelayPartial : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] 
            public FSharpFunc<string, FSharpFunc<string, string>> wrapped;
            internal StringRelayPartial(FSharpFunc<string, FSharpFunc<string, string>> wrapped)
            {
                this.wrapped = wrapped;
            }
            public override FSharpFunc<string, string> Invoke(string arg)
            {
                FSharpFunc<string, string> inner = this.wrapped.Invoke(arg);
                return new UtilitiesV1.StringRelay(inner);
            }
        }
        /// <summary>
        /// Last link of the three-argument chain started by StringCurryPartial; it only forwards
        /// the final string.
        /// </summary>
        internal sealed class StringRelay2 : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] 
            public FSharpFunc<string, string> wrapped;
            internal StringRelay2(FSharpFunc<string, string> wrapped)
            {
                this.wrapped = wrapped;
            }
            public override string Invoke(string arg)
            {
                return this.wrapped.Invoke(arg);
            }
        }
        /// <summary>
        /// Applies the first argument and wraps the rest in StringRelay2.
        /// </summary>
        internal sealed class StringRelayPartial2 : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] 
            public FSharpFunc<string, FSharpFunc<string, string>> wrapped;
            internal StringRelayPartial2(FSharpFunc<string, FSharpFunc<string, string>> wrapped)
            {
                this.wrapped = wrapped;
            }
            public override FSharpFunc<string, string> Invoke(string arg)
            {
                FSharpFunc<string, string> inner = this.wrapped.Invoke(arg);
                return new UtilitiesV1.StringRelay2(inner);
            }
        }
        /// <summary>
        /// Three-argument curried form. It applies the first argument and wraps the remaining
        /// two-argument function in StringRelayPartial2.
        /// </summary>
        internal sealed class StringCurryPartial : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
        {
            /// <summary>
            /// Three-argument curried string function. Every link of the chain StringCurryPartial,
            /// StringRelayPartial2, StringRelay2 only forwards, so applying a, b and c yields
            /// wrapped(a)(b)(c).
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] 
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> wrapped;
            internal StringCurryPartial(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> wrapped)
            {
                this.wrapped = wrapped;
            }
            public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string arg)
            {
                FSharpFunc<string, FSharpFunc<string, string>> inner = this.wrapped.Invoke(arg);
                return new UtilitiesV1.StringRelayPartial2(inner);
            }
        }

        /// <summary>
        /// Pass-through for the final argument, produced by StringRelayPartial3.
        /// </summary>
        internal sealed class StringRelay3 : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] 
            public FSharpFunc<string, string> wrapped;
            internal StringRelay3(FSharpFunc<string, string> wrapped)
            {
                this.wrapped = wrapped;
            }
            public override string Invoke(string arg)
            {
                return this.wrapped.Invoke(arg);
            }
        }
        /// <summary>
        /// Applies the first argument and wraps the rest in StringRelay3.
        /// </summary>
        internal sealed class StringRelayPartial3 : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] 
            public FSharpFunc<string, FSharpFunc<string, string>> wrapped;
            internal StringRelayPartial3(FSharpFunc<string, FSharpFunc<string, string>> wrapped)
            {
                this.wrapped = wrapped;
            }
            public override FSharpFunc<string, string> Invoke(string arg)
            {
                FSharpFunc<string, string> inner = this.wrapped.Invoke(arg);
                return new UtilitiesV1.StringRelay3(inner);
            }
        }
        /// <summary>
        /// Pass-through for the final argument, produced by StringRelayPartial4 when
        /// KeyValueLabeler applies a value.
        /// </summary>
        internal sealed class StringRelay4 : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] 
            public FSharpFunc<string, string> wrapped;
            internal StringRelay4(FSharpFunc<string, string> wrapped)
            {
                this.wrapped = wrapped;
            }
            public override string Invoke(string arg)
            {
                return this.wrapped.Invoke(arg);
            }
        }
        /// <summary>
        /// Applies the first argument and wraps the rest in StringRelay4.
        /// </summary>
        internal sealed class StringRelayPartial4 : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] 
            public FSharpFunc<string, FSharpFunc<string, string>> wrapped;
            internal StringRelayPartial4(FSharpFunc<string, FSharpFunc<string, string>> wrapped)
            {
                this.wrapped = wrapped;
            }
            public override FSharpFunc<string, string> Invoke(string arg)
            {
                FSharpFunc<string, string> inner = this.wrapped.Invoke(arg);
                return new UtilitiesV1.StringRelay4(inner);
            }
        }
        internal sealed class KeyValueLabeler : FSharpFunc<KeyValuePair<string, string>, string>
        {
            public override string Invoke(KeyValuePair<string, string> kvp)
            {
                // Builds the same "%s: %s" two-argument function as KeyValueFormatter, so an entry
                // with key "a" and value "1" becomes "a: 1".
                FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                // Applies key and value through StringRelayPartial4, which only forwards, so the
                // output is format(key)(value).
                return FSharpFunc<string, string>.InvokeFast<string>(new UtilitiesV1.StringRelayPartial4(format), kvp.Key, kvp.Value);
            }
        }
        /// <summary>
        /// Produces the same output as MetadataJoiner, but renders each entry through
        /// KeyValueLabeler: entries in key order, joined by ";", with "" for an empty map.
        /// </summary>
        internal sealed class MetadataSeparatorJoiner : FSharpFunc<FSharpMap<string, string>, string>
        {
            public override string Invoke(FSharpMap<string, string> meta)
            {
                return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new UtilitiesV1.KeyValueLabeler(), meta));
            }
        }
        /// <summary>
        /// Pass-through for the final argument, produced by StringRelayPartial6; it returns the
        /// wrapped function's result unchanged.
        /// </summary>
        internal sealed class StringRelay6 : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] 
            public FSharpFunc<string, string> wrapped;
            internal StringRelay6(FSharpFunc<string, string> wrapped)
            {
                this.wrapped = wrapped;
            }
            public override string Invoke(string arg)
            {
                return this.wrapped.Invoke(arg);
            }
        }
        /// <summary>
        /// Applies the first argument and wraps the rest in StringRelay6.
        /// </summary>
        internal sealed class StringRelayPartial6 : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] 
            public FSharpFunc<string, FSharpFunc<string, string>> wrapped;
            internal StringRelayPartial6(FSharpFunc<string, FSharpFunc<string, string>> wrapped)
            {
                this.wrapped = wrapped;
            }
            public override FSharpFunc<string, string> Invoke(string arg)
            {
                FSharpFunc<string, string> inner = this.wrapped.Invoke(arg);
                return new UtilitiesV1.StringRelay6(inner);
            }
        }
        /// <summary>
        /// Pass-through for the final argument, produced by StringRelayPartial5; it returns the
        /// wrapped function's result unchanged.
        /// </summary>
        internal sealed class StringRelay5 : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] 
            public FSharpFunc<string, string> wrapped;
            internal StringRelay5(FSharpFunc<string, string> wrapped)
            {
                this.wrapped = wrapped;
            }
            public override string Invoke(string arg)
            {
                return this.wrapped.Invoke(arg);
            }
        }
        /// <summary>
        /// Applies the first argument and wraps the rest in StringRelay5.
        /// </summary>
        internal sealed class StringRelayPartial5 : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] 
            public FSharpFunc<string, FSharpFunc<string, string>> wrapped;
            internal StringRelayPartial5(FSharpFunc<string, FSharpFunc<string, string>> wrapped)
            {
                this.wrapped = wrapped;
            }
            public override FSharpFunc<string, string> Invoke(string arg)
            {
                FSharpFunc<string, string> inner = this.wrapped.Invoke(arg);
                return new UtilitiesV1.StringRelay5(inner);
            }
        }
        [Serializable]
        internal sealed partial class StringCurryOuterWrapper : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
        {
            /// <summary>
            /// The three-argument curried string function this serializable wrapper holds. The
            /// field is public and not readonly, so the last assignment decides which function is
            /// held.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)] 
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> InnerCurry;
        }
    }

}
