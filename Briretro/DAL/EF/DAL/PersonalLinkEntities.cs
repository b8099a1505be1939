/*
 * Entity classes for personal links: categories, links with their viewers and views, per-principal
 * link and category orders, and user categories. Several of these classes have no key attribute.
 * They get their composite keys or join tables in MeldeviaContainer's OnModelCreating, so their
 * mapping is complete only together with that method.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Briretro.DAL.EF.DAL
{
    /// <summary>
    /// Stored in PL_Link.Type as 0, 1 and 2.
    /// </summary>
    public enum PersonalLinkType
    {
        CorporateLink,
        UserCustom,
        PersonalLink
    }

    public class PL_Category
    {
        [Key]
        public int CategoryID { get; set; }
        public string Name { get; set; }
        public bool IsSystemCategory { get; set; }
        /// <summary>
        /// Holds the links whose CategoryID is this category's id, through the optional relation
        /// configured in MeldeviaContainer.
        /// </summary>
        public virtual ICollection<PL_Link> PL_Link { get; set; } = new List<PL_Link>();
    }

    public class PL_Link
    {
        [Key]
        public int LinkID { get; set; }
        /// <summary>
        /// Null for a link that is in no category.
        /// </summary>
        public int? CategoryID { get; set; }
        public string Name { get; set; }
        public PersonalLinkType Type { get; set; }
        public string Url { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public bool OpenInNewWindow { get; set; }
        /// <summary>
        /// Nullable int column with no navigation property and no relation configured for it.
        /// </summary>
        public int? PrincipalID { get; set; }
        public string BackgroundColor { get; set; }
        public string FontColor { get; set; }
        public string IconName { get; set; }
        public bool IsRound { get; set; }
        public bool UseIcon { get; set; }
        public bool IsSystemLink { get; set; }
        /// <summary>
        /// Not configured in OnModelCreating; EF pairs it with PL_LinkViewer by convention on
        /// LinkID, the key name of PL_Link.
        /// </summary>
        public virtual ICollection<PL_LinkViewer> PL_LinkViewer { get; set; } = new List<PL_LinkViewer>();
        public virtual ICollection<PL_View> PL_View { get; set; } = new List<PL_View>();
        public virtual ICollection<PL_ViewLinkDenied> PL_ViewLinkDenied { get; set; } = new List<PL_ViewLinkDenied>();
    }

    /// <summary>
    /// A principal (user or group) who may see a link; a link without viewers is seen by everyone.
    /// </summary>
    public class PL_LinkViewer
    {
        /// <summary>
        /// Together with PrincipalID it forms the composite key set in MeldeviaContainer, so there
        /// is one row per link and principal.
        /// </summary>
        public int LinkID { get; set; }
        public int PrincipalID { get; set; }
        public virtual Principal Principal { get; set; }
    }

    public class PL_View
    {
        [Key]
        public Guid ViewID { get; set; }
        public bool AllowPersonalLinks { get; set; }
        public bool AllowUserSortPredefLinks { get; set; }
        public bool AllowUserDeletePredefLinks { get; set; }
    }

    /// <summary>
    /// The links of one category of a view in the order a principal (the default principal: the admin's order) gave them.
    /// </summary>
    public class PL_LinkOrder
    {
        public int Id { get; set; }
        public Guid ViewID { get; set; }
        public int PrincipalID { get; set; }
        public int UserCategoryId { get; set; }
        public string Order { get; set; }
        /// <summary>
        /// Filled through the PL_LinkOrderLink join table.
        /// </summary>
        public virtual ICollection<PL_Link> PL_ViewLink { get; set; } = new List<PL_Link>();
    }

    public class PL_UserCategory
    {
        /// <summary>
        /// Becomes the key through the Id naming convention; ViewId ties the category to a view
        /// without a navigation property.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; }
        public Guid ViewId { get; set; }
        public virtual ICollection<PL_LinkOrder> PL_LinkOrder { get; set; } = new List<PL_LinkOrder>();
    }

    public class PL_ViewLinkDenied
    {
        public int PrincipalID { get; set; }
        public Guid ViewID { get; set; }
        public int LinkID { get; set; }
    }

    /// <summary>
    /// The order of a view's categories for a principal.
    /// </summary>
    public class PL_CategoryOrder
    {
        public Guid ViewID { get; set; }
        public int PrincipalID { get; set; }
        public string Order { get; set; }
    }
}
