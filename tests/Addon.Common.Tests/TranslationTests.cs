using System.IO;
using System.Reflection;
using Addon.Common;
using FSharp.Data;
using FSharp.Data.Runtime.BaseTypes;
using Microsoft.FSharp.Core;
using Xunit;
using ChoiceMessage = Addon.Common.Utilities.ChoiceMessage;

namespace Addon.Common.Tests
{
    /// <summary>
    /// Job 13: a translation in the asked language, the default language's one when it is
    /// missing there (with the fallback logged), and the documented failure when it is missing in
    /// both. The library's resources hold the same names in "en" and "fr", so the fallback case
    /// from resources asks for "de", which has no resource.
    /// </summary>
    public class TranslationTests
    {
        private delegate FSharpChoice<string, ChoiceMessage> Translate(string name, string language);

        private static readonly Assembly Resources = typeof(AntivirusStatus).Assembly;

        // The plain shape the library reads; a document's language is matched ignoring case.
        private static readonly IJsonDocument[] Documents =
        {
            JsonDocument.Create(JsonValue.Parse("{\"language\": \"en\", \"Dismiss\": \"Dismiss\", \"Archive\": \"Archive\"}"), ""),
            JsonDocument.Create(JsonValue.Parse("{\"language\": \"FR\", \"Dismiss\": \"Ignorer\"}"), ""),
        };

        /// <summary>An entry point by name; the helpers get a log function that logs on helperLog.</summary>
        private static Translate Entry(string entry, Captured helperLog)
        {
            FSharpFunc<TestAddon, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> log =
                FuncConvert.FromFunc<TestAddon, Utilities.LogLevel, string, Unit>((x, l, s) => { UtilitiesV1.LogAddonHelperV1(x, l, s, helperLog.Logger); return null; });
            TestAddon a = Fixtures.Addon;
            switch (entry) {
                case "V1": return (n, l) => UtilitiesV1.GetDefaultTranslationV1(a, n, l, "en", Resources);
                case "HelperV1": return (n, l) => UtilitiesV1.GetDefaultTranslationHelperV1(a, n, l, "en", Resources, log);
                case "V2": return (n, l) => UtilitiesV2.GetDefaultTranslationV2(a, n, l, "en", Resources);
                case "V3": return (n, l) => UtilitiesV3.GetDefaultTranslationV3(a, n, l, "en", Resources);
                case "JsonV1": return (n, l) => UtilitiesV1.GetDefaultTranslationFromJsonV1(a, n, l, "en", Documents);
                case "JsonHelperV1": return (n, l) => UtilitiesV1.GetDefaultTranslationFromJsonHelperV1(a, n, l, "en", Documents, log);
                case "JsonV2": return (n, l) => UtilitiesV2.GetDefaultTranslationFromJson(a, n, l, "en", Documents);
                default: return (n, l) => UtilitiesV3.GetDefaultTranslationFromJsonV3(a, n, l, "en", Documents);
            }
        }

        private static string Text(FSharpChoice<string, ChoiceMessage> result)
        {
            Assert.True(result.IsChoice1Of2, "expected a text, got " + (result.IsChoice2Of2 ? ((FSharpChoice<string, ChoiceMessage>.Choice2Of2)result).Item.ToString() : ""));
            return ((FSharpChoice<string, ChoiceMessage>.Choice1Of2)result).Item;
        }

        [Theory]
        [InlineData("V1", "WindowsSecurity", "Windows Security", "de")]
        [InlineData("HelperV1", "WindowsSecurity", "Windows Security", "de")]
        [InlineData("V2", "WindowsSecurity", "Windows Security", "de")]
        [InlineData("V3", "WindowsSecurity", "Windows Security", "de")]
        [InlineData("JsonV1", "Archive", "Archive", "fr")]
        [InlineData("JsonHelperV1", "Archive", "Archive", "fr")]
        [InlineData("JsonV2", "Archive", "Archive", "fr")]
        [InlineData("JsonV3", "Archive", "Archive", "fr")]
        public void Translation_FrenchThenEnglishFallbackThenFailure(string entry, string missingName, string englishText, string missingLanguage)
        {
            Captured captured = Fixtures.LoadAll();
            Captured helperLog = new Captured();
            Translate translate = Entry(entry, helperLog);
            // GetDefaultTranslationHelperV1 documents that it logs like GetDefaultTranslationV1;
            // GetDefaultTranslationFromJsonHelperV1 logs through the function it is given.
            // GetDefaultTranslationFromJsonV1 logs nothing.
            StringWriter log = entry == "JsonHelperV1" ? helperLog.Log : captured.Log;
            bool logs = entry != "JsonV1";

            Assert.Equal("Ignorer", Text(translate("Dismiss", "fr")));
            Assert.Equal("", log.ToString());

            // Missing in the asked language: the English text, and the fallback is logged.
            Assert.Equal(englishText, Text(translate(missingName, missingLanguage)));
            if (logs) {
                Assert.Contains("WARN TestAddon 7 warning: " + missingLanguage + "_" + missingName + "_missing", log.ToString());
                Assert.Contains("INFO TestAddon 7 Attempting to retrieve default language: en", log.ToString());
            }
            else {
                Assert.Equal("", log.ToString());
            }

            // Missing in both: DoNotTrigger ("translation_missing", Some "en_<name>").
            FSharpChoice<string, ChoiceMessage> missing = translate("NoSuchName", "fr");
            Assert.True(missing.IsChoice2Of2);
            Assert.Equal(ChoiceMessage.NewDoNotTrigger(System.Tuple.Create("translation_missing", FSharpOption<string>.Some("en_NoSuchName"))), ((FSharpChoice<string, ChoiceMessage>.Choice2Of2)missing).Item);
        }
    }
}
