// Stand-in for the host program's contract assemblies IReaverAdapter.V1, V2 and V3, not the host
// itself: only the members that Addon.Common calls. The records compare structurally, and their
// GetHashCode() is stable across process runs (Addon.Common stores a device tree's hash in app
// state to detect changes between runs); the comparer overloads give the same results.
using System;
using System.Collections;
using HostInterfaces;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace IReaverAdapter.V1
{
    /// <summary>A device in the host's device tree (F# record shape).</summary>
    [Serializable]
    public sealed class DeviceV1 : IEquatable<DeviceV1>, IStructuralEquatable
    {
        public DeviceV1(string name, FSharpList<DeviceV1> children, FSharpList<DevicePropertyV1> properties)
        {
            this.name = name;
            this.children = children;
            this.properties = properties;
        }

        public string name { get; }

        public FSharpList<DeviceV1> children { get; }

        public FSharpList<DevicePropertyV1> properties { get; }

        public bool Equals(DeviceV1 other)
        {
            return other != null && string.Equals(name, other.name) && Structural.SameItems(children, other.children) && Structural.SameItems(properties, other.properties);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DeviceV1);
        }

        /// <summary>
        /// This stub ignores comp and falls back to Equals(DeviceV1), unlike a generated F# record
        /// overload, which compares each field through comp.
        /// </summary>
        public bool Equals(object obj, IEqualityComparer comp)
        {
            return Equals(obj as DeviceV1);
        }

        /// <summary>
        /// Strings are hashed with the FNV-1a helper, so the value is the same in every process; a
        /// generated F# record hash goes through string.GetHashCode, which .NET Core randomizes per
        /// process.
        /// </summary>
        public override int GetHashCode()
        {
            return Structural.Combine(Structural.Of(name), Structural.Of(children, c => c.GetHashCode()), Structural.Of(properties, p => p.GetHashCode()));
        }

        /// <summary>
        /// This stub ignores comp and returns GetHashCode(), unlike a generated F# record overload,
        /// which hashes each field through comp.
        /// </summary>
        public int GetHashCode(IEqualityComparer comp)
        {
            return GetHashCode();
        }
    }

    /// <summary>A device property: a key, its text values and nested properties (F# record shape).</summary>
    [Serializable]
    public sealed class DevicePropertyV1 : IEquatable<DevicePropertyV1>, IStructuralEquatable
    {
        public DevicePropertyV1(string key, FSharpList<string> values, FSharpList<DevicePropertyV1> properties)
        {
            this.key = key;
            this.values = values;
            this.properties = properties;
        }

        public string key { get; }

        public FSharpList<string> values { get; }

        public FSharpList<DevicePropertyV1> properties { get; }

        public bool Equals(DevicePropertyV1 other)
        {
            return other != null && string.Equals(key, other.key) && Structural.SameItems(values, other.values) && Structural.SameItems(properties, other.properties);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DevicePropertyV1);
        }

        /// <summary>
        /// As in DeviceV1, both comparer overloads of this stub ignore comp.
        /// </summary>
        public bool Equals(object obj, IEqualityComparer comp)
        {
            return Equals(obj as DevicePropertyV1);
        }

        public override int GetHashCode()
        {
            return Structural.Combine(Structural.Of(key), Structural.Of(values, Structural.Of), Structural.Of(properties, p => p.GetHashCode()));
        }

        public int GetHashCode(IEqualityComparer comp)
        {
            return GetHashCode();
        }
    }

    /// <summary>The host's V1 system adapter.</summary>
    public interface IReaverAdapterV1
    {
        /// <summary>Runs the program and gives its exit code, or None if it could not be run.</summary>
        FSharpOption<int> RunExecutableWithUserImpersonation(string executablePath);

        FSharpOption<Version> GetVersion();
    }
}

namespace IReaverAdapter.V2
{
    /// <summary>The host's V2 system adapter.</summary>
    public interface IReaverAdapterV2
    {
        FSharpOption<Version> GetVersion();
    }
}

namespace IReaverAdapter.V3
{
    /// <summary>A device in the host's device tree (F# record shape).</summary>
    [Serializable]
    public sealed class DeviceV3 : IEquatable<DeviceV3>, IStructuralEquatable
    {
        public DeviceV3(string name, FSharpList<DeviceV3> children, FSharpList<DevicePropertyV3> properties)
        {
            this.name = name;
            this.children = children;
            this.properties = properties;
        }

        public string name { get; }

        public FSharpList<DeviceV3> children { get; }

        public FSharpList<DevicePropertyV3> properties { get; }

