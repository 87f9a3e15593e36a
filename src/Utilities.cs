using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using FSharp.Data;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    /// <summary>
    /// The shared module every UtilitiesV1..V4 function builds on: the action names, the log
    /// levels, the failure messages carried on the Choice2Of2 side of an either chain, the records
    /// handed in by the add-ons, the either builder and the small helpers around it.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class Utilities
    {
        #region AddonActionStrings

        /// <summary>
        /// The activity type of an add-on action, as reported to telemetry and written in log
        /// lines. ToString gives exactly the case name, so "DownloadStart" is what a log line or a
        /// TrackAddonAction call carries.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.SumType)]
        public sealed class AddonActionStrings : IEquatable<AddonActionStrings>, IStructuralEquatable
        {
            // The case names, indexed by tag. ToString reads them from here.
            private static readonly string[] _names = new string[] {
                "DownloadComplete", "DownloadNotEnabled", "DownloadStart", "FailureAppstate",
                "FailureRetrieveEtag", "FailureServiceTagCsv", "FileDelete", "FileWrite",
                "MaxAttemptsReached", "Parsing", "ProcessComplete", "ProcessStart",
                "SetAppstateValue", "Verification" };

            internal static readonly AddonActionStrings _unique_DownloadComplete = new AddonActionStrings(Tags.DownloadComplete);
            internal static readonly AddonActionStrings _unique_DownloadNotEnabled = new AddonActionStrings(Tags.DownloadNotEnabled);
            internal static readonly AddonActionStrings _unique_DownloadStart = new AddonActionStrings(Tags.DownloadStart);
            internal static readonly AddonActionStrings _unique_FailureAppstate = new AddonActionStrings(Tags.FailureAppstate);
            internal static readonly AddonActionStrings _unique_FailureRetrieveEtag = new AddonActionStrings(Tags.FailureRetrieveEtag);
            internal static readonly AddonActionStrings _unique_FailureServiceTagCsv = new AddonActionStrings(Tags.FailureServiceTagCsv);
            internal static readonly AddonActionStrings _unique_FileDelete = new AddonActionStrings(Tags.FileDelete);
            internal static readonly AddonActionStrings _unique_FileWrite = new AddonActionStrings(Tags.FileWrite);
            internal static readonly AddonActionStrings _unique_MaxAttemptsReached = new AddonActionStrings(Tags.MaxAttemptsReached);
            internal static readonly AddonActionStrings _unique_Parsing = new AddonActionStrings(Tags.Parsing);
            internal static readonly AddonActionStrings _unique_ProcessComplete = new AddonActionStrings(Tags.ProcessComplete);
            internal static readonly AddonActionStrings _unique_ProcessStart = new AddonActionStrings(Tags.ProcessStart);
            internal static readonly AddonActionStrings _unique_SetAppstateValue = new AddonActionStrings(Tags.SetAppstateValue);
            internal static readonly AddonActionStrings _unique_Verification = new AddonActionStrings(Tags.Verification);

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly int _tag;

            [DebuggerNonUserCode]
            internal AddonActionStrings(int tag)
            {
                this._tag = tag;
            }

            /// <summary>Case numbers, in the order the cases are declared.</summary>
            public static class Tags
            {
                public const int DownloadComplete = 0;
                public const int DownloadNotEnabled = 1;
                public const int DownloadStart = 2;
                public const int FailureAppstate = 3;
                public const int FailureRetrieveEtag = 4;
                public const int FailureServiceTagCsv = 5;
                public const int FileDelete = 6;
                public const int FileWrite = 7;
                public const int MaxAttemptsReached = 8;
                public const int Parsing = 9;
                public const int ProcessComplete = 10;
                public const int ProcessStart = 11;
                public const int SetAppstateValue = 12;
                public const int Verification = 13;
            }

            // Every case is a shared single instance. Compare by Tag or Equals rather than by
            // reference, because a deserialized copy is a separate object.
            public static AddonActionStrings DownloadComplete { [CompilationMapping(SourceConstructFlags.UnionCase, 0)] get { return _unique_DownloadComplete; } }
            public static AddonActionStrings DownloadNotEnabled { [CompilationMapping(SourceConstructFlags.UnionCase, 1)] get { return _unique_DownloadNotEnabled; } }
            public static AddonActionStrings DownloadStart { [CompilationMapping(SourceConstructFlags.UnionCase, 2)] get { return _unique_DownloadStart; } }
            public static AddonActionStrings FailureAppstate { [CompilationMapping(SourceConstructFlags.UnionCase, 3)] get { return _unique_FailureAppstate; } }
            public static AddonActionStrings FailureRetrieveEtag { [CompilationMapping(SourceConstructFlags.UnionCase, 4)] get { return _unique_FailureRetrieveEtag; } }
            public static AddonActionStrings FailureServiceTagCsv { [CompilationMapping(SourceConstructFlags.UnionCase, 5)] get { return _unique_FailureServiceTagCsv; } }
            public static AddonActionStrings FileDelete { [CompilationMapping(SourceConstructFlags.UnionCase, 6)] get { return _unique_FileDelete; } }
            public static AddonActionStrings FileWrite { [CompilationMapping(SourceConstructFlags.UnionCase, 7)] get { return _unique_FileWrite; } }
            public static AddonActionStrings MaxAttemptsReached { [CompilationMapping(SourceConstructFlags.UnionCase, 8)] get { return _unique_MaxAttemptsReached; } }
            public static AddonActionStrings Parsing { [CompilationMapping(SourceConstructFlags.UnionCase, 9)] get { return _unique_Parsing; } }
            public static AddonActionStrings ProcessComplete { [CompilationMapping(SourceConstructFlags.UnionCase, 10)] get { return _unique_ProcessComplete; } }
            public static AddonActionStrings ProcessStart { [CompilationMapping(SourceConstructFlags.UnionCase, 11)] get { return _unique_ProcessStart; } }
            public static AddonActionStrings SetAppstateValue { [CompilationMapping(SourceConstructFlags.UnionCase, 12)] get { return _unique_SetAppstateValue; } }
            public static AddonActionStrings Verification { [CompilationMapping(SourceConstructFlags.UnionCase, 13)] get { return _unique_Verification; } }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int Tag
            {
                [DebuggerNonUserCode]
                get { return this._tag; }
            }

            /// <summary>
            /// The case name, for example "DownloadStart". Log lines and telemetry use this text,
            /// so renaming a case changes what they carry.
            /// </summary>
            public override string ToString()
            {
                return _names[this._tag];
            }

            // Equality is by case only; the cases carry no data.
            public bool Equals(AddonActionStrings obj)
            {
                return obj != null && this._tag == obj._tag;
            }

            public sealed override bool Equals(object obj)
            {
                return this.Equals(obj as AddonActionStrings);
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                return this.Equals(obj as AddonActionStrings);
            }

            public sealed override int GetHashCode()
            {
                return this._tag;
            }

            public int GetHashCode(IEqualityComparer comp)
            {
                return this._tag;
            }
        }

        #endregion

        #region LogLevel

        /// <summary>
        /// The level a message is logged at: Error (Tag 0), Warn (1), Info (2), Debug (3) and
        /// Verbose (4). The log dispatchers send Warn, Info and Debug to their own logger methods,
        /// Verbose to Debug and every other level to Error.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.SumType)]
        public sealed class LogLevel : IEquatable<LogLevel>, IStructuralEquatable
        {
            private static readonly string[] _names = new string[] { "Error", "Warn", "Info", "Debug", "Verbose" };

            internal static readonly LogLevel _unique_Error = new LogLevel(Tags.Error);
            internal static readonly LogLevel _unique_Warn = new LogLevel(Tags.Warn);
            internal static readonly LogLevel _unique_Info = new LogLevel(Tags.Info);
            internal static readonly LogLevel _unique_Debug = new LogLevel(Tags.Debug);
            internal static readonly LogLevel _unique_Verbose = new LogLevel(Tags.Verbose);

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly int _tag;

            [DebuggerNonUserCode]
            internal LogLevel(int tag)
            {
                this._tag = tag;
            }

            /// <summary>
            /// Case numbers. They are const so that dispatchers can switch on them.
            /// </summary>
            public static class Tags
            {
                public const int Error = 0;
                public const int Warn = 1;
                public const int Info = 2;
                public const int Debug = 3;
                public const int Verbose = 4;
            }

            public static LogLevel Error { [CompilationMapping(SourceConstructFlags.UnionCase, 0)] get { return _unique_Error; } }
            public static LogLevel Warn { [CompilationMapping(SourceConstructFlags.UnionCase, 1)] get { return _unique_Warn; } }
            public static LogLevel Info { [CompilationMapping(SourceConstructFlags.UnionCase, 2)] get { return _unique_Info; } }
            public static LogLevel Debug { [CompilationMapping(SourceConstructFlags.UnionCase, 3)] get { return _unique_Debug; } }
            public static LogLevel Verbose { [CompilationMapping(SourceConstructFlags.UnionCase, 4)] get { return _unique_Verbose; } }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int Tag
            {
                [DebuggerNonUserCode]
                get { return this._tag; }
            }

            // The case tests read the tag, so a deserialized copy tests the same as the shared
            // instance.
            public bool IsError { get { return this._tag == Tags.Error; } }
            public bool IsWarn { get { return this._tag == Tags.Warn; } }
            public bool IsInfo { get { return this._tag == Tags.Info; } }
            public bool IsDebug { get { return this._tag == Tags.Debug; } }

            /// <summary>The case name, for example "Info".</summary>
            public override string ToString()
            {
                return _names[this._tag];
            }

            public bool Equals(LogLevel obj)
            {
                return obj != null && this._tag == obj._tag;
            }

            public sealed override bool Equals(object obj)
            {
                return this.Equals(obj as LogLevel);
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                return this.Equals(obj as LogLevel);
            }

            public sealed override int GetHashCode()
            {
                return this._tag;
            }

            public int GetHashCode(IEqualityComparer comp)
            {
                return this._tag;
            }
        }

        #endregion

        #region ChoiceMessage

        /// <summary>
        /// Why an either chain stopped. Action (Tag 0) is a reportable action or failure with an
        /// optional detail text and optional metadata, for telemetry rather than for the error
        /// log. Except (Tag 1) is an exception with the tag of the step that caught it.
        /// DoNotTrigger (Tag 2) is a reason with an optional detail for not going on, for example
        /// "max_attempts_reached" or "translation_missing". Each case carries one tuple.
        /// </summary>
        [Serializable]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        [CompilationMapping(SourceConstructFlags.SumType)]
        public abstract class ChoiceMessage : IEquatable<ChoiceMessage>, IStructuralEquatable
        {
            [DebuggerNonUserCode]
            internal ChoiceMessage()
            {
            }

            public static class Tags
            {
                public const int Action = 0;
                public const int Except = 1;
                public const int DoNotTrigger = 2;
            }

            [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
            public static ChoiceMessage NewAction(Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>> item)
            {
                return new ChoiceMessage.Action(item);
            }

            [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
            public static ChoiceMessage NewExcept(Tuple<Exception, string> item)
            {
                return new ChoiceMessage.Except(item);
            }

            [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
            public static ChoiceMessage NewDoNotTrigger(Tuple<string, FSharpOption<string>> item)
            {
                return new ChoiceMessage.DoNotTrigger(item);
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public bool IsAction { get { return this is ChoiceMessage.Action; } }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public bool IsExcept { get { return this is ChoiceMessage.Except; } }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public bool IsDoNotTrigger { get { return this is ChoiceMessage.DoNotTrigger; } }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int Tag
            {
                [DebuggerNonUserCode]
                get { return this is ChoiceMessage.DoNotTrigger ? 2 : (this is ChoiceMessage.Except ? 1 : 0); }
            }

            /// <summary>Action: the action, an optional detail and optional metadata.</summary>
            [Serializable]
            public sealed class Action : ChoiceMessage
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>> item;

                internal Action(Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>> item)
                {
                    this.item = item;
                }

                [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
                public Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>> Item { get { return this.item; } }
            }

            /// <summary>Except: the exception and the tag of the step that caught it.</summary>
            [Serializable]
            public sealed class Except : ChoiceMessage
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly Tuple<Exception, string> item;

                internal Except(Tuple<Exception, string> item)
                {
                    this.item = item;
                }

                [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
                public Tuple<Exception, string> Item { get { return this.item; } }
            }

            /// <summary>DoNotTrigger: the reason and an optional detail.</summary>
            [Serializable]
            public sealed class DoNotTrigger : ChoiceMessage
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly Tuple<string, FSharpOption<string>> item;

                internal DoNotTrigger(Tuple<string, FSharpOption<string>> item)
                {
                    this.item = item;
                }

                [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
                public Tuple<string, FSharpOption<string>> Item { get { return this.item; } }
            }

            [SpecialName]
            [DebuggerNonUserCode]
            internal object __DebugDisplay()
            {
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ChoiceMessage, string>>(new PrintfFormat<FSharpFunc<ChoiceMessage, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
            }

            /// <summary>
            /// The F# form of the value, for example
            /// <c>Action (DownloadNotEnabled, None, None)</c>.
            /// </summary>
            public override string ToString()
            {
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ChoiceMessage, string>>(new PrintfFormat<FSharpFunc<ChoiceMessage, string>, Unit, string, string, ChoiceMessage>("%+A")).Invoke(this);
            }

            public int GetHashCode(IEqualityComparer comp)
            {
                // The case number seeds the mix, so two cases with items of equal hash still
                // hash apart. The items are tuples and hash structurally.
                int num = this.Tag;
                int itemHash;
                if (this is ChoiceMessage.Action)
                {
                    itemHash = LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, ((ChoiceMessage.Action)this).item);
                }
                else if (this is ChoiceMessage.Except)
                {
                    itemHash = LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, ((ChoiceMessage.Except)this).item);
                }
                else
                {
                    itemHash = LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, ((ChoiceMessage.DoNotTrigger)this).item);
                }
                return -1640531527 + (itemHash + ((num << 6) + (num >> 2)));
            }

            public sealed override int GetHashCode()
            {
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                ChoiceMessage other = obj as ChoiceMessage;
                // Different cases are never equal, so the casts below are safe once the tags
                // match. The exception inside Except compares by reference.
                if (other == null || this.Tag != other.Tag)
                {
                    return false;
                }
                if (this is ChoiceMessage.Action)
                {
                    return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, ((ChoiceMessage.Action)this).item, ((ChoiceMessage.Action)other).item);
                }
                if (this is ChoiceMessage.Except)
                {
                    return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, ((ChoiceMessage.Except)this).item, ((ChoiceMessage.Except)other).item);
                }
                return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, ((ChoiceMessage.DoNotTrigger)this).item, ((ChoiceMessage.DoNotTrigger)other).item);
            }

            public bool Equals(ChoiceMessage obj)
            {
                return this.Equals(obj, LanguagePrimitives.GenericEqualityComparer);
            }

            public sealed override bool Equals(object obj)
            {
                return this.Equals(obj as ChoiceMessage);
            }
        }

        #endregion

        #region ChoiceOverload

        /// <summary>
        /// A way to leave an either chain early. Both cases travel on the Choice2Of2 side:
        /// EarlySuccess (Tag 0) ends the chain with the work already done, EarlyFailure (Tag 1)
        /// ends it with the ChoiceMessage that explains why.
        /// </summary>
        [Serializable]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        [CompilationMapping(SourceConstructFlags.SumType)]
        public abstract class ChoiceOverload<T> : IEquatable<ChoiceOverload<T>>, IStructuralEquatable
        {
            [DebuggerNonUserCode]
            internal ChoiceOverload()
            {
            }

            public static class Tags
            {
                public const int EarlySuccess = 0;
                public const int EarlyFailure = 1;
            }

            [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
            public static ChoiceOverload<T> NewEarlySuccess(T item)
            {
                return new ChoiceOverload<T>.EarlySuccess(item);
            }

            [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
            public static ChoiceOverload<T> NewEarlyFailure(ChoiceMessage item)
            {
                return new ChoiceOverload<T>.EarlyFailure(item);
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public bool IsEarlySuccess { get { return this is ChoiceOverload<T>.EarlySuccess; } }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public bool IsEarlyFailure { get { return this is ChoiceOverload<T>.EarlyFailure; } }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int Tag
            {
                [DebuggerNonUserCode]
                get { return this is ChoiceOverload<T>.EarlyFailure ? 1 : 0; }
            }

            [Serializable]
            public sealed class EarlySuccess : ChoiceOverload<T>
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly T item;

                internal EarlySuccess(T item)
                {
                    this.item = item;
                }

                [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
                public T Item { get { return this.item; } }
            }

            [Serializable]
            public sealed class EarlyFailure : ChoiceOverload<T>
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly ChoiceMessage item;

                internal EarlyFailure(ChoiceMessage item)
                {
                    this.item = item;
                }

                [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
                public ChoiceMessage Item { get { return this.item; } }
            }

            [SpecialName]
            [DebuggerNonUserCode]
            internal object __DebugDisplay()
            {
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ChoiceOverload<T>, string>>(new PrintfFormat<FSharpFunc<ChoiceOverload<T>, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
            }

            public override string ToString()
            {
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ChoiceOverload<T>, string>>(new PrintfFormat<FSharpFunc<ChoiceOverload<T>, string>, Unit, string, string, ChoiceOverload<T>>("%+A")).Invoke(this);
            }

            public int GetHashCode(IEqualityComparer comp)
            {
                int num = this.Tag;
                int itemHash = this is ChoiceOverload<T>.EarlyFailure
                    ? LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, ((ChoiceOverload<T>.EarlyFailure)this).item)
                    : LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, ((ChoiceOverload<T>.EarlySuccess)this).item);
                return -1640531527 + (itemHash + ((num << 6) + (num >> 2)));
            }

            public sealed override int GetHashCode()
            {
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                ChoiceOverload<T> other = obj as ChoiceOverload<T>;
                if (other == null || this.Tag != other.Tag)
                {
                    return false;
                }
                if (this is ChoiceOverload<T>.EarlyFailure)
                {
                    return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, ((ChoiceOverload<T>.EarlyFailure)this).item, ((ChoiceOverload<T>.EarlyFailure)other).item);
                }
                return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, ((ChoiceOverload<T>.EarlySuccess)this).item, ((ChoiceOverload<T>.EarlySuccess)other).item);
            }

            public bool Equals(ChoiceOverload<T> obj)
            {
                return this.Equals(obj, LanguagePrimitives.GenericEqualityComparer);
            }

            public sealed override bool Equals(object obj)
            {
                return this.Equals(obj as ChoiceOverload<T>);
            }
        }

        #endregion

        #region Records

        /// <summary>
        /// Manual proxy settings read from the app state. Any of the four may be None.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.RecordType)]
        public sealed class ProxySettings : IEquatable<ProxySettings>, IStructuralEquatable
        {
            internal readonly FSharpOption<string> _url;
            internal readonly FSharpOption<int> _port;
            internal readonly FSharpOption<string> _username;
            internal readonly FSharpOption<string> _password;

            public ProxySettings(FSharpOption<string> url, FSharpOption<int> port, FSharpOption<string> username, FSharpOption<string> password)
            {
                this._url = url;
                this._port = port;
                this._username = username;
                this._password = password;
            }

            [CompilationMapping(SourceConstructFlags.Field, 0)]
            public FSharpOption<string> url { get { return this._url; } }

            [CompilationMapping(SourceConstructFlags.Field, 1)]
            public FSharpOption<int> port { get { return this._port; } }

            [CompilationMapping(SourceConstructFlags.Field, 2)]
            public FSharpOption<string> username { get { return this._username; } }

            [CompilationMapping(SourceConstructFlags.Field, 3)]
            public FSharpOption<string> password { get { return this._password; } }

            public override string ToString()
            {
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ProxySettings, string>>(new PrintfFormat<FSharpFunc<ProxySettings, string>, Unit, string, string, ProxySettings>("%+A")).Invoke(this);
            }

            public int GetHashCode(IEqualityComparer comp)
            {
                // Fields are mixed last to first, as F# does for records.
                int num = 0;
                num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, this._password) + ((num << 6) + (num >> 2)));
                num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, this._username) + ((num << 6) + (num >> 2)));
                num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, this._port) + ((num << 6) + (num >> 2)));
                return -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, this._url) + ((num << 6) + (num >> 2)));
            }

            public override int GetHashCode()
            {
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                ProxySettings other = obj as ProxySettings;
                return other != null
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, this._url, other._url)
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, this._port, other._port)
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, this._username, other._username)
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, this._password, other._password);
            }

            public bool Equals(ProxySettings obj)
            {
                return this.Equals(obj, LanguagePrimitives.GenericEqualityComparer);
            }

            public override bool Equals(object obj)
            {
                return this.Equals(obj as ProxySettings);
            }
        }

        /// <summary>
        /// What a resumable download needs, as the add-on hands it in: the address to download,
        /// the working folder of the download (bna; it is deleted with everything in it when the
        /// download is cleaned up), the path of the file being written, the app-state keys under
        /// which the cached ETag and the expected size are kept, and whether progress goes to
        /// telemetry instead of the log.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.RecordType)]
        public sealed class ResumeDownloaderResources : IEquatable<ResumeDownloaderResources>, IStructuralEquatable
        {
            internal readonly Uri _ResumeUriToDownload;
            internal readonly string _bna;
            internal readonly string _OutputFilePath;
            internal readonly string _EtagEntryKey;
            internal readonly string _ContentLengthEntryKey;
            internal readonly bool _useTelemetry;

            public ResumeDownloaderResources(Uri ResumeUriToDownload, string bna, string OutputFilePath, string EtagEntryKey, string ContentLengthEntryKey, bool useTelemetry)
            {
                this._ResumeUriToDownload = ResumeUriToDownload;
                this._bna = bna;
                this._OutputFilePath = OutputFilePath;
                this._EtagEntryKey = EtagEntryKey;
                this._ContentLengthEntryKey = ContentLengthEntryKey;
                this._useTelemetry = useTelemetry;
            }

            /// <summary>The address to download.</summary>
            [CompilationMapping(SourceConstructFlags.Field, 0)]
            public Uri ResumeUriToDownload { get { return this._ResumeUriToDownload; } }

            /// <summary>The base (working) folder of the download.</summary>
            [CompilationMapping(SourceConstructFlags.Field, 1)]
            public string bna { get { return this._bna; } }

            /// <summary>The path of the file the download writes.</summary>
            [CompilationMapping(SourceConstructFlags.Field, 2)]
            public string OutputFilePath { get { return this._OutputFilePath; } }

            /// <summary>The app-state key of the cached ETag.</summary>
            [CompilationMapping(SourceConstructFlags.Field, 3)]
            public string EtagEntryKey { get { return this._EtagEntryKey; } }

            /// <summary>The app-state key of the expected size (Content-Length).</summary>
            [CompilationMapping(SourceConstructFlags.Field, 4)]
            public string ContentLengthEntryKey { get { return this._ContentLengthEntryKey; } }

            /// <summary>True sends progress to telemetry instead of the log.</summary>
            [CompilationMapping(SourceConstructFlags.Field, 5)]
            public bool useTelemetry { get { return this._useTelemetry; } }

            public override string ToString()
            {
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ResumeDownloaderResources, string>>(new PrintfFormat<FSharpFunc<ResumeDownloaderResources, string>, Unit, string, string, ResumeDownloaderResources>("%+A")).Invoke(this);
            }

            public int GetHashCode(IEqualityComparer comp)
            {
                int num = 0;
                num = -1640531527 + ((this._useTelemetry ? 1 : 0) + ((num << 6) + (num >> 2)));
                num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, this._ContentLengthEntryKey) + ((num << 6) + (num >> 2)));
                num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, this._EtagEntryKey) + ((num << 6) + (num >> 2)));
                num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, this._OutputFilePath) + ((num << 6) + (num >> 2)));
                num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, this._bna) + ((num << 6) + (num >> 2)));
                return -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, this._ResumeUriToDownload) + ((num << 6) + (num >> 2)));
            }

            public override int GetHashCode()
            {
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                ResumeDownloaderResources other = obj as ResumeDownloaderResources;
                return other != null
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, this._ResumeUriToDownload, other._ResumeUriToDownload)
                    && string.Equals(this._bna, other._bna)
                    && string.Equals(this._OutputFilePath, other._OutputFilePath)
                    && string.Equals(this._EtagEntryKey, other._EtagEntryKey)
                    && string.Equals(this._ContentLengthEntryKey, other._ContentLengthEntryKey)
                    && this._useTelemetry == other._useTelemetry;
            }

            public bool Equals(ResumeDownloaderResources obj)
            {
                return this.Equals(obj, LanguagePrimitives.GenericEqualityComparer);
            }

            public override bool Equals(object obj)
            {
                return this.Equals(obj as ResumeDownloaderResources);
            }
        }

        /// <summary>
        /// The key of one app-state entry, for example "phobos.download".
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.RecordType)]
        public sealed class AppStateKey : IEquatable<AppStateKey>, IStructuralEquatable
        {
            internal readonly string _Key;

            public AppStateKey(string key)
            {
                this._Key = key;
            }

            [CompilationMapping(SourceConstructFlags.Field, 0)]
            public string Key { get { return this._Key; } }

            public override string ToString()
            {
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<AppStateKey, string>>(new PrintfFormat<FSharpFunc<AppStateKey, string>, Unit, string, string, AppStateKey>("%+A")).Invoke(this);
            }

            public int GetHashCode(IEqualityComparer comp)
            {
                int num = 0;
                return -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, this._Key) + ((num << 6) + (num >> 2)));
            }

            public override int GetHashCode()
            {
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                AppStateKey other = obj as AppStateKey;
                return other != null && string.Equals(this._Key, other._Key);
            }

            public bool Equals(AppStateKey obj)
            {
                return this.Equals(obj, LanguagePrimitives.GenericEqualityComparer);
            }

            public override bool Equals(object obj)
            {
                return this.Equals(obj as AppStateKey);
            }
        }

        #endregion

        #region Either helpers

        /// <summary>
        /// The either builder every chain in the library runs on. Bind stops at the first
        /// Choice2Of2 and passes it on unchanged.
        /// </summary>
        public static FSharpx.Choice.EitherBuilder either { get; } = new FSharpx.Choice.EitherBuilder();

        /// <summary>
        /// Runs a delayed either block now, on the calling thread, and returns its choice
        /// unchanged: the first failure choice the body produces becomes the result. Exceptions
        /// from the body are not caught; they reach the caller.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1 })]
        public static FSharpChoice<TSuccess, TError> RunEither<TSuccess, TError>(FSharpx.Choice.EitherBuilder builder, FSharpFunc<Unit, FSharpChoice<TSuccess, TError>> body)
        {
            // Delay only hands the body back; Run is what invokes it.
            return builder.Run(builder.Delay(body));
        }

        /// <summary>
        /// The "use" of an either block: passes the resource to the body and disposes it once the
        /// body has returned, whether its result is a success or a failure choice. A null
        /// resource is allowed. If the body throws, the exception passes through.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
        public static TResult UseResource<TResource, TResult>(FSharpx.Choice.EitherBuilder builder, TResource resource, FSharpFunc<TResource, TResult> body) where TResource : IDisposable
        {
            return builder.Using(resource, body);
        }

        /// <summary>
        /// Some value gives Choice1Of2 value; None gives Choice2Of2 error. Only the outer option
        /// is tested, so Some None gives Choice1Of2 None.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1 })]
        public static FSharpChoice<TValue, TError> OptionToChoice<TError, TValue>(TError error, FSharpOption<TValue> option)
        {
            if (option == null)
            {
                return FSharpChoice<TValue, TError>.NewChoice2Of2(error);
            }
            return FSharpChoice<TValue, TError>.NewChoice1Of2(option.Value);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Starts the computation and waits for it on the calling thread. Throws
        /// TimeoutException when it does not finish within timeoutMilliseconds, and
        /// OperationCanceledException when the token is cancelled first.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
        public static T RunWithTimeout<T>(FSharpAsync<T> computation, int timeoutMilliseconds, CancellationToken cancellationToken)
        {
            return FSharpAsync.RunSynchronously(computation, FSharpOption<int>.Some(timeoutMilliseconds), FSharpOption<CancellationToken>.Some(cancellationToken));
        }

        /// <summary>
        /// "true" or "false" in any letter case, with surrounding white space allowed, gives
        /// Some of the value. Null or anything else gives None, so "no value" stays distinct from
        /// Some false.
        /// </summary>
        public static FSharpOption<bool> StringToBool(string s)
        {
            bool value;
            if (s != null && bool.TryParse(s.Trim(), out value))
            {
                return FSharpOption<bool>.Some(value);
            }
            return null;
        }

        // The ISO 8601 forms ParseISO8601 accepts. K matches "Z", an offset such as "+02:00", or
        // nothing, in which case the time is taken as UTC.
        private static readonly string[] _iso8601Formats = new string[] {
            "yyyy-MM-dd'T'HH:mm:ssK",
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK",
            "yyyy-MM-dd'T'HH:mmK",
            "yyyyMMdd'T'HHmmssK",
            "yyyy-MM-dd" };

        /// <summary>
        /// Parses an ISO 8601 date and time, such as the "yyyy-MM-ddTHH:mm:ssZ" text this library
        /// writes, with the invariant culture. Returns (true, the time as a UTC-kind DateTime),
        /// with any offset applied and a time without offset taken as UTC, or (false,
        /// DateTime.MinValue) for null or text that is not in one of those forms.
        /// </summary>
        public static Tuple<bool, DateTime> ParseISO8601(string s)
        {
            DateTime parsed;
            if (s != null && DateTime.TryParseExact(s.Trim(), _iso8601Formats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
            {
                return new Tuple<bool, DateTime>(true, DateTime.SpecifyKind(parsed, DateTimeKind.Utc));
            }
            return new Tuple<bool, DateTime>(false, default(DateTime));
        }

        /// <summary>
        /// Reads one translated string from the embedded resources of the given assembly.
        /// <para>
        /// Format: the translations for a language are one embedded resource whose manifest name
        /// ends with ".translations.&lt;language&gt;.json" (the ending is compared ignoring
        /// case), for example "AntivirusStatus.translations.de.json" for "de". It holds one flat
        /// JSON object whose names are the string names and whose values are the texts:
        /// <c>{ "Dismiss": "Schließen", "WindowsSecurity": "Windows-Sicherheit" }</c>.
        /// Names are matched exactly (case-sensitive). Because "&lt;language&gt;" looks like a
        /// culture to MSBuild, such a file must be embedded with WithCulture="false" (and a
        /// LogicalName if wanted); otherwise the build moves it into a satellite assembly, where
        /// it is not found.
        /// </para>
        /// <para>
        /// Returns Choice1Of2 with the text. When there is no resource for the language, or the
        /// name is not in it (or is null there), returns
        /// Choice2Of2 DoNotTrigger ("translation_missing", Some "&lt;language&gt;_&lt;name&gt;");
        /// callers take that case to mean "fall back to another language". A resource that cannot
        /// be read, is not a JSON object, or gives a non-string value, and any other exception,
        /// gives Choice2Of2 Except (exception, "GetTranslation"). Nothing is thrown.
        /// </para>
        /// </summary>
        /// <param name="name">The string name, for example "Dismiss".</param>
        /// <param name="language">The language, for example "en".</param>
        /// <param name="assembly">The assembly that embeds the translation resources.</param>
        [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
        public static FSharpChoice<string, ChoiceMessage> GetTranslation(string name, string language, Assembly assembly)
        {
            try
            {
                if (assembly == null)
                {
                    throw new ArgumentNullException("assembly");
                }
                FSharpChoice<string, ChoiceMessage> missing = FSharpChoice<string, ChoiceMessage>.NewChoice2Of2(
                    ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("translation_missing", FSharpOption<string>.Some(language + "_" + name))));
                if (string.IsNullOrEmpty(language) || name == null)
                {
                    return missing;
                }
                string ending = ".translations." + language + ".json";
                string resourceName = null;
                foreach (string candidate in assembly.GetManifestResourceNames())
                {
                    if (candidate.EndsWith(ending, StringComparison.OrdinalIgnoreCase))
                    {
                        resourceName = candidate;
                        break;
                    }
                }
                if (resourceName == null)
                {
                    return missing;
                }
                string text;
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                {
                    text = reader.ReadToEnd();
                }
                JsonValue document = JsonValue.Parse(text);
                if (!document.IsRecord)
                {
                    throw new InvalidDataException("The translation resource " + resourceName + " is not a JSON object.");
                }
                FSharpOption<JsonValue> entry = JsonExtensions.TryGetProperty(document, name);
                if (entry == null || entry.Value.IsNull)
                {
                    return missing;
                }
                JsonValue.String translated = entry.Value as JsonValue.String;
                if (translated == null)
                {
                    throw new InvalidDataException("The translation \"" + name + "\" in " + resourceName + " is not a JSON string.");
                }
                return FSharpChoice<string, ChoiceMessage>.NewChoice1Of2(translated.Item);
            }
            catch (Exception e)
            {
                return FSharpChoice<string, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewExcept(new Tuple<Exception, string>(e, "GetTranslation")));
            }
        }

        /// <summary>
        /// Builds the local destination folder of a download as
        /// &lt;base&gt;/&lt;reaver version&gt;/torritix/&lt;suffix&gt;. The base folder is the
        /// ADDON_COMMON_DATA_DIR environment variable when it is set, otherwise the local
        /// application-data folder (the temp folder where there is none). The folder is not
        /// created here.
        /// Returns Choice1Of2 with the path; Choice2Of2 DoNotTrigger ("reaver_version_missing",
        /// None) when the version is not available; Choice2Of2 Except (exception,
        /// "BuildLocalDestinationPathHelper") for any other failure. Nothing is thrown.
        /// </summary>
        /// <param name="getReaverVersion">Gives the reaver's version, or None.</param>
        /// <param name="suffix">The download folder name under the torritix folder.</param>
        [CompilationArgumentCounts(new int[] { 1, 1 })]
        public static FSharpChoice<string, ChoiceMessage> BuildLocalDestinationPathHelper(FSharpFunc<Unit, FSharpOption<Version>> getReaverVersion, string suffix)
        {
            try
            {
                FSharpOption<Version> version = getReaverVersion.Invoke(null);
                if (version == null || version.Value == null)
                {
                    return FSharpChoice<string, ChoiceMessage>.NewChoice2Of2(
                        ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("reaver_version_missing", null)));
                }
                string baseFolder = Environment.GetEnvironmentVariable("ADDON_COMMON_DATA_DIR");
                if (string.IsNullOrWhiteSpace(baseFolder))
                {
                    baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                }
                if (string.IsNullOrEmpty(baseFolder))
                {
                    baseFolder = Path.GetTempPath();
                }
                // Each reaver version gets its own folder, so files of an older version are
                // never picked up by a newer one.
                return FSharpChoice<string, ChoiceMessage>.NewChoice1Of2(Path.Combine(baseFolder, version.Value.ToString(), "torritix", suffix));
            }
            catch (Exception e)
            {
                return FSharpChoice<string, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewExcept(new Tuple<Exception, string>(e, "BuildLocalDestinationPathHelper")));
            }
        }

        /// <summary>
        /// Reads a downloaded service-tag list: GZip-compressed UTF-8 text whose tags are
        /// separated by commas and/or line breaks. Returns Some with the tags, trimmed and with
        /// empty entries dropped, or None when the bytes are null or cannot be decompressed or
        /// decoded. Nothing is thrown.
        /// </summary>
        public static FSharpOption<string[]> UncompressServiceTags(byte[] compressedCsv)
        {
            try
            {
                if (compressedCsv == null)
                {
                    return null;
                }
                string text;
                using (MemoryStream input = new MemoryStream(compressedCsv))
                using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
                using (StreamReader reader = new StreamReader(gzip, new UTF8Encoding(true, true), false))
                {
                    text = reader.ReadToEnd();
                }
                string[] tags = text.Split(new char[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                return FSharpOption<string[]>.Some(tags);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// True when serviceTag, trimmed, is one of the parsed tags; the comparison ignores
        /// letter case. A null or blank tag, or a null list, gives false.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1 })]
        public static bool CompareParsedCSV(string serviceTag, string[] parsedCsv)
        {
            if (string.IsNullOrWhiteSpace(serviceTag) || parsedCsv == null)
            {
                return false;
            }
            string tag = serviceTag.Trim();
            foreach (string entry in parsedCsv)
            {
                if (entry != null && string.Equals(entry.Trim(), tag, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The app-state entry name of the key.
        /// </summary>
        public static string BuildAppStateKey(AppStateKey key)
        {
            return key.Key;
        }

        #endregion
    }
}
