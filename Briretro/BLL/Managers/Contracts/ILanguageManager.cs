/*
 * Looks up a language by its LCID; LanguageManager gives null for an unknown one.
 */
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers.Contracts
{
    public interface ILanguageManager
    {
        Language GetLanguage(uint lcid);
    }
}
