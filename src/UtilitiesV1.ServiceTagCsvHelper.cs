/*
 * Checks whether the add-on's service tag appears in a hosted CSV list, caches the outcome in app
 * state, and formats add-on action messages for logging and telemetry. CsvSyncStep starts the
 * chain: it looks up the hosted etag and either reuses the stored outcome or runs CsvDownloadStep.
 * CsvDownloadStep downloads the bytes and passes them to CsvDecompressStep, which passes the
 * parsed lines to CsvTagCheck. The steps share the appstate store through two keys: etagKey holds
 * the last hosted etag processed, and targetedKey is set to "true" only when the tag was found.
 * The remaining classes are curried string-format wrappers used by AdapterPairHandler, which
 * writes one log line and one telemetry event per action.
 */
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Reflection;
using AddOn.Interfaces.V1;

namespace Addon.Common
{
    public static partial class UtilitiesV1
    {
        /// <summary>
        /// Final step of the chain: receives the decompressed CSV lines, records the outcome under
        /// etagKey and targetedKey, and returns success or a not_on_csv failure.
        /// </summary>
        [Serializable]
        internal sealed class CsvTagCheck : FSharpFunc<string[], FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            public FSharpFunc<string, FSharpFunc<string[], bool>> compareParsedCSV;
            public string serviceTag;
            public string etagKey;
            public string targetedKey;
            /// <summary>
            /// The etag CsvSyncStep retrieved for this download, carried through so it can be
            /// stored only after the CSV has actually been checked.
            /// </summary>
            public string hostedEtag;

            internal CsvTagCheck(IAppStateDataStoreAdapterV1 appstate, FSharpFunc<string, FSharpFunc<string[], bool>> compareParsedCSV, string serviceTag, string etagKey, string targetedKey, string hostedEtag)
            {
                this.appstate = appstate;
                this.compareParsedCSV = compareParsedCSV;
                this.serviceTag = serviceTag;
                this.etagKey = etagKey;
                this.targetedKey = targetedKey;
                this.hostedEtag = hostedEtag;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(string[] parsedCsv)
            {
                var either = Utilities.either;
                FSharpChoice<Unit, Utilities.ChoiceMessage> result;
                // compareParsedCSV is curried as service tag, then lines, and InvokeFast applies
                // both in one call; true means the tag was found in the lines.
                if (FSharpFunc<string, string[]>.InvokeFast<bool>(compareParsedCSV, serviceTag, parsedCsv))
                {
                    // Writing both keys lets CsvSyncStep's next run, given the same hosted etag,
                    // skip the download and report success straight away.
                    appstate.AddEntry(etagKey, hostedEtag);
                    appstate.AddEntry(targetedKey, "true");
                    result = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
                }
                else
                {
                    // The etag is recorded even when the tag is absent, but targetedKey is left as
                    // CsvDownloadStep removed it, so CsvSyncStep's skip check, which needs both
                    // entries, does not pass on the next run.
                    appstate.AddEntry(etagKey, hostedEtag);
                    // The detail text not_on_csv separates this outcome from the decompressing
                    // failure; CsvSyncStep builds the same detail when the etag lookup fails and
                    // no targeted entry exists.
                    result = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(
                        Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(
                            Utilities.AddonActionStrings.FailureServiceTagCsv,
                            FSharpOption<string>.Some("not_on_csv"),
                            null)));
                }
                // Both outcomes go through the either builder's ReturnFrom, so this step yields
                // the same Choice shape as the other steps.
                return either.ReturnFrom(result);
            }
        }

        /// <summary>
        /// Middle step: turns the downloaded bytes into CSV lines and passes them to a new
        /// CsvTagCheck that carries the same captured values.
        /// </summary>
        [Serializable]
        internal sealed class CsvDecompressStep : FSharpFunc<byte[], FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public IAppStateDataStoreAdapterV1 appstate;
            /// <summary>
            /// Returns None when the bytes cannot be turned into lines; Invoke converts that case
            /// into a failure choice.
            /// </summary>
            public FSharpFunc<byte[], FSharpOption<string[]>> decompressCSV;
            public FSharpFunc<string, FSharpFunc<string[], bool>> compareParsedCSV;
            public string serviceTag;
            public string etagKey;
            public string targetedKey;
            public string hostedEtag;

