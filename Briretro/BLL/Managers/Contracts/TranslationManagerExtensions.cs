using System.Globalization;

namespace Briretro.BLL.Managers.Contracts
{
    public static class TranslationManagerExtensions
    {
        /// <summary>Translates into the language of the tag (e.g. "da-dk"); English when there is no tag.</summary>
        public static string Translate(this ITranslationManager translationManager, string text, string language, bool fallbackToText)
        {
            // An unknown tag throws CultureNotFoundException. Null or empty gives 1033 (en-US),
            // and "da-dk" gives 1030.
            var lcid = string.IsNullOrEmpty(language) ? 1033u : (uint)CultureInfo.GetCultureInfo(language).LCID;
            return translationManager.Translate(text, lcid, fallbackToText);
        }
    }
}
