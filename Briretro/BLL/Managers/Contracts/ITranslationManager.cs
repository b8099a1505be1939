/*
 * Translates a text into a language given as an LCID or as a language tag.
 */
namespace Briretro.BLL.Managers.Contracts
{
    public interface ITranslationManager
    {
        string Translate(string text, uint lcid, bool fallbackToText);
        string Translate(string text, string languageTag, bool fallbackToText);
    }
}
