/*
 * Drives the AntivirusStatus add-on through checkTriggering, buildHtml and handleAction the way
 * the host would, and checks the outcome, the app-state entries it leaves and the captured log and
 * telemetry. Each test calls Start to get a fresh Host. Start writes a device tree to a new temp
 * folder, loads the fixtures' captured logger and tracker, and wraps them with a DeviceInventoryV3
 * and an app-state store into LoadParametersV3. The add-on keeps its per-notification state under
 * the Key prefix (LastState, DisplayDate, Status), so tests seed or read those entries directly to
 * check how it reacts to earlier runs.
 */
using System;
using System.IO;
using AddOn.Interfaces.V1;
using Addon.Interfaces.V3;
using HostInterfaces.Adapters;
using Microsoft.FSharp.Core;
using Xunit;
using ChoiceMessage = Addon.Common.Utilities.ChoiceMessage;

namespace Addon.Common.Tests
{
    /// <summary>Jobs 15-17: the AntivirusStatus add-on driven as the host drives it.</summary>
    public class AntivirusNotificationTests
    {
        /// <summary>
        /// Prefix of the add-on's app-state entries; tests append LastState, DisplayDate or Status
        /// to it.
        /// </summary>
        private const string Key = "notification.Antivirus.Status.Warning.";
        /// <summary>
        /// Identity passed as the notification; its id and version show up as "AntivirusStatus 1"
        /// in the expected log and telemetry lines.
        /// </summary>
        private static readonly Notification Note = new Notification("AntivirusStatus", 1);
        /// <summary>
        /// Both flags true, so no warning condition applies; it is written with ' and relies on
        /// Start to turn those into ".
        /// </summary>
        private const string Healthy = "{'name':'Windows Defender Antivirus','properties':[{'key':'OnAccessScanningEnabled','values':[true]},{'key':'ProgramUpToDate','values':[true]}]}";

        /// <summary>
        /// One add-on instance per test, with the sinks and state it writes to; State is null when
        /// Start is called with withState false.
        /// </summary>
        private sealed class Host
        {
            public Captured Captured;
            public IAppStateDataStoreAdapterV1 State;
            public LoadParametersV3 Parameters;
            public AntivirusStatus.AntivirusNotification Addon = new AntivirusStatus.AntivirusNotification();
        }

        /// <summary>Writes a device tree with the given children (JSON, ' for "), loads the V1-V3 mailboxes and builds the parameters.</summary>
        private static Host Start(string children, string language = "en", bool withTree = true, bool withState = true)
        {
            // A new folder per call keeps trees written by different tests apart.
            string dir = Fixtures.NewTempDir(), tree = Path.Combine(dir, "tree.json");
            // With withTree false the path names a file that does not exist, which the add-on
            // reports as device_tree_missing.
            if (withTree) {
                // Every ' becomes " after concatenation, so children must not contain a real
                // apostrophe inside a name or value.
                File.WriteAllText(tree, ("{'name':'Computer','children':[" + children + "]}").Replace('\'', '"'));
            }
            Host host = new Host { Captured = Fixtures.LoadAll(), State = withState ? Fixtures.NewAppState() : null };
            // The language given to the inventory is what buildHtml localises to, as the fr/de/ar
            // cases show.
            host.Parameters = new LoadParametersV3(host.Captured.Logger, host.Captured.Tracker, new DeviceInventoryV3(tree, language, new Version(1, 0)), host.State);
            return host;
        }

        /// <summary>
        /// Success is rendered by show, failure by the ChoiceMessage's ToString, so callers can
        /// assert on either with one Contains.
        /// </summary>
        private static string Outcome<T>(FSharpChoice<T, ChoiceMessage> choice, Func<T, string> show)
        {
            return choice is FSharpChoice<T, ChoiceMessage>.Choice1Of2 ok ? show(ok.Item) : ((FSharpChoice<T, ChoiceMessage>.Choice2Of2)choice).Item.ToString();
        }

        private static string Trigger(Host host)
        {
            // A None device name is null here and prints as "-", which gives strings like
            // "NotInstalled -" or "Disabled Windows Defender Antivirus".
            return Outcome(host.Addon.checkTriggering(host.Parameters, Note), r => r.result + " " + (r.deviceName?.Value ?? "-"));
        }

