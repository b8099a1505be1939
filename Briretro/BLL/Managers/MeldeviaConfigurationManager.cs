/*
 * Keeps the Meldevia configuration XML as numbered rows in the database. Reading takes the row
 * with the highest Id, and saving adds a new row with the minor version raised by one, so older
 * versions stay stored. When nothing is stored yet, a default document stands in for reading and
 * version 1.0 for numbering. Elements with serverOnly="true" are removed from the returned
 * document unless includeServerOnly is set.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// The Meldevia configuration XML, kept in the database: each save adds a new version.
    /// Elements marked serverOnly="true" are left out unless asked for.
    /// </summary>
    public class MeldeviaConfigurationManager : IConfigurationManager
    {
        private readonly IUnitOfWork _unitOfWork;

        public MeldeviaConfigurationManager(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public XDocument GetMeldeviaConfiguration(bool useCache = true, bool includeServerOnly = false)
        {
            var current = GetCurrent();
            // The default, a Config root holding an empty Briretro element, is not stored by
            // reading.
            var configuration = current == null ? new XDocument(new XElement("Config", new XElement("Briretro"))) : XDocument.Parse(current.Xml);
            if (!includeServerOnly)
            {
                // Removing an element also drops everything inside it, whatever its own
                // attributes.
                configuration.Descendants().Where(x => (string)x.Attribute("serverOnly") == "true").Remove();
            }
            return configuration;
        }

        public void SaveMeldeviaConfiguration(XDocument configuration)
        {
            var version = GetCurrentMeldeviaConfigurationVersion();
            // From version 1.4 this saves 1.5; with nothing stored, 1.0 gives 1.1. Build and
            // revision parts are dropped.
            _unitOfWork.GetRepository<MeldeviaConfiguration>().Add(new MeldeviaConfiguration
            {
                Xml = configuration.ToString(),
                Version = new Version(version.Major, version.Minor + 1).ToString(),
                Created = DateTime.UtcNow
            });
            _unitOfWork.SaveChanges();
        }

        public Version GetCurrentMeldeviaConfigurationVersion()
        {
            var current = GetCurrent();
            // Parse throws on a stored version string that is not a version.
            return current == null ? new Version(1, 0) : Version.Parse(current.Version);
        }

        private MeldeviaConfiguration GetCurrent()
        {
            // The latest row is the one with the highest Id, not the highest version string.
            return _unitOfWork.GetRepository<MeldeviaConfiguration>().Query().OrderByDescending(x => x.Id).FirstOrDefault();
        }
    }
}
