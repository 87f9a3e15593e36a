using System;
using System.Collections.Generic;
using System.Net;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Xunit;
using ChoiceMessage = Addon.Common.Utilities.ChoiceMessage;

namespace Addon.Common.Tests
{
    /// <summary>Jobs 4 and 5: app-state settings and attempt counting.</summary>
    public class SettingsAndAttemptsTests
    {
        /// <summary>"ok: value" for Choice1Of2, else the ChoiceMessage's F# text (helper for these tests).</summary>
        internal static string Show<T>(FSharpChoice<T, ChoiceMessage> choice)
        {
            return choice is FSharpChoice<T, ChoiceMessage>.Choice1Of2 ok ? "ok: " + ok.Item : ((FSharpChoice<T, ChoiceMessage>.Choice2Of2)choice).Item.ToString();
        }

        /// <summary>The V1 method or the V2/V3 function value named by version.</summary>
        internal static Func<A, R> Pick<A, R>(string version, Func<A, R> v1, FSharpFunc<A, R> v2, FSharpFunc<A, R> v3)
        {
            return version == "V1" ? v1 : version == "V2" ? v2.Invoke : v3.Invoke;
        }

        private static IAppStateDataStoreAdapterV1 State(params string[] pairs)
        {
            IAppStateDataStoreAdapterV1 state = Fixtures.NewAppState();
            for (int i = 0; i < pairs.Length; i += 2) state.AddEntry(pairs[i], pairs[i + 1]);
            return state;
        }

        [Theory]
        [InlineData("false", "Some(False)")]
        [InlineData(" TRUE ", "Some(True)")]
        [InlineData("yes", "None")]
        [InlineData(null, "None")]
        public void RequestAppstateValueBool_ParsesTrueFalseAndGivesNoneOtherwise(string stored, string expected)
        {
            IAppStateDataStoreAdapterV1 state = stored == null ? State() : State("phobos.download", stored);
            FSharpOption<bool> value = UtilitiesV1.RequestAppstateValueBoolV1(new Utilities.AppStateKey("phobos.download"), state);
            Assert.Equal(expected, value == null ? "None" : "Some(" + value.Value + ")");
        }

        [Theory]
        [InlineData("V1")]
        [InlineData("V2")]
        [InlineData("V3")]
        public void DownloadAllowed_IsBlockedOnlyByPhobosDownloadFalse(string version)
        {
            var allowed = Pick(version, UtilitiesV1.DownloadAllowedV1, UtilitiesV2.DownloadAllowedV2, UtilitiesV3.DownloadAllowedV3);
            Assert.Equal("ok: ", Show(allowed(State())));
            Assert.Equal("ok: ", Show(allowed(State("phobos.download", "true"))));
            Assert.Equal("Action (DownloadNotEnabled, None, None)", Show(allowed(State("phobos.download", "false"))));
        }

        [Theory]
        [InlineData("V1")]
        [InlineData("V2")]
        [InlineData("V3")]
        public void ManualProxy_WithPort_GivesSettingsAndAWebProxyWithCredentials(string version)
        {
            var settings = Pick(version, UtilitiesV1.GetProxySettingsV1, UtilitiesV2.GetProxySettingsV2, UtilitiesV3.GetProxySettingsV3);
            var proxy = Pick(version, UtilitiesV1.CreateWebProxyV1, UtilitiesV2.CreateWebProxyV2, UtilitiesV3.CreateWebProxyV3);
            IAppStateDataStoreAdapterV1 state = State("phobos.proxytype", "Manual", "phobos.proxyurl", "proxy.example",
                "phobos.proxyport", "3128", "phobos.proxyuser", "u", "phobos.proxypassword", "p");

            Utilities.ProxySettings read = settings(state).Value;
            Assert.Equal(("proxy.example", 3128, "u", "p"), (read.url.Value, read.port.Value, read.username.Value, read.password.Value));
            WebProxy web = proxy(state).Value;
            Assert.Equal(new Uri("http://proxy.example:3128/"), web.Address);
            NetworkCredential credential = (NetworkCredential)web.Credentials;
            Assert.Equal(("u", "p"), (credential.UserName, credential.Password));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("eighty")]
        public void ManualProxy_WithoutANumericPort_GivesSettingsWithoutPortAndNoWebProxy(string port)
        {
            IAppStateDataStoreAdapterV1 state = State("phobos.proxytype", "manual", "phobos.proxyurl", "proxy.example");
            if (port != null) state.AddEntry("phobos.proxyport", port);

            Utilities.ProxySettings read = UtilitiesV1.GetProxySettingsV1(state).Value;
            Assert.Equal("proxy.example", read.url.Value);
            Assert.Null(read.port);
            Assert.Null(UtilitiesV1.CreateWebProxyV1(state));
        }

        [Fact]
        public void ProxyTypeOtherThanManual_GivesNoSettings()
        {
            Assert.Null(UtilitiesV1.GetProxySettingsV1(State("phobos.proxytype", "system", "phobos.proxyurl", "proxy.example", "phobos.proxyport", "80")));
            Assert.Null(UtilitiesV1.GetProxySettingsV1(State()));
        }

        [Fact]
        public void UpdateMaxAttempts_CountsOneTwoThreeThenStops_AndGetMaxAttemptsAgrees()
        {
            Captured captured = Fixtures.LoadAll();
            IAppStateDataStoreAdapterV1 state = State();
            var steps = new List<string>();
            for (int i = 0; i < 4; i++) {
                steps.Add(Show(UtilitiesV1.GetMaxAttemptsV1(state, "install")) + " | "
                    + Show(UtilitiesV1.UpdateMaxAttemptsV1(Fixtures.Addon, true, state, "install")) + " " + state.RequestEntry("install").Value);
            }

            Assert.Equal(new[] {
                "ok:  | ok:  1",
                "ok:  | ok:  2",
                "ok:  | ok:  3",
                "DoNotTrigger (\"max_attempts_reached\", None) | Action (MaxAttemptsReached, None, None) 3",
            }, steps);
            Assert.Equal(
                "TrackAddonAction TestAddon 7 SetAppstateValue install_1 -\nTrackAddonAction TestAddon 7 SetAppstateValue install_2 -\nTrackAddonAction TestAddon 7 SetAppstateValue install_3 -\n",
                captured.Telemetry.ToString().Replace("\r", ""));
            Assert.Contains("INFO TestAddon 7 SetAppstateValue: install_2", captured.Log.ToString());
        }

        [Fact]
        public void UpdateMaxAttemptsHelper_ReportsThroughTheGivenFunction_OnlyWhenTracked()
        {
            var calls = new List<string>();
            var telemetry = FuncConvert.FromFunc<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, TestAddon, Unit>(
                (action, details, meta, addon) => { calls.Add(action + " " + details.Value + " " + addon.Id); return null; });
            IAppStateDataStoreAdapterV1 state = State("probe", "1");

            Assert.Equal("ok: ", Show(UtilitiesV1.UpdateMaxAttemptsHelperV1(Fixtures.Addon, false, state, "probe", telemetry)));
            Assert.Equal("ok: ", Show(UtilitiesV1.UpdateMaxAttemptsHelperV1(Fixtures.Addon, true, state, "probe", telemetry)));
            Assert.Equal("Action (MaxAttemptsReached, None, None)", Show(UtilitiesV1.UpdateMaxAttemptsHelperV1(Fixtures.Addon, true, state, "probe", telemetry)));
            Assert.Equal(new[] { "SetAppstateValue probe_3 TestAddon" }, calls);
        }
    }
}
