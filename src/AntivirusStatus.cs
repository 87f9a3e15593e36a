/*
 * Decides whether to show a notice about the machine's antivirus protection, renders that notice
 * as HTML, and records what the user does with it. checkTriggering reads the host device tree,
 * keeps the devices whose names mark them as antivirus products, and classifies the machine as
 * NotInstalled, Disabled or OutOfDate, or declines to trigger. The result and the date it first
 * appeared are kept in the app-state store. buildHtml chains three embedded resource loads and two
 * translation lookups through Choice.bind, so the first failure ends the chain, and then fills the
 * template's placeholders. handleAction logs the user's choice, sends telemetry and writes the
 * choice to the same store, and a later change of result clears it again. Most nested classes are
 * single-purpose function objects passed to the F# Choice, Option and Seq functions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;
using AddOn.Interfaces.V1;
using Addon.Interfaces.V3;
using IReaverAdapter.V3;
using ChoiceMessage = Addon.Common.Utilities.ChoiceMessage;
using AddonActionStrings = Addon.Common.Utilities.AddonActionStrings;
using LoadParameterMsgs = Addon.Common.UtilitiesV1.LoadParameterMsgs;
using LoadParameterMsgsV3 = Addon.Common.UtilitiesV3.LoadParameterMsgsV3;
using HtmlState = TestInterfaces.HtmlState;
using TriggerResources = TestInterfaces.TriggerResources;
using AntivirusResult = TestInterfaces.AntivirusResult;

public static class AntivirusStatus
{
	/// <summary>
	/// Entry points reached through the base-class overrides. Each one returns Choice1Of2 with a
	/// value on success. On failure it returns Choice2Of2 with a ChoiceMessage, such as a
	/// DoNotTrigger reason, and that message comes from whichever step failed first.
	/// </summary>
	[Serializable]
	public class AntivirusNotification : NotificationBase.dl
	{
		/// <summary>
		/// Loads Notification.html first. If that works, ScriptResourceLoader receives the HTML,
		/// and the chain goes on to Notification.js, then Notification.css, then the Dismiss and
		/// WindowsSecurity translations, and finally HtmlTemplateRenderer. If any step fails, for
		/// example because a resource is missing, that failure is returned as it is and no later
		/// step runs.
		/// </summary>
		public override FSharpChoice<string,ChoiceMessage> buildHtml(LoadParametersV3 loadParameters, IToolboxCustomNotificationV3 notification, System.Reflection.Assembly assembly, HtmlState htmlState)
		{
			return FSharpx.Choice.bind<string,string,ChoiceMessage>(new AntivirusStatus.ScriptResourceLoader(loadParameters,notification,assembly,htmlState), NotificationBase.loadResource("Notification.html",assembly));
		}

		/// <summary>
		/// Gets the app-state store first, because the trigger decision both reads and writes it.
		/// If the store can't be obtained, its ChoiceMessage is returned and the device tree is
		/// never read.
		/// </summary>
		public override FSharpChoice<TriggerResources,ChoiceMessage> checkTriggering(LoadParametersV3 loadParameters, IToolboxCustomNotificationV3 notification)
		{
			return FSharpx.Choice.bind<IAppStateDataStoreAdapterV1,TriggerResources,ChoiceMessage>(new AntivirusStatus.TriggerFromDeviceTree(loadParameters), NotificationBase.getAppstate(loadParameters));
		}

		/// <summary>
		/// Passes notificationEvent to AntivirusActionHandler once the app-state store has been
		/// obtained. A failure to get the store is returned before any event handling, telemetry or
		/// logging happens.
		/// </summary>
		public override FSharpChoice<Unit,ChoiceMessage> handleAction(string notificationEvent, IEnumerable<Tuple<string,string>> arguments, LoadParametersV3 loadParameters, IToolboxCustomNotificationV3 notification)
		{
			return FSharpx.Choice.bind<IAppStateDataStoreAdapterV1,Unit,ChoiceMessage>(new AntivirusStatus.AntivirusActionHandler(notificationEvent,loadParameters,notification), NotificationBase.getAppstate(loadParameters));
		}

	}

	/// <summary>
	/// Last link of the buildHtml chain. It holds every piece gathered by the earlier steps and,
	/// once it is given the translated Windows Security text, fills in the HTML template.
	/// </summary>
	[Serializable]
	internal sealed class HtmlTemplateRenderer:FSharpFunc<string,FSharpChoice<string,ChoiceMessage>>
	{
		public LoadParametersV3 loadParameters;
		public HtmlState htmlState;
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public string html;
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public string css;
		/// <summary>
		/// Script text in which DismissTranslator has already replaced the id and version
		/// placeholders.
		/// </summary>
		public string js;
		/// <summary>
		/// Locale language read once in DismissTranslator. It also chooses the date format used for
		/// the display date.
		/// </summary>
		public string language;
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public string dismissText;

		[DebuggerNonUserCode]
		internal HtmlTemplateRenderer(LoadParametersV3 loadParameters, HtmlState htmlState, string html, string css, string js, string language, string dismissText)
		{
			this.loadParameters=loadParameters;
			this.htmlState=htmlState;
			this.html=html;
			this.css=css;
			this.js=js;
			this.language=language;
			this.dismissText=dismissText;
		}

		/// <summary>
		/// Each Replace works on the output of the one before it. Placeholder text inside an
		/// inserted value is therefore replaced by the later steps: a Body containing {{Dismiss}}
		/// ends up holding the dismiss text, and {{Title}} inside the inserted script receives the
		/// title. Every occurrence of a placeholder is replaced, and a null replacement value
		/// removes the placeholder.
		/// </summary>
		public override FSharpChoice<string,ChoiceMessage> Invoke(string windowsSecurityText)
		{
			// The status icon is fixed inline SVG markup, the same for every result. ToLocalTime
			// treats a DisplayDate whose Kind is Utc or Unspecified as UTC, so the UTC time stored
			// by WarningTriggerResolver is shown in the machine's local time.
			return FSharpChoice<string,ChoiceMessage>.NewChoice1Of2(this.html.Replace("/*{{javascript}}*/",this.js).Replace("/*{{css}}*/",this.css).Replace("{{RTL}}",NotificationBase.textDirection(this.loadParameters)).Replace("{{Title}}",this.htmlState.Title).Replace("{{Body}}",this.htmlState.Body).Replace("{{Status_Icon}}","<svg class=\"status_icon\" version=\"1.1\" id=\"Layer_1\" xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" x=\"0px\" y=\"0px\"\n             viewBox=\"0 0 48 48\" style=\"enable-background:new 0 0 48 48;\" xml:space=\"preserve\">\n            <style type=\"text/css\">\n            .st0{fill:#FFFFFF;}\n            .st1{fill-rule:evenodd;clip-rule:evenodd;fill:#FF9900;}\n            </style>\n            <circle class=\"st0\" cx=\"24\" cy=\"24\" r=\"23\"/>\n            <path id=\"warning-1\" class=\"st1\" d=\"M24,38.5c-1.4,0-2.5-1.1-2.5-2.5s1.1-2.5,2.5-2.5s2.5,1.1,2.5,2.5S25.4,38.5,24,38.5z M22,10h4\n            v20h-4V10z M24,0C10.7,0,0,10.7,0,24s10.7,24,24,24s24-10.7,24-24S37.3,0,24,0z\"/>\n            </svg>\n            ").Replace("{{Display_Date}}",this.htmlState.DisplayDate.ToLocalTime().ToString(TestInterfaces.getDateTimeFormat(this.language))).Replace("{{WindowsSecurity}}",windowsSecurityText).Replace("{{Dismiss}}",this.dismissText));
		}

	}

	/// <summary>
	/// This class and WindowsSecurityWarningFormat wrap the curried function that printf builds for
	/// a two-argument format, so that InvokeFast can apply both arguments in one call. Neither
	/// class does anything but forward to innerFunc.
	/// </summary>
	[Serializable]
	internal sealed class WindowsSecurityWarningFormatSecondArg:FSharpFunc<string,string>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpFunc<string,string> innerFunc;

		[DebuggerNonUserCode]
		internal WindowsSecurityWarningFormatSecondArg(FSharpFunc<string,string> innerFunc)
		{
			this.innerFunc=innerFunc;
		}

		public override string Invoke(string value)
		{
			return this.innerFunc.Invoke(value);
		}

	}

	/// <summary>
	/// Outer wrapper. Applying the first argument gives back a
	/// WindowsSecurityWarningFormatSecondArg that waits for the second one.
	/// </summary>
	[Serializable]
	internal sealed class WindowsSecurityWarningFormat:FSharpFunc<string,FSharpFunc<string,string>>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpFunc<string,FSharpFunc<string,string>> innerFunc;

		[DebuggerNonUserCode]
		internal WindowsSecurityWarningFormat(FSharpFunc<string,FSharpFunc<string,string>> innerFunc)
		{
			this.innerFunc=innerFunc;
		}

		public override FSharpFunc<string,string> Invoke(string value)
		{
			return new AntivirusStatus.WindowsSecurityWarningFormatSecondArg(this.innerFunc.Invoke(value));
		}

	}

	/// <summary>
	/// Writes msg as a warning tagged with the notification's Id and Version. Invoke returns null,
	/// because null is how F# represents unit.
	/// </summary>
	[Serializable]
	internal sealed class WindowsSecurityWarnLogger:FSharpFunc<ILoggerAdapterV1,Unit>
	{
		public IToolboxCustomNotificationV3 notification;
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public string msg;

		[DebuggerNonUserCode]
		internal WindowsSecurityWarnLogger(IToolboxCustomNotificationV3 notification, string msg)
		{
			this.notification=notification;
			this.msg=msg;
		}

		public override Unit Invoke(ILoggerAdapterV1 logger)
		{
			logger.Warn(this.notification.Id,this.notification.Version,this.msg);
			return null;
		}

	}

	/// <summary>
	/// Takes the logger out of the V1 load parameters returned by ParameterStateV1, so Option.map
	/// can turn an optional parameter set into an optional logger.
	/// </summary>
	[Serializable]
	internal sealed class WindowsSecurityWarnLoggerSelector:FSharpFunc<LoadParametersV1,ILoggerAdapterV1>
	{
		[DebuggerNonUserCode]
		internal WindowsSecurityWarnLoggerSelector()
		{
		}

		public override ILoggerAdapterV1 Invoke(LoadParametersV1 p)
		{
			return p.loggerAdapter;
		}

	}

	/// <summary>
	/// Builds the GetAdapters message that carries the reply channel, so that PostAndReply can wait
	/// for the optional V1 load parameters. If the reply is None, the matching log line is skipped.
	/// </summary>
	[Serializable]
	internal sealed class WindowsSecurityWarnAdaptersRequest:FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>,LoadParameterMsgs>
	{
		[DebuggerNonUserCode]
		internal WindowsSecurityWarnAdaptersRequest()
		{
		}

		public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
		{
			return LoadParameterMsgs.NewGetAdapters(rc);
		}

	}

	/// <summary>
	/// Same as WindowsSecurityWarnLogger, but it writes at Info level. It is used for the line
	/// saying that English is being tried as the fallback language.
	/// </summary>
	[Serializable]
	internal sealed class WindowsSecurityInfoLogger:FSharpFunc<ILoggerAdapterV1,Unit>
	{
		public IToolboxCustomNotificationV3 notification;
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public string msg;

		[DebuggerNonUserCode]
		internal WindowsSecurityInfoLogger(IToolboxCustomNotificationV3 notification, string msg)
		{
			this.notification=notification;
			this.msg=msg;
		}

		public override Unit Invoke(ILoggerAdapterV1 logger)
		{
			logger.Info(this.notification.Id,this.notification.Version,this.msg);
			return null;
		}

	}

	/// <summary>
	/// Logger selector for the info line. It does the same as WindowsSecurityWarnLoggerSelector.
	/// </summary>
	[Serializable]
	internal sealed class WindowsSecurityInfoLoggerSelector:FSharpFunc<LoadParametersV1,ILoggerAdapterV1>
	{
		[DebuggerNonUserCode]
		internal WindowsSecurityInfoLoggerSelector()
		{
		}

		public override ILoggerAdapterV1 Invoke(LoadParametersV1 p)
		{
			return p.loggerAdapter;
		}

	}

	/// <summary>
	/// Request message for the info line, built the same way as WindowsSecurityWarnAdaptersRequest.
	/// </summary>
	[Serializable]
	internal sealed class WindowsSecurityInfoAdaptersRequest:FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>,LoadParameterMsgs>
	{
		[DebuggerNonUserCode]
		internal WindowsSecurityInfoAdaptersRequest()
		{
		}

		public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
		{
			return LoadParameterMsgs.NewGetAdapters(rc);
		}

	}

	/// <summary>
	/// Fourth step of buildHtml. It looks up the Windows Security label in the user's language,
	/// falling back to English, and passes that label to HtmlTemplateRenderer together with the
	/// dismiss text it receives.
	/// </summary>
	[Serializable]
	internal sealed class WindowsSecurityTranslator:FSharpFunc<string,FSharpChoice<string,ChoiceMessage>>
	{
		public LoadParametersV3 loadParameters;
		public IToolboxCustomNotificationV3 notification;
		public System.Reflection.Assembly assembly;
		public HtmlState htmlState;
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public string html;
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public string css;
		public string js;
		public string language;

		[DebuggerNonUserCode]
		internal WindowsSecurityTranslator(LoadParametersV3 loadParameters, IToolboxCustomNotificationV3 notification, System.Reflection.Assembly assembly, HtmlState htmlState, string html, string css, string js, string language)
		{
			this.loadParameters=loadParameters;
			this.notification=notification;
			this.assembly=assembly;
			this.htmlState=htmlState;
			this.html=html;
			this.css=css;
			this.js=js;
			this.language=language;
		}

		public override FSharpChoice<string,ChoiceMessage> Invoke(string dismissText)
		{
			// The renderer is built first, so it can be bound to whichever translation result is
			// chosen below.
			AntivirusStatus.HtmlTemplateRenderer renderer=new AntivirusStatus.HtmlTemplateRenderer(loadParameters,htmlState,html,css,js,language,dismissText);
			FSharpChoice<string,ChoiceMessage> windowsSecurityText;
			// language is the locale language that DismissTranslator read, and assembly is the one
			// whose resources hold the template.
			FSharpChoice<string,ChoiceMessage> translation=Addon.Common.Utilities.GetTranslation("WindowsSecurity",language,assembly);
			// Only a DoNotTrigger failure leads to the English fallback. Any other failure is
			// bound below as it is: the renderer is skipped and that failure becomes the result of
			// buildHtml.
			if(translation.IsChoice2Of2 && ((FSharpChoice<string,ChoiceMessage>.Choice2Of2)translation).Item.IsDoNotTrigger)
			{
				// language fills the first %s and the key fills the second. For language "fr" the
				// warning reads "warning: fr_WindowsSecurity_missing".
				FSharpFunc<string,FSharpFunc<string,string>> format=PrintfModule.PrintFormatToStringThen<FSharpFunc<string,FSharpFunc<string,string>>>(new Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<string,FSharpFunc<string,string>>,Unit,string,string,Tuple<string,string>>("warning: %s_%s_missing"));
				string languageMsg=FSharpFunc<string,string>.InvokeFast<string>(new AntivirusStatus.WindowsSecurityWarningFormat(format),language,"WindowsSecurity");
				// Asks ParameterStateV1 for the V1 load parameters and logs through their logger.
				// If the reply is None, the warning is skipped and rendering still continues with
				// the fallback.
				Microsoft.FSharp.Core.OptionModule.Iterate<ILoggerAdapterV1>(new AntivirusStatus.WindowsSecurityWarnLogger(notification,languageMsg),Microsoft.FSharp.Core.OptionModule.Map<LoadParametersV1,ILoggerAdapterV1>(new AntivirusStatus.WindowsSecurityWarnLoggerSelector(),Addon.Common.UtilitiesV1.ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new AntivirusStatus.WindowsSecurityWarnAdaptersRequest(),null)));
				// A second line, at Info level, names the fallback language. That language is
				// always "en".
				languageMsg=PrintfModule.PrintFormatToStringThen<FSharpFunc<string,string>>(new Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<string,string>,Unit,string,string,string>("Attempting to retrieve default language: %s")).Invoke("en");
				Microsoft.FSharp.Core.OptionModule.Iterate<ILoggerAdapterV1>(new AntivirusStatus.WindowsSecurityInfoLogger(notification,languageMsg),Microsoft.FSharp.Core.OptionModule.Map<LoadParametersV1,ILoggerAdapterV1>(new AntivirusStatus.WindowsSecurityInfoLoggerSelector(),Addon.Common.UtilitiesV1.ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new AntivirusStatus.WindowsSecurityInfoAdaptersRequest(),null)));
				// The English lookup gets no further fallback. If it fails as well, that failure
				// is what buildHtml returns.
				windowsSecurityText=Addon.Common.Utilities.GetTranslation("WindowsSecurity","en",assembly);
			}
			else
			{
				windowsSecurityText=translation;
			}
			// Runs the renderer only if a translation text was obtained. Otherwise the
			// ChoiceMessage is passed up unchanged.
			return FSharpx.Choice.bind<string,string,ChoiceMessage>(renderer,windowsSecurityText);
		}

	}

	/// <summary>
	/// Curried-format wrappers for the Dismiss lookup. They work exactly like the WindowsSecurity
	/// pair above.
	/// </summary>
	[Serializable]
	internal sealed class DismissWarningFormatSecondArg:FSharpFunc<string,string>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpFunc<string,string> innerFunc;

		[DebuggerNonUserCode]
		internal DismissWarningFormatSecondArg(FSharpFunc<string,string> innerFunc)
		{
			this.innerFunc=innerFunc;
		}

		public override string Invoke(string value)
		{
			return this.innerFunc.Invoke(value);
		}

	}

	/// <summary>
	/// Applying the first argument gives back a DismissWarningFormatSecondArg for the second.
	/// </summary>
	[Serializable]
	internal sealed class DismissWarningFormat:FSharpFunc<string,FSharpFunc<string,string>>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpFunc<string,FSharpFunc<string,string>> innerFunc;

		[DebuggerNonUserCode]
		internal DismissWarningFormat(FSharpFunc<string,FSharpFunc<string,string>> innerFunc)
		{
			this.innerFunc=innerFunc;
		}

		public override FSharpFunc<string,string> Invoke(string value)
		{
			return new AntivirusStatus.DismissWarningFormatSecondArg(this.innerFunc.Invoke(value));
		}

	}

	/// <summary>
	/// Warning logger for a missing Dismiss translation. The message is, for example, "warning:
	/// fr_Dismiss_missing".
	/// </summary>
	[Serializable]
	internal sealed class DismissWarnLogger:FSharpFunc<ILoggerAdapterV1,Unit>
	{
		public IToolboxCustomNotificationV3 notification;
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public string msg;

		[DebuggerNonUserCode]
		internal DismissWarnLogger(IToolboxCustomNotificationV3 notification, string msg)
		{
			this.notification=notification;
			this.msg=msg;
		}

		public override Unit Invoke(ILoggerAdapterV1 logger)
		{
			logger.Warn(this.notification.Id,this.notification.Version,this.msg);
			return null;
		}

	}

	/// <summary>
	/// Picks the V1 logger for the Dismiss warning.
	/// </summary>
	[Serializable]
	internal sealed class DismissWarnLoggerSelector:FSharpFunc<LoadParametersV1,ILoggerAdapterV1>
	{
		[DebuggerNonUserCode]
		internal DismissWarnLoggerSelector()
		{
		}

		public override ILoggerAdapterV1 Invoke(LoadParametersV1 p)
		{
			return p.loggerAdapter;
		}

	}

	/// <summary>
	/// Request message asking ParameterStateV1 for the V1 load parameters, used for the Dismiss
	/// warning.
	/// </summary>
	[Serializable]
	internal sealed class DismissWarnAdaptersRequest:FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>,LoadParameterMsgs>
	{
		[DebuggerNonUserCode]
		internal DismissWarnAdaptersRequest()
		{
		}

		public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
		{
			return LoadParameterMsgs.NewGetAdapters(rc);
		}

	}

	/// <summary>
	/// Info logger for the Dismiss fallback line.
	/// </summary>
	[Serializable]
	internal sealed class DismissInfoLogger:FSharpFunc<ILoggerAdapterV1,Unit>
	{
		public IToolboxCustomNotificationV3 notification;
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public string msg;

		[DebuggerNonUserCode]
		internal DismissInfoLogger(IToolboxCustomNotificationV3 notification, string msg)
		{
			this.notification=notification;
			this.msg=msg;
		}

		public override Unit Invoke(ILoggerAdapterV1 logger)
		{
			logger.Info(this.notification.Id,this.notification.Version,this.msg);
			return null;
		}

	}

	/// <summary>
	/// Picks the V1 logger for the Dismiss info line.
	/// </summary>
	[Serializable]
	internal sealed class DismissInfoLoggerSelector:FSharpFunc<LoadParametersV1,ILoggerAdapterV1>
	{
		[DebuggerNonUserCode]
		internal DismissInfoLoggerSelector()
		{
		}

		public override ILoggerAdapterV1 Invoke(LoadParametersV1 p)
		{
			return p.loggerAdapter;
		}

	}

	/// <summary>
	/// Request message used for the Dismiss info line.
	/// </summary>
	[Serializable]
	internal sealed class DismissInfoAdaptersRequest:FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>,LoadParameterMsgs>
	{
		[DebuggerNonUserCode]
		internal DismissInfoAdaptersRequest()
		{
		}

		public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
		{
			return LoadParameterMsgs.NewGetAdapters(rc);
		}

	}

	/// <summary>
	/// Third step of buildHtml, and it receives the CSS. It prepares the script, reads the user's
	/// language and looks up the Dismiss label with the same English fallback as
	/// WindowsSecurityTranslator. It then passes the label on to WindowsSecurityTranslator.
	/// </summary>
	[Serializable]
	internal sealed class DismissTranslator:FSharpFunc<string,FSharpChoice<string,ChoiceMessage>>
	{
		public LoadParametersV3 loadParameters;
		public IToolboxCustomNotificationV3 notification;
		public System.Reflection.Assembly assembly;
		public HtmlState htmlState;
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public string html;
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public string scriptTemplate;

		[DebuggerNonUserCode]
		internal DismissTranslator(LoadParametersV3 loadParameters, IToolboxCustomNotificationV3 notification, System.Reflection.Assembly assembly, HtmlState htmlState, string html, string scriptTemplate)
		{
			this.loadParameters=loadParameters;
			this.notification=notification;
			this.assembly=assembly;
			this.htmlState=htmlState;
			this.html=html;
			this.scriptTemplate=scriptTemplate;
		}

		public override FSharpChoice<string,ChoiceMessage> Invoke(string css)
		{
			// scriptTemplate is the text loaded from Notification.js. Every {{id}} and {{version}}
			// in it is filled with this notification's Id and Version (version 3 becomes "3")
			// before the script is put into the HTML.
			string js=this.scriptTemplate.Replace("{{id}}",this.notification.Id).Replace("{{version}}",this.notification.Version.ToString());
			// The language is read here once and reused for both translations and for the date
			// format, so all three agree.
			string language=this.loadParameters.reaverAdapter.GetLocale().language;
			// The translator already gets the filled script and the CSS here, but it runs only if
			// the Dismiss lookup below produces a text.
			AntivirusStatus.WindowsSecurityTranslator translator=new AntivirusStatus.WindowsSecurityTranslator(loadParameters,notification,assembly,htmlState,html,css,js,language);
			FSharpChoice<string,ChoiceMessage> dismissText;
			// Same lookup rules as for WindowsSecurity, but with the key "Dismiss".
			FSharpChoice<string,ChoiceMessage> translation=Addon.Common.Utilities.GetTranslation("Dismiss",language,assembly);
			// Only a DoNotTrigger failure switches to English. Any other failure stops the chain
			// with that message.
			if(translation.IsChoice2Of2 && ((FSharpChoice<string,ChoiceMessage>.Choice2Of2)translation).Item.IsDoNotTrigger)
			{
				FSharpFunc<string,FSharpFunc<string,string>> format=PrintfModule.PrintFormatToStringThen<FSharpFunc<string,FSharpFunc<string,string>>>(new Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<string,FSharpFunc<string,string>>,Unit,string,string,Tuple<string,string>>("warning: %s_%s_missing"));
				string languageMsg=FSharpFunc<string,string>.InvokeFast<string>(new AntivirusStatus.DismissWarningFormat(format),language,"Dismiss");
				Microsoft.FSharp.Core.OptionModule.Iterate<ILoggerAdapterV1>(new AntivirusStatus.DismissWarnLogger(notification,languageMsg),Microsoft.FSharp.Core.OptionModule.Map<LoadParametersV1,ILoggerAdapterV1>(new AntivirusStatus.DismissWarnLoggerSelector(),Addon.Common.UtilitiesV1.ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new AntivirusStatus.DismissWarnAdaptersRequest(),null)));
				languageMsg=PrintfModule.PrintFormatToStringThen<FSharpFunc<string,string>>(new Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<string,string>,Unit,string,string,string>("Attempting to retrieve default language: %s")).Invoke("en");
				Microsoft.FSharp.Core.OptionModule.Iterate<ILoggerAdapterV1>(new AntivirusStatus.DismissInfoLogger(notification,languageMsg),Microsoft.FSharp.Core.OptionModule.Map<LoadParametersV1,ILoggerAdapterV1>(new AntivirusStatus.DismissInfoLoggerSelector(),Addon.Common.UtilitiesV1.ParameterStateV1.PostAndReply<FSharpOption<LoadParametersV1>>(new AntivirusStatus.DismissInfoAdaptersRequest(),null)));
				// The English result is used as it is. A second failure becomes the result of
				// buildHtml.
				dismissText=Addon.Common.Utilities.GetTranslation("Dismiss","en",assembly);
			}
			else
			{
				dismissText=translation;
			}
			// The dismiss text becomes the argument of WindowsSecurityTranslator.Invoke.
			return FSharpx.Choice.bind<string,string,ChoiceMessage>(translator,dismissText);
		}

	}

	/// <summary>
	/// Second step of buildHtml. It receives the text loaded from Notification.js, loads
	/// Notification.css and passes both on to DismissTranslator. Its html field is the template
	/// loaded in the first step.
	/// </summary>
	[Serializable]
	internal sealed class StylesheetResourceLoader:FSharpFunc<string,FSharpChoice<string,ChoiceMessage>>
	{
		public LoadParametersV3 loadParameters;
		public IToolboxCustomNotificationV3 notification;
		public System.Reflection.Assembly assembly;
		public HtmlState htmlState;
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public string html;

		[DebuggerNonUserCode]
		internal StylesheetResourceLoader(LoadParametersV3 loadParameters, IToolboxCustomNotificationV3 notification, System.Reflection.Assembly assembly, HtmlState htmlState, string html)
		{
			this.loadParameters=loadParameters;
			this.notification=notification;
			this.assembly=assembly;
			this.htmlState=htmlState;
			this.html=html;
		}

		/// <summary>
		/// The loaded CSS becomes the argument of DismissTranslator.Invoke. If the CSS can't be
		/// loaded, that failure ends buildHtml.
		/// </summary>
		public override FSharpChoice<string,ChoiceMessage> Invoke(string scriptTemplate)
		{
			return FSharpx.Choice.bind<string,string,ChoiceMessage>(new AntivirusStatus.DismissTranslator(loadParameters,notification,assembly,htmlState,html,scriptTemplate),NotificationBase.loadResource("Notification.css",assembly));
		}

	}

	/// <summary>
	/// First step after the HTML template has been loaded. It keeps the template and loads
	/// Notification.js.
	/// </summary>
	[Serializable]
	internal sealed class ScriptResourceLoader:FSharpFunc<string,FSharpChoice<string,ChoiceMessage>>
	{
		public LoadParametersV3 loadParameters;
		public IToolboxCustomNotificationV3 notification;
		public System.Reflection.Assembly assembly;
		public HtmlState htmlState;
		[DebuggerNonUserCode]
		internal ScriptResourceLoader(LoadParametersV3 loadParameters, IToolboxCustomNotificationV3 notification, System.Reflection.Assembly assembly, HtmlState htmlState)
		{
			this.loadParameters=loadParameters;
			this.notification=notification;
			this.assembly=assembly;
			this.htmlState=htmlState;
		}

		/// <summary>
		/// html is the text of Notification.html. The script text loaded here becomes the argument
		/// of StylesheetResourceLoader.Invoke.
		/// </summary>
		public override FSharpChoice<string,ChoiceMessage> Invoke(string html)
		{
			return FSharpx.Choice.bind<string,string,ChoiceMessage>(new AntivirusStatus.StylesheetResourceLoader(loadParameters,notification,assembly,htmlState,html),NotificationBase.loadResource("Notification.js",assembly));
		}

	}

	/// <summary>
	/// Lower-cases with the invariant culture, so the name test does not depend on the machine's
	/// culture. A null argument would throw, which is why IsAntivirusDevice checks the name first.
	/// </summary>
	[Serializable]
	internal sealed class LowerCaseInvariant:FSharpFunc<string,string>
	{
		[DebuggerNonUserCode]
		internal LowerCaseInvariant()
		{
		}

		public override string Invoke(string text)
		{
			return text.ToLowerInvariant();
		}

	}

	/// <summary>
	/// Picks the antivirus products out of the flattened device tree. The host gives each
	/// installed antivirus product a device of its own, named after the product (for example
	/// "Windows Defender Antivirus"), and that name is the one the notice shows.
	/// </summary>
	[Serializable]
	internal sealed class IsAntivirusDevice:FSharpFunc<DeviceV3,bool>
	{
		[DebuggerNonUserCode]
		internal IsAntivirusDevice()
		{
		}

		/// <summary>
		/// True when the device's name, lower-cased with the invariant culture, contains
		/// "antivirus", so any casing matches. A device with no name is not an antivirus product.
		/// </summary>
		public override bool Invoke(DeviceV3 d)
		{
			return d.name!=null && new AntivirusStatus.LowerCaseInvariant().Invoke(d.name).Contains("antivirus");
		}

	}

	/// <summary>
	/// Used by HasOnAccessScanningProperty to make the key search case-insensitive. Any property
	/// met during the search must have a non-null key, or ToLowerInvariant throws.
	/// </summary>
	[Serializable]
	internal sealed class LowerCaseKey:FSharpFunc<DevicePropertyV3,string>
	{
		[DebuggerNonUserCode]
		internal LowerCaseKey()
		{
		}

		public override string Invoke(DevicePropertyV3 p)
		{
			return p.key.ToLowerInvariant();
		}

	}

	/// <summary>
	/// Expands one top-level property through the shared flattening helper. Seq.collect then joins
	/// the lists for all of a device's properties into one sequence of keys to search.
	/// </summary>
	[Serializable]
	internal sealed class FlattenPropertyTree:FSharpFunc<DevicePropertyV3,FSharpList<DevicePropertyV3>>
	{
		[DebuggerNonUserCode]
		internal FlattenPropertyTree()
		{
		}

		public override FSharpList<DevicePropertyV3> Invoke(DevicePropertyV3 property)
		{
			return Addon.Common.UtilitiesV3.FlattenPropertyTreeV3(property);
		}

	}

	[Serializable]
	internal sealed class HasOnAccessScanningProperty:FSharpFunc<DeviceV3,bool>
	{
		[DebuggerNonUserCode]
		internal HasOnAccessScanningProperty()
		{
		}

		/// <summary>
		/// True when the device has an "onaccessscanningenabled" property at any depth of its
		/// property tree, whatever its values. Only such devices can be told enabled or disabled.
		/// </summary>
		public override bool Invoke(DeviceV3 d)
		{
			// Keys are lower-cased before the ordinal comparison, so any casing matches.
			return SeqModule.Contains<string>("onaccessscanningenabled",SeqModule.Map<DevicePropertyV3,string>(new AntivirusStatus.LowerCaseKey(),SeqModule.Collect<DevicePropertyV3,FSharpList<DevicePropertyV3>,DevicePropertyV3>(new AntivirusStatus.FlattenPropertyTree(),d.properties)));
		}

	}

	/// <summary>
	/// Reads the optional boolean part of a property value.
	/// </summary>
	[Serializable]
	internal sealed class HasTrueBoolValue:FSharpFunc<DevicePropertyValueV3,bool>
	{
		[DebuggerNonUserCode]
		internal HasTrueBoolValue()
		{
		}

		/// <summary>
		/// A value without a boolean part counts as not true. Only a real boolean true marks
		/// on-access scanning as enabled.
		/// </summary>
		public override bool Invoke(DevicePropertyValueV3 pv)
		{
			FSharpOption<bool> boolValue=pv.BoolValue;
			return boolValue!=null?boolValue.Value:false;
		}

	}

	/// <summary>
	/// Exposes a property's values, so Seq.map and Seq.concat can gather the values of every
	/// matching property.
	/// </summary>
	[Serializable]
	internal sealed class PropertyValues:FSharpFunc<DevicePropertyV3,IEnumerable<DevicePropertyValueV3>>
	{
		[DebuggerNonUserCode]
		internal PropertyValues()
		{
		}

		public override IEnumerable<DevicePropertyValueV3> Invoke(DevicePropertyV3 p)
		{
			return p.values;
		}

	}

	/// <summary>
	/// Matches the on-access scanning key.
	/// </summary>
	[Serializable]
	internal sealed class IsOnAccessScanningKey:FSharpFunc<DevicePropertyV3,bool>
	{
		[DebuggerNonUserCode]
		internal IsOnAccessScanningKey()
		{
		}

		/// <summary>
		/// Ordinal match after invariant lower-casing. "OnAccessScanningEnabled" matches, but a key
		/// with extra spaces or characters does not.
		/// </summary>
		public override bool Invoke(DevicePropertyV3 p)
		{
			return string.Equals(p.key.ToLowerInvariant(),"onaccessscanningenabled");
		}

	}

	/// <summary>
	/// Same flattening as FlattenPropertyTree. It is used by HasEnabledPropertyValue, so values of
	/// nested on-access properties are also examined.
	/// </summary>
	[Serializable]
	internal sealed class FlattenDeviceProperties:FSharpFunc<DevicePropertyV3,FSharpList<DevicePropertyV3>>
	{
		[DebuggerNonUserCode]
		internal FlattenDeviceProperties()
		{
		}

		public override FSharpList<DevicePropertyV3> Invoke(DevicePropertyV3 property)
		{
			return Addon.Common.UtilitiesV3.FlattenPropertyTreeV3(property);
		}

	}

	/// <summary>
	/// Splits the devices that report on-access scanning into enabled and disabled ones.
	/// </summary>
	[Serializable]
	internal sealed class HasEnabledPropertyValue:FSharpFunc<DeviceV3,bool>
	{
		[DebuggerNonUserCode]
		internal HasEnabledPropertyValue()
		{
		}

		/// <summary>
		/// True when any value of any "onaccessscanningenabled" property, at any depth, is a
		/// boolean true. For example, values [false, true] give true. A device whose matching
		/// properties hold only false or non-boolean values gives false, and the partition in
		/// DeviceTreeClassifier then puts it in the disabled list.
		/// </summary>
		public override bool Invoke(DeviceV3 d)
		{
			return SeqModule.Exists<DevicePropertyValueV3>(new AntivirusStatus.HasTrueBoolValue(),SeqModule.Concat<IEnumerable<DevicePropertyValueV3>,DevicePropertyValueV3>(SeqModule.Map<DevicePropertyV3,IEnumerable<DevicePropertyValueV3>>(new AntivirusStatus.PropertyValues(),SeqModule.Filter<DevicePropertyV3>(new AntivirusStatus.IsOnAccessScanningKey(),SeqModule.Concat<FSharpList<DevicePropertyV3>,DevicePropertyV3>(SeqModule.Map<DevicePropertyV3,FSharpList<DevicePropertyV3>>(new AntivirusStatus.FlattenDeviceProperties(),d.properties))))));
		}

	}

	/// <summary>
	/// Same as LowerCaseKey. It feeds the search for the "programuptodate" key.
	/// </summary>
	[Serializable]
	internal sealed class LowerCasePropertyKey:FSharpFunc<DevicePropertyV3,string>
	{
		[DebuggerNonUserCode]
		internal LowerCasePropertyKey()
		{
		}

		public override string Invoke(DevicePropertyV3 p)
		{
			return p.key.ToLowerInvariant();
		}

	}

	/// <summary>
	/// Flattening used by HasProgramUpToDateProperty to find the key at any depth.
	/// </summary>
	[Serializable]
	internal sealed class FlattenPropertyTreeItems:FSharpFunc<DevicePropertyV3,FSharpList<DevicePropertyV3>>
	{
		[DebuggerNonUserCode]
		internal FlattenPropertyTreeItems()
		{
		}

		public override FSharpList<DevicePropertyV3> Invoke(DevicePropertyV3 property)
		{
			return Addon.Common.UtilitiesV3.FlattenPropertyTreeV3(property);
		}

	}

	[Serializable]
	internal sealed class HasProgramUpToDateProperty:FSharpFunc<DeviceV3,bool>
	{
		[DebuggerNonUserCode]
		internal HasProgramUpToDateProperty()
		{
		}

		/// <summary>
		/// True when the device has a "programuptodate" property at any depth of its property
		/// tree, whatever its values. Only such devices are checked for being out of date.
		/// </summary>
		public override bool Invoke(DeviceV3 d)
		{
			// Keys are lower-cased before the ordinal comparison, so any casing matches.
			return SeqModule.Contains<string>("programuptodate",SeqModule.Map<DevicePropertyV3,string>(new AntivirusStatus.LowerCasePropertyKey(),SeqModule.Collect<DevicePropertyV3,FSharpList<DevicePropertyV3>,DevicePropertyV3>(new AntivirusStatus.FlattenPropertyTreeItems(),d.properties)));
		}

	}

	/// <summary>
	/// Reads the optional boolean part of an up-to-date value.
	/// </summary>
	[Serializable]
	internal sealed class HasFalseBoolValue:FSharpFunc<DevicePropertyValueV3,bool>
	{
		[DebuggerNonUserCode]
		internal HasFalseBoolValue()
		{
		}

		/// <summary>
		/// A value without a boolean part counts as not false, so only a real boolean false can
		/// mark a device as out of date.
		/// </summary>
		public override bool Invoke(DevicePropertyValueV3 pv)
		{
			FSharpOption<bool> boolValue=pv.BoolValue;
			return boolValue!=null?(!boolValue.Value):false;
		}

	}

	/// <summary>
	/// Exposes the values of a "programuptodate" property so they can be gathered and checked.
	/// </summary>
	[Serializable]
	internal sealed class PropertyValuesOfProperty:FSharpFunc<DevicePropertyV3,IEnumerable<DevicePropertyValueV3>>
	{
		[DebuggerNonUserCode]
		internal PropertyValuesOfProperty()
		{
		}

		public override IEnumerable<DevicePropertyValueV3> Invoke(DevicePropertyV3 p)
		{
			return p.values;
		}

	}

	/// <summary>
	/// Matches the up-to-date key.
	/// </summary>
	[Serializable]
	internal sealed class IsProgramUpToDateKey:FSharpFunc<DevicePropertyV3,bool>
	{
		[DebuggerNonUserCode]
		internal IsProgramUpToDateKey()
		{
		}

		/// <summary>
		/// Ordinal comparison after invariant lower-casing, so any casing of "programuptodate"
		/// matches.
		/// </summary>
		public override bool Invoke(DevicePropertyV3 p)
		{
			return string.Equals(p.key.ToLowerInvariant(),"programuptodate");
		}

	}

	/// <summary>
	/// Finds enabled devices that report themselves as not up to date.
	/// </summary>
	[Serializable]
	internal sealed class HasNotUpToDateProperty:FSharpFunc<DeviceV3,bool>
	{
		[DebuggerNonUserCode]
		internal HasNotUpToDateProperty()
		{
		}

		/// <summary>
		/// Unlike HasProgramUpToDateProperty, this filters d.properties directly without
		/// flattening. Only top-level "programuptodate" properties are examined, so a device that
		/// has the key only in a nested property passes the presence filter but is never found out
		/// of date here. The result is true when any value is a boolean false.
		/// </summary>
		public override bool Invoke(DeviceV3 d)
		{
			return SeqModule.Exists<DevicePropertyValueV3>(new AntivirusStatus.HasFalseBoolValue(),SeqModule.Concat<IEnumerable<DevicePropertyValueV3>,DevicePropertyValueV3>(SeqModule.Map<DevicePropertyV3,IEnumerable<DevicePropertyValueV3>>(new AntivirusStatus.PropertyValuesOfProperty(),SeqModule.Filter<DevicePropertyV3>(new AntivirusStatus.IsProgramUpToDateKey(),d.properties))));
		}

	}

	/// <summary>
	/// Last step of checkTriggering. It decides whether the result is new compared with the stored
	/// one and chooses the date the notice shows. It keeps three app-state entries, LastState,
	/// DisplayDate and Status, and Status is also written by AntivirusActionHandler.
	/// </summary>
	[Serializable]
	internal sealed class WarningTriggerResolver:FSharpFunc<FSharpOption<string>,FSharpChoice<TriggerResources,ChoiceMessage>>
	{
		/// <summary>
		/// Store that is read and written during Invoke. Every entry key used here starts with
		/// "notification.Antivirus.Status.Warning.".
		/// </summary>
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public IAppStateDataStoreAdapterV1 appState;
		/// <summary>
		/// Result already chosen by DeviceTreeClassifier: NotInstalled, Disabled or OutOfDate.
		/// </summary>
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public AntivirusResult result;

		[DebuggerNonUserCode]
		internal WarningTriggerResolver(IAppStateDataStoreAdapterV1 appState, AntivirusResult result)
		{
			this.appState=appState;
			this.result=result;
		}

		public override FSharpChoice<TriggerResources,ChoiceMessage> Invoke(FSharpOption<string> deviceName)
		{
			// This text is what gets stored as LastState and later compared with the stored value.
			string strResult=TestInterfaces.resultToString(this.result);
			bool stateChanged;
			FSharpOption<string> lastState=this.appState.RequestEntry("notification.Antivirus.Status.Warning.LastState");
			// The stored value is lower-cased before it is compared, so a stored "Disabled" counts
			// as "disabled".
			string lastStateValue=lastState!=null?lastState.Value.ToLowerInvariant():null;
			// Only the three known state texts count as an earlier warning. A missing entry or any
			// other text is overwritten and treated as a change.
			if(lastState!=null && (string.Equals(lastStateValue,"notinstalled") || string.Equals(lastStateValue,"disabled") || string.Equals(lastStateValue,"outofdate")))
			{
				// The comparison is ordinal and case-sensitive against the lower-cased stored
				// text, so a repeat is recognised only when resultToString returns the same
				// lower-case text. For example, stored "disabled" with result text "disabled"
				// means no change. With result text "outofdate", the stored value is replaced and
				// the notice gets a new date.
				if(!string.Equals(strResult,lastStateValue))
				{
					this.appState.AddEntry("notification.Antivirus.Status.Warning.LastState",strResult);
					stateChanged=true;
				}
				else
				{
					stateChanged=false;
				}
			}
			else
			{
				// First run, or an unrecognised stored value: the result is recorded and counts as
				// a change.
				this.appState.AddEntry("notification.Antivirus.Status.Warning.LastState",strResult);
				stateChanged=true;
			}
			DateTime displayDate;
			// A change restarts the notice. An unchanged result keeps the date and any user status
			// from before.
			if(stateChanged)
			{
				// Taken once, so the stored text and the returned date agree.
				DateTime now=DateTime.UtcNow;
				// Stored with the custom pattern "yyyy-MM-ddTHH:mm:ssZ", in which T and Z are
				// written as literal letters. This is the text that ParseISO8601 reads back on
				// later checks.
				this.appState.AddEntry("notification.Antivirus.Status.Warning.DisplayDate",now.ToString("yyyy-MM-ddTHH:mm:ssZ"));
				// Clears a dismiss, archive or read recorded for the earlier warning, so it does
				// not carry over to the new one.
				this.appState.RemoveEntry("notification.Antivirus.Status.Warning.Status");
				displayDate=now;
			}
			else
			{
				// When nothing has changed, the date first stored is reused, so the notice keeps
				// its original date across repeated checks.
				FSharpOption<string> storedDate=this.appState.RequestEntry("notification.Antivirus.Status.Warning.DisplayDate");
				if(storedDate!=null)
				{
					// ParseISO8601 returns a success flag and the parsed date. The date is used
					// only when the flag is true.
					Tuple<bool,DateTime> parsed=Addon.Common.Utilities.ParseISO8601(storedDate.Value);
					bool parsedOk=parsed.Item1;
					DateTime parsedDate=parsed.Item2;
					if(parsedOk)
					{
						displayDate=parsedDate;
					}
					else
					{
						// An unreadable stored date is replaced by the current time and written
						// back, so later checks find a valid value.
						DateTime now=DateTime.UtcNow;
						this.appState.AddEntry("notification.Antivirus.Status.Warning.DisplayDate",now.ToString("yyyy-MM-ddTHH:mm:ssZ"));
						displayDate=now;
					}
				}
				else
				{
					// A missing DisplayDate, even with a known LastState, is recreated the same
					// way.
					DateTime now=DateTime.UtcNow;
					this.appState.AddEntry("notification.Antivirus.Status.Warning.DisplayDate",now.ToString("yyyy-MM-ddTHH:mm:ssZ"));
					displayDate=now;
				}
			}
			// deviceName is None for NotInstalled. For Disabled and OutOfDate it holds the name of
			// the first matching device.
			return FSharpChoice<TriggerResources,ChoiceMessage>.NewChoice1Of2(new TriggerResources(result,displayDate,deviceName));
		}

	}

	/// <summary>
	/// Wraps the device name in Some. The name is never null, because IsAntivirusDevice drops
	/// devices without a name.
	/// </summary>
	[Serializable]
	internal sealed class DisabledDeviceName:FSharpFunc<DeviceV3,FSharpOption<string>>
	{
		[DebuggerNonUserCode]
		internal DisabledDeviceName()
		{
		}

		public override FSharpOption<string> Invoke(DeviceV3 d)
		{
			return FSharpOption<string>.Some(d.name);
		}

	}

	/// <summary>
	/// Same as DisabledDeviceName. It is used for the first out-of-date device.
	/// </summary>
	[Serializable]
	internal sealed class OutOfDateDeviceName:FSharpFunc<DeviceV3,FSharpOption<string>>
	{
		[DebuggerNonUserCode]
		internal OutOfDateDeviceName()
		{
		}

		public override FSharpOption<string> Invoke(DeviceV3 d)
		{
			return FSharpOption<string>.Some(d.name);
		}

	}

	/// <summary>
	/// Middle step of checkTriggering. It picks the device name to show for the result and then
	/// runs WarningTriggerResolver.
	/// </summary>
	[Serializable]
	internal sealed class AntivirusResultTrigger:FSharpFunc<AntivirusResult,FSharpChoice<TriggerResources,ChoiceMessage>>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public IAppStateDataStoreAdapterV1 appState;
		/// <summary>
		/// Devices that report on-access scanning but have no true value for it, in device-tree
		/// order.
		/// </summary>
		public FSharpList<DeviceV3> disabledDevices;
		/// <summary>
		/// Enabled devices with a top-level up-to-date value of false, in device-tree order.
		/// </summary>
		public FSharpList<DeviceV3> outOfDateDevices;

		[DebuggerNonUserCode]
		internal AntivirusResultTrigger(IAppStateDataStoreAdapterV1 appState, FSharpList<DeviceV3> disabledDevices, FSharpList<DeviceV3> outOfDateDevices)
		{
			this.appState=appState;
			this.disabledDevices=disabledDevices;
			this.outOfDateDevices=outOfDateDevices;
		}

		/// <summary>
		/// The resolver is created first and bound below to the chosen device name.
		/// </summary>
		public override FSharpChoice<TriggerResources,ChoiceMessage> Invoke(AntivirusResult result)
		{
			AntivirusStatus.WarningTriggerResolver resolver=new AntivirusStatus.WarningTriggerResolver(appState,result);
			FSharpChoice<FSharpOption<string>,ChoiceMessage> deviceName;
			// For Disabled, the first device of the disabled list names the product. An empty list
			// gives DoNotTrigger "disabled_device_name_not_found", and the store is not touched.
			if(result.IsDisabled)
			{
				deviceName=Addon.Common.Utilities.OptionToChoice<ChoiceMessage,FSharpOption<string>>(ChoiceMessage.NewDoNotTrigger(new  Tuple<string,FSharpOption<string>>("disabled_device_name_not_found",null)),Microsoft.FSharp.Core.OptionModule.Map<DeviceV3,FSharpOption<string>>(new AntivirusStatus.DisabledDeviceName(),SeqModule.TryHead<DeviceV3>(this.disabledDevices)));
			}
			else if(result.IsOutOfDate)
			{
				// For OutOfDate, the first out-of-date device names the product. An empty list
				// gives DoNotTrigger "outofdate_device_name_not_found".
				deviceName=Addon.Common.Utilities.OptionToChoice<ChoiceMessage,FSharpOption<string>>(ChoiceMessage.NewDoNotTrigger(new  Tuple<string,FSharpOption<string>>("outofdate_device_name_not_found",null)),Microsoft.FSharp.Core.OptionModule.Map<DeviceV3,FSharpOption<string>>(new AntivirusStatus.OutOfDateDeviceName(),SeqModule.TryHead<DeviceV3>(this.outOfDateDevices)));
			}
			else
			{
				// Any other result names no device. Choice1Of2 holding null carries an F# None.
				deviceName=FSharpChoice<FSharpOption<string>,ChoiceMessage>.NewChoice1Of2(null);
			}
			// The resolver, and with it every app-state write, runs only when a device name was
			// obtained.
			return FSharpx.Choice.bind<FSharpOption<string>,TriggerResources,ChoiceMessage>(resolver,deviceName);
		}

	}

	/// <summary>
	/// Turns the host device tree into one result.
	/// </summary>
	[Serializable]
	internal sealed class DeviceTreeClassifier:FSharpFunc<DeviceV3,FSharpChoice<TriggerResources,ChoiceMessage>>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public IAppStateDataStoreAdapterV1 appState;
		[DebuggerNonUserCode]
		internal DeviceTreeClassifier(IAppStateDataStoreAdapterV1 appState)
		{
			this.appState=appState;
		}

		/// <summary>
		/// Reads no state itself. It only chooses a result and hands it, with the two device lists,
		/// to AntivirusResultTrigger.
		/// </summary>
		public override FSharpChoice<TriggerResources,ChoiceMessage> Invoke(DeviceV3 deviceTree)
		{
			// FlattenDeviceTreeV3 turns the tree into a single list for IsAntivirusDevice to
			// filter.
			FSharpList<DeviceV3> allDevices=Addon.Common.UtilitiesV3.FlattenDeviceTreeV3(deviceTree);
			FSharpList<DeviceV3> antivirusDevices=ListModule.Filter<DeviceV3>(new AntivirusStatus.IsAntivirusDevice(),allDevices);
			// NotInstalled means no device at all passed IsAntivirusDevice. It takes precedence
			// over every later check, even though the later lists are still computed from an empty
			// list.
			bool notInstalled=SeqModule.IsEmpty<DeviceV3>(antivirusDevices);
			// Devices that fail HasOnAccessScanningProperty are dropped here. They count as neither
			// enabled nor disabled, and they are never checked for being out of date.
			FSharpList<DeviceV3> foundDevices=ListModule.Filter<DeviceV3>(new AntivirusStatus.HasOnAccessScanningProperty(),antivirusDevices);
			// Partition keeps the original order. Item1 holds the devices with a true on-access
			// value, and Item2 holds the rest of the devices that report the property.
			Tuple<FSharpList<DeviceV3>,FSharpList<DeviceV3>> partitioned=ListModule.Partition<DeviceV3>(new AntivirusStatus.HasEnabledPropertyValue(),foundDevices);
			FSharpList<DeviceV3> enabledDevices=partitioned.Item1;
			FSharpList<DeviceV3> disabledDevices=partitioned.Item2;
			bool allDisabled;
			// allDisabled needs at least one disabled device and no enabled one. With two
			// products, A with on-access true and B with false, enabled is [A] and disabled is
			// [B], so the machine does not count as disabled. With only B it does.
			if(SeqModule.IsEmpty<DeviceV3>(enabledDevices))
			{
				allDisabled=!SeqModule.IsEmpty<DeviceV3>(disabledDevices);
			}
			else
			{
				allDisabled= false;
			}
			// Only enabled devices are checked for being out of date. A disabled product that
			// reports not up to date therefore leads to Disabled, never to OutOfDate.
			FSharpList<DeviceV3> candidates=ListModule.Filter<DeviceV3>(new AntivirusStatus.HasProgramUpToDateProperty(),enabledDevices);
			// For example, an enabled device with a top-level "programuptodate" value of false
			// lands here, and the result becomes OutOfDate unless an earlier case applies.
			FSharpList<DeviceV3> outOfDateDevices=ListModule.Filter<DeviceV3>(new AntivirusStatus.HasNotUpToDateProperty(),candidates);
			bool haveOutOfDate=!SeqModule.IsEmpty<DeviceV3>(outOfDateDevices);
			// The trigger gets both lists now, but it reads only the one that matches the chosen
			// result.
			AntivirusStatus.AntivirusResultTrigger trigger=new AntivirusStatus.AntivirusResultTrigger(appState,disabledDevices,outOfDateDevices);
			FSharpChoice<AntivirusResult,ChoiceMessage> antivirusResult;
			// Precedence is NotInstalled, then Disabled, then OutOfDate, and the first case that
			// holds decides.
			if(notInstalled)
			{
				antivirusResult=FSharpChoice<AntivirusResult,ChoiceMessage>.NewChoice1Of2(AntivirusResult.NotInstalled);
			}
			else if(allDisabled)
			{
				antivirusResult=FSharpChoice<AntivirusResult,ChoiceMessage>.NewChoice1Of2(AntivirusResult.Disabled);
			}
			else if(haveOutOfDate)
			{
				antivirusResult=FSharpChoice<AntivirusResult,ChoiceMessage>.NewChoice1Of2(AntivirusResult.OutOfDate);
			}
			else
			{
				// No warning condition holds. The result is DoNotTrigger
				// "no_antivirus_error_conditions" and the app state is left alone, so LastState
				// keeps its old value. If the same problem comes back later, it counts as
				// unchanged and keeps its earlier date and Status.
				antivirusResult=FSharpChoice<AntivirusResult,ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewDoNotTrigger(new  Tuple<string,FSharpOption<string>>("no_antivirus_error_conditions",null)));
			}
			// Runs AntivirusResultTrigger only for one of the three warning results.
			return FSharpx.Choice.bind<AntivirusResult,TriggerResources,ChoiceMessage>(trigger,antivirusResult);
		}

	}

	/// <summary>
	/// First step of checkTriggering once the app-state store is available.
	/// </summary>
	[Serializable]
	internal sealed class TriggerFromDeviceTree:FSharpFunc<IAppStateDataStoreAdapterV1,FSharpChoice<TriggerResources,ChoiceMessage>>
	{
		public LoadParametersV3 loadParameters;
		[DebuggerNonUserCode]
		internal TriggerFromDeviceTree(LoadParametersV3 loadParameters)
		{
			this.loadParameters=loadParameters;
		}

		/// <summary>
		/// The classifier gets the store here, because the store is obtained only after
		/// checkTriggering has begun.
		/// </summary>
		public override FSharpChoice<TriggerResources,ChoiceMessage> Invoke(IAppStateDataStoreAdapterV1 appState)
		{
			AntivirusStatus.DeviceTreeClassifier classifier=new AntivirusStatus.DeviceTreeClassifier(appState);
			// GetDeviceTree returns a pair. Only the first item, the optional root device, is read
			// here.
			Tuple<FSharpOption<DeviceV3>,FSharpOption<Guid>> deviceTree=loadParameters.reaverAdapter.GetDeviceTree();
			// A missing tree becomes DoNotTrigger "device_tree_missing", so no notice is shown and
			// the store is not changed.
			return FSharpx.Choice.bind<DeviceV3,TriggerResources,ChoiceMessage>(classifier,Addon.Common.Utilities.OptionToChoice<ChoiceMessage,DeviceV3>(ChoiceMessage.NewDoNotTrigger(new  Tuple<string,FSharpOption<string>>("device_tree_missing",null)),deviceTree.Item1));
		}

	}

	/// <summary>
	/// Curried wrappers like the ones above, used for the "%s: %s" format of one metadata pair in
	/// the dismiss log line.
	/// </summary>
	[Serializable]
	internal sealed class DismissActionMetaPairFormatSecondArg:FSharpFunc<string,string>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpFunc<string,string> innerFunc;

		[DebuggerNonUserCode]
		internal DismissActionMetaPairFormatSecondArg(FSharpFunc<string,string> innerFunc)
		{
			this.innerFunc=innerFunc;
		}

		public override string Invoke(string value)
		{
			return this.innerFunc.Invoke(value);
		}

	}

	/// <summary>
	/// Applying the key gives back a DismissActionMetaPairFormatSecondArg, which waits for the
	/// value.
	/// </summary>
	[Serializable]
	internal sealed class DismissActionMetaPairFormat:FSharpFunc<string,FSharpFunc<string,string>>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpFunc<string,FSharpFunc<string,string>> innerFunc;

		[DebuggerNonUserCode]
		internal DismissActionMetaPairFormat(FSharpFunc<string,FSharpFunc<string,string>> innerFunc)
		{
			this.innerFunc=innerFunc;
		}

		public override FSharpFunc<string,string> Invoke(string value)
		{
			return new AntivirusStatus.DismissActionMetaPairFormatSecondArg(this.innerFunc.Invoke(value));
		}

	}

	/// <summary>
	/// Formats one metadata entry as "key: value".
	/// </summary>
	[Serializable]
	internal sealed class DismissActionFormatMetaPair:FSharpFunc<KeyValuePair<string,string>,string>
	{
		[DebuggerNonUserCode]
		internal DismissActionFormatMetaPair()
		{
		}

		/// <summary>
		/// For example, key "a" with value "1" gives "a: 1".
		/// </summary>
		public override string Invoke(KeyValuePair<string,string> kvp)
		{
			FSharpFunc<string,FSharpFunc<string,string>> format=PrintfModule.PrintFormatToStringThen<FSharpFunc<string,FSharpFunc<string,string>>>(new Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<string,FSharpFunc<string,string>>,Unit,string,string,Tuple<string,string>>("%s: %s"));
			return FSharpFunc<string,string>.InvokeFast<string>(new AntivirusStatus.DismissActionMetaPairFormat(format),kvp.Key,kvp.Value);
		}

	}

	/// <summary>
	/// Turns the whole metadata map into one text for the log line.
	/// </summary>
	[Serializable]
	internal sealed class DismissActionJoinMetaData:FSharpFunc<FSharpMap<string,string>,string>
	{
		[DebuggerNonUserCode]
		internal DismissActionJoinMetaData()
		{
		}

		public override string Invoke(FSharpMap<string,string> meta)
		{
			// Pairs are joined with ";" in the map's key order, so {a=1; b=2} gives "a: 1;b: 2".
			// An empty map gives an empty string.
			return string.Join(";",SeqModule.Map<KeyValuePair<string,string>,string>(new AntivirusStatus.DismissActionFormatMetaPair(),meta));
		}

	}

	/// <summary>
	/// Innermost wrapper of the three-argument "%s: %s - %s" format. It receives the joined
	/// metadata.
	/// </summary>
	[Serializable]
	internal sealed class DismissActionLogWithMetaFormatThirdArg:FSharpFunc<string,string>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpFunc<string,string> innerFunc;

		[DebuggerNonUserCode]
		internal DismissActionLogWithMetaFormatThirdArg(FSharpFunc<string,string> innerFunc)
		{
			this.innerFunc=innerFunc;
		}

		public override string Invoke(string value)
		{
			return this.innerFunc.Invoke(value);
		}

	}

	/// <summary>
	/// Middle wrapper. It receives the "dismissed" text and gives back the third-argument wrapper.
	/// </summary>
	[Serializable]
	internal sealed class DismissActionLogWithMetaFormatSecondArg:FSharpFunc<string,FSharpFunc<string,string>>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpFunc<string,FSharpFunc<string,string>> innerFunc;

		[DebuggerNonUserCode]
		internal DismissActionLogWithMetaFormatSecondArg(FSharpFunc<string,FSharpFunc<string,string>> innerFunc)
		{
			this.innerFunc=innerFunc;
		}

		public override FSharpFunc<string,string> Invoke(string value)
		{
			return new AntivirusStatus.DismissActionLogWithMetaFormatThirdArg(this.innerFunc.Invoke(value));
		}

	}

	/// <summary>
	/// Outer wrapper. It receives the action text first.
	/// </summary>
	[Serializable]
	internal sealed class DismissActionLogWithMetaFormat:FSharpFunc<string,FSharpFunc<string,FSharpFunc<string,string>>>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpFunc<string,FSharpFunc<string,FSharpFunc<string,string>>> innerFunc;

		[DebuggerNonUserCode]
		internal DismissActionLogWithMetaFormat(FSharpFunc<string,FSharpFunc<string,FSharpFunc<string,string>>> innerFunc)
		{
			this.innerFunc=innerFunc;
		}

		public override FSharpFunc<string,FSharpFunc<string,string>> Invoke(string value)
		{
			return new AntivirusStatus.DismissActionLogWithMetaFormatSecondArg(this.innerFunc.Invoke(value));
		}

	}

	/// <summary>
	/// Second-argument wrapper of the two-argument log line used when there is no metadata.
	/// </summary>
	[Serializable]
	internal sealed class DismissActionLogFormatSecondArg:FSharpFunc<string,string>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpFunc<string,string> innerFunc;

		[DebuggerNonUserCode]
		internal DismissActionLogFormatSecondArg(FSharpFunc<string,string> innerFunc)
		{
			this.innerFunc=innerFunc;
		}

		public override string Invoke(string value)
		{
			return this.innerFunc.Invoke(value);
		}

	}

	/// <summary>
	/// Outer wrapper of that two-argument line.
	/// </summary>
	[Serializable]
	internal sealed class DismissActionLogFormat:FSharpFunc<string,FSharpFunc<string,string>>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpFunc<string,FSharpFunc<string,string>> innerFunc;

		[DebuggerNonUserCode]
		internal DismissActionLogFormat(FSharpFunc<string,FSharpFunc<string,string>> innerFunc)
		{
			this.innerFunc=innerFunc;
		}

		public override FSharpFunc<string,string> Invoke(string value)
		{
			return new AntivirusStatus.DismissActionLogFormatSecondArg(this.innerFunc.Invoke(value));
		}

	}

	/// <summary>
	/// Writes the dismiss log line and the action telemetry. It runs only if ParameterStateV3
	/// replies with Some load parameters.
	/// </summary>
	[Serializable]
	internal sealed class TelemetryDismissAction:FSharpFunc<Tuple<ITelemetryAdapterV1,ILoggerAdapterV1>,Unit>
	{
		public IToolboxCustomNotificationV3 notification;
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public AddonActionStrings action;
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpOption<string> details;
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpOption<FSharpMap<string,string>> metaData;
		[DebuggerNonUserCode]
		internal TelemetryDismissAction(IToolboxCustomNotificationV3 notification, AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string,string>> metaData)
		{
			this.notification=notification;
			this.action=action;
			this.details=details;
			this.metaData=metaData;
		}

		/// <summary>
		/// adapters is the pair built by DismissActionAdaptersSelector: telemetry first, logger
		/// second.
		/// </summary>
		public override Unit Invoke(Tuple<ITelemetryAdapterV1,ILoggerAdapterV1> adapters)
		{
			ITelemetryAdapterV1 telemetryAdapter=adapters.Item1;
			ILoggerAdapterV1 loggerAdapter=adapters.Item2;
			string notificationId=this.notification.Id;
			int notificationVersion=this.notification.Version;
			// Metadata is formatted only if present. With no metadata the option stays None and
			// the shorter log line is used.
			FSharpOption<string> metaText=Microsoft.FSharp.Core.OptionModule.Map<FSharpMap<string,string>,string>(new AntivirusStatus.DismissActionJoinMetaData(),this.metaData);
			if(metaText!=null)
			{
				string joinedMeta=metaText.Value;
				FSharpFunc<string,FSharpFunc<string,FSharpFunc<string,string>>> format=PrintfModule.PrintFormatToStringThen<FSharpFunc<string,FSharpFunc<string,FSharpFunc<string,string>>>>(new Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<string,FSharpFunc<string,FSharpFunc<string,string>>>,Unit,string,string,Tuple<string,string,string>>("%s: %s - %s"));
				// With metadata the line reads "<action>: dismissed - a: 1;b: 2".
				loggerAdapter.Info(notificationId,notificationVersion,FSharpFunc<string,string>.InvokeFast<string,string>(new AntivirusStatus.DismissActionLogWithMetaFormat(format),this.action.ToString(),"dismissed",joinedMeta));
			}
			else
			{
				FSharpFunc<string,FSharpFunc<string,string>> format=PrintfModule.PrintFormatToStringThen<FSharpFunc<string,FSharpFunc<string,string>>>(new Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<string,FSharpFunc<string,string>>,Unit,string,string,Tuple<string,string>>("%s: %s"));
				// Without metadata the line reads "<action>: dismissed". AntivirusActionHandler
				// passes no metadata, so this is the line it gets.
				loggerAdapter.Info(notificationId,notificationVersion,FSharpFunc<string,string>.InvokeFast<string>(new AntivirusStatus.DismissActionLogFormat(format),this.action.ToString(),"dismissed"));
			}
			// Telemetry receives the same action text, the details and the metadata option
			// unchanged, after the log line has been written.
			telemetryAdapter.TrackAddonAction(notificationId,notificationVersion,this.action.ToString(),this.details,this.metaData);
			return null;
		}

	}

	/// <summary>
	/// Pairs the telemetry adapter and the logger from the V3 load parameters, in the order
	/// TelemetryDismissAction unpacks them.
	/// </summary>
	[Serializable]
	internal sealed class DismissActionAdaptersSelector:FSharpFunc<LoadParametersV3,Tuple<ITelemetryAdapterV1,ILoggerAdapterV1>>
	{
		[DebuggerNonUserCode]
		internal DismissActionAdaptersSelector()
		{
		}

		public override Tuple<ITelemetryAdapterV1,ILoggerAdapterV1> Invoke(LoadParametersV3 p)
		{
			return new  Tuple<ITelemetryAdapterV1,ILoggerAdapterV1>(p.telemetryAdapter,p.loggerAdapter);
		}

	}

	/// <summary>
	/// GetAdapters message for ParameterStateV3. Its reply is the optional V3 load parameters.
	/// </summary>
	[Serializable]
	internal sealed class DismissActionAdaptersRequest:FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>>,LoadParameterMsgsV3>
	{
		[DebuggerNonUserCode]
		internal DismissActionAdaptersRequest()
		{
		}

		public override LoadParameterMsgsV3 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>> rc)
		{
			return LoadParameterMsgsV3.NewGetAdapters(rc);
		}

	}

	/// <summary>
	/// The Archive classes from here on mirror the Dismiss set exactly. The only difference is that
	/// the log text says "archived".
	/// </summary>
	[Serializable]
	internal sealed class ArchiveActionMetaPairFormatSecondArg:FSharpFunc<string,string>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpFunc<string,string> innerFunc;

		[DebuggerNonUserCode]
		internal ArchiveActionMetaPairFormatSecondArg(FSharpFunc<string,string> innerFunc)
		{
			this.innerFunc=innerFunc;
		}

		public override string Invoke(string value)
		{
			return this.innerFunc.Invoke(value);
		}

	}

	[Serializable]
	internal sealed class ArchiveActionMetaPairFormat:FSharpFunc<string,FSharpFunc<string,string>>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpFunc<string,FSharpFunc<string,string>> innerFunc;

		[DebuggerNonUserCode]
		internal ArchiveActionMetaPairFormat(FSharpFunc<string,FSharpFunc<string,string>> innerFunc)
		{
			this.innerFunc=innerFunc;
		}

		public override FSharpFunc<string,string> Invoke(string value)
		{
			return new AntivirusStatus.ArchiveActionMetaPairFormatSecondArg(this.innerFunc.Invoke(value));
		}

	}

	/// <summary>
	/// Formats one metadata pair as "key: value" for the archive log line.
	/// </summary>
	[Serializable]
	internal sealed class ArchiveActionFormatMetaPair:FSharpFunc<KeyValuePair<string,string>,string>
	{
		[DebuggerNonUserCode]
		internal ArchiveActionFormatMetaPair()
		{
		}

		public override string Invoke(KeyValuePair<string,string> kvp)
		{
			FSharpFunc<string,FSharpFunc<string,string>> format=PrintfModule.PrintFormatToStringThen<FSharpFunc<string,FSharpFunc<string,string>>>(new Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<string,FSharpFunc<string,string>>,Unit,string,string,Tuple<string,string>>("%s: %s"));
			return FSharpFunc<string,string>.InvokeFast<string>(new AntivirusStatus.ArchiveActionMetaPairFormat(format),kvp.Key,kvp.Value);
		}

	}

	/// <summary>
	/// Joins the archive metadata pairs with ";" in key order.
	/// </summary>
	[Serializable]
	internal sealed class ArchiveActionJoinMetaData:FSharpFunc<FSharpMap<string,string>,string>
	{
		[DebuggerNonUserCode]
		internal ArchiveActionJoinMetaData()
		{
		}

		public override string Invoke(FSharpMap<string,string> meta)
		{
			return string.Join(";",SeqModule.Map<KeyValuePair<string,string>,string>(new AntivirusStatus.ArchiveActionFormatMetaPair(),meta));
		}

	}

	[Serializable]
	internal sealed class ArchiveActionLogWithMetaFormatThirdArg:FSharpFunc<string,string>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpFunc<string,string> innerFunc;

		[DebuggerNonUserCode]
		internal ArchiveActionLogWithMetaFormatThirdArg(FSharpFunc<string,string> innerFunc)
		{
			this.innerFunc=innerFunc;
		}

		public override string Invoke(string value)
		{
			return this.innerFunc.Invoke(value);
		}

	}

	[Serializable]
	internal sealed class ArchiveActionLogWithMetaFormatSecondArg:FSharpFunc<string,FSharpFunc<string,string>>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpFunc<string,FSharpFunc<string,string>> innerFunc;

		[DebuggerNonUserCode]
		internal ArchiveActionLogWithMetaFormatSecondArg(FSharpFunc<string,FSharpFunc<string,string>> innerFunc)
		{
			this.innerFunc=innerFunc;
		}

		public override FSharpFunc<string,string> Invoke(string value)
		{
			return new AntivirusStatus.ArchiveActionLogWithMetaFormatThirdArg(this.innerFunc.Invoke(value));
		}

	}

	[Serializable]
	internal sealed class ArchiveActionLogWithMetaFormat:FSharpFunc<string,FSharpFunc<string,FSharpFunc<string,string>>>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpFunc<string,FSharpFunc<string,FSharpFunc<string,string>>> innerFunc;

		[DebuggerNonUserCode]
		internal ArchiveActionLogWithMetaFormat(FSharpFunc<string,FSharpFunc<string,FSharpFunc<string,string>>> innerFunc)
		{
			this.innerFunc=innerFunc;
		}

		public override FSharpFunc<string,FSharpFunc<string,string>> Invoke(string value)
		{
			return new AntivirusStatus.ArchiveActionLogWithMetaFormatSecondArg(this.innerFunc.Invoke(value));
		}

	}

	[Serializable]
	internal sealed class ArchiveActionLogFormatSecondArg:FSharpFunc<string,string>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpFunc<string,string> innerFunc;

		[DebuggerNonUserCode]
		internal ArchiveActionLogFormatSecondArg(FSharpFunc<string,string> innerFunc)
		{
			this.innerFunc=innerFunc;
		}

		public override string Invoke(string value)
		{
			return this.innerFunc.Invoke(value);
		}

	}

	[Serializable]
	internal sealed class ArchiveActionLogFormat:FSharpFunc<string,FSharpFunc<string,string>>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpFunc<string,FSharpFunc<string,string>> innerFunc;

		[DebuggerNonUserCode]
		internal ArchiveActionLogFormat(FSharpFunc<string,FSharpFunc<string,string>> innerFunc)
		{
			this.innerFunc=innerFunc;
		}

		public override FSharpFunc<string,string> Invoke(string value)
		{
			return new AntivirusStatus.ArchiveActionLogFormatSecondArg(this.innerFunc.Invoke(value));
		}

	}

	/// <summary>
	/// Writes the archive log line and the action telemetry when ParameterStateV3 replies with
	/// Some.
	/// </summary>
	[Serializable]
	internal sealed class TelemetryArchiveAction:FSharpFunc<Tuple<ITelemetryAdapterV1,ILoggerAdapterV1>,Unit>
	{
		public IToolboxCustomNotificationV3 notification;
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public AddonActionStrings action;
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpOption<string> details;
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpOption<FSharpMap<string,string>> metaData;
		[DebuggerNonUserCode]
		internal TelemetryArchiveAction(IToolboxCustomNotificationV3 notification, AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string,string>> metaData)
		{
			this.notification=notification;
			this.action=action;
			this.details=details;
			this.metaData=metaData;
		}

		/// <summary>
		/// Same steps as TelemetryDismissAction. The line reads "&lt;action&gt;: archived",
		/// followed by " - " and the metadata when metadata is present.
		/// </summary>
		public override Unit Invoke(Tuple<ITelemetryAdapterV1,ILoggerAdapterV1> adapters)
		{
			ITelemetryAdapterV1 telemetryAdapter=adapters.Item1;
			ILoggerAdapterV1 loggerAdapter=adapters.Item2;
			string notificationId=this.notification.Id;
			int notificationVersion=this.notification.Version;
			FSharpOption<string> metaText=Microsoft.FSharp.Core.OptionModule.Map<FSharpMap<string,string>,string>(new AntivirusStatus.ArchiveActionJoinMetaData(),this.metaData);
			if(metaText!=null)
			{
				string joinedMeta=metaText.Value;
				FSharpFunc<string,FSharpFunc<string,FSharpFunc<string,string>>> format=PrintfModule.PrintFormatToStringThen<FSharpFunc<string,FSharpFunc<string,FSharpFunc<string,string>>>>(new Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<string,FSharpFunc<string,FSharpFunc<string,string>>>,Unit,string,string,Tuple<string,string,string>>("%s: %s - %s"));
				loggerAdapter.Info(notificationId,notificationVersion,FSharpFunc<string,string>.InvokeFast<string,string>(new AntivirusStatus.ArchiveActionLogWithMetaFormat(format),this.action.ToString(),"archived",joinedMeta));
			}
			else
			{
				FSharpFunc<string,FSharpFunc<string,string>> format=PrintfModule.PrintFormatToStringThen<FSharpFunc<string,FSharpFunc<string,string>>>(new Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<string,FSharpFunc<string,string>>,Unit,string,string,Tuple<string,string>>("%s: %s"));
				loggerAdapter.Info(notificationId,notificationVersion,FSharpFunc<string,string>.InvokeFast<string>(new AntivirusStatus.ArchiveActionLogFormat(format),this.action.ToString(),"archived"));
			}
			// The action telemetry is sent after the log line, with the details and metadata
			// passed through.
			telemetryAdapter.TrackAddonAction(notificationId,notificationVersion,this.action.ToString(),this.details,this.metaData);
			return null;
		}

	}

	/// <summary>
	/// Pairs the telemetry adapter and the logger for TelemetryArchiveAction.
	/// </summary>
	[Serializable]
	internal sealed class ArchiveActionAdaptersSelector:FSharpFunc<LoadParametersV3,Tuple<ITelemetryAdapterV1,ILoggerAdapterV1>>
	{
		[DebuggerNonUserCode]
		internal ArchiveActionAdaptersSelector()
		{
		}

		public override Tuple<ITelemetryAdapterV1,ILoggerAdapterV1> Invoke(LoadParametersV3 p)
		{
			return new  Tuple<ITelemetryAdapterV1,ILoggerAdapterV1>(p.telemetryAdapter,p.loggerAdapter);
		}

	}

	/// <summary>
	/// GetAdapters request for the archive branch.
	/// </summary>
	[Serializable]
	internal sealed class ArchiveActionAdaptersRequest:FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>>,LoadParameterMsgsV3>
	{
		[DebuggerNonUserCode]
		internal ArchiveActionAdaptersRequest()
		{
		}

		public override LoadParameterMsgsV3 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>> rc)
		{
			return LoadParameterMsgsV3.NewGetAdapters(rc);
		}

	}

	/// <summary>
	/// The Read classes mirror the Dismiss set. The only difference is that the log text says
	/// "read".
	/// </summary>
	[Serializable]
	internal sealed class ReadActionMetaPairFormatSecondArg:FSharpFunc<string,string>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpFunc<string,string> innerFunc;

		[DebuggerNonUserCode]
		internal ReadActionMetaPairFormatSecondArg(FSharpFunc<string,string> innerFunc)
		{
			this.innerFunc=innerFunc;
		}

		public override string Invoke(string value)
		{
			return this.innerFunc.Invoke(value);
		}

	}

	[Serializable]
	internal sealed class ReadActionMetaPairFormat:FSharpFunc<string,FSharpFunc<string,string>>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpFunc<string,FSharpFunc<string,string>> innerFunc;

		[DebuggerNonUserCode]
		internal ReadActionMetaPairFormat(FSharpFunc<string,FSharpFunc<string,string>> innerFunc)
		{
			this.innerFunc=innerFunc;
		}

		public override FSharpFunc<string,string> Invoke(string value)
		{
			return new AntivirusStatus.ReadActionMetaPairFormatSecondArg(this.innerFunc.Invoke(value));
		}

	}

	/// <summary>
	/// Formats one metadata pair for the read log line.
	/// </summary>
	[Serializable]
	internal sealed class ReadActionFormatMetaPair:FSharpFunc<KeyValuePair<string,string>,string>
	{
		[DebuggerNonUserCode]
		internal ReadActionFormatMetaPair()
		{
		}

		public override string Invoke(KeyValuePair<string,string> kvp)
		{
			FSharpFunc<string,FSharpFunc<string,string>> format=PrintfModule.PrintFormatToStringThen<FSharpFunc<string,FSharpFunc<string,string>>>(new Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<string,FSharpFunc<string,string>>,Unit,string,string,Tuple<string,string>>("%s: %s"));
			return FSharpFunc<string,string>.InvokeFast<string>(new AntivirusStatus.ReadActionMetaPairFormat(format),kvp.Key,kvp.Value);
		}

	}

	/// <summary>
	/// Joins the read metadata pairs with ";" in key order.
	/// </summary>
	[Serializable]
	internal sealed class ReadActionJoinMetaData:FSharpFunc<FSharpMap<string,string>,string>
	{
		[DebuggerNonUserCode]
		internal ReadActionJoinMetaData()
		{
		}

		public override string Invoke(FSharpMap<string,string> meta)
		{
			return string.Join(";",SeqModule.Map<KeyValuePair<string,string>,string>(new AntivirusStatus.ReadActionFormatMetaPair(),meta));
		}

	}

	[Serializable]
	internal sealed class ReadActionLogWithMetaFormatThirdArg:FSharpFunc<string,string>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpFunc<string,string> innerFunc;

		[DebuggerNonUserCode]
		internal ReadActionLogWithMetaFormatThirdArg(FSharpFunc<string,string> innerFunc)
		{
			this.innerFunc=innerFunc;
		}

		public override string Invoke(string value)
		{
			return this.innerFunc.Invoke(value);
		}

	}

	[Serializable]
	internal sealed class ReadActionLogWithMetaFormatSecondArg:FSharpFunc<string,FSharpFunc<string,string>>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpFunc<string,FSharpFunc<string,string>> innerFunc;

		[DebuggerNonUserCode]
		internal ReadActionLogWithMetaFormatSecondArg(FSharpFunc<string,FSharpFunc<string,string>> innerFunc)
		{
			this.innerFunc=innerFunc;
		}

		public override FSharpFunc<string,string> Invoke(string value)
		{
			return new AntivirusStatus.ReadActionLogWithMetaFormatThirdArg(this.innerFunc.Invoke(value));
		}

	}

	[Serializable]
	internal sealed class ReadActionLogWithMetaFormat:FSharpFunc<string,FSharpFunc<string,FSharpFunc<string,string>>>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpFunc<string,FSharpFunc<string,FSharpFunc<string,string>>> innerFunc;

		[DebuggerNonUserCode]
		internal ReadActionLogWithMetaFormat(FSharpFunc<string,FSharpFunc<string,FSharpFunc<string,string>>> innerFunc)
		{
			this.innerFunc=innerFunc;
		}

		public override FSharpFunc<string,FSharpFunc<string,string>> Invoke(string value)
		{
			return new AntivirusStatus.ReadActionLogWithMetaFormatSecondArg(this.innerFunc.Invoke(value));
		}

	}

	[Serializable]
	internal sealed class ReadActionLogFormatSecondArg:FSharpFunc<string,string>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpFunc<string,string> innerFunc;

		[DebuggerNonUserCode]
		internal ReadActionLogFormatSecondArg(FSharpFunc<string,string> innerFunc)
		{
			this.innerFunc=innerFunc;
		}

		public override string Invoke(string value)
		{
			return this.innerFunc.Invoke(value);
		}

	}

	[Serializable]
	internal sealed class ReadActionLogFormat:FSharpFunc<string,FSharpFunc<string,string>>
	{
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpFunc<string,FSharpFunc<string,string>> innerFunc;

		[DebuggerNonUserCode]
		internal ReadActionLogFormat(FSharpFunc<string,FSharpFunc<string,string>> innerFunc)
		{
			this.innerFunc=innerFunc;
		}

		public override FSharpFunc<string,string> Invoke(string value)
		{
			return new AntivirusStatus.ReadActionLogFormatSecondArg(this.innerFunc.Invoke(value));
		}

	}

	/// <summary>
	/// Writes the read log line and the action telemetry when ParameterStateV3 replies with Some.
	/// </summary>
	[Serializable]
	internal sealed class TelemetryReadAction:FSharpFunc<Tuple<ITelemetryAdapterV1,ILoggerAdapterV1>,Unit>
	{
		public IToolboxCustomNotificationV3 notification;
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public AddonActionStrings action;
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpOption<string> details;
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		public FSharpOption<FSharpMap<string,string>> metaData;
		[DebuggerNonUserCode]
		internal TelemetryReadAction(IToolboxCustomNotificationV3 notification, AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string,string>> metaData)
		{
			this.notification=notification;
			this.action=action;
			this.details=details;
			this.metaData=metaData;
		}

		/// <summary>
		/// Same steps as TelemetryDismissAction. The line reads "&lt;action&gt;: read", followed by
		/// the metadata when metadata is present.
		/// </summary>
		public override Unit Invoke(Tuple<ITelemetryAdapterV1,ILoggerAdapterV1> adapters)
		{
			ITelemetryAdapterV1 telemetryAdapter=adapters.Item1;
			ILoggerAdapterV1 loggerAdapter=adapters.Item2;
			string notificationId=this.notification.Id;
			int notificationVersion=this.notification.Version;
			FSharpOption<string> metaText=Microsoft.FSharp.Core.OptionModule.Map<FSharpMap<string,string>,string>(new AntivirusStatus.ReadActionJoinMetaData(),this.metaData);
			if(metaText!=null)
			{
				string joinedMeta=metaText.Value;
				FSharpFunc<string,FSharpFunc<string,FSharpFunc<string,string>>> format=PrintfModule.PrintFormatToStringThen<FSharpFunc<string,FSharpFunc<string,FSharpFunc<string,string>>>>(new Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<string,FSharpFunc<string,FSharpFunc<string,string>>>,Unit,string,string,Tuple<string,string,string>>("%s: %s - %s"));
				loggerAdapter.Info(notificationId,notificationVersion,FSharpFunc<string,string>.InvokeFast<string,string>(new AntivirusStatus.ReadActionLogWithMetaFormat(format),this.action.ToString(),"read",joinedMeta));
			}
			else
			{
				FSharpFunc<string,FSharpFunc<string,string>> format=PrintfModule.PrintFormatToStringThen<FSharpFunc<string,FSharpFunc<string,string>>>(new Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<string,FSharpFunc<string,string>>,Unit,string,string,Tuple<string,string>>("%s: %s"));
				loggerAdapter.Info(notificationId,notificationVersion,FSharpFunc<string,string>.InvokeFast<string>(new AntivirusStatus.ReadActionLogFormat(format),this.action.ToString(),"read"));
			}
			// The action telemetry follows the log line.
			telemetryAdapter.TrackAddonAction(notificationId,notificationVersion,this.action.ToString(),this.details,this.metaData);
			return null;
		}

	}

	/// <summary>
	/// Pairs the telemetry adapter and the logger for TelemetryReadAction.
	/// </summary>
	[Serializable]
	internal sealed class ReadActionAdaptersSelector:FSharpFunc<LoadParametersV3,Tuple<ITelemetryAdapterV1,ILoggerAdapterV1>>
	{
		[DebuggerNonUserCode]
		internal ReadActionAdaptersSelector()
		{
		}

		public override Tuple<ITelemetryAdapterV1,ILoggerAdapterV1> Invoke(LoadParametersV3 p)
		{
			return new  Tuple<ITelemetryAdapterV1,ILoggerAdapterV1>(p.telemetryAdapter,p.loggerAdapter);
		}

	}

	/// <summary>
	/// GetAdapters request for the read branch.
	/// </summary>
	[Serializable]
	internal sealed class ReadActionAdaptersRequest:FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>>,LoadParameterMsgsV3>
	{
		[DebuggerNonUserCode]
		internal ReadActionAdaptersRequest()
		{
		}

		public override LoadParameterMsgsV3 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>> rc)
		{
			return LoadParameterMsgsV3.NewGetAdapters(rc);
		}

	}

	/// <summary>
	/// Carries out a user action on the shown notice. What it writes to Status lasts until
	/// WarningTriggerResolver sees a changed result and removes it.
	/// </summary>
	[Serializable]
	internal sealed class AntivirusActionHandler:FSharpFunc<IAppStateDataStoreAdapterV1,FSharpChoice<Unit,ChoiceMessage>>
	{
		public string notificationEvent;
		public LoadParametersV3 loadParameters;
		public IToolboxCustomNotificationV3 notification;
		[DebuggerNonUserCode]
		internal AntivirusActionHandler(string notificationEvent, LoadParametersV3 loadParameters, IToolboxCustomNotificationV3 notification)
		{
			this.notificationEvent=notificationEvent;
			this.loadParameters=loadParameters;
			this.notification=notification;
		}

		/// <summary>
		/// Every branch returns success. Failures can only come from getting the store, before this
		/// method runs.
		/// </summary>
		public override FSharpChoice<Unit,ChoiceMessage> Invoke(IAppStateDataStoreAdapterV1 appState)
		{
			// Event names are compared ordinal and case-sensitive, so "Dismiss" falls through to
			// the last branch and does nothing.
			if(string.Equals(this.notificationEvent,"dismiss"))
			{
				ITelemetryAdapterV1 telemetryAdapter=this.loadParameters.telemetryAdapter;
				string notificationId=this.notification.Id;
				FSharpOption<string> idOption=FSharpOption<string>.Some(notificationId);
				int notificationVersion=this.notification.Version;
				// Only dismiss and windows_security record a click. This click uses the telemetry
				// adapter held in loadParameters, while the log line and action telemetry below
				// use the adapters returned by ParameterStateV3.
				telemetryAdapter.TrackClick("button_dismiss","/notifications/details",idOption,FSharpOption<int>.Some(notificationVersion),"navigate",FSharpOption<string>.Some("/notifications/overview"),null);
				AddonActionStrings action=AddonActionStrings.SetAppstateValue;
				FSharpOption<string> details=FSharpOption<string>.Some("dismissed");
				FSharpOption<FSharpMap<string,string>> metaData=null;
				// If ParameterStateV3 replies with None, neither the log line nor the action
				// telemetry is written. The Status entry below is still set.
				Microsoft.FSharp.Core.OptionModule.Iterate<Tuple<ITelemetryAdapterV1,ILoggerAdapterV1>>(new AntivirusStatus.TelemetryDismissAction(notification,action,details,metaData),Microsoft.FSharp.Core.OptionModule.Map<LoadParametersV3,Tuple<ITelemetryAdapterV1,ILoggerAdapterV1>>(new AntivirusStatus.DismissActionAdaptersSelector(),Addon.Common.UtilitiesV3.ParameterStateV3.PostAndReply<FSharpOption<LoadParametersV3>>(new AntivirusStatus.DismissActionAdaptersRequest(),null)));
				// Status "dismissed" lasts until WarningTriggerResolver sees a changed result and
				// removes the entry.
				appState.AddEntry("notification.Antivirus.Status.Warning.Status","dismissed");
				return FSharpChoice<Unit,ChoiceMessage>.NewChoice1Of2(null);
			}
			else if(string.Equals(this.notificationEvent,"archive"))
			{
				// Archive records no click. It logs, tracks the action and then stores Status
				// "archived".
				AddonActionStrings action=AddonActionStrings.SetAppstateValue;
				FSharpOption<string> details=FSharpOption<string>.Some("archived");
				FSharpOption<FSharpMap<string,string>> metaData=null;
				Microsoft.FSharp.Core.OptionModule.Iterate<Tuple<ITelemetryAdapterV1,ILoggerAdapterV1>>(new AntivirusStatus.TelemetryArchiveAction(notification,action,details,metaData),Microsoft.FSharp.Core.OptionModule.Map<LoadParametersV3,Tuple<ITelemetryAdapterV1,ILoggerAdapterV1>>(new AntivirusStatus.ArchiveActionAdaptersSelector(),Addon.Common.UtilitiesV3.ParameterStateV3.PostAndReply<FSharpOption<LoadParametersV3>>(new AntivirusStatus.ArchiveActionAdaptersRequest(),null)));
				// Kept until the next change of result, just like "dismissed".
				appState.AddEntry("notification.Antivirus.Status.Warning.Status","archived");
				return FSharpChoice<Unit,ChoiceMessage>.NewChoice1Of2(null);
			}
			else if(string.Equals(this.notificationEvent,"read"))
			{
				// Read works the same way as archive, but it stores Status "read".
				AddonActionStrings action=AddonActionStrings.SetAppstateValue;
				FSharpOption<string> details=FSharpOption<string>.Some("read");
				FSharpOption<FSharpMap<string,string>> metaData=null;
				Microsoft.FSharp.Core.OptionModule.Iterate<Tuple<ITelemetryAdapterV1,ILoggerAdapterV1>>(new AntivirusStatus.TelemetryReadAction(notification,action,details,metaData),Microsoft.FSharp.Core.OptionModule.Map<LoadParametersV3,Tuple<ITelemetryAdapterV1,ILoggerAdapterV1>>(new AntivirusStatus.ReadActionAdaptersSelector(),Addon.Common.UtilitiesV3.ParameterStateV3.PostAndReply<FSharpOption<LoadParametersV3>>(new AntivirusStatus.ReadActionAdaptersRequest(),null)));
				appState.AddEntry("notification.Antivirus.Status.Warning.Status","read");
				return FSharpChoice<Unit,ChoiceMessage>.NewChoice1Of2(null);
			}
			else if(string.Equals(this.notificationEvent,"windows_security"))
			{
				ITelemetryAdapterV1 telemetryAdapter=this.loadParameters.telemetryAdapter;
				string notificationId=this.notification.Id;
				FSharpOption<string> idOption=FSharpOption<string>.Some(notificationId);
				int notificationVersion=this.notification.Version;
				// Only a click with action "open_url" is recorded here. App state is not changed,
				// so the notice keeps its current status.
				telemetryAdapter.TrackClick("button_windows_security","/notifications/details",idOption,FSharpOption<int>.Some(notificationVersion),"open_url",FSharpOption<string>.Some("ms-settings:windowsdefender"),null);
				return FSharpChoice<Unit,ChoiceMessage>.NewChoice1Of2(null);
			}
			else
			{
				// Unknown events succeed with no effect, so the caller never gets an error for
				// them.
				return FSharpChoice<Unit,ChoiceMessage>.NewChoice1Of2(null);
			}
		}

	}
}
