/*
 * Defines a two-case message union, LoadParameterMsgs, and a set of add-on entry points for
 * resumable downloads, process runs, manifest and CSV downloads and string translation. The Load
 * case carries load parameters, and the GetAdapters case carries a reply channel for an optional
 * LoadParametersV1. Each entry point packs its arguments into a closure object and runs it through
 * Utilities.RunEither with Utilities.either. It returns an F# Choice whose second case is a
 * Utilities.ChoiceMessage. The Helper variants take a log function, and in some cases a telemetry
 * function, from the caller, while the plain V1 variants build defaults. Translation lookups retry
 * the default language only when the string is missing.
 */
using AddOn.Interfaces.V1;
using FSharp.Data.Runtime.BaseTypes;
using IReaverAdapter.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Addon.Common
{
	public static partial class UtilitiesV1
	{
		[Serializable]
		[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
		[DebuggerDisplay("{__DebugDisplay(),nq}")]
		[CompilationMapping(SourceConstructFlags.SumType)]
		public abstract partial class LoadParameterMsgs : IEquatable<LoadParameterMsgs>, IStructuralEquatable
		{
			/// <summary>
			/// The constructor is internal, so outside code cannot add cases. Values are made
			/// through NewLoad and NewGetAdapters, which keeps Tag, the Is properties and equality
			/// in step with the two cases.
			/// </summary>
			[DebuggerNonUserCode]
			internal LoadParameterMsgs()
			{
			}

			/// <summary>
			/// The index 0 here is the same number that Tag reports for a Load value.
			/// </summary>
			[CompilationMapping(SourceConstructFlags.UnionCase, 0)]
			public static LoadParameterMsgs NewLoad(LoadParametersV1 item)
			{
				return new LoadParameterMsgs.Load(item);
			}

			[DebuggerNonUserCode]
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public bool IsLoad
			{
				[DebuggerNonUserCode]
				get
				{
					// This is a type test on the case subclass; no tag field is stored in the
					// value.
					return this is LoadParameterMsgs.Load;
				}
			}

			/// <summary>
			/// The channel expects an FSharpOption&lt;LoadParametersV1&gt; reply, so whoever
			/// answers can send None when it has no parameters. Index 1 matches Tag.
			/// </summary>
			[CompilationMapping(SourceConstructFlags.UnionCase, 1)]
			public static LoadParameterMsgs NewGetAdapters(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> item)
			{
				return new LoadParameterMsgs.GetAdapters(item);
			}

			[DebuggerNonUserCode]
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public bool IsGetAdapters
			{
				[DebuggerNonUserCode]
				get
				{
					return this is LoadParameterMsgs.GetAdapters;
				}
			}

			[DebuggerNonUserCode]
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			public int Tag
			{
				[DebuggerNonUserCode]
				get
				{
					int result;
					// Tag is derived from the runtime type: GetAdapters gives 1, and anything else
					// (the Load case) gives 0. Equals and GetHashCode compute the same numbers
					// inline rather than reading this property.
					if (this is LoadParameterMsgs.GetAdapters)
					{
						result = 1;
					}
					else
					{
						result = 0;
					}
					return result;
				}
			}

			[SpecialName]
			[DebuggerNonUserCode]
			internal object __DebugDisplay()
			{
				// Formats the value with F#'s structured %A printer for the debugger window;
				// ToString below uses the same printer with different flags.
				return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<UtilitiesV1.LoadParameterMsgs, string>>(new PrintfFormat<FSharpFunc<UtilitiesV1.LoadParameterMsgs, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
			}

			public override string ToString()
			{
				return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<UtilitiesV1.LoadParameterMsgs, string>>(new PrintfFormat<FSharpFunc<UtilitiesV1.LoadParameterMsgs, string>, Unit, string, string, UtilitiesV1.LoadParameterMsgs>("%+A")).Invoke(this);
			}

			public int GetHashCode(IEqualityComparer comp)
			{
				if (this != null)
				{
					// Each case's hash is seeded with its tag, so equal items in different cases
					// hash apart. For Load the seed is 0, so the shift term is 0 and the result is
					// -1640531527 plus the item's hash. For GetAdapters the seed is 1, so (1 << 6)
					// + (1 >> 2) = 64 and the result is -1640531527 + itemHash + 64.
					int hash = 0;
					if (this is LoadParameterMsgs.Load)
					{
						LoadParameterMsgs.Load load = (LoadParameterMsgs.Load)this;
						hash = 0;
						hash = -1640531527 + (load.item.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
						return hash;
					}
					// This cast is unchecked: any value that is not Load is treated as
					// GetAdapters, which is the same rule Tag uses.
					LoadParameterMsgs.GetAdapters getAdapters = (LoadParameterMsgs.GetAdapters)this;
					hash = 1;
					// The channel is hashed through F# generic hashing with comp, the same
					// comparer path that Equals(object, comp) uses for it, so the two agree.
					hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>>(comp, getAdapters.item) + ((hash << 6) + (hash >> 2)));
					return hash;
				}
				return 0;
			}

			public sealed override int GetHashCode()
			{
				// Defers to the comparer overload with F#'s generic equality comparer, so both
				// hash methods give the same number for a value.
				return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
			}

			/// <summary>
			/// Two messages are equal only when their tags match and their items are equal under
			/// comp. A Load never equals a GetAdapters, and an obj that is not a LoadParameterMsgs
			/// gives false.
			/// </summary>
			public bool Equals(object obj, IEqualityComparer comp)
			{
				bool result;
				if (this != null)
				{
					LoadParameterMsgs other = obj as LoadParameterMsgs;
					if (other != null)
					{
						int thisTag;
						if (this is LoadParameterMsgs.GetAdapters)
						{
							thisTag = 1;
						}
						else
						{
							thisTag = 0;
						}
						int otherTag;
						if (other is LoadParameterMsgs.GetAdapters)
						{
							otherTag = 1;
						}
						else
						{
							otherTag = 0;
						}
						// Tags are compared before the casts below, so both sides are known to be
						// the same case when they are cast.
						if (thisTag == otherTag)
						{
							LoadParameterMsgs thisMsg = this;
							if (thisMsg is LoadParameterMsgs.Load)
							{
								LoadParameterMsgs.Load load = (LoadParameterMsgs.Load)thisMsg;
								LoadParameterMsgs.Load otherLoad = (LoadParameterMsgs.Load)other;
								LoadParametersV1 thisItem = load.item;
								LoadParametersV1 otherItem = otherLoad.item;
								// Load items compare through LoadParametersV1's own comparer-aware
								// Equals, so comp reaches the fields of the parameters.
								result = thisItem.Equals(otherItem, comp);
							}
							else
							{
								LoadParameterMsgs.GetAdapters getAdapters = (LoadParameterMsgs.GetAdapters)thisMsg;
								LoadParameterMsgs.GetAdapters otherGetAdapters = (LoadParameterMsgs.GetAdapters)other;
								result = LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>>(comp, getAdapters.item, otherGetAdapters.item);
							}
						}
						else
						{
							result = false;
						}
					}
					else
					{
						result = false;
					}
				}
				else
				{
					result = (obj == null);
				}
				return result;
			}

			/// <summary>
			/// Follows the same tag-then-item rule as Equals(object, comp), but without a comparer.
			/// Load items use LoadParametersV1.Equals, and reply channels use F#'s
			/// equivalence-relation generic equality.
			/// </summary>
			public bool Equals(LoadParameterMsgs obj)
			{
				bool result;
				if (this != null)
				{
					if (obj != null)
					{
						int thisTag;
						if (this is LoadParameterMsgs.GetAdapters)
						{
							thisTag = 1;
						}
						else
						{
							thisTag = 0;
						}
						int otherTag;
						if (obj is LoadParameterMsgs.GetAdapters)
						{
							otherTag = 1;
						}
						else
						{
							otherTag = 0;
						}
						if (thisTag == otherTag)
						{
							LoadParameterMsgs thisMsg = this;
							if (thisMsg is LoadParameterMsgs.Load)
							{
								LoadParameterMsgs.Load load = (LoadParameterMsgs.Load)thisMsg;
								LoadParameterMsgs.Load otherLoad = (LoadParameterMsgs.Load)obj;
								result = load.item.Equals(otherLoad.item);
							}
							else
							{
								LoadParameterMsgs.GetAdapters getAdapters = (LoadParameterMsgs.GetAdapters)thisMsg;
								LoadParameterMsgs.GetAdapters otherGetAdapters = (LoadParameterMsgs.GetAdapters)obj;
								result = LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>>(getAdapters.item, otherGetAdapters.item);
							}
						}
						else
						{
							result = false;
						}
					}
					else
					{
						result = false;
					}
				}
				else
				{
					result = (obj == null);
				}
				return result;
			}
		}

		/// <summary>
		/// There is one count per parameter, so F# sees five curried arguments and may partially
		/// apply the method; C# passes all five at once.
		/// </summary>
		[CompilationArgumentCounts(new int[]
		{
			1,
			1,
			1,
			1,
			1
		})]
		public static FSharpChoice<Unit, Utilities.ChoiceMessage> DownloadWithResumeHelperV1<T>(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
		{
			// Binds addon, resources and both caller functions into one function of action,
			// optional string, optional map and log level. The helpers below can then report
			// without carrying addon or the two functions themselves.
			FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack = new UtilitiesV1.ResumeDownloadTelemetryContext<T>(addon, downloaderResources, telemetryFunction, logFunction);
			// The four helpers are generic closures sharing downloaderResources and logAndTrack;
			// only requestHeader also gets appstate. They are handed to the body, which decides
			// when each one runs.
			FSharpTypeFunc writeHelper = new UtilitiesV1.ResumeFileWriter(downloaderResources, logAndTrack);
			FSharpTypeFunc tryDeleteBaseDir = new UtilitiesV2.ResumeFolderCleanerFactory(downloaderResources, logAndTrack);
			FSharpTypeFunc verifyFile = new UtilitiesV2.ResumeSizeValidatorFactory(downloaderResources, logAndTrack);
			FSharpTypeFunc requestHeader = new UtilitiesV2.EtagHeadRequestFactory(appstate, downloaderResources, logAndTrack);
			FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> outcome;
			try
			{
				// Runs the download body through the either builder. An exception that escapes is
				// turned into EarlyFailure Except tagged "failure_download_resume_helper", so the
				// method reports it instead of throwing.
				outcome = Utilities.RunEither<Unit, Utilities.ChoiceOverload<Unit>>(Utilities.either, new UtilitiesV1.ResumeDownloadBody<T>(addon, appstate, downloaderResources, logFunction, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestHeader));
			}
			catch (Exception exception)
			{
				outcome = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(exception, "failure_download_resume_helper"))));
			}
			// Only EarlyFailure is passed on as Choice2Of2 with its message. Any other
			// ChoiceOverload failure case falls through to the success value below.
			if (outcome.IsChoice2Of2)
			{
				FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.Choice2Of2 failure = (FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.Choice2Of2)outcome;
				if (failure.Item is Utilities.ChoiceOverload<Unit>.EarlyFailure)
				{
					Utilities.ChoiceMessage message = ((Utilities.ChoiceOverload<Unit>.EarlyFailure)failure.Item).item;
					return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(message);
				}
			}
			// F# represents unit as null, so this is Choice1Of2 ().
			return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
		}

		[CompilationArgumentCounts(new int[]
		{
			1,
			1,
			1
		})]
		public static FSharpChoice<Unit, Utilities.ChoiceMessage> DownloadWithResumeV1<T>(T addon, IAppStateDataStoreAdapterV1 appstate, Utilities.ResumeDownloaderResources downloaderResources)
		{
			// These are the default telemetry and log closures. The setup that follows matches the
			// helper's, but the body run below is ResumeCompletionCheck rather than
			// ResumeDownloadBody.
			FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction = new UtilitiesV1.ResumeDownloadTelemetryFunction<T>();
			FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction = new UtilitiesV1.ResumeDownloadLogFunction<T>();
			// The default telemetry and log functions report through the adapters loaded into
			// ParameterStateV1; before a Load they report nothing. Use the helper variant to pass
			// other functions.
			FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<Utilities.LogLevel, Unit>>>> logAndTrack = new UtilitiesV1.ResumeDownloadTelemetryContext<T>(addon, downloaderResources, telemetryFunction, logFunction);
			FSharpTypeFunc writeHelper = new UtilitiesV1.ResumeFileWriter(downloaderResources, logAndTrack);
			FSharpTypeFunc tryDeleteBaseDir = new UtilitiesV2.ResumeFolderCleanerFactory(downloaderResources, logAndTrack);
			FSharpTypeFunc verifyFile = new UtilitiesV2.ResumeSizeValidatorFactory(downloaderResources, logAndTrack);
			FSharpTypeFunc requestHeader = new UtilitiesV2.EtagHeadRequestFactory(appstate, downloaderResources, logAndTrack);
			FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>> outcome;
			try
			{
				// Exceptions are wrapped and failures folded as in the helper: an escaped
				// exception becomes EarlyFailure Except "failure_download_resume_helper", and only
				// EarlyFailure comes back as Choice2Of2.
				outcome = Utilities.RunEither<Unit, Utilities.ChoiceOverload<Unit>>(Utilities.either, new UtilitiesV1.ResumeCompletionCheck<T>(addon, appstate, downloaderResources, logFunction, logAndTrack, writeHelper, tryDeleteBaseDir, verifyFile, requestHeader));
			}
			catch (Exception exception)
			{
				outcome = FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.NewChoice2Of2(Utilities.ChoiceOverload<Unit>.NewEarlyFailure(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(exception, "failure_download_resume_helper"))));
			}
			if (outcome.IsChoice2Of2)
			{
				FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.Choice2Of2 failure = (FSharpChoice<Unit, Utilities.ChoiceOverload<Unit>>.Choice2Of2)outcome;
				if (failure.Item is Utilities.ChoiceOverload<Unit>.EarlyFailure)
				{
					Utilities.ChoiceMessage message = ((Utilities.ChoiceOverload<Unit>.EarlyFailure)failure.Item).item;
					return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(message);
				}
			}
			return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
		}

		[CompilationArgumentCounts(new int[]
		{
			1,
			1,
			1,
			1
		})]
		public static FSharpChoice<Unit, Utilities.ChoiceMessage> ExecuteProcessWithExitCode<T>(T addon, string executablePath, IReaverAdapterV1 reaverAdapter, bool trackAddon)
		{
			FSharpChoice<Unit, Utilities.ChoiceMessage> result;
			try
			{
				// ProcessExecutionWorkflow holds the whole run, including its use of trackAddon
				// and the reaver adapter; its Choice result is returned unchanged, with no folding
				// of failure cases.
				result = Utilities.RunEither<Unit, Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV1.ProcessExecutionWorkflow<T>(addon, executablePath, reaverAdapter, trackAddon));
			}
			catch (Exception exception)
			{
				// An escaped exception becomes Choice2Of2 Except tagged "driver_install_failure",
				// so callers can tell it apart from a failure the workflow returned itself.
				result = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(exception, "driver_install_failure")));
			}
			return result;
		}

		[CompilationArgumentCounts(new int[]
		{
			1,
			1,
			1,
			1,
			1,
			1,
			1
		})]
		public static FSharpChoice<byte[], Utilities.ChoiceMessage> DownloadManifestFileHelperV1<T>(FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction, bool trackAction, T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl)
		{
			// There is no try/catch here, unlike the resume and process entry points. What the
			// caller sees for an exception from DownloadPermissionCheck2 depends only on
			// RunEither.
			return Utilities.RunEither<byte[], Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV1.DownloadPermissionCheck2<T>(telemetryFunction, logFunction, trackAction, addon, downloader, appstate, manifestUrl));
		}

		[CompilationArgumentCounts(new int[]
		{
			1,
			1,
			1,
			1,
			1
		})]
		public static FSharpChoice<byte[], Utilities.ChoiceMessage> DownloadManifestFileV1<T>(bool trackAction, T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl)
		{
			// The plain variant's defaults are ActionLogHandler for telemetry and LogWithAdapters
			// for logging. They go to DownloadGuardHandler, a different body from the helper's
			// DownloadPermissionCheck2.
			FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, FSharpFunc<T, Unit>>>> telemetryFunction = new UtilitiesV1.ActionLogHandler<T>();
			FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction = new UtilitiesV1.LogWithAdapters<T>();
			return Utilities.RunEither<byte[], Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV1.DownloadGuardHandler<T>(trackAction, addon, downloader, appstate, manifestUrl, telemetryFunction, logFunction));
		}

		[CompilationArgumentCounts(new int[]
		{
			1,
			1,
			1,
			1,
			1,
			1,
			1,
			1,
			1,
			1,
			1,
			1
		})]
		public static FSharpChoice<Unit, Utilities.ChoiceMessage> ServiceTagInCSVHelperV1<T>(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, FSharpFunc<string, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<string, Utilities.ChoiceMessage>>> retrieveEtag, FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], Utilities.ChoiceMessage>>>>> csvDownloader, FSharpFunc<byte[], FSharpOption<string[]>> decompressCSV, FSharpFunc<string, FSharpFunc<string[], bool>> compareParsedCSV, string csvUrl, string serviceTag, string etagKey, string targetedKey, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logger)
		{
			// Every step of the check is injected. retrieveEtag maps a string and appstate to an
			// etag or a failure, and csvDownloader fetches bytes. decompressCSV turns those bytes
			// into lines or None, and compareParsedCSV tests a string against the lines.
			return Utilities.RunEither<Unit, Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV1.CsvSyncStep<T>(addon, downloader, appstate, retrieveEtag, csvDownloader, decompressCSV, compareParsedCSV, csvUrl, serviceTag, etagKey, targetedKey, logger));
		}

		[CompilationArgumentCounts(new int[]
		{
			1,
			1,
			1,
			1,
			1,
			1,
			1,
			1
		})]
		public static FSharpChoice<Unit, Utilities.ChoiceMessage> ServiceTagInCSVV1<T>(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string csvUrl, string serviceTag, string etagKey, string targetedKey, bool trackAction)
		{
			// trackAction is captured only by this CSV downloader closure, so it affects only the
			// download step.
			FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], Utilities.ChoiceMessage>>>>> csvDownloader = new UtilitiesV1.CsvDownloadWithTracking<T>(trackAction);
			// Only the downloader and logger are built here; this method passes CsvDownloadContext
			// no etag, decompress or compare functions.
			FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logger = new UtilitiesV1.LogMessageHandler2<T>();
			return Utilities.RunEither<Unit, Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV1.CsvDownloadContext<T>(addon, downloader, appstate, csvUrl, serviceTag, etagKey, targetedKey, csvDownloader, logger));
		}

		[CompilationArgumentCounts(new int[]
		{
			1,
			1,
			1,
			1,
			1,
			1
		})]
		public static FSharpChoice<string, Utilities.ChoiceMessage> GetDefaultTranslationHelperV1<T>(T addon, string name, string language, string defaultLanguage, Assembly notificationAssembly, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
		{
			return Utilities.RunEither<string, Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV1.DefaultTranslationWorkflow<T>(addon, name, language, defaultLanguage, notificationAssembly));
		}

		[CompilationArgumentCounts(new int[]
		{
			1,
			1,
			1,
			1,
			1
		})]
		public static FSharpChoice<string, Utilities.ChoiceMessage> GetDefaultTranslationV1<T>(T addon, string name, string language, string defaultLanguage, Assembly notificationAssembly)
		{
			// Runs the resource lookup with language fallback described on
			// DefaultTranslationWorkflow; that workflow writes its fallback lines through
			// LogWithAdapters.
			return Utilities.RunEither<string, Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV1.DefaultTranslationWorkflow<T>(addon, name, language, defaultLanguage, notificationAssembly));
		}

		/// <summary>
		/// Writes the two lines that announce a fallback: Warn "warning: &lt;language&gt;_&lt;name&gt;_missing",
		/// then Info "Attempting to retrieve default language: &lt;defaultLanguage&gt;" (the same
		/// lines the add-on writes when it falls back to "en").
		/// </summary>
		internal static void LogDefaultLanguageFallback<T>(FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction, T addon, string name, string language, string defaultLanguage)
		{
			// For example, language "fr" and name "Dismiss" give "warning: fr_Dismiss_missing".
			// Language comes first because it is the format's first argument.
			FSharpFunc<string, FSharpFunc<string, string>> missing = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("warning: %s_%s_missing"));
			// InvokeFast applies the curried log function to addon, level and message in one call
			// instead of three nested Invokes.
			FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(logFunction, addon, Utilities.LogLevel.Warn, FSharpFunc<string, string>.InvokeFast<string>(missing, language, name));
			FSharpFunc<string, string> retry = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Attempting to retrieve default language: %s"));
			FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(logFunction, addon, Utilities.LogLevel.Info, retry.Invoke(defaultLanguage));
		}

		/// <summary>
		/// Reads name for language from the embedded resources of notificationAssembly
		/// (Utilities.GetTranslation). Only a DoNotTrigger failure, which means the string is
		/// missing for that language, falls back to defaultLanguage, after the fallback lines are
		/// logged through the logger loaded in ParameterStateV1. Any other failure is returned as
		/// it is, and so is the result of the defaultLanguage lookup: a string missing in both
		/// gives Choice2Of2 DoNotTrigger ("translation_missing", Some "&lt;defaultLanguage&gt;_&lt;name&gt;").
		/// </summary>
		[Serializable]
		internal sealed class DefaultTranslationWorkflow<T> : FSharpFunc<Unit, FSharpChoice<string, Utilities.ChoiceMessage>>
		{
			/// <summary>
			/// These fields hold the captured arguments. The constructor stores them as given, with
			/// no null checks, and Invoke reads them on each run.
			/// </summary>
			public T addon;
			public string name;
			public string language;
			public string defaultLanguage;
			public Assembly notificationAssembly;

			[DebuggerNonUserCode]
			internal DefaultTranslationWorkflow(T addon, string name, string language, string defaultLanguage, Assembly notificationAssembly)
			{
				this.addon = addon;
				this.name = name;
				this.language = language;
				this.defaultLanguage = defaultLanguage;
				this.notificationAssembly = notificationAssembly;
			}

			/// <summary>
			/// RunEither calls this with unit. The result is the text as Choice1Of2 or a
			/// ChoiceMessage as Choice2Of2.
			/// </summary>
			public override FSharpChoice<string, Utilities.ChoiceMessage> Invoke(Unit unitVar)
			{
				FSharpChoice<string, Utilities.ChoiceMessage> translation = Utilities.GetTranslation(name, language, notificationAssembly);
				// Nothing checks that language differs from defaultLanguage. With both set to
				// "en", a miss still logs the two lines, looks "en" up again and returns the same
				// DoNotTrigger.
				if (translation.IsChoice2Of2 && ((FSharpChoice<string, Utilities.ChoiceMessage>.Choice2Of2)translation).Item.IsDoNotTrigger)
				{
					// A new LogWithAdapters is created on each fallback, so the lines go to
					// whatever logger is loaded at that moment.
					UtilitiesV1.LogDefaultLanguageFallback<T>(new UtilitiesV1.LogWithAdapters<T>(), addon, name, language, defaultLanguage);
					return Utilities.GetTranslation(name, defaultLanguage, notificationAssembly);
				}
				return translation;
			}
		}

		[CompilationArgumentCounts(new int[]
		{
			1,
			1,
			1,
			1,
			1,
			1
		})]
		public static FSharpChoice<string, Utilities.ChoiceMessage> GetDefaultTranslationFromJsonHelperV1<T>(T addon, string name, string language, string defaultLanguage, IJsonDocument[] jsonTranslations, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
		{
			// Uses the same JSON workflow as the plain variant, but the fallback lines go to the
			// caller's logFunction.
			return Utilities.RunEither<string, Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV1.DefaultTranslationFromJsonWorkflow<T>(addon, name, language, defaultLanguage, jsonTranslations, logFunction));
		}

		/// <summary>
		/// Same rules as DefaultTranslationWorkflow, but the strings come from JSON documents and
		/// the fallback lines go to logFunction. Each document is one flat JSON object that names
		/// its language and maps string names to texts:
		/// <c>{ "language": "fr", "Dismiss": "Ignorer" }</c>.
		/// The language is compared ignoring case, names exactly; the first document of the
		/// language that holds the name gives the text. No such document, or a null value, is a
		/// miss: Choice2Of2 DoNotTrigger ("translation_missing", Some "&lt;language&gt;_&lt;name&gt;"),
		/// as in Utilities.GetTranslation. A value that is not a JSON string, or any exception,
		/// gives Choice2Of2 Except (exception, "GetTranslationFromJson").
		/// </summary>
		[Serializable]
		internal sealed class DefaultTranslationFromJsonWorkflow<T> : FSharpFunc<Unit, FSharpChoice<string, Utilities.ChoiceMessage>>
		{
			/// <summary>
			/// These fields hold the captured arguments; FindTranslation reads name and
			/// jsonTranslations for both the first lookup and the fallback lookup.
			/// </summary>
			public T addon;
			public string name;
			public string language;
			public string defaultLanguage;
			public IJsonDocument[] jsonTranslations;
			public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

			[DebuggerNonUserCode]
			internal DefaultTranslationFromJsonWorkflow(T addon, string name, string language, string defaultLanguage, IJsonDocument[] jsonTranslations, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
			{
				this.addon = addon;
				this.name = name;
				this.language = language;
				this.defaultLanguage = defaultLanguage;
				this.jsonTranslations = jsonTranslations;
				this.logFunction = logFunction;
			}

			/// <summary>
			/// Only DoNotTrigger falls back. An Except from a non-string value or a thrown
			/// exception is returned here, and the default language is not tried.
			/// </summary>
			public override FSharpChoice<string, Utilities.ChoiceMessage> Invoke(Unit unitVar)
			{
				// Example: with documents {"language":"FR","Dismiss":null} then
				// {"language":"fr","Dismiss":"Ignorer"} and language "fr", the first document
				// matches the language but its null value is skipped, and the second gives
				// "Ignorer".
				FSharpChoice<string, Utilities.ChoiceMessage> translation = FindTranslation(language);
				if (translation.IsChoice2Of2 && ((FSharpChoice<string, Utilities.ChoiceMessage>.Choice2Of2)translation).Item.IsDoNotTrigger)
				{
					UtilitiesV1.LogDefaultLanguageFallback<T>(logFunction, addon, name, language, defaultLanguage);
					return FindTranslation(defaultLanguage);
				}
				return translation;
			}

			/// <summary>
			/// Walks jsonTranslations in array order and stops at the first hit. An empty array
			/// runs no loop and gives the miss result; a null array throws at foreach and so
			/// becomes Except.
			/// </summary>
			private FSharpChoice<string, Utilities.ChoiceMessage> FindTranslation(string lookupLanguage)
			{
				try
				{
					foreach (IJsonDocument document in jsonTranslations)
					{
						FSharp.Data.JsonValue translations = document.JsonValue;
						// A document whose "language" property is absent, or is not a JSON string,
						// is skipped rather than treated as an error.
						FSharpOption<FSharp.Data.JsonValue> documentLanguage = FSharp.Data.JsonExtensions.TryGetProperty(translations, "language");
						FSharp.Data.JsonValue.String languageText = documentLanguage == null ? null : documentLanguage.Value as FSharp.Data.JsonValue.String;
						if (languageText == null || !string.Equals(languageText.Item, lookupLanguage, StringComparison.OrdinalIgnoreCase))
						{
							continue;
						}
						// If name is "language", this finds the language property itself and
						// returns the code, for example "fr".
						FSharpOption<FSharp.Data.JsonValue> entry = FSharp.Data.JsonExtensions.TryGetProperty(translations, name);
						// A null value is a miss for this document only, so a later document of
						// the same language may still supply the string.
						if (entry == null || entry.Value.IsNull)
						{
							continue;
						}
						FSharp.Data.JsonValue.String translated = entry.Value as FSharp.Data.JsonValue.String;
						if (translated == null)
						{
							// This is thrown so the catch below reports it as Except
							// "GetTranslationFromJson". For example, "Dismiss": 5 ends the search
							// instead of moving on to the next document.
							throw new System.IO.InvalidDataException("The translation \"" + name + "\" for " + lookupLanguage + " is not a JSON string.");
						}
						return FSharpChoice<string, Utilities.ChoiceMessage>.NewChoice1Of2(translated.Item);
					}
					// Example: lookupLanguage "de" and name "Dismiss" give Some "de_Dismiss". If
					// the fallback to "en" also misses, the returned detail names "en_Dismiss",
					// and the first miss is not kept.
					return FSharpChoice<string, Utilities.ChoiceMessage>.NewChoice2Of2(
						Utilities.ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("translation_missing", FSharpOption<string>.Some(lookupLanguage + "_" + name))));
				}
				catch (Exception e)
				{
					// Every exception, including the InvalidDataException above, is folded into
					// Except with the same tag, so FindTranslation returns instead of throwing.
					return FSharpChoice<string, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(e, "GetTranslationFromJson")));
				}
			}
		}

		[CompilationArgumentCounts(new int[]
		{
			1,
			1,
			1,
			1,
			1
		})]
		public static FSharpChoice<string, Utilities.ChoiceMessage> GetDefaultTranslationFromJsonV1<T>(T addon, string name, string language, string defaultLanguage, IJsonDocument[] jsonTranslations)
		{
			// The plain JSON variant logs nothing on fallback, unlike GetDefaultTranslationV1,
			// whose workflow writes the lines through LogWithAdapters.
			FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction = new UtilitiesV1.NoOpTranslationLogger<T>();
			return Utilities.RunEither<string, Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV1.DefaultTranslationFromJsonWorkflow<T>(addon, name, language, defaultLanguage, jsonTranslations, logFunction));
		}

		/// <summary>
		/// A log function that writes nothing.
		/// </summary>
		[Serializable]
		internal sealed class NoOpTranslationLogger<T> : OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Unit>
		{
			[DebuggerNonUserCode]
			internal NoOpTranslationLogger()
			{
			}

			/// <summary>
			/// Derives from the three-argument optimized closure, so InvokeFast with addon, level
			/// and message reaches this Invoke directly; all three arguments are ignored.
			/// </summary>
			public override Unit Invoke(T addon, Utilities.LogLevel level, string msg)
			{
				// F# represents unit as null, so this is the unit result.
				return null;
			}
		}
	}
}