        public bool Equals(DeviceV3 other)
        {
            return other != null && string.Equals(name, other.name) && Structural.SameItems(children, other.children) && Structural.SameItems(properties, other.properties);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DeviceV3);
        }

        /// <summary>
        /// As in DeviceV1, this overload and GetHashCode(IEqualityComparer) below ignore comp,
        /// unlike a generated F# record overload.
        /// </summary>
        public bool Equals(object obj, IEqualityComparer comp)
        {
            return Equals(obj as DeviceV3);
        }

        public override int GetHashCode()
        {
            return Structural.Combine(Structural.Of(name), Structural.Of(children, c => c.GetHashCode()), Structural.Of(properties, p => p.GetHashCode()));
        }

        public int GetHashCode(IEqualityComparer comp)
        {
            return GetHashCode();
        }
    }

    /// <summary>A device property: a key, its values and nested properties (F# record shape).</summary>
    [Serializable]
    public sealed class DevicePropertyV3 : IEquatable<DevicePropertyV3>, IStructuralEquatable
    {
        public DevicePropertyV3(string key, FSharpList<DevicePropertyValueV3> values, FSharpList<DevicePropertyV3> properties)
        {
            this.key = key;
            this.values = values;
            this.properties = properties;
        }

        public string key { get; }

        public FSharpList<DevicePropertyValueV3> values { get; }

        public FSharpList<DevicePropertyV3> properties { get; }

        public bool Equals(DevicePropertyV3 other)
        {
            return other != null && string.Equals(key, other.key) && Structural.SameItems(values, other.values) && Structural.SameItems(properties, other.properties);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DevicePropertyV3);
        }

        /// <summary>
        /// Here too both comparer overloads ignore comp.
        /// </summary>
        public bool Equals(object obj, IEqualityComparer comp)
        {
            return Equals(obj as DevicePropertyV3);
        }

        public override int GetHashCode()
        {
            return Structural.Combine(Structural.Of(key), Structural.Of(values, v => v.GetHashCode()), Structural.Of(properties, p => p.GetHashCode()));
        }

        public int GetHashCode(IEqualityComparer comp)
        {
            return GetHashCode();
        }
    }

    /// <summary>One property value: its text, and BoolValue Some only when the value is a boolean (F# record shape).</summary>
    [Serializable]
    public sealed class DevicePropertyValueV3 : IEquatable<DevicePropertyValueV3>, IStructuralEquatable
    {
        public DevicePropertyValueV3(string stringValue, FSharpOption<bool> boolValue)
        {
            StringValue = stringValue;
            BoolValue = boolValue;
        }

        public string StringValue { get; }

        public FSharpOption<bool> BoolValue { get; }

        public bool Equals(DevicePropertyValueV3 other)
        {
            return other != null && string.Equals(StringValue, other.StringValue) && object.Equals(BoolValue, other.BoolValue);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DevicePropertyValueV3);
        }

        /// <summary>
        /// Here too both comparer overloads ignore comp.
        /// </summary>
        public bool Equals(object obj, IEqualityComparer comp)
        {
            return Equals(obj as DevicePropertyValueV3);
        }

        public override int GetHashCode()
        {
            return Structural.Combine(Structural.Of(StringValue), BoolValue == null ? 0 : BoolValue.Value ? 2 : 1);
        }

        public int GetHashCode(IEqualityComparer comp)
        {
            return GetHashCode();
        }
    }

    /// <summary>The host's locale (F# record shape).</summary>
    [Serializable]
    public sealed class LocaleV3 : IEquatable<LocaleV3>, IStructuralEquatable
    {
        public LocaleV3(string language)
        {
            this.language = language;
        }

        public string language { get; }

        public bool Equals(LocaleV3 other)
        {
            return other != null && string.Equals(language, other.language);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as LocaleV3);
        }

        /// <summary>
        /// Here too both comparer overloads ignore comp.
        /// </summary>
        public bool Equals(object obj, IEqualityComparer comp)
        {
            return Equals(obj as LocaleV3);
        }

        public override int GetHashCode()
        {
            return Structural.Combine(Structural.Of(language));
        }

        public int GetHashCode(IEqualityComparer comp)
        {
            return GetHashCode();
        }
    }

    /// <summary>The host's V3 system adapter.</summary>
    public interface IReaverAdapterV3
    {
        /// <summary>The device tree and the id of the inventory it came from.</summary>
        Tuple<FSharpOption<DeviceV3>, FSharpOption<Guid>> GetDeviceTree();

        LocaleV3 GetLocale();

        FSharpOption<Version> GetVersion();
    }
}
