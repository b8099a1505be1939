using System;

namespace Briretro.DAL.EF.DAL
{
    public class OmniaSetting
    {
        public int Id { get; set; }
        public string OmniaUrl { get; set; }
        public string OmniaAdminUrl { get; set; }
        public string ExtendedProperties { get; set; }
    }

    public class MeldeviaConfiguration
    {
        public int Id { get; set; }
        public string Xml { get; set; }
        public string Version { get; set; }
        public DateTime Created { get; set; }
    }
}
