/*
 * Keeps a set of load parameters inside an F# mailbox agent, and turns add-on actions into log
 * lines and telemetry events. LoadParameterMsgsV3 has two cases: Load replaces the stored
 * parameters, and GetAdapters asks for them through a reply channel. MailboxLoopFunc starts
 * LoadParametersAsync with no parameters. MailboxReceiveFunc waits for a message and passes it to
 * MailboxReplyHandler, which replies or swaps the state before calling LoadParametersAsync again.
 * Chains of closure classes apply printf formats one string at a time, and AddonActionHandler uses
 * them to log an action before tracking it.
 */
using AddOn.Interfaces.V1;
using static Addon.Common.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using Addon.Interfaces.V3;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    public static partial class UtilitiesV3
    {

        public abstract partial class LoadParameterMsgsV3 : IEquatable<LoadParameterMsgsV3>, IStructuralEquatable
        { 
            /// <summary>
            /// Comparer-aware structural equality: two messages are equal only when they are the
            /// same case and their payloads compare equal under comp; a null or non-message
            /// argument gives false.
            /// </summary>
            public bool Equals(object obj, IEqualityComparer comp)
            {
                var other = obj as LoadParameterMsgsV3;
                if (other == null)
                {
                    return false;
                }
                // Case check first: a Load never equals a GetAdapters, and once the cases match,
                // casting other to the same case as this succeeds for the two cases declared
                // below.
                if ((this is GetAdapters) != (other is GetAdapters))
                {
                    return false;
                }
                var load = this as Load;
                if (load != null)
                {
                    // Load payloads are compared with LoadParametersV3's own comparer-aware
                    // Equals, so comp also reaches the nested fields.
                    return load.item.Equals((object)((Load)other).item, comp);
                }
                // Only GetAdapters is left here; its reply channels are compared with F# generic
                // equality under comp.
                return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, ((GetAdapters)this).item, ((GetAdapters)other).item);
            }

            /// <summary>
            /// Same case-then-payload order as the comparer overload, but with default equality:
            /// Load items use their Equals, GetAdapters channels use F# ER generic equality.
            /// </summary>
            public bool Equals(LoadParameterMsgsV3 obj)
            {
                if (obj == null)
                {
                    return false;
                }
                if ((this is GetAdapters) != (obj is GetAdapters))
                {
                    return false;
                }
                var load = this as Load;
                if (load != null)
                {
                    return load.item.Equals(((Load)obj).item);
                }
                return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(((GetAdapters)this).item, ((GetAdapters)obj).item);
            }

            /// <summary>
            /// A null argument, or any object that is not a LoadParameterMsgsV3, returns false
            /// rather than throwing; everything else goes to the typed overload.
            /// </summary>
            public sealed override bool Equals(object obj)
            {
                var other = obj as LoadParameterMsgsV3;
                if (other != null)
                {
                    return Equals(other);
                }
                return false;
            }

            /// <summary>
            /// Carries a new set of parameters; MailboxReplyHandler wraps its item in Some and
            /// makes it the next state.
            /// </summary>
            [Serializable]
            public class Load : LoadParameterMsgsV3 {
                internal readonly LoadParametersV3 item;

                internal Load(LoadParametersV3 item)
                {
                    this.item = item;
                }

                public LoadParametersV3 Item
                {
                    get { return item; }
                }
            }

            /// <summary>
            /// Asks for the current parameters; the answer is an option, so the caller gets None
            /// while the handler's state is None.
            /// </summary>
            [Serializable]
            public class GetAdapters : LoadParameterMsgsV3
            {
                internal readonly FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>> item;

                internal GetAdapters(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>> item)
                {
                    this.item = item;
                }

                public FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>> Item
                {
                    get { return item; }
                }
            }
        }

        /// <summary>
        /// Mailbox body: given the inbox, it starts LoadParametersAsync with null, which is F#'s
        /// None, so the agent begins with no parameters.
        /// </summary>
        [Serializable]
        internal sealed class MailboxLoopFunc : FSharpFunc<FSharpMailboxProcessor<LoadParameterMsgsV3>, FSharpAsync<Unit>>
        {
            internal MailboxLoopFunc()
            {
            }

            public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<LoadParameterMsgsV3> inbox)
            {
                return LoadParametersAsync<Unit>(inbox, null);
            }
        }

        /// <summary>
        /// Handles one received message with the parameters held so far, and returns the async that
        /// continues with the resulting state.
        /// </summary>
        [Serializable]
        internal sealed class MailboxReplyHandler<TResult> : FSharpFunc<LoadParameterMsgsV3, FSharpAsync<TResult>>
        {
            public FSharpMailboxProcessor<LoadParameterMsgsV3> inbox;
            public FSharpOption<LoadParametersV3> parameters;

            internal MailboxReplyHandler(FSharpMailboxProcessor<LoadParameterMsgsV3> inbox, FSharpOption<LoadParametersV3> parameters)
            {
                this.inbox = inbox;
                this.parameters = parameters;
            }

            public override FSharpAsync<TResult> Invoke(LoadParameterMsgsV3 message)
            {
                var getAdapters = message as LoadParameterMsgsV3.GetAdapters;
                if (getAdapters != null)
                {
                    // The reply goes out before the loop continues, so the waiting caller is
                    // released right away, and the state is passed on unchanged.
                    getAdapters.item.Reply(parameters);
                    return LoadParametersAsync<TResult>(inbox, parameters);
                }
                // Any message that is not GetAdapters is cast to Load; its item replaces the old
                // state whatever that was, and nothing is replied.
                var load = (LoadParameterMsgsV3.Load)message;
                return LoadParametersAsync<TResult>(inbox, FSharpOption<LoadParametersV3>.Some(load.item));
            }
        }

        /// <summary>
        /// One receive step: when run, it waits on the inbox with no timeout given and binds the
        /// message to a MailboxReplyHandler that holds the same inbox and parameters.
        /// </summary>
        [Serializable]
        internal sealed class MailboxReceiveFunc<TResult> : FSharpFunc<Unit, FSharpAsync<TResult>>
        {
            public FSharpMailboxProcessor<LoadParameterMsgsV3> inbox;
            public FSharpOption<LoadParametersV3> parameters;

            internal MailboxReceiveFunc(FSharpMailboxProcessor<LoadParameterMsgsV3> inbox, FSharpOption<LoadParametersV3> parameters)
            {
                this.inbox = inbox;
                this.parameters = parameters;
            }

            public override FSharpAsync<TResult> Invoke(Unit unitVar)
            {
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(inbox.Receive(null), new MailboxReplyHandler<TResult>(inbox, parameters));
            }
        }

        /// <summary>
        /// Last link of the key/value printf chain: applies the value and returns the finished
        /// text.
        /// </summary>
        [Serializable]
        internal sealed class KeyValueForwarder : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> Inner;

            internal KeyValueForwarder(FSharpFunc<string, string> inner)
            {
                Inner = inner;
            }

            public override string Invoke(string value)
            {
                return Inner.Invoke(value);
            }
        }

        [Serializable]
        internal sealed class KeyValueCurryStep : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> Inner;

            internal KeyValueCurryStep(FSharpFunc<string, FSharpFunc<string, string>> inner)
            {
                Inner = inner;
            }

            /// <summary>
            /// Wraps the partially applied printf function so that the second string argument goes
            /// through KeyValueForwarder.
            /// </summary>
            public override FSharpFunc<string, string> Invoke(string value)
            {
                return new KeyValueForwarder(Inner.Invoke(value));
            }
        }

        /// <summary>
        /// Formats one metadata entry as "key: value"; the pair ("host", "a1") gives "host: a1".
        /// </summary>
        [Serializable]
        internal sealed class KeyValueFormatter : FSharpFunc<KeyValuePair<string, string>, string>
        {
            internal KeyValueFormatter()
            {
            }

            public override string Invoke(KeyValuePair<string, string> kvp)
            {
                var format = ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                // KeyValueCurryStep is not an optimized two-argument closure, so InvokeFast gives
                // it the key and then gives the value to the function it returns.
                return FSharpFunc<string, string>.InvokeFast(new KeyValueCurryStep(format), kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Turns a metadata map into one string: each entry goes through KeyValueFormatter, and the
        /// parts are joined with ";" and no trailing separator.
        /// </summary>
        [Serializable]
        internal sealed class MetaDataJoiner : FSharpFunc<FSharpMap<string, string>, string>
        {
            internal MetaDataJoiner()
            {
            }

            public override string Invoke(FSharpMap<string, string> meta)
            {
                // An F# map enumerates in key order, so {"b"="2"; "a"="1"} gives "a: 1;b: 2", and
                // an empty map gives an empty string.
                return string.Join(";", SeqModule.Map(new KeyValueFormatter(), (IEnumerable<KeyValuePair<string, string>>)meta));
            }
        }

        /// <summary>
        /// Last link of a two-string printf chain: applies the final string to the wrapped
        /// function.
        /// </summary>
        [Serializable]
        internal sealed class StringForwarder : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> Inner;

            internal StringForwarder(FSharpFunc<string, string> inner)
            {
                Inner = inner;
            }

            public override string Invoke(string value)
            {
                return Inner.Invoke(value);
            }
        }

        /// <summary>
        /// First step of a two-string printf chain: applies the first string and wraps the
        /// remaining function in StringForwarder.
        /// </summary>
        [Serializable]
        internal sealed class StringCurryStep : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> Inner;

            internal StringCurryStep(FSharpFunc<string, FSharpFunc<string, string>> inner)
            {
                Inner = inner;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                return new StringForwarder(Inner.Invoke(value));
            }
        }

        /// <summary>
        /// Applies the metadata text, the third and last argument of "%s: %s - %s", and returns the
        /// finished line.
        /// </summary>
        [Serializable]
        internal sealed class ActionMetaLineForwarder : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> Inner;

            internal ActionMetaLineForwarder(FSharpFunc<string, string> inner)
            {
                Inner = inner;
            }

            public override string Invoke(string value)
            {
                return Inner.Invoke(value);
            }
        }

        /// <summary>
        /// Middle step of the three-string chain: applies the details text and wraps what is left
        /// in ActionMetaLineForwarder.
        /// </summary>
        [Serializable]
        internal sealed class ActionMetaLineDetailsStep : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> Inner;

            internal ActionMetaLineDetailsStep(FSharpFunc<string, FSharpFunc<string, string>> inner)
            {
                Inner = inner;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                return new ActionMetaLineForwarder(Inner.Invoke(value));
            }
        }

        /// <summary>
        /// Entry of the "%s: %s - %s" chain used when metadata is present; its first argument is
        /// the action name.
        /// </summary>
        [Serializable]
        internal sealed class ActionMetaLineCurryStep : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
        {
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> Inner;

            internal ActionMetaLineCurryStep(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> inner)
            {
                Inner = inner;
            }

            public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string value)
            {
                // The three-argument curry chain peels off one string per step, and
                // ActionMetaLineDetailsStep takes the next.
                return new ActionMetaLineDetailsStep(Inner.Invoke(value));
            }
        }

        /// <summary>
        /// Applies the details text, the last argument of the "%s: %s" action line.
        /// </summary>
        [Serializable]
        internal sealed class ActionLineForwarder : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> Inner;

            internal ActionLineForwarder(FSharpFunc<string, string> inner)
            {
                Inner = inner;
            }

            public override string Invoke(string value)
            {
                return Inner.Invoke(value);
            }
        }

        /// <summary>
        /// Entry of the "%s: %s" chain used without metadata: applies the action name and wraps the
        /// rest in ActionLineForwarder.
        /// </summary>
        [Serializable]
        internal sealed class ActionLineCurryStep : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> Inner;

            internal ActionLineCurryStep(FSharpFunc<string, FSharpFunc<string, string>> inner)
            {
                Inner = inner;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                return new ActionLineForwarder(Inner.Invoke(value));
            }
        }

        /// <summary>
        /// Holds the action, details, metadata and add-on until the telemetry and logger adapters
        /// are known, then writes the action to the log and tracks it.
        /// </summary>
        [Serializable]
        internal sealed class AddonActionHandler<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
        {
            /// <summary>
            /// Captured inputs; details and metaData are F# options, and null stands for None.
            /// </summary>
            public AddonActionStrings action;
            public FSharpOption<string> details;
            public FSharpOption<FSharpMap<string, string>> metaData;
            public T addon;

            internal AddonActionHandler(AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                this.action = action;
                this.details = details;
                this.metaData = metaData;
                this.addon = addon;
            }

            public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> adapters)
            {
                ITelemetryAdapterV1 telemetry = adapters.Item1;
                ILoggerAdapterV1 logger = adapters.Item2;
                // The add-on is read through dynamic binding, so T needs Id and Version members
                // that convert to string and int at run time; otherwise the binder throws before
                // anything is logged.
                dynamic source = addon;
                string id = (string)source.Id;
                int version = (int)source.Version;
                // Option.map runs MetaDataJoiner only when metadata is present; a present but
                // empty map still gives Some(""), which produces a line ending in " - ".
                FSharpOption<string> metaText = OptionModule.Map(new MetaDataJoiner(), metaData);
                // No details are written as empty text.
                string detailsText = details != null ? details.Value : "";
                // With metadata the log reads "<action>: <details> - k1: v1;k2: v2", without it
                // "<action>: <details>".
                if (metaText != null)
                {
                    // InvokeFast applies the action name, the details text and the joined metadata
                    // one at a time through ActionMetaLineCurryStep.
                    var format = ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>, Unit, string, string, Tuple<string, string, string>>("%s: %s - %s"));
                    logger.Info(id, version, FSharpFunc<string, string>.InvokeFast(new ActionMetaLineCurryStep(format), action.ToString(), detailsText, metaText.Value));
                }
                else
                {
                    var format = ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    logger.Info(id, version, FSharpFunc<string, string>.InvokeFast(new ActionLineCurryStep(format), action.ToString(), detailsText));
                }
                // Tracking runs after logging and gets the original options, not the formatted
                // text, so missing details reach telemetry as None rather than empty text; if
                // logger.Info throws, nothing is tracked.
                telemetry.TrackAddonAction(id, version, action.ToString(), details, metaData);
                // Null is the F# unit value.
                return null;
            }
        }

        /// <summary>
        /// Takes the telemetry and logger adapters out of a set of load parameters, in the tuple
        /// order that AddonActionHandler expects.
        /// </summary>
        [Serializable]
        internal sealed class LoadParametersToAdapters : FSharpFunc<LoadParametersV3, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
        {
            internal LoadParametersToAdapters()
            {
            }

            public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV3 p)
            {
                return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
            }
        }

        /// <summary>
        /// Builds a GetAdapters message from a reply channel, the function shape an F#
        /// post-and-reply call needs when asking the agent for its current parameters.
        /// </summary>
        [Serializable]
        internal sealed class GetAdaptersFactory : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>>, LoadParameterMsgsV3>
        {
            internal GetAdaptersFactory()
            {
            }

            public override LoadParameterMsgsV3 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>> rc)
            {
                return LoadParameterMsgsV3.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Three-argument optimized closure that passes id, version and message straight to
        /// logger.Error, so callers can supply all three at once without building intermediate
        /// functions.
        /// </summary>
        [Serializable]
        internal sealed class LoggerErrorFunc : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            public ILoggerAdapterV1 logger;

            internal LoggerErrorFunc(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string id, int version, string message)
            {
                logger.Error(id, version, message);
                return null;
            }
        }

        [Serializable]
        internal sealed partial class LoggerWarnFunc : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            /// <summary>
            /// Same shape as LoggerErrorFunc, but it writes at warning level through logger.Warn.
            /// </summary>
            public ILoggerAdapterV1 logger;

            internal LoggerWarnFunc(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string id, int version, string message)
            {
                logger.Warn(id, version, message);
                return null;
            }
        }

    }

}
