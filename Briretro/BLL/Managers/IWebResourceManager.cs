/*
 * Gives the translations and the partner sources.
 */
using System.Collections.Generic;

namespace Briretro.BLL.Managers
{
    public interface IWebResourceManager
    {
        string GetTranslations();
        IEnumerable<string> GetPartnerSources();
    }
}
