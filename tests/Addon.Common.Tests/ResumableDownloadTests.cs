/*
 * Runs every public resumable-download entry point through the same scenarios via an Entry
 * delegate table. Each test gets a new instance, so it starts with an empty app state, a new temp
 * folder and its own TestServer. The downloader keeps the ETag and total length in the app state
 * under test.etag and test.length and writes the file into the bna folder. HalfOnDisk fakes an
 * interrupted download of the 200000-byte source: 100000 bytes on disk and the ETag "v1" saved.
 * FakeServer imitates a file that changes under the client, covering aborted transfers, 416
 * replies and ranged replies with a different ETag. The tests check the result, the requests that
 * reached the server, the bytes on disk and what is left in the app state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Xunit;

namespace Addon.Common.Tests
{
    /// <summary>Job 10: the resumable download, through each of its public entry points.</summary>
    public sealed class ResumableDownloadTests : IDisposable
    {
        /// <summary>
        /// One shape for all nine entry points, so a theory can select one by name.
        /// </summary>
        private delegate FSharpChoice<Unit, Utilities.ChoiceMessage> Entry(IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources resources);

        /// <summary>What the caller-supplied functions of the two helper entry points received.</summary>
        private static readonly StringWriter Supplied = new StringWriter();
        /// <summary>
        /// Records only the action name as "track &lt;action&gt;", which lets the telemetry check
        /// find these lines by prefix.
        /// </summary>
        private static readonly FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<TestAddon, Unit>>>> Track =
            FuncConvert.FromAction<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, TestAddon>((action, details, metaData, addon) => Supplied.WriteLine("track " + action));
        /// <summary>
        /// Records "log &lt;message&gt;"; the level and addon are ignored.
        /// </summary>
        private static readonly FSharpFunc<TestAddon, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> Log =
            FuncConvert.FromAction<TestAddon, Utilities.LogLevel, string>((addon, level, message) => Supplied.WriteLine("log " + message));

        /// <summary>
        /// The helper entry points receive Track and Log, so their output lands in Supplied and not
        /// in the captured writers.
        /// </summary>
        private static readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>
        {
            ["DownloadWithResumeV1"] = (s, r) => UtilitiesV1.DownloadWithResumeV1(Fixtures.Addon, s, r),
            ["DownloadWithResumeHelperV1"] = (s, r) => UtilitiesV1.DownloadWithResumeHelperV1(Fixtures.Addon, s, r, Track, Log),
            ["ConditionalDownloadWithResumeV1"] = (s, r) => UtilitiesV1.ConditionalDownloadWithResumeV1(Fixtures.Addon, s, r),
            ["ConditionalDownloadWithResumeHelperV1"] = (s, r) => UtilitiesV1.ConditionalDownloadWithResumeHelperV1(Fixtures.Addon, new UtilitiesV1.DefaultDownloadResumeHelper(), s, r, Track, Log),
            ["DownloadWithResumeV2"] = (s, r) => UtilitiesV2.DownloadWithResumeV2(Fixtures.Addon, s, r),
            ["ConditionalDownloadWithResumeV2"] = (s, r) => UtilitiesV2.ConditionalDownloadWithResumeV2(Fixtures.Addon, s, r),
            ["DownloadWithResumeV3"] = (s, r) => UtilitiesV3.DownloadWithResumeV3(Fixtures.Addon, s, r),
            ["ConditionalDownloadWithResumeV3"] = (s, r) => UtilitiesV3.ConditionalDownloadWithResumeV3(Fixtures.Addon, s, r),
            ["DownloadWithResumeV4"] = (s, r) => UtilitiesV4.DownloadWithResumeV4(Fixtures.Addon, s, r),
        };

        /// <summary>
        /// Supplies every entry name as a theory case, so an entry added to the table is tested
        /// automatically.
        /// </summary>
        public static IEnumerable<object[]> EntryPoints => Entries.Keys.Select(name => new object[] { name });

        private readonly TestServer server = new TestServer();
        private readonly Captured captured = Fixtures.LoadAll();
        private readonly IAppStateDataStoreAdapterV1 state = Fixtures.NewAppState();
        /// <summary>
        /// 200000 bytes, large enough that an un-ranged GET from FakeServer gets only the first
        /// half.
        /// </summary>
        private readonly byte[] source = new byte[200000];
        /// <summary>
        /// The download folder. Tests check that a failed resume deletes it together with the
        /// partial file.
        /// </summary>
        private readonly string bna = Path.Combine(Fixtures.NewTempDir(), "download");
        private string OutputFile => Path.Combine(bna, "file.bin");

        public ResumableDownloadTests()
        {
            // A fixed seed gives the same source bytes on every run.
            new Random(1).NextBytes(source);
            // Supplied is static and shared by all tests, so it is cleared in every constructor.
            Supplied.GetStringBuilder().Clear();
        }

        private FSharpChoice<Unit, Utilities.ChoiceMessage> Run(string entry, string url, bool useTelemetry = false)
        {
            // Empties the request queue so the assertions see only the requests of this run.
            while (server.Requests.TryDequeue(out _)) { }
            // Passes the URL, folder, output file, the app-state keys for the ETag and the length,
            // and the telemetry flag.
            return Entries[entry](state, new Utilities.ResumeDownloaderResources(new Uri(url), bna, OutputFile, "test.etag", "test.length", useTelemetry));
        }

        /// <summary>
        /// HEAD requests are left out because the checks concern only which GETs, with which Range,
        /// were sent.
        /// </summary>
        private string[] Gets() => server.Requests.Where(r => r.StartsWith("GET")).ToArray();

        private void AssertSuccess(FSharpChoice<Unit, Utilities.ChoiceMessage> result) =>
            Assert.True(result.IsChoice1Of2, "failed: " + result + "\n" + captured.Log);

        private static Utilities.ChoiceMessage.Action Failure(FSharpChoice<Unit, Utilities.ChoiceMessage> result) =>
            Assert.IsType<Utilities.ChoiceMessage.Action>(Assert.IsType<FSharpChoice<Unit, Utilities.ChoiceMessage>.Choice2Of2>(result).Item);

        /// <summary>Half the file on disk with the saved state of a download of the whole source.</summary>
        private void HalfOnDisk(long savedLength)
        {
            // Writes source bytes 0 to 99999 and records ETag "v1" with the given total length,
            // which is what an interrupted download leaves behind.
            Directory.CreateDirectory(bna);
            File.WriteAllBytes(OutputFile, source.Take(source.Length / 2).ToArray());
            state.AddEntry("test.etag", "\"v1\"");
            state.AddEntry("test.length", savedLength.ToString());
        }

        /// <summary>The download failed with action/details, and the partial file went with its folder.</summary>
        private void AssertDropped(FSharpChoice<Unit, Utilities.ChoiceMessage> result, Utilities.AddonActionStrings action, string details)
        {
            Utilities.ChoiceMessage.Action failure = Failure(result);
            Assert.Equal(action, failure.Item.Item1);
            Assert.Equal(details, failure.Item.Item2.Value);
            // The whole folder must be gone, not just the file.
            Assert.False(Directory.Exists(bna));
        }

        [Theory, MemberData(nameof(EntryPoints))]
        public void DownloadsWholeFile(string entry)
        {
            // A first download sends one GET with no Range and saves the ETag and the full length
            // 200000.
            AssertSuccess(Run(entry, server.Serve("file.bin", source, "\"v1\"")));
            Assert.Equal(new[] { "GET /file.bin" }, Gets());
            Assert.Equal(source, File.ReadAllBytes(OutputFile));
            Assert.Equal("\"v1\"", state.RequestEntry("test.etag").Value);
            Assert.Equal(source.Length.ToString(), state.RequestEntry("test.length").Value);
        }

        [Theory, MemberData(nameof(EntryPoints))]
        public void ResumesADownloadCutOffPartWay(string entry)
        {
            long onDisk;
            // The un-ranged GET receives 100000 bytes before the connection is aborted, leaving a
            // partial file.
            using (FakeServer cut = new FakeServer(source, "\"v1\"", (response, range) => response.Abort()))
            {
                Assert.True(Run(entry, cut.Url).IsChoice2Of2);
                onDisk = new FileInfo(OutputFile).Length;
                // Only requires that something, but not all, was written before the cut.
                Assert.InRange(onDisk, 1, source.Length - 1);
            }
            AssertSuccess(Run(entry, server.Serve("file.bin", source, "\"v1\"")));
            // The second run must ask for the rest from exactly the byte count on disk, for
            // example bytes=100000-.
            Assert.Equal(new[] { "GET /file.bin bytes=" + onDisk + "-" }, Gets());
            Assert.Equal(source, File.ReadAllBytes(OutputFile));
        }

        [Theory, MemberData(nameof(EntryPoints))]
        public void AChangedETagStartsAgainFromTheBeginning(string entry)
        {
            HalfOnDisk(source.Length);
            // Different content and a different length (150000) under the ETag "v2".
            byte[] changed = source.Reverse().Take(150000).ToArray();
            AssertSuccess(Run(entry, server.Serve("file.bin", changed, "\"v2\"")));
            // A plain GET with no Range: the saved ETag "v1" no longer matches, so the half file
            // is not resumed.
            Assert.Equal(new[] { "GET /file.bin" }, Gets());
            Assert.Equal(changed, File.ReadAllBytes(OutputFile));
            Assert.Equal("\"v2\"", state.RequestEntry("test.etag").Value);
        }

        [Fact]
        public void AChangedETagReplacesAFileKeptOutsideTheDownloadFolder()
        {
            HalfOnDisk(source.Length);
            // The output path is moved to the parent of the download folder, to check that a file
            // outside bna is also replaced when the ETag changes.
            string outside = Path.Combine(Path.GetDirectoryName(bna), "file.bin");
            File.Move(OutputFile, outside);
            byte[] changed = source.Reverse().Take(150000).ToArray();
            string url = server.Serve("file.bin", changed, "\"v2\"");
            // Only the V2 entry is checked here, with the outside path as the output file.
            AssertSuccess(UtilitiesV2.DownloadWithResumeV2(Fixtures.Addon, state, new Utilities.ResumeDownloaderResources(new Uri(url), bna, outside, "test.etag", "test.length", false)));
            Assert.Equal(changed, File.ReadAllBytes(outside));
        }

        [Theory, MemberData(nameof(EntryPoints))]
        public void ARangeNotSatisfiableClearsTheSavedState(string entry)
        {
            // The file shrank on the server after the HEAD, which still gives the old length.
            using (FakeServer shrunk = new FakeServer(source, "\"v1\"", (response, range) => { response.StatusCode = 416; response.ContentLength64 = 0; }))
            {
                // The saved length is 200000 while the ranged GET gets a 416.
                HalfOnDisk(source.Length);
                FSharpChoice<Unit, Utilities.ChoiceMessage> result = Run(entry, shrunk.Url);
                // The resume starts at 100000, half the source.
                Assert.Contains("GET /file.bin bytes=" + source.Length / 2 + "-", shrunk.Requests);
                // The failure details are "requestedrangenotsatisfiable", and the folder is gone.
                AssertDropped(result, Utilities.AddonActionStrings.DownloadComplete, "requestedrangenotsatisfiable");
                // Both saved keys are removed, so the next attempt starts over from the beginning.
                Assert.Null(state.RequestEntry("test.etag"));
                Assert.Null(state.RequestEntry("test.length"));
            }
        }

        [Theory, MemberData(nameof(EntryPoints))]
        public void ARangedAnswerWithAnotherETagClearsTheSavedState(string entry)
        {
            // The file changed on the server between the HEAD and the ranged GET.
            using (FakeServer changed = new FakeServer(source, "\"v1\"", (response, range) =>
            {
                // A 206 with ETag "v2" and ten zero bytes, while the HEAD reported "v1".
                response.StatusCode = 206;
                response.Headers["ETag"] = "\"v2\"";
                response.ContentLength64 = 10;
                response.OutputStream.Write(new byte[10], 0, 10);
            }))
            {
                HalfOnDisk(source.Length);
                // The mismatch is reported as FailureRetrieveEtag with details "mismatch".
                AssertDropped(Run(entry, changed.Url), Utilities.AddonActionStrings.FailureRetrieveEtag, "mismatch");
                Assert.Null(state.RequestEntry("test.etag"));
                Assert.Null(state.RequestEntry("test.length"));
            }
        }

        [Theory, MemberData(nameof(EntryPoints))]
        public void AResumedFileOfTheWrongSizeIsDeleted(string entry)
        {
            // Saves 200001 as the expected length. Resuming from 100000 ends with 200000 bytes,
            // which does not match.
            HalfOnDisk(source.Length + 1);
            FSharpChoice<Unit, Utilities.ChoiceMessage> result = Run(entry, server.Serve("file.bin", source, "\"v1\""));
            // The resume is still attempted; the size check happens only after the rest has
            // arrived.
            Assert.Equal(new[] { "GET /file.bin bytes=" + source.Length / 2 + "-" }, Gets());
            // The wrong size gives FileWrite with "invalid_size", and the folder is deleted.
            AssertDropped(result, Utilities.AddonActionStrings.FileWrite, "invalid_size");
        }

        [Theory, MemberData(nameof(EntryPoints))]
        public void ACompleteFileIsNotFetchedAgain(string entry)
        {
            string url = server.Serve("file.bin", source, "\"v1\"");
            AssertSuccess(Run(entry, url));
            AssertSuccess(Run(entry, url));
            // The second run sends no GET, because the saved ETag and length match a complete file
            // on disk.
            Assert.Empty(Gets());
            Assert.Equal(source, File.ReadAllBytes(OutputFile));
        }

        [Theory, MemberData(nameof(EntryPoints))]
        public void DisabledDownloadsSendNoRequest(string entry)
        {
            // With downloads disabled, not even the HEAD is sent.
            state.AddEntry("phobos.download", "false");
            FSharpChoice<Unit, Utilities.ChoiceMessage> result = Run(entry, server.Serve("file.bin", source, "\"v1\""));
            Assert.Equal(Utilities.AddonActionStrings.DownloadNotEnabled, Failure(result).Item.Item1);
            Assert.Empty(server.Requests);
        }

        [Theory, MemberData(nameof(EntryPoints))]
        public void RequestsGoThroughTheProxyOfTheAppState(string entry)
        {
            // This TestServer stands in as the proxy. It also serves file.bin, so forwarded
            // requests for that path succeed.
            using (TestServer proxy = new TestServer())
            {
                proxy.Serve("file.bin", source, "\"v1\"");
                state.AddEntry("phobos.proxytype", "manual");
                state.AddEntry("phobos.proxyurl", "127.0.0.1");
                state.AddEntry("phobos.proxyport", new Uri(proxy.BaseUrl).Port.ToString());
                HalfOnDisk(source.Length);
                AssertSuccess(Run(entry, server.Serve("file.bin", source, "\"v1\"")));
                Assert.Empty(server.Requests);
                // Both the HEAD and the ranged GET went to the proxy, in that order, and the
                // target server saw nothing.
                Assert.Equal(new[] { "HEAD /file.bin", "GET /file.bin bytes=" + source.Length / 2 + "-" }, proxy.Requests);
            }
        }

        [Theory, MemberData(nameof(EntryPoints))]
        public void ProgressGoesToTelemetryOnlyWhenAsked(string entry)
        {
            // The helper entry points report through the functions their caller supplied.
            bool helper = entry.Contains("Helper");
            // Helper entries write to Supplied; the others write to the captured log.
            string Logged() => helper ? Supplied.ToString() : captured.Log.ToString();
            // For helpers, only the "track" lines count as telemetry.
            string Tracked() => helper ? string.Join("\n", Supplied.ToString().Split('\n').Where(l => l.StartsWith("track"))) : captured.Telemetry.ToString();
            string url = server.Serve("file.bin", source, "\"v1\"");
            AssertSuccess(Run(entry, url, useTelemetry: false));
            Assert.Contains("DownloadComplete: ok", Logged());
            Assert.Empty(Tracked());
            // Removes the finished file so the second run downloads again and reports
            // DownloadComplete.
            File.Delete(OutputFile);
            AssertSuccess(Run(entry, url, useTelemetry: true));
            Assert.Contains("DownloadComplete", Tracked());
        }

        public void Dispose() => server.Dispose();

        /// <summary>
        /// Serves /file.bin as a file that changes under the client: HEAD gives etag and the
        /// length of content; a GET sends etag, the length of content and half its bytes, and
        /// then answer(response, Range header) finishes the reply (Close follows unless it aborted).
        /// </summary>
        private sealed class FakeServer : IDisposable
        {
            /// <summary>
            /// The listener runs on the free port found in the constructor. Requests records each
            /// call as "METHOD /path" plus the Range value if one was sent.
            /// </summary>
            private readonly HttpListener listener = new HttpListener();
            public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
            public readonly string Url;

            public FakeServer(byte[] content, string etag, Action<HttpListenerResponse, string> answer)
            {
                // Finds a free loopback port the same way as the proxy test: bind to port 0, read
                // the port, then stop.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                string baseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                Url = baseUrl + "file.bin";
                listener.Prefixes.Add(baseUrl);
                listener.Start();
                Task.Run(async () =>
                {
                    while (true)
                    {
                        HttpListenerContext context;
                        // GetContextAsync throws once Dispose closes the listener, and that is
                        // what ends the loop.
                        try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                        string range = context.Request.Headers["Range"];
                        Requests.Enqueue(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + (range == null ? "" : " " + range));
                        HttpListenerResponse response = context.Response;
                        response.AddHeader("ETag", etag);
                        // Always announces the full length, including for a ranged GET, so a reply
                        // cut short looks like an incomplete transfer.
                        response.ContentLength64 = content.Length;
                        try
                        {
                            // An un-ranged GET receives the first half and is flushed. The pause
                            // lets the client read it before answer decides how the reply ends.
                            if (context.Request.HttpMethod == "GET" && range == null)
                            {
                                response.OutputStream.Write(content, 0, content.Length / 2);
                                response.OutputStream.Flush();
                                await Task.Delay(200);
                            }
                            // answer runs for every GET, ranged or not, and can set the status,
                            // abort the reply or add a body.
                            if (context.Request.HttpMethod == "GET") answer(response, range);
                            // Exceptions here are swallowed so a reply that was aborted, or one
                            // the client dropped, does not stop the loop.
                            response.Close();
                        }
                        catch (Exception) { }
                    }
                });
            }

            /// <summary>
            /// Closing the listener makes the pending GetContextAsync throw, which stops the
            /// background loop.
            /// </summary>
            public void Dispose() => listener.Close();
        }
    }
}
