/*
 * Reads and saves the Meldevia configuration XML and gives its current version number.
 */
using System;
using System.Xml.Linq;

namespace Briretro.BLL.Managers
{
    public interface IConfigurationManager
    {
        XDocument GetMeldeviaConfiguration(bool useCache = true, bool includeServerOnly = false);
        void SaveMeldeviaConfiguration(XDocument configuration);
        Version GetCurrentMeldeviaConfigurationVersion();
    }
}
