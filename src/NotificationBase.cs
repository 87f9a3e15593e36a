using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using AddOn.Interfaces.V1;
using Addon.Interfaces.V3;
using ChoiceMessage = Addon.Common.Utilities.ChoiceMessage;

/// <summary>
/// The base of a notification add-on: the host calls checkTriggering, then buildHtml, then
/// handleAction for the user's clicks. The module also holds the helpers that add-ons share.
/// </summary>
[CompilationMapping(SourceConstructFlags.Module)]
public static class NotificationBase
{
	[Serializable]
	public abstract class dl
	{
		public abstract FSharpChoice<string,ChoiceMessage> buildHtml(LoadParametersV3 loadParameters, IToolboxCustomNotificationV3 notification, System.Reflection.Assembly assembly, TestInterfaces.HtmlState htmlState);

		public abstract FSharpChoice<TestInterfaces.TriggerResources,ChoiceMessage> checkTriggering(LoadParametersV3 loadParameters, IToolboxCustomNotificationV3 notification);

		public abstract FSharpChoice<Unit,ChoiceMessage> handleAction(string notificationEvent, IEnumerable<Tuple<string,string>> arguments, LoadParametersV3 loadParameters, IToolboxCustomNotificationV3 notification);
	}

	/// <summary>
	/// Text of the embedded resource whose name is, or ends with ".", name. A missing resource is
	/// an Except failure, so the chain that asked for it stops there.
	/// </summary>
	public static FSharpChoice<string,ChoiceMessage> loadResource(string name, System.Reflection.Assembly assembly)
	{
		try
		{
			string resourceName=assembly.GetManifestResourceNames().FirstOrDefault(n => n==name || n.EndsWith("."+name,StringComparison.Ordinal));
			if(resourceName==null)
			{
				return FSharpChoice<string,ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewExcept(new Tuple<Exception,string>(new FileNotFoundException("Embedded resource not found",name),"loadResource")));
			}
			using(StreamReader reader=new StreamReader(assembly.GetManifestResourceStream(resourceName)))
			{
				return FSharpChoice<string,ChoiceMessage>.NewChoice1Of2(reader.ReadToEnd());
			}
		}
		catch(Exception ex)
		{
			return FSharpChoice<string,ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewExcept(new Tuple<Exception,string>(ex,"loadResource")));
		}
	}

	/// <summary>
	/// The host's app-state store, or a FailureAppstate action when the parameters hold none.
	/// </summary>
	public static FSharpChoice<IAppStateDataStoreAdapterV1,ChoiceMessage> getAppstate(LoadParametersV3 loadParameters)
	{
		if(loadParameters.appStateAdapter==null)
		{
			return FSharpChoice<IAppStateDataStoreAdapterV1,ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewAction(new Tuple<Addon.Common.Utilities.AddonActionStrings,FSharpOption<string>,FSharpOption<Microsoft.FSharp.Collections.FSharpMap<string,string>>>(Addon.Common.Utilities.AddonActionStrings.FailureAppstate,FSharpOption<string>.Some("appstate_missing"),null)));
		}
		return FSharpChoice<IAppStateDataStoreAdapterV1,ChoiceMessage>.NewChoice1Of2(loadParameters.appStateAdapter);
	}

	/// <summary>
	/// "rtl" for the right-to-left languages (Arabic, Hebrew, Persian, Urdu), "ltr" otherwise.
	/// Only the language part before a '-' or '_' counts.
	/// </summary>
	public static string textDirection(LoadParametersV3 loadParameters)
	{
		string language=(loadParameters.reaverAdapter.GetLocale().language ?? "").ToLowerInvariant().Split('-','_')[0];
		return (language=="ar" || language=="he" || language=="fa" || language=="ur") ? "rtl" : "ltr";
	}

	/// <summary>
	/// Messages of the add-on state agent that AddonAgents.AgentHost starts.
	/// </summary>
	[Serializable]
	public abstract class AddonState
	{
	}

	/// <summary>
	/// The add-on state agent's body: it takes each message in turn and waits for the next.
	/// </summary>
	[Serializable]
	internal sealed class AddonStateLoop : FSharpFunc<FSharpMailboxProcessor<AddonState>,FSharpAsync<Unit>>
	{
		public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<AddonState> inbox)
		{
			return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<AddonState,Unit>(inbox.Receive(null),new AddonStateNext(inbox));
		}
	}

	[Serializable]
	internal sealed class AddonStateNext : FSharpFunc<AddonState,FSharpAsync<Unit>>
	{
		public FSharpMailboxProcessor<AddonState> inbox;

		internal AddonStateNext(FSharpMailboxProcessor<AddonState> inbox)
		{
			this.inbox=inbox;
		}

		public override FSharpAsync<Unit> Invoke(AddonState message)
		{
			return new AddonStateLoop().Invoke(this.inbox);
		}
	}
}
