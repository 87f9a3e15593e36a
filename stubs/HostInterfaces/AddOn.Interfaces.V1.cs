// Stand-in for the host program's contract assembly AddOn.Interfaces.V1, not the host itself:
// only the members that Addon.Common calls.
using System;
using System.Collections;
using System.Net;
using HostInterfaces;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace AddOn.Interfaces.V1
{
    /// <summary>The host's logger. source is the add-on id, code its version.</summary>
    public interface ILoggerAdapterV1
    {
        void Error(string source, int code, string message);
        void Warn(string source, int code, string message);
        void Info(string source, int code, string message);
        void Debug(string source, int code, string message);
    }

    /// <summary>The host's telemetry sink.</summary>
    public interface ITelemetryAdapterV1
    {
        void TrackAddonAction(string addonId, int addonVersion, string action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData);
        void TrackClick(string elementId, string page, FSharpOption<string> addonId, FSharpOption<int> addonVersion, string actionType, FSharpOption<string> target, FSharpOption<FSharpMap<string, string>> metaData);
    }

    /// <summary>The host's key/value store of application state.</summary>
    public interface IAppStateDataStoreAdapterV1
    {
        /// <summary>The stored value, or None (null) when the key is absent.</summary>
        FSharpOption<string> RequestEntry(string key);

        /// <summary>Inserts or overwrites the entry.</summary>
        void AddEntry(string key, string value);

        /// <summary>Removes the entry; an absent key is not an error.</summary>
        void RemoveEntry(string key);
    }

    /// <summary>The host's downloader.</summary>
    public interface IDownloaderV1
    {
        /// <summary>The body of the resource, or None on any failure.</summary>
        FSharpOption<byte[]> DownloadByteArray(Uri uri);

        /// <summary>Downloads url to destPath; when finished gives Some((cancelled, exception or null)).</summary>
        FSharpAsync<FSharpOption<Tuple<bool, Exception>>> DownloadFile(string url, string destPath, FSharpFunc<DownloadProgressChangedEventArgs, Unit> progress);
    }

    /// <summary>The parameters the host loads into a V1 add-on (F# record shape).</summary>
    [Serializable]
    public sealed class LoadParametersV1 : IEquatable<LoadParametersV1>, IStructuralEquatable
    {
        public LoadParametersV1(ILoggerAdapterV1 loggerAdapter, ITelemetryAdapterV1 telemetryAdapter)
        {
            this.loggerAdapter = loggerAdapter;
            this.telemetryAdapter = telemetryAdapter;
        }

        public ILoggerAdapterV1 loggerAdapter { get; }

        public ITelemetryAdapterV1 telemetryAdapter { get; }

        public bool Equals(LoadParametersV1 other)
        {
            return other != null && object.Equals(loggerAdapter, other.loggerAdapter) && object.Equals(telemetryAdapter, other.telemetryAdapter);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as LoadParametersV1);
        }

        public bool Equals(object obj, IEqualityComparer comp)
        {
            LoadParametersV1 other = obj as LoadParametersV1;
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
