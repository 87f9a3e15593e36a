/*
 * Keeps the telemetry and logger adapters of the V4 add-on helpers in an F# mailbox agent and
 * routes log and telemetry calls through them. The loop built by CreateDelayedLoadAsync,
 * ReceiveLoopClosure and ReceiveHandlerClosure has one piece of state, an optional
 * LoadParametersV4. A Load message replaces that state, and a GetAdapters message replies with it
 * and leaves it unchanged. TelemetryAddonActionV4 and LogAddonV4 each ask the agent through
 * PostAndReply, wait for its option reply, and act only when the option is Some. Most remaining
 * classes are function objects that carry captured values, build the printf-formatted log text or
 * call one logger method per level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Core;
using Addon.Interfaces.V4;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Control;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.FSharp.Collections;

namespace Addon.Common
{
    public static partial class UtilitiesV4
    {
        /// <summary>
        /// Parameter inbox of the V4 helpers; it answers None until the host posts a Load.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Value)]
        public static FSharpMailboxProcessor<LoadParameterMsgsV4> ParameterStateV4
        {
            get
            {
                // Both public helpers call PostAndReply on the agent this returns and block until
                // its loop answers.
                return Startup.UtilitiesV4.ParameterStateV4;
            }
        }

        /// <summary>
        /// Delay postpones the receive loop until the returned async is started.
        /// </summary>
        internal static FSharpAsync<TResult> CreateDelayedLoadAsync<TResult>(FSharpMailboxProcessor<LoadParameterMsgsV4> inbox, FSharpOption<LoadParametersV4> parameters)
        {
            // Each call only describes one loop step with the given parameters. The step runs, and
            // waits in Receive, when the returned async is executed. ReceiveHandlerClosure calls
            // this again after every message, which is how the loop carries on with the old or new
            // state.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<TResult>(new ReceiveLoopClosure<TResult>(inbox, parameters));
        }

        /// <summary>
        /// Writes the action to the log and sends it to telemetry, through the adapters loaded in
        /// ParameterStateV4. Before any Load the event is dropped without error.
        /// </summary>
        /// <param name="action">The action to track</param>
        /// <param name="details">Optional details text</param>
        /// <param name="metaData">Optional metadata map</param>
        /// <param name="addon">The add-on whose Id and Version go with the event</param>
        [CompilationArgumentCounts(new int[] { 1, 1, 1, 1 })]
        public static void TelemetryAddonActionV4<T>(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
        {
            // Read from the inside out. PostAndReply hands a fresh reply channel to
            // NewGetAdaptersFactory to build a GetAdapters message, then waits with no timeout
            // given for the agent's option. Map turns Some parameters into the (telemetry, logger)
            // pair. Iterate runs ActionLogClosure on that pair, or does nothing on None.
            OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(
                new ActionLogClosure<T>(action, details, metaData, addon),
                OptionModule.Map<LoadParametersV4, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(
                    new ParametersToAdapters(),
                    ParameterStateV4.PostAndReply<FSharpOption<LoadParametersV4>>(new NewGetAdaptersFactory(), null)));
        }

        /// <summary>
        /// Logs the message at the given level through the logger loaded in ParameterStateV4.
        /// Before any Load the message is dropped without error.
        /// </summary>
        /// <param name="addon">The add-on whose Id and Version go with the message</param>
        /// <param name="level">Error, Warn, Info or Debug; Verbose is written as Debug</param>
        /// <param name="msg">Message to log</param>
        [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
        public static void LogAddonV4<T>(T addon, Utilities.LogLevel level, string msg)
        {
            // Same shape as TelemetryAddonActionV4. The agent's reply option is mapped through
            // LoggerAdapterSelector, and LogRequest runs only when the result is Some, so level
            // selection and the Id/Version lookup happen only then.
            OptionModule.Iterate<ILoggerAdapterV1>(
                new LogRequest<T>(addon, level, msg),
                OptionModule.Map<LoadParametersV4, ILoggerAdapterV1>(
                    new LoggerAdapterSelector(),
                    ParameterStateV4.PostAndReply<FSharpOption<LoadParametersV4>>(new GetAdaptersMessageFactory(), null)));
        }

        /// <summary>
        /// Messages of the V4 parameter agent: Load stores parameters, GetAdapters asks for them.
        /// </summary>
        [Serializable]
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        [CompilationMapping(SourceConstructFlags.SumType)]
        public abstract partial class LoadParameterMsgsV4 : IEquatable<LoadParameterMsgsV4>, IStructuralEquatable
        {
            /// <summary>
            /// Internal, so only Load and GetAdapters derive from this type. Callers create
            /// messages through NewLoad and NewGetAdapters.
            /// </summary>
            [DebuggerNonUserCode]
            internal LoadParameterMsgsV4()
            {
            }

            /// <summary>
            /// Builds the case that the receive loop stores as its new state; no reply is sent for
            /// it.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
            public static LoadParameterMsgsV4 NewLoad(LoadParametersV4 item)
            {
                return new Load(item);
            }

            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public bool IsLoad
            {
                [DebuggerNonUserCode]
                get { return this is Load; }
            }

            /// <summary>
            /// The channel comes from PostAndReply. The loop answers on it with its current
            /// parameters, and that answer releases the waiting caller.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
            public static LoadParameterMsgsV4 NewGetAdapters(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>> item)
            {
                return new GetAdapters(item);
            }

            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public bool IsGetAdapters
            {
                [DebuggerNonUserCode]
                get { return this is GetAdapters; }
            }

            /// <summary>
            /// 0 for Load and 1 for GetAdapters; Equals and GetHashCode use the same numbering.
            /// </summary>
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int Tag
            {
                // Any message that is not GetAdapters reports 0, the Load number.
                [DebuggerNonUserCode]
                get { return this is GetAdapters ? 1 : 0; }
            }

            /// <summary>
            /// The DebuggerDisplay attributes call this to show the message; the nq flag drops the
            /// quotes around the returned string.
            /// </summary>
            [SpecialName]
            [DebuggerNonUserCode]
            internal object __DebugDisplay()
            {
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<LoadParameterMsgsV4, string>>(new PrintfFormat<FSharpFunc<LoadParameterMsgsV4, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
            }

            public override string ToString()
            {
                // Formats the whole union value with F# structured %A printing, so the text shows
                // the case and its payload.
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<LoadParameterMsgsV4, string>>(new PrintfFormat<FSharpFunc<LoadParameterMsgsV4, string>, Unit, string, string, LoadParameterMsgsV4>("%+A")).Invoke(this);
            }

            /// <summary>
            /// With n the case number, the result is -1640531527 + payloadHash + ((n &lt;&lt; 6) +
            /// (n &gt;&gt; 2)). For Load, n is 0 and the extra term is 0. For GetAdapters, n is 1
            /// and (1 &lt;&lt; 6) + (1 &gt;&gt; 2) = 64, so equal payload hashes land 64 apart
            /// across the cases. The sums wrap on overflow because C# arithmetic is unchecked by
            /// default.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                if (this != null)
                {
                    int num;
                    Load load = this as Load;
                    if (load != null)
                    {
                        num = 0;
                        // The case tag is mixed with the payload's hash, as for every F# union.
                        return -1640531527 + (load.item.GetHashCode(comp) + ((num << 6) + (num >> 2)));
                    }
                    GetAdapters getAdapters = (GetAdapters)this;
                    num = 1;
                    // The reply channel is hashed through F# generic hashing with the given
                    // comparer.
                    return -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>>>(comp, getAdapters.item) + ((num << 6) + (num >> 2)));
                }
                return 0;
            }

            public sealed override int GetHashCode()
            {
                // Delegates to the comparer overload, passing F#'s generic equality comparer.
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// A null or non-union obj gives false. When the tags are equal, the payloads are
            /// compared with the given comparer: LoadParametersV4 values through their own
            /// comparer-taking Equals, reply channels through F# generic equality.
            /// </summary>
            public bool Equals(object obj, IEqualityComparer comp)
            {
                if (this != null)
                {
                    LoadParameterMsgsV4 other = obj as LoadParameterMsgsV4;
                    if (other != null)
                    {
                        // Different cases are never equal, so the casts below are safe once the
                        // tags match.
                        int tag = this is GetAdapters ? 1 : 0;
                        int otherTag = other is GetAdapters ? 1 : 0;
                        if (tag == otherTag)
                        {
                            Load load = this as Load;
                            if (load != null)
                            {
                                return load.item.Equals(((Load)other).item, comp);
                            }
                            return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>>>(comp, ((GetAdapters)this).item, ((GetAdapters)other).item);
                        }
                        return false;
                    }
                    return false;
                }
                return obj == null;
            }

            /// <summary>
            /// Typed equality with no caller comparer. Load payloads use LoadParametersV4's typed
            /// Equals, and GetAdapters channels use F# ER-mode generic equality. The tags here test
            /// for Load rather than GetAdapters, which gives the same 0/1 split as Tag.
            /// </summary>
            public bool Equals(LoadParameterMsgsV4 obj)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        var tag = this is Load ? 0 : 1;
                        var otherTag = obj is Load ? 0 : 1;
                        if (tag == otherTag)
                        {
                            var thisLoad = this as Load;
                            if (thisLoad != null)
                            {
                                var otherLoad = obj as Load;
                                return (thisLoad.item.Equals(otherLoad.item));
                            }
                            var thisGetAdapters = this as GetAdapters;
                            if (thisGetAdapters != null)
                            {
                                var otherGetAdapters = obj as GetAdapters;
                                return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<
                                    FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>>>(
                                    thisGetAdapters.item, otherGetAdapters.item);
                            }
                        }
                        // Reached when the two messages are of different cases.
                        return false;
                    }
                    return false;
                }
                return (obj == null);
            }

            public sealed override bool Equals(object obj)
            {
                // A non-null obj that is not a LoadParameterMsgsV4 is unequal. A matching one goes
                // to the typed overload, so the comparer overload is not used on this path.
                var other = obj as LoadParameterMsgsV4;
                if (other != null)
                {
                    return Equals(other);
                }
                return false;
            }

            /// <summary>
            /// Case 0 carries the LoadParametersV4 that becomes the loop's state. The field is
            /// readonly, so the payload cannot change after construction; the debugger shows it
            /// through LoadDebugView.
            /// </summary>
            [Serializable]
            [SpecialName]
            [DebuggerTypeProxy(typeof(LoadDebugView))]
            [DebuggerDisplay("{__DebugDisplay(),nq}")]
            public class Load : LoadParameterMsgsV4
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly LoadParametersV4 item;
                [DebuggerNonUserCode]
                internal Load(LoadParametersV4 item)
                    : base()
                {
                    this.item = item;
                }
                [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
                [DebuggerNonUserCode]
                public LoadParametersV4 Item
                {
                    [DebuggerNonUserCode]
                    get { return item; }
                }
            }

            /// <summary>
            /// Case 1 carries only the reply channel; the loop's answer goes back through that
            /// channel, not through the message.
            /// </summary>
            [Serializable]
            [SpecialName]
            [DebuggerTypeProxy(typeof(GetAdaptersDebugView))]
            [DebuggerDisplay("{__DebugDisplay(),nq}")]
            public class GetAdapters : LoadParameterMsgsV4
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>> item;
                [DebuggerNonUserCode]
                internal GetAdapters(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>> item)
                    : base()
                {
                    this.item = item;
                }
                [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
                [DebuggerNonUserCode]
                public FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>> Item
                {
                    [DebuggerNonUserCode]
                    get { return item; }
                }
            }

            /// <summary>
            /// Debugger proxy for Load that shows only the payload, as Item, in place of the raw
            /// field.
            /// </summary>
            [SpecialName]
            internal class LoadDebugView
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal UtilitiesV4.LoadParameterMsgsV4.Load _obj;
                [DebuggerNonUserCode]
                public LoadDebugView(UtilitiesV4.LoadParameterMsgsV4.Load obj)
                    : base()
                {
                    this._obj = obj;
                }

                [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
                [DebuggerNonUserCode]
                public LoadParametersV4 Item
                {
                    [DebuggerNonUserCode]
                    get
                    {
                        return this._obj.item;
                    }
                }
            }

            /// <summary>
            /// Debugger proxy for GetAdapters that shows only the reply channel, as Item.
            /// </summary>
            [SpecialName]
            internal class GetAdaptersDebugView
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal UtilitiesV4.LoadParameterMsgsV4.GetAdapters _obj;
                [DebuggerNonUserCode]
                public GetAdaptersDebugView(UtilitiesV4.LoadParameterMsgsV4.GetAdapters obj)
                    : base()
                {
                    this._obj = obj;
                }

                [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
                [DebuggerNonUserCode]
                public FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>> Item
                {
                    [DebuggerNonUserCode]
                    get
                    {
                        return this._obj.item;
                    }
                }
            }
        }

        /// <summary>
        /// Starts a receive loop with null, the F# None, as its state, so a GetAdapters answered
        /// before any Load gets None back.
        /// </summary>
        [Serializable]
        internal sealed class MailboxStartClosure : FSharpFunc<FSharpMailboxProcessor<LoadParameterMsgsV4>, FSharpAsync<Unit>>
        {
            [DebuggerNonUserCode]
            internal MailboxStartClosure()
                : base() { }
            public override FSharpAsync<Microsoft.FSharp.Core.Unit> Invoke(FSharpMailboxProcessor<LoadParameterMsgsV4> inbox)
            {
                return CreateDelayedLoadAsync<Microsoft.FSharp.Core.Unit>(inbox, null);
            }
        }

        /// <summary>
        /// One step of the agent loop. It handles the message just received and returns the async
        /// for the next step, so its fields hold the state for this step only.
        /// </summary>
        [Serializable]
        internal sealed class ReceiveHandlerClosure<TResult> : FSharpFunc<LoadParameterMsgsV4, FSharpAsync<TResult>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpMailboxProcessor<LoadParameterMsgsV4> inbox;
            public FSharpOption<LoadParametersV4> parameters;
            [DebuggerNonUserCode]
            internal ReceiveHandlerClosure(FSharpMailboxProcessor<LoadParameterMsgsV4> inbox, FSharpOption<LoadParametersV4> parameters)
                : base()
            {
                this.inbox = inbox;
                this.parameters = parameters;
            }
            public override FSharpAsync<TResult> Invoke(LoadParameterMsgsV4 message)
            {
                var getAdapters = message as LoadParameterMsgsV4.GetAdapters;
                if (getAdapters != null)
                {
                    // Reply is sent before the next step is built, so the PostAndReply caller is
                    // released while the loop returns to Receive with unchanged state.
                    var rc = getAdapters.item;
                    rc.Reply(parameters);
                    return CreateDelayedLoadAsync<TResult>(inbox, parameters);
                }
                else
                {
                    // Every message that is not GetAdapters is taken as Load. A new Load replaces
                    // the previous parameters outright: after Load A and then Load B, a
                    // GetAdapters gets Some B. Nothing replies to a Load, but later messages in
                    // the same inbox see the new state because the loop handles messages in order.
                    var load = (LoadParameterMsgsV4.Load)message;

                    var loadParameterSpec = load.item;
                    var newParameters = FSharpOption<LoadParametersV4>.Some(loadParameterSpec);
                    return CreateDelayedLoadAsync<TResult>(inbox, newParameters);
                }
            }
        }

        /// <summary>
        /// Body of the delayed async: it waits for the next message and binds it to a handler that
        /// carries the same inbox and parameters.
        /// </summary>
        [Serializable]
        internal sealed class ReceiveLoopClosure<TResult> : FSharpFunc<Unit, FSharpAsync<TResult>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpMailboxProcessor<LoadParameterMsgsV4> inbox;
            public FSharpOption<LoadParametersV4> parameters;
            [DebuggerNonUserCode]
            internal ReceiveLoopClosure(FSharpMailboxProcessor<LoadParameterMsgsV4> inbox, FSharpOption<LoadParametersV4> parameters)
                : base()
            {
                this.inbox = inbox;
                this.parameters = parameters;
            }
            public override FSharpAsync<TResult> Invoke(Unit unitVar)
            {
                var handler = new ReceiveHandlerClosure<TResult>(inbox, parameters);
                // Receive with a null timeout (None) waits without limit. Bind then runs the
                // handler, and the async the handler returns is the next loop step.
                return Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<LoadParameterMsgsV4, TResult>(
                    inbox.Receive(null), handler);
            }
        }

        [Serializable]
        internal sealed class KeyValueStringPartial : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> InnerFunc;
            [DebuggerNonUserCode]
            internal KeyValueStringPartial(FSharpFunc<string, string> innerFunc)
                : base()
            {
                this.InnerFunc = innerFunc;
            }
            public override string Invoke(string argument)
            {
                return this.InnerFunc.Invoke(argument);
            }
        }

        /// <summary>
        /// First stage: applies the key to the printf function and wraps the one-string remainder
        /// in KeyValueStringPartial.
        /// </summary>
        [Serializable]
        internal sealed class KeyValueStringCurry : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> FirstStage;
            [DebuggerNonUserCode]
            internal KeyValueStringCurry(FSharpFunc<string, FSharpFunc<string, string>> firstStage)
                : base()
            {
                this.FirstStage = firstStage;
            }
            public override FSharpFunc<string, string> Invoke(string argument)
            {
                var partial = this.FirstStage.Invoke(argument);
                return new KeyValueStringPartial(partial);
            }
        }

        [Serializable]
        internal sealed class KeyValueToString : FSharpFunc<KeyValuePair<string, string>, string>
        {
            [DebuggerNonUserCode]
            internal KeyValueToString()
                : base() { }
            public override string Invoke(KeyValuePair<string, string> kvp)
            {
                // The format takes two strings; for key "a" and value "1" the result is "a: 1".
                var format = new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, 
                    Unit, string, string, Tuple<
                        string, 
                        string>>("%s: %s");
                var formatter = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, 
                    FSharpFunc<string, string>>>(format);
                var curried = new KeyValueStringCurry(formatter);
                // The format is applied to the key and the value in a single call. KeyValueStringCurry
                // only adds wrapping around the partial application, so the text comes out the
                // same as calling the formatter directly.
                return FSharpFunc<string, string>.InvokeFast(curried, kvp.Key, kvp.Value);
            }
        }

        [Serializable]
        internal sealed class MetaMapToString : FSharpFunc<FSharpMap<string, string>, string>
        {
            [DebuggerNonUserCode]
            internal MetaMapToString()
                : base() { }
            public override string Invoke(FSharpMap<string, string> meta)
            {
                // Seq.Map formats each entry lazily, and string.Join enumerates them once. F# Map
                // enumerates in key order, so {"b"→"2", "a"→"1"} yields "a: 1;b: 2", and an empty
                // map yields empty text.
                var pairs = SeqModule.Map<KeyValuePair<string, string>, string>(new KeyValueToString(), meta);
                var separator = ";";
                return string.Join(separator, pairs);
            }
        }

        [Serializable]
        internal sealed class StringPartialB : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> InnerFunc;
            [DebuggerNonUserCode]
            internal StringPartialB(FSharpFunc<string, string> innerFunc)
                : base()
            {
                this.InnerFunc = innerFunc;
            }
            public override string Invoke(string argument)
            {
                return this.InnerFunc.Invoke(argument);
            }
        }


        [Serializable]
        internal sealed class StringCurryB : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> FirstStage;
            [DebuggerNonUserCode]
            internal StringCurryB(FSharpFunc<string, FSharpFunc<string, string>> firstStage)
                : base()
            {
                this.FirstStage = firstStage;
            }
            public override FSharpFunc<string, string> Invoke(string argument)
            {
                var partial = this.FirstStage.Invoke(argument);
                return new StringPartialB(partial);
            }
        }


        /// <summary>
        /// Third stage of the "%s: %s - %s" chain: takes the metadata text and returns the finished
        /// line.
        /// </summary>
        [Serializable]
        internal sealed class ActionMetaStringPartial : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> InnerFunc;
            [DebuggerNonUserCode]
            internal ActionMetaStringPartial(FSharpFunc<string, string> innerFunc)
                : base()
            {
                this.InnerFunc = innerFunc;
            }
            public override string Invoke(string argument)
            {
                return this.InnerFunc.Invoke(argument);
            }
        }

        [Serializable]
        internal sealed class ActionMetaStringCurryInner : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> FirstStage;
            [DebuggerNonUserCode]
            internal ActionMetaStringCurryInner(FSharpFunc<string, FSharpFunc<string, string>> firstStage)
                : base()
            {
                this.FirstStage = firstStage;
            }
            /// <summary>
            /// This is the second stage of the three-argument chain that ActionMetaStringCurry starts.
            /// </summary>
            public override FSharpFunc<string, string> Invoke(string argument)
            {
                var partial = this.FirstStage.Invoke(argument);
                return new ActionMetaStringPartial(partial);
            }
        }

        /// <summary>
        /// Entry of the three-string chain used when metadata is present. InvokeFast feeds it the
        /// action text, the details text and the metadata text, in that order.
        /// </summary>
        [Serializable]
        internal sealed class ActionMetaStringCurry : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> FirstStage;
            [DebuggerNonUserCode]
            internal ActionMetaStringCurry(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> firstStage)
                : base()
            {
                this.FirstStage = firstStage;
            }
            /// <summary>
            /// After the first string, the result still takes two more strings, which ActionMetaStringCurryInner
            /// then supplies one at a time.
            /// </summary>
            public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string argument)
            {
                var partial = this.FirstStage.Invoke(argument);
                return new ActionMetaStringCurryInner(partial);
            }
        }



        /// <summary>
        /// Final stage of the "%s: %s" chain used without metadata: takes the details text and
        /// returns the line.
        /// </summary>
        [Serializable]
        internal sealed class ActionStringPartial : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> InnerFunc;
            [DebuggerNonUserCode]
            internal ActionStringPartial(FSharpFunc<string, string> innerFunc)
                : base()
            {
                this.InnerFunc = innerFunc;
            }
            public override string Invoke(string argument)
            {
                return this.InnerFunc.Invoke(argument);
            }
        }


        /// <summary>
        /// Applies the action text to the two-string printf function and wraps the remainder in
        /// ActionStringPartial.
        /// </summary>
        [Serializable]
        internal sealed class ActionStringCurry : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> FirstStage;
            [DebuggerNonUserCode]
            internal ActionStringCurry(FSharpFunc<string, FSharpFunc<string, string>> firstStage)
                : base()
            {
                this.FirstStage = firstStage;
            }
            public override FSharpFunc<string, string> Invoke(string argument)
            {
                var partial = this.FirstStage.Invoke(argument);
                return new ActionStringPartial(partial);
            }
        }

        /// <summary>
        /// Carries the arguments of TelemetryAddonActionV4 until the adapter pair is known. Invoke
        /// writes one Info line and then sends one telemetry event.
        /// </summary>
        [Serializable]
        internal sealed class ActionLogClosure<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
        {
            public Utilities.AddonActionStrings action;
            public FSharpOption<string> details;
            public FSharpOption<FSharpMap<string, string>> metaData;
            public T addon;
            [DebuggerNonUserCode]
            internal ActionLogClosure(Utilities.AddonActionStrings action,
                FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData,
                T addon)
                : base()
            {
                this.action = action;
                this.details = details;
                this.metaData = metaData;
                this.addon = addon;
            }
            public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> adapters)
            {
                var telemetry = adapters.Item1;
                var logger = adapters.Item2;
                // Id and Version are resolved at run time through dynamic, so T can be any type
                // with those members. A type without them, or a Version that cannot be converted
                // to int, throws from the runtime binder here, before anything is logged.
                dynamic source = addon;
                string id = (string)source.Id;
                int version = (int)source.Version;
                // Map leaves metaText None when no metadata was given. Some of an empty map still
                // gives Some of empty text, so the log line then ends in " - ".
                var metaText = OptionModule.Map<FSharpMap<string, string>, string>(new MetaMapToString(), metaData);
                // No details are written as empty text.
                var detailsText = details != null ? details.Value : "";
                // With metadata the log reads "<action>: <details> - k1: v1;k2: v2", without it
                // "<action>: <details>".
                if (metaText != null)
                {
                    var format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>(
                        new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>, Unit, string, string, Tuple<string, string, string>>("%s: %s - %s"));
                    // Example: action text A, details "x" and metadata {a→1} give "A: x - a: 1".
                    logger.Info(id, version, FSharpFunc<string, string>.InvokeFast<string, string>(new ActionMetaStringCurry(format), action.ToString(), detailsText, metaText.Value));
                }
                else
                {
                    var format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(
                        new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    // Example: action text A with no details gives "A: ", keeping the trailing
                    // space from the format.
                    logger.Info(id, version, FSharpFunc<string, string>.InvokeFast<string>(new ActionStringCurry(format), action.ToString(), detailsText));
                }
                // Telemetry runs after the log call, so an exception from logger.Info skips it. It
                // receives the raw details and metadata options, not the formatted text.
                telemetry.TrackAddonAction(id, version, action.ToString(), details, metaData);
                return null;
            }
        }

        /// <summary>
        /// Picks out the two adapters the action path needs, telemetry first and logger second,
        /// which is the order ActionLogClosure reads them in.
        /// </summary>
        [Serializable]
        internal sealed class ParametersToAdapters : FSharpFunc<LoadParametersV4, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
        {
            [DebuggerNonUserCode]
            internal ParametersToAdapters()
                : base() { }
            public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV4 p)
            {
                return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
            }
        }

        /// <summary>
        /// PostAndReply calls this with the fresh reply channel it creates for each request.
        /// </summary>
        [Serializable]
        internal sealed class NewGetAdaptersFactory : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>>, LoadParameterMsgsV4>
        {
            [DebuggerNonUserCode]
            internal NewGetAdaptersFactory()
                : base() { }
            public override LoadParameterMsgsV4 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>> rc)
            {
                return LoadParameterMsgsV4.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Three-argument closure bound to one logger. Deriving from OptimizedClosures lets Invoke
        /// take the id, version and message in one call instead of through currying.
        /// </summary>
        [Serializable]
        internal sealed class LoggerErrorClosure : OptimizedClosures.FSharpFunc<string, int, string, Microsoft.FSharp.Core.Unit>
        {
            public ILoggerAdapterV1 logger;
            [DebuggerNonUserCode]
            internal LoggerErrorClosure(ILoggerAdapterV1 logger)
                : base()
            {
                this.logger = logger;
            }
            /// <summary>
            /// The id, version and message are forwarded unchanged to the logger's Error method.
            /// Returning null is how F# represents unit.
            /// </summary>
            public override Unit Invoke(string id, int version, string message)
            {
                this.logger.Error(id, version, message);
                return null;
            }
        }

        /// <summary>
        /// Same shape as LoggerErrorClosure, but it forwards to the logger's Warn.
        /// </summary>
        [Serializable]
        internal sealed class LoggerWarnClosure : OptimizedClosures.FSharpFunc<string, int, string, Microsoft.FSharp.Core.Unit>
        {
            public ILoggerAdapterV1 logger;
            [DebuggerNonUserCode]
            internal LoggerWarnClosure(ILoggerAdapterV1 logger)
                : base()
            {
                this.logger = logger;
            }
            public override Unit Invoke(string id, int version, string message)
            {
                this.logger.Warn(id, version, message);
                return null;
            }
        }


        /// <summary>
        /// Same shape as LoggerErrorClosure, but it forwards to the logger's Info.
        /// </summary>
        [Serializable]
        internal sealed class LoggerInfoClosure : OptimizedClosures.FSharpFunc<string, int, string, Microsoft.FSharp.Core.Unit>
        {
            public ILoggerAdapterV1 logger;
            [DebuggerNonUserCode]
            internal LoggerInfoClosure(ILoggerAdapterV1 logger)
                : base()
            {
                this.logger = logger;
            }
            public override Unit Invoke(string id, int version, string message)
            {
                this.logger.Info(id, version, message);
                return null;
            }
        }

        /// <summary>
        /// Same shape as LoggerErrorClosure, but it forwards to the logger's Debug; LogRequest uses
        /// it for both Debug and Verbose.
        /// </summary>
        [Serializable]
        internal sealed class LoggerDebugClosure : OptimizedClosures.FSharpFunc<string, int, string, Microsoft.FSharp.Core.Unit>
        {
            public ILoggerAdapterV1 logger;
            [DebuggerNonUserCode]
            internal LoggerDebugClosure(ILoggerAdapterV1 logger)
                : base()
            {
                this.logger = logger;
            }
            public override Unit Invoke(string id, int version, string message)
            {
                this.logger.Debug(id, version, message);
                return null;
            }
        }

        [Serializable]
        internal sealed partial class LogRequest<T> : FSharpFunc<ILoggerAdapterV1, Microsoft.FSharp.Core.Unit>
        {
            /// <summary>
            /// Read through dynamic for its Id and Version only when Invoke runs, not at
            /// construction.
            /// </summary>
            public T addon;

            /// <summary>
            /// Decides which logger closure Invoke builds.
            /// </summary>
            public Utilities.LogLevel level;

            public string msg;

            [DebuggerNonUserCode]
            internal LogRequest(T addon, Utilities.LogLevel level, string msg)
                : base()
            {
                this.addon = addon;
                this.level = level;
                this.msg = msg;
            }

            /// <summary>
            /// Writes the stored message with the add-on's Id and Version at the method matching
            /// the stored level; Verbose is written as Debug, any other level as Error.
            /// </summary>
            public override Unit Invoke(ILoggerAdapterV1 logger)
            {
                // The checks run in the order Warn, Info, then Debug or Verbose, and Error or any
                // other level falls to the last branch. Example: Verbose is not Warn, Info or
                // Debug, but it matches the tag test and goes to logger.Debug.
                OptimizedClosures.FSharpFunc<string, int, string, Unit> log;
                if (level.IsWarn)
                    log = new LoggerWarnClosure(logger);
                else if (level.IsInfo)
                    log = new LoggerInfoClosure(logger);
                else if (level.IsDebug || level.Tag == Utilities.LogLevel.Tags.Verbose)
                    log = new LoggerDebugClosure(logger);
                else
                    log = new LoggerErrorClosure(logger);
                // The logger method is chosen before Id and Version are read. If the add-on lacks
                // them, the runtime binder throws here and nothing is written.
                dynamic source = addon;
                string id = (string)source.Id;
                int version = (int)source.Version;
                // The three-argument Invoke reaches the chosen logger method directly; its null
                // result is the unit value handed back to Iterate.
                return log.Invoke(id, version, msg);
            }
        }
    }
}
