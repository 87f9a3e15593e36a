// Stand-in for the host's adapters, not the host itself: a logger and a telemetry sink that
// write one text line per call, and the notification object the host hands to an add-on.
using System.IO;
using System.Linq;
using AddOn.Interfaces.V1;
using Addon.Interfaces.V3;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace HostInterfaces.Adapters
{
    /// <summary>Writes "LEVEL id version message" lines (LEVEL: ERROR, WARN, INFO, DEBUG).</summary>
    public sealed class TextLogger : ILoggerAdapterV1
    {
        private readonly TextWriter writer;

        public TextLogger(TextWriter writer)
        {
            this.writer = writer;
        }

        public void Error(string source, int code, string message)
        {
            Write("ERROR", source, code, message);
        }

        public void Warn(string source, int code, string message)
        {
            Write("WARN", source, code, message);
        }

        public void Info(string source, int code, string message)
        {
            Write("INFO", source, code, message);
        }

        public void Debug(string source, int code, string message)
        {
            Write("DEBUG", source, code, message);
        }

        private void Write(string level, string source, int code, string message)
        {
            lock (writer) {
                writer.WriteLine(level + " " + source + " " + code + " " + message);
                writer.Flush();
            }
        }
    }

    /// <summary>
    /// Writes "TrackAddonAction id version action details metadata" and
    /// "TrackClick elementId page addonId addonVersion actionType target" lines; None is written
    /// as "-", metadata as k=v;k=v.
    /// </summary>
    public sealed class TextTelemetry : ITelemetryAdapterV1
    {
        private readonly TextWriter writer;

        public TextTelemetry(TextWriter writer)
        {
            this.writer = writer;
        }

        public void TrackAddonAction(string addonId, int addonVersion, string action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData)
        {
            string pairs = metaData == null ? "" : string.Join(";", metaData.Value.Select(kv => kv.Key + "=" + kv.Value));
            Write("TrackAddonAction " + addonId + " " + addonVersion + " " + action + " " + (details?.Value ?? "-") + " " + (pairs.Length == 0 ? "-" : pairs));
        }

        public void TrackClick(string elementId, string page, FSharpOption<string> addonId, FSharpOption<int> addonVersion, string actionType, FSharpOption<string> target, FSharpOption<FSharpMap<string, string>> metaData)
        {
            Write("TrackClick " + elementId + " " + page + " " + (addonId?.Value ?? "-") + " " + (addonVersion == null ? "-" : addonVersion.Value.ToString()) + " " + actionType + " " + (target?.Value ?? "-"));
        }

        private void Write(string line)
        {
            lock (writer) {
                writer.WriteLine(line);
                writer.Flush();
            }
        }
    }

    /// <summary>The notification object: the add-on's id and version.</summary>
    public sealed class Notification : IToolboxCustomNotificationV3
    {
        public Notification(string id, int version)
        {
            Id = id;
            Version = version;
        }

        public string Id { get; }

        public int Version { get; }
    }
}
