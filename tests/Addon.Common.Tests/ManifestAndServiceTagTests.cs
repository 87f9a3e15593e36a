/*
 * Tests manifest download (V1-V4) and the service-tag CSV check (V1-V3) against a local TestServer
 * that serves bytes with an ETag and records each request line. Each version is reached through a
 * delegate of one shape, so one test body covers them all. The "HelperV1" case calls the
 * underlying helper with the test's own track and log functions writing into a fresh Captured; the
 * test's log assertions then pass only if the helper reports through those functions. The CSV
 * check keeps the list's ETag and a targeted flag in app state, and a later call with an unchanged
 * ETag answers from that flag instead of downloading again.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Addon.Common;
using AddOn.Interfaces.V1;
using HostInterfaces.Adapters;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Xunit;
using ChoiceMessage = Addon.Common.Utilities.ChoiceMessage;

namespace Addon.Common.Tests
{
    /// <summary>Jobs 11 and 12: manifest download and the service tag in a hosted CSV.</summary>
    public class ManifestAndServiceTagTests
    {
        /// <summary>
        /// Shape shared by all manifest entry points, so each method group converts to it.
        /// </summary>
        private delegate FSharpChoice<byte[], ChoiceMessage> Manifest(bool track, TestAddon addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string url);

        private delegate FSharpChoice<Unit, ChoiceMessage> TagCheck(TestAddon addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string url, string tag, string etagKey, string targetedKey, bool track);

        /// <summary>The test's own downloader that never gets anything.</summary>
        private sealed class NoneDownloader : IDownloaderV1
        {
            /// <summary>
            /// Returning None makes the download fail with "downloading"; DownloadFile throws, so a
            /// download to a file would fail the test.
            /// </summary>
            public FSharpOption<byte[]> DownloadByteArray(Uri uri) => null;
            public FSharpAsync<FSharpOption<Tuple<bool, Exception>>> DownloadFile(string url, string destPath, FSharpFunc<System.Net.DownloadProgressChangedEventArgs, Unit> progress) => throw new NotSupportedException();
        }

        /// <summary>The telemetry function of a caller of the helpers: tracks on the sink's adapter.</summary>
        private static FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<TestAddon, Unit>>>> TrackOn(Captured sink) =>
            FuncConvert.FromFunc<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, TestAddon, Unit>((a, d, m, x) => { sink.Tracker.TrackAddonAction(x.Id, x.Version, a.ToString(), d, m); return null; });

        /// <summary>The log function of a caller of the helpers: logs on the sink's adapter.</summary>
        private static FSharpFunc<TestAddon, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> LogOn(Captured sink) =>
            FuncConvert.FromFunc<TestAddon, Utilities.LogLevel, string, Unit>((x, l, s) => { UtilitiesV1.LogAddonHelperV1(x, l, s, sink.Logger); return null; });

        /// <summary>An entry point by name; the helpers report on their caller's functions, here on sink.</summary>
        private static Manifest ManifestEntry(string name, Captured sink)
        {
            switch (name) {
                case "V1": return UtilitiesV1.DownloadManifestFileV1;
                case "V2": return UtilitiesV2.DownloadManifestFileV2;
                case "V3": return UtilitiesV3.DownloadManifestFileV3;
                case "V4": return UtilitiesV4.DownloadManifestFileV4;
                default:
                    // The helper is given functions that track and log on sink, not on the
                    // fixtures' loaded adapters.
                    return (track, addon, downloader, appstate, url) => UtilitiesV1.DownloadManifestFileHelperV1(TrackOn(sink), LogOn(sink), track, addon, downloader, appstate, url);
            }
        }

        private static TagCheck TagEntry(string name, Captured sink)
        {
            switch (name) {
                case "V1": return UtilitiesV1.ServiceTagInCSVV1;
                case "V2": return UtilitiesV2.ServiceTagInCSVV2;
                case "V3": return UtilitiesV3.ServiceTagInCSVV3;
                default:
                    // The helper with the library's own stages passed in.
                    return (addon, downloader, appstate, url, tag, etagKey, targetedKey, track) => UtilitiesV1.ServiceTagInCSVHelperV1(addon, downloader, appstate,
                        FuncConvert.FromFunc<string, IAppStateDataStoreAdapterV1, FSharpChoice<string, ChoiceMessage>>(UtilitiesV1.ETagRequestV1),
                        FuncConvert.FromFunc<TestAddon, IDownloaderV1, IAppStateDataStoreAdapterV1, string, FSharpChoice<byte[], ChoiceMessage>>((x, d, s, u) => UtilitiesV1.DownloadManifestFileV1(track, x, d, s, u)),
                        FuncConvert.FromFunc<byte[], FSharpOption<string[]>>(Utilities.UncompressServiceTags),
                        FuncConvert.FromFunc<string, string[], bool>(Utilities.CompareParsedCSV),
                        url, tag, etagKey, targetedKey, LogOn(sink));
            }
        }

        private static ChoiceMessage Failure<T>(FSharpChoice<T, ChoiceMessage> result)
        {
            // The message names the unexpected success.
            Assert.True(result.IsChoice2Of2, "expected a failure, got " + result);
            return ((FSharpChoice<T, ChoiceMessage>.Choice2Of2)result).Item;
        }

        private static byte[] Gzip(string text)
        {
            MemoryStream output = new MemoryStream();
            // The GZip stream must be disposed before ToArray so its trailer is written;
            // MemoryStream.ToArray still works after the stream is closed.
            using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress)) {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                gzip.Write(bytes, 0, bytes.Length);
            }
            return output.ToArray();
        }

        [Theory]
        [InlineData("V1")]
        [InlineData("HelperV1")]
        [InlineData("V2")]
        [InlineData("V3")]
        [InlineData("V4")]
        public void ManifestDownload_GivesTheServedBytesOrTheDocumentedFailure(string entry)
        {
            Captured captured = Fixtures.LoadAll();
            if (entry == "HelperV1") {
                // A fresh sink, so any log line found must have come through LogOn.
                captured = new Captured();
            }
            Manifest download = ManifestEntry(entry, captured);
            using TestServer server = new TestServer();
            byte[] manifest = Encoding.UTF8.GetBytes("{\"version\": \"1.2.3\"}");
            string url = server.Serve("manifest.json", manifest, "\"m1\"");
            IAppStateDataStoreAdapterV1 appstate = Fixtures.NewAppState();

            // Without tracking, the start and completion are logged but no telemetry is sent.
            FSharpChoice<byte[], ChoiceMessage> result = download(false, Fixtures.Addon, new HttpDownloader(), appstate, url);
            Assert.True(result.IsChoice1Of2, "download failed: " + result);
            Assert.Equal(manifest, ((FSharpChoice<byte[], ChoiceMessage>.Choice1Of2)result).Item);
            // Without trackAction the start and the completion are only logged.
            Assert.Contains("INFO TestAddon 7 DownloadStart: " + url + Environment.NewLine + "INFO TestAddon 7 DownloadComplete: " + url, captured.Log.ToString());
            Assert.Equal("", captured.Telemetry.ToString());

            // A malformed URL fails at parsing before any request.
            Assert.Equal("Action (Parsing, Some \"Failed to parse url\", None)", Failure(download(false, Fixtures.Addon, new HttpDownloader(), appstate, "not a url")).ToString());
            // With trackAction the start is tracked; nothing came, so no completion.
            Assert.Equal("Action (FailureServiceTagCsv, Some \"downloading\", None)", Failure(download(true, Fixtures.Addon, new NoneDownloader(), appstate, url)).ToString());
            Assert.Equal("TrackAddonAction TestAddon 7 DownloadStart " + url + " -" + Environment.NewLine, captured.Telemetry.ToString());

            // Setting this app-state entry to "false" turns downloads off before any request is
            // made.
            appstate.AddEntry("phobos.download", "false");
            Assert.Equal("Action (DownloadNotEnabled, None, None)", Failure(download(false, Fixtures.Addon, new HttpDownloader(), appstate, url)).ToString());
            // Exactly one GET of the manifest was served over the whole test, and the disabled
            // call added none.
            Assert.Single(server.Requests, "GET /manifest.json");
        }

        [Theory]
        [InlineData("V1")]
        [InlineData("HelperV1")]
        [InlineData("V2")]
        [InlineData("V3")]
        public void ServiceTagInCsv_ListedTagIsStoredThenAnsweredFromAppState(string entry)
        {
            Captured captured = Fixtures.LoadAll();
            if (entry == "HelperV1") {
                captured = new Captured();
            }
            TagCheck check = TagEntry(entry, captured);
            using TestServer server = new TestServer();
            // The list mixes commas, CRLF and LF, and the listed tag is lower-case; CCC3333 must
            // still be found.
            string url = server.Serve("tags.csv.gz", Gzip("AAA1111,BBB2222\r\nccc3333\n"), "\"e1\"");
            IAppStateDataStoreAdapterV1 appstate = Fixtures.NewAppState();

            // First check: a HEAD request reads the ETag, then a GET fetches the list; the ETag
            // and the targeted flag "true" are stored.
            Assert.True(check(Fixtures.Addon, new HttpDownloader(), appstate, url, "CCC3333", "csv.etag", "csv.targeted", false).IsChoice1Of2);
            Assert.Equal("\"e1\"", appstate.RequestEntry("csv.etag").Value);
            Assert.Equal("true", appstate.RequestEntry("csv.targeted").Value);
            Assert.Equal(new[] { "HEAD /tags.csv.gz", "GET /tags.csv.gz" }, server.Requests.ToArray());
            Assert.Contains("INFO TestAddon 7 CSV URL: " + url, captured.Log.ToString());

            // Same ETag: only the HEAD request, the list is not downloaded again.
            while (server.Requests.TryDequeue(out _)) { }
            Assert.True(check(Fixtures.Addon, new HttpDownloader(), appstate, url, "CCC3333", "csv.etag", "csv.targeted", false).IsChoice1Of2);
            Assert.Equal(new[] { "HEAD /tags.csv.gz" }, server.Requests.ToArray());
        }

        [Theory]
        [InlineData("V1")]
        [InlineData("HelperV1")]
        [InlineData("V2")]
        [InlineData("V3")]
        public void ServiceTagInCsv_UnlistedTagIsNotTargeted(string entry)
        {
            TagCheck check = TagEntry(entry, Fixtures.LoadAll());
            using TestServer server = new TestServer();
            string url = server.Serve("tags.csv.gz", Gzip("AAA1111,BBB2222"), "\"e2\"");
            IAppStateDataStoreAdapterV1 appstate = Fixtures.NewAppState();
            // A flag left by an earlier list that held the tag is cleared.
            appstate.AddEntry("csv.targeted", "true");

            // An unlisted tag fails with not_on_csv, removes the stale flag and still stores the
            // new ETag.
            ChoiceMessage failure = Failure(check(Fixtures.Addon, new HttpDownloader(), appstate, url, "ZZZ9999", "csv.etag", "csv.targeted", false));
            Assert.Equal("Action (FailureServiceTagCsv, Some \"not_on_csv\", None)", failure.ToString());
            Assert.Null(appstate.RequestEntry("csv.targeted"));
            Assert.Equal("\"e2\"", appstate.RequestEntry("csv.etag").Value);

            // A list that is not GZip cannot be read.
            string broken = server.Serve("broken.gz", Encoding.UTF8.GetBytes("ZZZ9999"), "\"e3\"");
            Assert.Equal("Action (FailureServiceTagCsv, Some \"decompressing\", None)", Failure(check(Fixtures.Addon, new HttpDownloader(), appstate, broken, "ZZZ9999", "csv.etag", "csv.targeted", false)).ToString());
        }
    }
}
