using System;
using System.Globalization;
using Microsoft.FSharp.Core;

/// <summary>
/// The types that the add-on and its host exchange: the page state, the trigger result and the
/// antivirus conditions.
/// </summary>
[CompilationMapping(SourceConstructFlags.Module)]
public static class TestInterfaces
{
	[Serializable]
	[CompilationMapping(SourceConstructFlags.RecordType)]
	public sealed class HtmlState
	{
		public string Title { get; }
		public string Body { get; }
		public DateTime DisplayDate { get; }

		public HtmlState(string title, string body, DateTime displayDate)
		{
			this.Title=title;
			this.Body=body;
			this.DisplayDate=displayDate;
		}
	}

	[Serializable]
	[CompilationMapping(SourceConstructFlags.RecordType)]
	public sealed class TriggerResources
	{
		public AntivirusResult result { get; }
		public DateTime displayDate { get; }
		public FSharpOption<string> deviceName { get; }

		public TriggerResources(AntivirusResult result, DateTime displayDate, FSharpOption<string> deviceName)
		{
			this.result=result;
			this.displayDate=displayDate;
			this.deviceName=deviceName;
		}
	}

	[Serializable]
	[CompilationMapping(SourceConstructFlags.SumType)]
	public sealed class AntivirusResult : IEquatable<AntivirusResult>
	{
		public static class Tags
		{
			public const int NotInstalled=0;
			public const int Disabled=1;
			public const int OutOfDate=2;
		}

		public int Tag { get; }

		private AntivirusResult(int tag)
		{
			this.Tag=tag;
		}

		public static AntivirusResult NotInstalled { get; } = new AntivirusResult(Tags.NotInstalled);
		public static AntivirusResult Disabled { get; } = new AntivirusResult(Tags.Disabled);
		public static AntivirusResult OutOfDate { get; } = new AntivirusResult(Tags.OutOfDate);

		public bool IsNotInstalled => this.Tag==Tags.NotInstalled;
		public bool IsDisabled => this.Tag==Tags.Disabled;
		public bool IsOutOfDate => this.Tag==Tags.OutOfDate;

		public bool Equals(AntivirusResult other) => other!=null && other.Tag==this.Tag;
		public override bool Equals(object obj) => this.Equals(obj as AntivirusResult);
		public override int GetHashCode() => this.Tag;
		public override string ToString() => this.IsNotInstalled ? "NotInstalled" : this.IsDisabled ? "Disabled" : "OutOfDate";
	}

	/// <summary>
	/// The lower-case name of the result, as the add-on stores it in app state.
	/// </summary>
	public static string resultToString(AntivirusResult result)
	{
		return result.ToString().ToLowerInvariant();
	}

	/// <summary>
	/// The short date and time pattern of the language's culture; the invariant culture's when the
	/// language is unknown.
	/// </summary>
	public static string getDateTimeFormat(string language)
	{
		DateTimeFormatInfo format;
		try
		{
			format=CultureInfo.GetCultureInfo(language ?? "").DateTimeFormat;
		}
		catch(CultureNotFoundException)
		{
			format=CultureInfo.InvariantCulture.DateTimeFormat;
		}
		return format.ShortDatePattern+" "+format.ShortTimePattern;
	}
}
