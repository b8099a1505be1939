/*
 * Entity classes of the BusinessApp model: principals, instances, metadata definitions, site
 * types, and sites whose status changes are kept as history rows. Site types are tied to metadata
 * definitions through a join entity that has its own Id. Navigation properties are virtual, so
 * Entity Framework proxies can load them on demand. Collections start as empty lists, so Add works
 * on a new object without a null check.
 */
using System;
using System.Collections.Generic;

namespace BusinessApp.Model
{
    /// <summary>
    /// Creating is the first member (0), so it is the Status of any site whose status has never
    /// been set.
    /// </summary>
    public enum SiteStatus
    {
        Creating,
        Error
    }

    public class BA_Principal
    {
        public int Id { get; set; }
        public int PrincipalId { get; set; }
    }

    public class BA_Instance
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class BA_MetadataDefinition
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Definition { get; set; }
        public bool HideOnDisplayForm { get; set; }
        public bool HideOnEditForm { get; set; }
        public bool HideOnNewForm { get; set; }
    }

    public class BA_SiteType
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Image { get; set; }
        public string Description { get; set; }
        public virtual BA_Instance Instance { get; set; }
        public virtual ICollection<BA_SiteTypeMetadataDefinition> MetadataDefinitionAssociations { get; set; } = new List<BA_SiteTypeMetadataDefinition>();
    }

    public class BA_SiteTypeMetadataDefinition
    {
        public int Id { get; set; }
        public virtual BA_SiteType BA_SiteType { get; set; }
        public virtual BA_MetadataDefinition BA_MetadataDefinition { get; set; }
    }

    public class BA_Site
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public SiteStatus Status { get; set; }
        public DateTime StatusLastChanged { get; set; }
        public virtual ICollection<BA_SiteHistory> History { get; set; } = new List<BA_SiteHistory>();

        /// <summary>
        /// Sets the status and keeps the change in the site's history.
        /// </summary>
        public void SetStatus(SiteStatus status, BA_Principal by, string message)
        {
            Status = status;
            // DateTime.Now is read once, so StatusLastChanged and the history row's Created hold
            // the same local time.
            StatusLastChanged = DateTime.Now;
            // The history row gets Site = this as well as being added to History, so both ends of
            // the relation agree. Nothing is saved here; the caller must save.
            History.Add(new BA_SiteHistory { Site = this, StatusSetTo = status, Created = StatusLastChanged, CreatedBy = by, Message = message });
        }
    }

    public class BA_SiteHistory
    {
        public int Id { get; set; }
        public virtual BA_Site Site { get; set; }
        public SiteStatus StatusSetTo { get; set; }
        public DateTime Created { get; set; }
        public virtual BA_Principal CreatedBy { get; set; }
        public string Message { get; set; }
    }
}
