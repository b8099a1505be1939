using System.Globalization;
using Briretro.BLL.Managers.Contracts;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// Maps LCIDs to lower-case culture tags.
    /// </summary>
    public class LanguageManager : ILanguageManager
    {
        /// <summary>The language of a SharePoint web's LCID, e.g. 1030: "da-dk"; null for an unknown LCID.</summary>
        public Language GetLanguage(uint lcid)
        {
            try
            {
                // 1033 gives "en-us". An LCID that .NET does not know throws
                // CultureNotFoundException, which becomes null.
                var culture = CultureInfo.GetCultureInfo((int)lcid);
                return new Language { Lcid = lcid, Tag = culture.Name.ToLowerInvariant() };
            }
            catch (CultureNotFoundException)
            {
                return null;
            }
        }
    }
}