        [Theory]
        [InlineData("{'name':'Realtek Audio'}", "NotInstalled -")]
        [InlineData("{'name':'Windows Defender Antivirus','properties':[{'key':'OnAccessScanningEnabled','values':[false]},{'key':'ProgramUpToDate','values':[true]}]}", "Disabled Windows Defender Antivirus")]
        [InlineData("{'name':'Windows Defender Antivirus','properties':[{'key':'OnAccessScanningEnabled','values':[true]},{'key':'ProgramUpToDate','values':[false]}]}", "OutOfDate Windows Defender Antivirus")]
        [InlineData(Healthy, "no_antivirus_error_conditions")]
        // Found at any depth and in any casing: a nested product with a nested, upper-case key.
        [InlineData("{'name':'Security','children':[{'name':'ACME ANTIVIRUS','properties':[{'key':'Engine','properties':[{'key':'ONACCESSSCANNINGENABLED','values':[false]}]}]}]}", "Disabled ACME ANTIVIRUS")]
        // One enabled product is enough: the other being off is not Disabled.
        [InlineData(Healthy + ",{'name':'Other Antivirus','properties':[{'key':'OnAccessScanningEnabled','values':[false]}]}", "no_antivirus_error_conditions")]
        // A product that does not tell its on-access scanning is neither enabled nor disabled.
        [InlineData("{'name':'Other Antivirus','properties':[{'key':'ProgramUpToDate','values':[false]}]}", "no_antivirus_error_conditions")]
        public void CheckTriggering_ClassifiesTheDeviceTree(string children, string expected)
        {
            Host host = Start(children);

            Assert.Contains(expected, Trigger(host));
            // Only a warning records its state; DoNotTrigger leaves app state alone.
            Assert.Equal(expected.StartsWith("no_") ? null : expected.Split(' ')[0].ToLowerInvariant(), host.State.RequestEntry(Key + "LastState")?.Value);
        }

