// The host's part for the AntivirusStatus add-on, and no more: it creates the stand-in adapters,
// loads the parameters into the library's mailboxes, then asks the add-on whether to show its
// notice, builds the page and handles one event.
using System;
using System.IO;
using AddOn.Interfaces.V1;
using Addon.Common;
using Addon.Interfaces.V3;
using HostInterfaces.Adapters;
using Microsoft.FSharp.Core;
using ChoiceMessage = Addon.Common.Utilities.ChoiceMessage;

internal static class Program
{
    private static int Main(string[] args)
    {
        // Exactly five arguments are needed; any other count prints the usage with an example and
        // exits with 2 before any adapter is created.
        if (args.Length != 5) {
            Console.Error.WriteLine("usage: Host <device-tree.json> <language> <app-state.json> <event> <output.html>");
            Console.Error.WriteLine("  e.g. Host healthy.json en state.json dismiss notification.html");
            return 2;
        }
        string deviceTreePath = args[0], language = args[1], appStatePath = args[2], notificationEvent = args[3], outputPath = args[4];

        ILoggerAdapterV1 logger = new TextLogger(Console.Out);
        ITelemetryAdapterV1 telemetry = new TextTelemetry(Console.Out);
        IAppStateDataStoreAdapterV1 appState = new JsonFileAppState(appStatePath);
        DeviceInventoryV3 reaver = new DeviceInventoryV3(deviceTreePath, language, new Version(1, 0));
        IToolboxCustomNotificationV3 notification = new Notification("AntivirusStatus", 1);
        LoadParametersV3 loadParameters = new LoadParametersV3(logger, telemetry, reaver, appState);

        // Both loads are posted before the add-on is called. Post returns at once, and each Load
        // sits in its mailbox's queue ahead of any query the add-on posts later.
        UtilitiesV1.ParameterStateV1.Post(UtilitiesV1.LoadParameterMsgs.NewLoad(new LoadParametersV1(logger, telemetry)));
        UtilitiesV3.ParameterStateV3.Post(UtilitiesV3.LoadParameterMsgsV3.NewLoad(loadParameters));

        AntivirusStatus.AntivirusNotification addon = new AntivirusStatus.AntivirusNotification();

        FSharpChoice<TestInterfaces.TriggerResources, ChoiceMessage> trigger = addon.checkTriggering(loadParameters, notification);
        // The current UTC time is used when no notice is due. A triggered result replaces it with
        // the add-on's own display date, which then goes into the page state below.
        DateTime displayDate = DateTime.UtcNow;
        if (trigger is FSharpChoice<TestInterfaces.TriggerResources, ChoiceMessage>.Choice1Of2 triggered) {
            TestInterfaces.TriggerResources resources = triggered.Item;
            displayDate = resources.displayDate;
            // deviceName is an F# option, where None is null, so a missing name prints as "-". The
            // date uses the round-trip "o" format.
            Console.WriteLine("checkTriggering: " + resources.result + " " + (resources.deviceName?.Value ?? "-") + " " + displayDate.ToString("o"));
        }
        else {
            Console.WriteLine("checkTriggering: no notice: " + Failure(trigger));
        }

        // Item1 of the device tree goes to the V3 service-tag lookup. A null option is F# None and
        // prints as "none".
        FSharpOption<string> serviceTag = UtilitiesV3.GetServiceTagV3(reaver.GetDeviceTree().Item1);
        Console.WriteLine("GetServiceTagV3: " + (serviceTag == null ? "none" : serviceTag.Value));

        TestInterfaces.HtmlState htmlState = new TestInterfaces.HtmlState("Antivirus status", "Your antivirus needs attention.", displayDate);
        FSharpChoice<string, ChoiceMessage> page = addon.buildHtml(loadParameters, notification, typeof(AntivirusStatus).Assembly, htmlState);
        if (page is FSharpChoice<string, ChoiceMessage>.Choice1Of2 html) {
            File.WriteAllText(outputPath, html.Item);
            Console.WriteLine("buildHtml: written to " + outputPath);
        }
        else {
            Console.WriteLine("buildHtml: failed: " + Failure(page));
        }

        FSharpChoice<Unit, ChoiceMessage> action = addon.handleAction(notificationEvent, Array.Empty<Tuple<string, string>>(), loadParameters, notification);
        // Failure is called only on the failing branch, so its cast holds. The exit code stays 0
        // whenever the arguments were valid, even if a step reported a failure.
        Console.WriteLine("handleAction " + notificationEvent + ": " + (action.IsChoice1Of2 ? "done" : "failed: " + Failure(action)));
        return 0;
    }

    /// <summary>
    /// Precondition: choice must be Choice2Of2, or the cast throws InvalidCastException. The result
    /// is the ChoiceMessage's ToString text.
    /// </summary>
    private static string Failure<T>(FSharpChoice<T, ChoiceMessage> choice)
    {
        return ((FSharpChoice<T, ChoiceMessage>.Choice2Of2)choice).Item.ToString();
    }
}
