/*
 * Covers three utility groups against a local TestServer: building the destination path, the HEAD
 * request that reads an ETag, and DownloadFileV1. Results are compared through
 * SettingsAndAttemptsTests.Show, which renders a success as "ok: value" and a failure as its union
 * text. Download permission and proxy settings are read from the app state entries
 * phobos.download, phobos.proxytype, phobos.proxyurl and phobos.proxyport. The server records each
 * request as "METHOD /path", so the tests can check which requests were actually sent.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AddOn.Interfaces.V1;
using HostInterfaces.Adapters;
using Microsoft.FSharp.Core;
using Xunit;
using ChoiceMessage = Addon.Common.Utilities.ChoiceMessage;

namespace Addon.Common.Tests
{
    /// <summary>Jobs 7, 8 and 9: destination path, ETag request and file download.</summary>
    public class RequestAndDownloadTests
    {
        /// <summary>
        /// V1 takes both arguments at once. V2 and V3 are curried F# functions, so they are applied
        /// one argument at a time.
        /// </summary>
        private static FSharpChoice<string, ChoiceMessage> ETag(string version, string url, IAppStateDataStoreAdapterV1 state)
        {
            return version == "V1" ? UtilitiesV1.ETagRequestV1(url, state)
                : (version == "V2" ? UtilitiesV2.ETagRequestV2 : UtilitiesV3.ETagRequestV3).Invoke(url).Invoke(state);
        }

        [Fact]
        public void BuildLocalDestinationPath_IsBaseTorritixVersionSuffix_InEveryVersion()
        {
            // The previous value is saved so the finally block can put it back and other tests are
            // not affected.
            string saved = Environment.GetEnvironmentVariable("ADDON_COMMON_DATA_DIR");
            string dir = Fixtures.NewTempDir();
            try {
                Environment.SetEnvironmentVariable("ADDON_COMMON_DATA_DIR", dir);
                // Expected layout: the data directory, then the four-part version, then
                // "torritix", then the suffix passed in.
                string expected = "ok: " + Path.Combine(dir, "1.2.3.4", "torritix", "dl");
                var v1 = new DeviceInventoryV1("none.json", "en", new Version(1, 2, 3, 4));
                Assert.Equal(expected, SettingsAndAttemptsTests.Show(UtilitiesV1.BuildLocalDestinationPathV1(v1, "dl")));
                Assert.Equal(expected, SettingsAndAttemptsTests.Show(UtilitiesV2.BuildLocalDestinationPathV2(v1, "dl")));
                Assert.Equal(expected, SettingsAndAttemptsTests.Show(UtilitiesV3.BuildLocalDestinationPathV3(new DeviceInventoryV3("none.json", "en", new Version(1, 2, 3, 4)), "dl")));
                // A null version gives DoNotTrigger with "reaver_version_missing" instead of a
                // path.
                Assert.Equal("DoNotTrigger (\"reaver_version_missing\", None)",
                    SettingsAndAttemptsTests.Show(UtilitiesV1.BuildLocalDestinationPathV1(new DeviceInventoryV1("none.json", "en", null), "dl")));
            }
            finally {
                Environment.SetEnvironmentVariable("ADDON_COMMON_DATA_DIR", saved);
            }
        }

        [Theory]
        [InlineData("V1")]
        [InlineData("V2")]
        [InlineData("V3")]
        public void ETagRequest_SendsAHeadAndGivesTheETag_OrNothingWhenDownloadsAreDisabled(string version)
        {
            using (TestServer server = new TestServer()) {
                // Serve returns the file's URL. The last argument is the ETag header value, kept
                // with its quotes.
                string url = server.Serve("file.bin", new byte[] { 1, 2, 3 }, "\"abc\"");
                IAppStateDataStoreAdapterV1 state = Fixtures.NewAppState();

                Assert.Equal("ok: \"abc\"", SettingsAndAttemptsTests.Show(ETag(version, url, state)));
                // Setting phobos.download to "false" disables downloads. The next call must return
                // DownloadNotEnabled without contacting the server.
                state.AddEntry("phobos.download", "false");
                Assert.Equal("Action (DownloadNotEnabled, None, None)", SettingsAndAttemptsTests.Show(ETag(version, url, state)));
                // Exactly one HEAD overall: the first call made it, and the disabled call sent
                // nothing.
                Assert.Equal(new[] { "HEAD /file.bin" }, server.Requests.ToArray());
            }
        }

        [Fact]
        public void ETagRequest_FailsWithTheUrlWhenNoETag_AndAsEtagRequestOnAnError()
        {
            using (TestServer server = new TestServer()) {
                // A null ETag means the server replies without an ETag header.
                string url = server.Serve("plain.bin", new byte[] { 1 }, null);
                IAppStateDataStoreAdapterV1 state = Fixtures.NewAppState();

                // The failure carries the requested URL as its details.
                Assert.Equal("Action (FailureRetrieveEtag, Some \"" + url + "\", None)", SettingsAndAttemptsTests.Show(UtilitiesV1.ETagRequestV1(url, state)));
                // A path the server does not serve makes the request fail. The result is an Except
                // whose payload's second item names the step, "EtagRequest".
                var missing = (ChoiceMessage.Except)((FSharpChoice<string, ChoiceMessage>.Choice2Of2)UtilitiesV1.ETagRequestV1(server.BaseUrl + "missing.bin", state)).Item;
                Assert.Equal("EtagRequest", missing.Item.Item2);
            }
        }

        [Fact]
        public void ETagRequest_GoesThroughTheManualProxyOfAppState()
        {
            using (TestServer server = new TestServer()) {
                string url = server.Serve("file.bin", new byte[] { 1 }, "\"abc\"");
                // Binding to port 0 picks a free port. Stopping at once leaves a port with nothing
                // listening on it.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                IAppStateDataStoreAdapterV1 state = Fixtures.NewAppState();
                state.AddEntry("phobos.proxytype", "manual");
                state.AddEntry("phobos.proxyurl", "127.0.0.1");
                state.AddEntry("phobos.proxyport", closedPort.ToString());

                FSharpChoice<string, ChoiceMessage> result = UtilitiesV1.ETagRequestV1(url, state);

                // The request fails with an Except and the real server logs nothing, which shows
                // it was sent to the configured proxy and not to the URL directly.
                Assert.True(((FSharpChoice<string, ChoiceMessage>.Choice2Of2)result).Item.IsExcept);
                Assert.Empty(server.Requests);
            }
        }

        [Fact]
        public void DownloadFileV1_WritesTheFileIntoANewFolder_AndReportsTheStart()
        {
            Captured captured = Fixtures.LoadAll();
            using (TestServer server = new TestServer()) {
                byte[] content = Encoding.UTF8.GetBytes("installer bytes");
                string url = server.Serve("setup.exe", content, "\"e1\"");
                // The "sub" folder does not exist yet, so the download must create it.
                string dir = Path.Combine(Fixtures.NewTempDir(), "sub");
                string dest = Path.Combine(dir, "setup.exe");

                // The final true turns tracking on, so DownloadStart goes to telemetry as well as
                // the log.
                FSharpChoice<string, ChoiceMessage> result = UtilitiesV1.DownloadFileV1(Fixtures.Addon, new HttpDownloader(), Fixtures.NewAppState(), CancellationToken.None, dir, dest, url, true);

                Assert.Equal("ok: " + dest, SettingsAndAttemptsTests.Show(result));
                Assert.Equal(content, File.ReadAllBytes(dest));
                Assert.Equal("TrackAddonAction TestAddon 7 DownloadStart " + url + " -", captured.Telemetry.ToString().Trim());
                Assert.Equal("INFO TestAddon 7 DownloadStart: " + url, captured.Log.ToString().Trim());
            }
        }

        [Fact]
        public void DownloadFileV1_FailsOnAMissingFile_AndSendsNothingWhenDisabled()
        {
            Captured captured = Fixtures.LoadAll();
            using (TestServer server = new TestServer()) {
                string dir = Fixtures.NewTempDir();
                IAppStateDataStoreAdapterV1 state = Fixtures.NewAppState();

                // Tracking is off, and the server does not serve /x, so this request fails.
                FSharpChoice<string, ChoiceMessage> missing = UtilitiesV1.DownloadFileV1(Fixtures.Addon, new HttpDownloader(), state, CancellationToken.None, dir, Path.Combine(dir, "x"), server.BaseUrl + "x", false);
                state.AddEntry("phobos.download", "false");
                FSharpChoice<string, ChoiceMessage> disabled = UtilitiesV1.DownloadFileV1(Fixtures.Addon, new HttpDownloader(), state, CancellationToken.None, dir, Path.Combine(dir, "y"), server.BaseUrl + "y", false);

                // A failed GET maps to DownloadComplete with "failure_downloading" as details.
                Assert.Equal("Action (DownloadComplete, Some \"failure_downloading\", None)", SettingsAndAttemptsTests.Show(missing));
                Assert.Equal("Action (DownloadNotEnabled, None, None)", SettingsAndAttemptsTests.Show(disabled));
                // Only the GET for /x arrived; the disabled call for /y sent nothing.
                Assert.Equal(new[] { "GET /x" }, server.Requests.ToArray());
                // With tracking off, DownloadStart is still logged, and only for the request that
                // was actually made.
                Assert.Equal("INFO TestAddon 7 DownloadStart: " + server.BaseUrl + "x", captured.Log.ToString().Trim());
            }
        }
    }
}