            internal CsvDecompressStep(IAppStateDataStoreAdapterV1 appstate, FSharpFunc<byte[], FSharpOption<string[]>> decompressCSV, FSharpFunc<string, FSharpFunc<string[], bool>> compareParsedCSV, string serviceTag, string etagKey, string targetedKey, string hostedEtag)
            {
                this.appstate = appstate;
                this.decompressCSV = decompressCSV;
                this.compareParsedCSV = compareParsedCSV;
                this.serviceTag = serviceTag;
                this.etagKey = etagKey;
                this.targetedKey = targetedKey;
                this.hostedEtag = hostedEtag;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(byte[] compressedCsv)
            {
                // OptionToChoice turns the option from decompressCSV into a Choice, with the
                // decompressing action as the failure value for None, and Bind hands the lines to
                // CsvTagCheck; nothing is written to app state on this failure path.
                return Utilities.either.Bind<string[], Utilities.ChoiceMessage, Unit>(
                    Utilities.OptionToChoice<Utilities.ChoiceMessage, string[]>(
                        Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(
                            Utilities.AddonActionStrings.FailureServiceTagCsv,
                            FSharpOption<string>.Some("decompressing"),
                            null)),
                        decompressCSV.Invoke(compressedCsv)),
                    new CsvTagCheck(appstate, compareParsedCSV, serviceTag, etagKey, targetedKey, hostedEtag));
            }
        }

        /// <summary>
        /// Download step, built only when CsvSyncStep has a hosted etag that differs from the
        /// stored one or finds a stored entry missing; T is the add-on type passed through to
        /// csvDownloader.
        /// </summary>
        [Serializable]
        internal sealed class CsvDownloadStep<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public T addon;
            public IDownloaderV1 downloader;
            public IAppStateDataStoreAdapterV1 appstate;
            /// <summary>
            /// Curried downloader taking the add-on, the downloader, app state and the URL, and
            /// yielding the compressed bytes or a failure message.
            /// </summary>
            public FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], Utilities.ChoiceMessage>>>>> csvDownloader;
            public FSharpFunc<byte[], FSharpOption<string[]>> decompressCSV;
            public FSharpFunc<string, FSharpFunc<string[], bool>> compareParsedCSV;
            public string csvUrl;
            public string serviceTag;
            public string etagKey;
            public string targetedKey;
            public string hostedEtag;

            internal CsvDownloadStep(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], Utilities.ChoiceMessage>>>>> csvDownloader, FSharpFunc<byte[], FSharpOption<string[]>> decompressCSV, FSharpFunc<string, FSharpFunc<string[], bool>> compareParsedCSV, string csvUrl, string serviceTag, string etagKey, string targetedKey, string hostedEtag)
            {
                this.addon = addon;
                this.downloader = downloader;
                this.appstate = appstate;
                this.csvDownloader = csvDownloader;
                this.decompressCSV = decompressCSV;
                this.compareParsedCSV = compareParsedCSV;
                this.csvUrl = csvUrl;
                this.serviceTag = serviceTag;
                this.etagKey = etagKey;
                this.targetedKey = targetedKey;
                this.hostedEtag = hostedEtag;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                // Clearing targetedKey first means that any later failure (download, decompression
                // or tag not found) leaves no targeted entry. A later run whose etag lookup fails
                // then reports not_on_csv instead of reusing an old success.
                appstate.RemoveEntry(targetedKey);
                // InvokeFast applies all four curried arguments in one call, and Bind passes the
                // resulting bytes on to CsvDecompressStep.
                return Utilities.either.Bind<byte[], Utilities.ChoiceMessage, Unit>(
                    FSharpFunc<T, IDownloaderV1>.InvokeFast<IAppStateDataStoreAdapterV1, string, FSharpChoice<byte[], Utilities.ChoiceMessage>>(csvDownloader, addon, downloader, appstate, csvUrl),
                    new CsvDecompressStep(appstate, decompressCSV, compareParsedCSV, serviceTag, etagKey, targetedKey, hostedEtag));
            }
        }

        /// <summary>
        /// Entry step: holds everything the later steps need and builds CsvDownloadStep only when
        /// the cached outcome cannot be reused.
        /// </summary>
        [Serializable]
        internal sealed class CsvSyncStep<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public T addon;
            public IDownloaderV1 downloader;
            public IAppStateDataStoreAdapterV1 appstate;
            /// <summary>
            /// Curried as URL, then app state; yields the etag currently hosted for the CSV or a
            /// failure message.
            /// </summary>
            public FSharpFunc<string, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<string, Utilities.ChoiceMessage>>> retrieveEtag;
            public FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], Utilities.ChoiceMessage>>>>> csvDownloader;
            public FSharpFunc<byte[], FSharpOption<string[]>> decompressCSV;
            public FSharpFunc<string, FSharpFunc<string[], bool>> compareParsedCSV;
            public string csvUrl;
            public string serviceTag;
            public string etagKey;
            public string targetedKey;
            /// <summary>
            /// Curried logger taking the add-on, a level and the message text.
            /// </summary>
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logger;

            internal CsvSyncStep(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, FSharpFunc<string, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<string, Utilities.ChoiceMessage>>> retrieveEtag, FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], Utilities.ChoiceMessage>>>>> csvDownloader, FSharpFunc<byte[], FSharpOption<string[]>> decompressCSV, FSharpFunc<string, FSharpFunc<string[], bool>> compareParsedCSV, string csvUrl, string serviceTag, string etagKey, string targetedKey, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logger)
            {
                this.addon = addon;
                this.downloader = downloader;
                this.appstate = appstate;
                this.retrieveEtag = retrieveEtag;
                this.csvDownloader = csvDownloader;
                this.decompressCSV = decompressCSV;
                this.compareParsedCSV = compareParsedCSV;
                this.csvUrl = csvUrl;
                this.serviceTag = serviceTag;
                this.etagKey = etagKey;
                this.targetedKey = targetedKey;
                this.logger = logger;
            }

            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                // The URL is logged at Info before any lookup, so the log call is made whatever
                // the outcome.
                FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(
                    logger,
                    addon,
                    Utilities.LogLevel.Info,
                    ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("CSV URL: %s")).Invoke(csvUrl));
                var either = Utilities.either;
                // The result of retrieveEtag decides between trusting the stored outcome and
                // downloading again.
                FSharpChoice<string, Utilities.ChoiceMessage> etagResult = FSharpFunc<string, IAppStateDataStoreAdapterV1>.InvokeFast<FSharpChoice<string, Utilities.ChoiceMessage>>(retrieveEtag, csvUrl, appstate);
                FSharpChoice<Unit, Utilities.ChoiceMessage> result;
                // When no etag can be retrieved, the last stored outcome stands: a targeted entry
                // gives success and none gives not_on_csv. For example, if an earlier run stored
                // targeted=true and the lookup now fails, the result is success without any
                // download.
                if (etagResult.IsChoice2Of2)
                {
                    // RequestEntry returns an F# option, and None is represented as null, so this
                    // comparison tests for a missing entry.
                    if (appstate.RequestEntry(targetedKey) == null)
                    {
                        result = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(
                            Utilities.ChoiceMessage.NewAction(new Tuple<Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>>(
                                Utilities.AddonActionStrings.FailureServiceTagCsv,
                                FSharpOption<string>.Some("not_on_csv"),
                                null)));
                    }
                    else
                    {
                        result = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
                    }
                }
                else
                {
                    // The cast cannot fail because the Choice2Of2 case was handled above.
                    string hostedEtag = ((FSharpChoice<string, Utilities.ChoiceMessage>.Choice1Of2)etagResult).Item;
                    FSharpOption<string> storedEtag = appstate.RequestEntry(etagKey);
                    FSharpOption<string> storedTargeted = appstate.RequestEntry(targetedKey);
                    // The download is skipped only when both entries exist and the stored etag
                    // equals the hosted one under ordinal comparison. For example, stored etag a1,
                    // targeted true and hosted a1 give success at once; hosted b2, or a missing
                    // targeted entry, leads to a fresh download.
                    if (storedEtag != null && storedTargeted != null && string.Equals(storedEtag.Value, hostedEtag))
                    {
                        result = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
                    }
                    else
                    {
                        // CsvDownloadStep receives the hosted etag so that CsvTagCheck can store
                        // it once the check has finished.
                        result = Utilities.RunEither<Unit, Utilities.ChoiceMessage>(either, new CsvDownloadStep<T>(addon, downloader, appstate, csvDownloader, decompressCSV, compareParsedCSV, csvUrl, serviceTag, etagKey, targetedKey, hostedEtag));
                    }
                }
                return either.ReturnFrom(result);
            }
        }

        /// <summary>
        /// Forwards its string to the wrapped one-argument function; the partial-application
        /// classes below return these wrappers.
        /// </summary>
        [Serializable]
        internal sealed class StringFuncApplier2 : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> Inner;

            internal StringFuncApplier2(FSharpFunc<string, string> inner)
            {
                this.Inner = inner;
            }

            public override string Invoke(string value)
            {
                return Inner.Invoke(value);
            }
        }

        /// <summary>
        /// Wraps a curried two-string function: applying the first string returns a
        /// StringFuncApplier2 around the partial result, which lets InvokeFast supply both
        /// arguments.
        /// </summary>
        [Serializable]
        internal sealed class StringFuncPartial : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> Func;

            internal StringFuncPartial(FSharpFunc<string, FSharpFunc<string, string>> func)
            {
                this.Func = func;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                FSharpFunc<string, string> applied = Func.Invoke(value);
                return new StringFuncApplier2(applied);
            }
        }

        /// <summary>
        /// Formats one map entry as "key: value"; for example, key size with value 3 gives "size:
        /// 3".
        /// </summary>
        [Serializable]
        internal sealed class KeyValueFormatter4 : FSharpFunc<KeyValuePair<string, string>, string>
        {
            internal KeyValueFormatter4()
            {
            }

            public override string Invoke(KeyValuePair<string, string> kvp)
            {
                // The format is rebuilt on every call; PrintFormatToString returns a curried
                // function that takes the two %s values in order.
                FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(
                    new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                return FSharpFunc<string, string>.InvokeFast<string>(new StringFuncPartial(format), kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Joins all metadata entries with semicolons and no trailing separator. F# maps enumerate
        /// in key order, so {b=2, a=1} gives "a: 1;b: 2", and an empty map gives an empty string.
        /// </summary>
        [Serializable]
        internal sealed class MetadataJoiner7 : FSharpFunc<FSharpMap<string, string>, string>
        {
            internal MetadataJoiner7()
            {
            }

            public override string Invoke(FSharpMap<string, string> meta)
            {
                return string.Join(";", SeqModule.Map<KeyValuePair<string, string>, string>(new KeyValueFormatter4(), meta));
            }
        }

        /// <summary>
        /// Forwarding wrapper returned by StringFuncPartial2; it behaves like StringFuncApplier2.
        /// </summary>
        [Serializable]
        internal sealed class StringFuncApplier3 : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> Inner;

            internal StringFuncApplier3(FSharpFunc<string, string> inner)
            {
                this.Inner = inner;
            }

            public override string Invoke(string value)
            {
                return Inner.Invoke(value);
            }
        }

        /// <summary>
        /// Same forwarding shape as StringFuncPartial, ending in StringFuncApplier3.
        /// </summary>
        [Serializable]
        internal sealed class StringFuncPartial2 : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> Func;

            internal StringFuncPartial2(FSharpFunc<string, FSharpFunc<string, string>> func)
            {
                this.Func = func;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                FSharpFunc<string, string> applied = Func.Invoke(value);
                return new StringFuncApplier3(applied);
            }
        }

        /// <summary>
        /// Innermost wrapper of the three-argument chain; it forwards the last string to the fully
        /// applied format.
        /// </summary>
        [Serializable]
        internal sealed class StringFuncApplier4 : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> Inner;

            internal StringFuncApplier4(FSharpFunc<string, string> inner)
            {
                this.Inner = inner;
            }

            public override string Invoke(string value)
            {
                return Inner.Invoke(value);
            }
        }

        /// <summary>
        /// Middle link of StringFuncCurried3: applies the second string and wraps the rest in
        /// StringFuncApplier4.
        /// </summary>
        [Serializable]
        internal sealed class StringFuncPartialNested : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> Func;

            internal StringFuncPartialNested(FSharpFunc<string, FSharpFunc<string, string>> func)
            {
                this.Func = func;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                FSharpFunc<string, string> applied = Func.Invoke(value);
                return new StringFuncApplier4(applied);
            }
        }

        /// <summary>
        /// Three-argument form: each application wraps the partial result, and the last step ends
        /// in StringFuncApplier4.
        /// </summary>
        [Serializable]
        internal sealed class StringFuncCurried3 : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
        {
            /// <summary>
            /// In this file it holds the "%s: %s - %s" formatter that AdapterPairHandler builds.
            /// </summary>
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> Func;

            internal StringFuncCurried3(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> func)
            {
                this.Func = func;
            }

            public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string value)
            {
                FSharpFunc<string, FSharpFunc<string, string>> applied = Func.Invoke(value);
                return new StringFuncPartialNested(applied);
            }
        }

        /// <summary>
        /// Forwarding wrapper returned by StringFuncPartial3.
        /// </summary>
        [Serializable]
        internal sealed class StringFuncApplier5 : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> Inner;

            internal StringFuncApplier5(FSharpFunc<string, string> inner)
            {
                this.Inner = inner;
            }

            public override string Invoke(string value)
            {
                return Inner.Invoke(value);
            }
        }

        /// <summary>
        /// Same forwarding shape as StringFuncPartial, ending in StringFuncApplier5.
        /// </summary>
        [Serializable]
        internal sealed class StringFuncPartial3 : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> Func;

            internal StringFuncPartial3(FSharpFunc<string, FSharpFunc<string, string>> func)
            {
                this.Func = func;
            }

            public override FSharpFunc<string, string> Invoke(string value)
            {
                FSharpFunc<string, string> applied = Func.Invoke(value);
                return new StringFuncApplier5(applied);
            }
        }

        [Serializable]
        internal sealed partial class AdapterPairHandler<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
        {
            /// <summary>
            /// Captured action, its detail text and optional metadata; the handler is later invoked
            /// with the telemetry and logger adapters as one tuple.
            /// </summary>
            public Utilities.AddonActionStrings action;
            public FSharpOption<string> details;
            public FSharpOption<FSharpMap<string, string>> metaData;
            public T addon;

            internal AdapterPairHandler(Utilities.AddonActionStrings action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metaData, T addon)
            {
                this.action = action;
                this.details = details;
                this.metaData = metaData;
                this.addon = addon;
            }

            public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> tupledArg)
            {
                ITelemetryAdapterV1 telemetry = tupledArg.Item1;
                ILoggerAdapterV1 logger = tupledArg.Item2;
                // Id and Version are read through dynamic binding, so T needs no interface here;
                // the members must exist at run time and convert to string and int, or the runtime
                // binder throws.
                dynamic source = addon;
                string id = (string)source.Id;
                int version = (int)source.Version;
                // OptionModule.Map yields None when metaData is None, and otherwise the joined "k:
                // v;..." string from MetadataJoiner7.
                FSharpOption<string> metaText = OptionModule.Map<FSharpMap<string, string>, string>(new MetadataJoiner7(), metaData);
                // With metadata the log reads "<action>: <details> - k1: v1;k2: v2", without it
                // "<action>: <details>".
                if (metaText != null)
                {
                    FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>(
                        new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>, Unit, string, string, Tuple<string, string, string>>("%s: %s - %s"));
                    // action.ToString() fills the first %s; details.Value is read directly, so
                    // details must be Some on this path and the one below.
                    logger.Info(id, version, FSharpFunc<string, string>.InvokeFast<string, string>(new StringFuncCurried3(format), action.ToString(), details.Value, metaText.Value));
                }
                else
                {
                    FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(
                        new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                    logger.Info(id, version, FSharpFunc<string, string>.InvokeFast<string>(new StringFuncPartial3(format), action.ToString(), details.Value));
                }
                // Telemetry receives the raw details option and metadata map, not the formatted
                // text, and is sent after the log line is written.
                telemetry.TrackAddonAction(id, version, action.ToString(), details, metaData);
                // F# unit is represented as null, which is the value this handler returns.
                return null;
            }
        }
    }
}