        [Fact]
        public void CheckTriggering_StateChangeResetsDateAndStatus_UnchangedStateKeepsTheDate()
        {
            // Scanning is off, so this run gives disabled, while the seeded LastState says
            // outofdate, which makes it a state change.
            Host host = Start("{'name':'Windows Defender Antivirus','properties':[{'key':'OnAccessScanningEnabled','values':[false]}]}");
            host.State.AddEntry(Key + "LastState", "outofdate");
            host.State.AddEntry(Key + "DisplayDate", "2020-01-02T03:04:05Z");
            host.State.AddEntry(Key + "Status", "dismissed");
            // One second of slack on each side allows for clock resolution between here and the
            // add-on's own clock read.
            DateTime before = DateTime.UtcNow.AddSeconds(-1);

            // The cast throws if the add-on did not trigger, which fails the test at this point.
            TestInterfaces.TriggerResources changed = ((FSharpChoice<TestInterfaces.TriggerResources, ChoiceMessage>.Choice1Of2)host.Addon.checkTriggering(host.Parameters, Note)).Item;
            Assert.InRange(changed.displayDate, before, DateTime.UtcNow.AddSeconds(1));
            Assert.Null(host.State.RequestEntry(Key + "Status"));
            Assert.Equal("disabled", host.State.RequestEntry(Key + "LastState").Value);

            // LastState is now "disabled" and matches the tree, so the seeded date and status must
            // survive the second run unchanged.
            host.State.AddEntry(Key + "DisplayDate", "2020-01-02T03:04:05Z");
            host.State.AddEntry(Key + "Status", "read");
            TestInterfaces.TriggerResources same = ((FSharpChoice<TestInterfaces.TriggerResources, ChoiceMessage>.Choice1Of2)host.Addon.checkTriggering(host.Parameters, Note)).Item;
            // The stored "...Z" text is read back as this exact UTC instant.
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), same.displayDate);
            Assert.Equal("read", host.State.RequestEntry(Key + "Status").Value);
        }

        [Fact]
        public void CheckTriggering_WithoutTreeOrAppState_DoesNotTrigger()
        {
            Assert.Contains("device_tree_missing", Trigger(Start("", withTree: false)));
            // With withState false, LoadParametersV3 gets a null app-state adapter; the add-on
            // reports that as FailureAppstate before classifying the tree.
            Assert.Contains("FailureAppstate", Trigger(Start(Healthy, withState: false)));
        }

        [Theory]
        [InlineData("fr", "ltr", "Ignorer", "Sécurité Windows", "")]
        [InlineData("de", "ltr", "Dismiss", "Windows Security", "WARN AntivirusStatus 1 warning: de_Dismiss_missing")]
        [InlineData("ar", "rtl", "Dismiss", "Windows Security", "WARN AntivirusStatus 1 warning: ar_WindowsSecurity_missing")]
        public void BuildHtml_FillsEveryPlaceholder(string language, string direction, string dismiss, string windowsSecurity, string log)
        {
            Host host = Start(Healthy, language);
            DateTime date = new DateTime(2024, 3, 5, 14, 7, 0, DateTimeKind.Utc);

            // The add-on's own assembly is passed in as the place the page template is loaded
            // from.
            string html = Outcome(host.Addon.buildHtml(host.Parameters, Note, typeof(AntivirusStatus).Assembly, new TestInterfaces.HtmlState("Antivirus title", "Antivirus body", date)), s => s);

            // No unfilled {{ placeholder may survive substitution.
            Assert.DoesNotContain("{{", html);
            Assert.Contains("<html dir=\"" + direction + "\">", html);
            Assert.Contains("<h1 class=\"title\">Antivirus title</h1>", html);
            Assert.Contains("Antivirus body", html);
            Assert.Contains("<svg class=\"status_icon\"", html);
            Assert.Contains("id: \"AntivirusStatus\", version: 1", html);
            Assert.Contains(".status_icon { width: 48px;", html);
            // The UTC date is shown in local time, in the date format returned for the requested
            // language.
            Assert.Contains(">" + date.ToLocalTime().ToString(TestInterfaces.getDateTimeFormat(language)) + "<", html);
            Assert.Contains(">" + dismiss + "</button>", html);
            Assert.Contains(">" + windowsSecurity + "</button>", html);
            Assert.Contains(log, host.Captured.Log.ToString());
        }

        [Fact]
        public void BuildHtml_MissingPage_FailsAtLoadResource()
        {
            Host host = Start(Healthy);

            // The xunit assembly has no such page, so the failure must name the loadResource step.
            Assert.Contains("loadResource", Outcome(host.Addon.buildHtml(host.Parameters, Note, typeof(FactAttribute).Assembly, new TestInterfaces.HtmlState("t", "b", DateTime.UtcNow)), s => s));
        }

        [Theory]
        [InlineData("dismiss", "dismissed", "TrackClick button_dismiss /notifications/details AntivirusStatus 1 navigate /notifications/overview|TrackAddonAction AntivirusStatus 1 SetAppstateValue dismissed -")]
        [InlineData("archive", "archived", "TrackAddonAction AntivirusStatus 1 SetAppstateValue archived -")]
        [InlineData("read", "read", "TrackAddonAction AntivirusStatus 1 SetAppstateValue read -")]
        [InlineData("windows_security", null, "TrackClick button_windows_security /notifications/details AntivirusStatus 1 open_url ms-settings:windowsdefender")]
        [InlineData("Dismiss", null, "")]
        public void HandleAction_WritesStatusAndSendsTelemetry(string notificationEvent, string status, string telemetry)
        {
            Host host = Start(Healthy);

            Assert.True(host.Addon.handleAction(notificationEvent, Array.Empty<Tuple<string, string>>(), host.Parameters, Note).IsChoice1Of2);
            Assert.Equal(status, host.State.RequestEntry(Key + "Status")?.Value);
            // Trim drops the final newline so that no telemetry compares equal to the empty
            // string.
            Assert.Equal(telemetry, host.Captured.Telemetry.ToString().Trim().Replace(Environment.NewLine, "|"));
            if (status != null) {
                Assert.Contains("INFO AntivirusStatus 1 SetAppstateValue: " + status, host.Captured.Log.ToString());
            }
        }
    }
}
