/*
 * Looks up translations of texts by language tag, using a JSON file that is read and parsed again
 * on every call. The LCID overload turns the number into a culture name and calls the tag
 * overload.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Hosting;
using Briretro.BLL.Managers.Contracts;
using Newtonsoft.Json;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// Translations of texts, per language tag in lower case, from ~/Base/Translations.json: { "da-dk": { "text": "translation" } }.
    /// </summary>
    public class TranslationManager : ITranslationManager
    {
        public const string TranslationsFile = "~/Base/Translations.json";

        public string Translate(string text, uint lcid, bool fallbackToText)
        {
            // For example, LCID 1030 gives the culture name da-DK. An LCID that is not a known
            // culture throws.
            return Translate(text, new CultureInfo((int)lcid).Name, fallbackToText);
        }

        public string Translate(string text, string languageTag, bool fallbackToText)
        {
            var translations = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(HostingEnvironment.MapPath(TranslationsFile)));
            // The tag is lower-cased before the lookup, so da-DK finds da-dk. The text itself must
            // match exactly.
            if (translations.TryGetValue(languageTag.ToLowerInvariant(), out var language) && language.TryGetValue(text, out var translation))
            {
                return translation;
            }
            return fallbackToText ? text : null;
        }
    }
}
