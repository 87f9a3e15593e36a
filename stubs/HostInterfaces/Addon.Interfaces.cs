// Stand-in for the host program's contract assemblies Addon.Interfaces.V2, V3 and V4, not the
// host itself: only the members that Addon.Common calls.
using System;
using System.Collections;
using AddOn.Interfaces.V1;
using HostInterfaces;
using Microsoft.FSharp.Core;

namespace Addon.Interfaces.V2
{
    /// <summary>The parameters the host loads into a V2 add-on (F# record shape).</summary>
    [Serializable]
    public sealed class LoadParametersV2 : IEquatable<LoadParametersV2>, IStructuralEquatable
    {
        public LoadParametersV2(ILoggerAdapterV1 loggerAdapter, ITelemetryAdapterV1 telemetryAdapter)
        {
            this.loggerAdapter = loggerAdapter;
            this.telemetryAdapter = telemetryAdapter;
        }

        public ILoggerAdapterV1 loggerAdapter { get; }

        public ITelemetryAdapterV1 telemetryAdapter { get; }

        public bool Equals(LoadParametersV2 other)
        {
            return other != null && object.Equals(loggerAdapter, other.loggerAdapter) && object.Equals(telemetryAdapter, other.telemetryAdapter);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as LoadParametersV2);
        }

        public bool Equals(object obj, IEqualityComparer comp)
        {
            LoadParametersV2 other = obj as LoadParametersV2;
            return other != null && comp.Equals(loggerAdapter, other.loggerAdapter) && comp.Equals(telemetryAdapter, other.telemetryAdapter);
        }

        public override int GetHashCode()
        {
            return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }

        public int GetHashCode(IEqualityComparer comp)
        {
            return Structural.Combine(Structural.Of(comp, loggerAdapter), Structural.Of(comp, telemetryAdapter));
        }
    }
}

namespace Addon.Interfaces.V3
{
    /// <summary>The parameters the host loads into a V3 add-on (F# record shape).</summary>
    [Serializable]
    public sealed class LoadParametersV3 : IEquatable<LoadParametersV3>, IStructuralEquatable
    {
        public LoadParametersV3(ILoggerAdapterV1 loggerAdapter, ITelemetryAdapterV1 telemetryAdapter, IReaverAdapter.V3.IReaverAdapterV3 reaverAdapter, IAppStateDataStoreAdapterV1 appStateAdapter)
        {
            this.loggerAdapter = loggerAdapter;
            this.telemetryAdapter = telemetryAdapter;
            this.reaverAdapter = reaverAdapter;
            this.appStateAdapter = appStateAdapter;
        }

        public ILoggerAdapterV1 loggerAdapter { get; }

        public ITelemetryAdapterV1 telemetryAdapter { get; }

        public IReaverAdapter.V3.IReaverAdapterV3 reaverAdapter { get; }

        public IAppStateDataStoreAdapterV1 appStateAdapter { get; }

        public bool Equals(LoadParametersV3 other)
        {
            return other != null && object.Equals(loggerAdapter, other.loggerAdapter) && object.Equals(telemetryAdapter, other.telemetryAdapter)
                && object.Equals(reaverAdapter, other.reaverAdapter) && object.Equals(appStateAdapter, other.appStateAdapter);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as LoadParametersV3);
        }

        public bool Equals(object obj, IEqualityComparer comp)
        {
            LoadParametersV3 other = obj as LoadParametersV3;
            return other != null && comp.Equals(loggerAdapter, other.loggerAdapter) && comp.Equals(telemetryAdapter, other.telemetryAdapter)
                && comp.Equals(reaverAdapter, other.reaverAdapter) && comp.Equals(appStateAdapter, other.appStateAdapter);
        }

        public override int GetHashCode()
        {
            return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }

        public int GetHashCode(IEqualityComparer comp)
        {
            return Structural.Combine(Structural.Of(comp, loggerAdapter), Structural.Of(comp, telemetryAdapter), Structural.Of(comp, reaverAdapter), Structural.Of(comp, appStateAdapter));
        }
    }

    /// <summary>The notification object the host hands to a V3 add-on.</summary>
    public interface IToolboxCustomNotificationV3
    {
        string Id { get; }

        int Version { get; }
    }
}

namespace Addon.Interfaces.V4
{
    /// <summary>The parameters the host loads into a V4 add-on (F# record shape).</summary>
    [Serializable]
    public sealed class LoadParametersV4 : IEquatable<LoadParametersV4>, IStructuralEquatable
    {
        public LoadParametersV4(ILoggerAdapterV1 loggerAdapter, ITelemetryAdapterV1 telemetryAdapter)
        {
            this.loggerAdapter = loggerAdapter;
            this.telemetryAdapter = telemetryAdapter;
        }

        public ILoggerAdapterV1 loggerAdapter { get; }

        public ITelemetryAdapterV1 telemetryAdapter { get; }

        public bool Equals(LoadParametersV4 other)
        {
            return other != null && object.Equals(loggerAdapter, other.loggerAdapter) && object.Equals(telemetryAdapter, other.telemetryAdapter);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as LoadParametersV4);
        }

        public bool Equals(object obj, IEqualityComparer comp)
        {
            LoadParametersV4 other = obj as LoadParametersV4;
            return other != null && comp.Equals(loggerAdapter, other.loggerAdapter) && comp.Equals(telemetryAdapter, other.telemetryAdapter);
        }

        public override int GetHashCode()
        {
            return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }

        public int GetHashCode(IEqualityComparer comp)
        {
            return Structural.Combine(Structural.Of(comp, loggerAdapter), Structural.Of(comp, telemetryAdapter));
        }
    }
}
