/*
 * Entity classes for channels with their rights and content types, channel sets and views, items,
 * synchronisation records and comments, all mapped by MeldeviaContainer. Enum properties are
 * stored as their int values. Items keep their times in UTC DateTime columns and expose
 * DateTimeOffset wrappers that EF ignores, so callers work with offsets while the database sees
 * only plain DateTime values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briretro.DAL.EF.DAL
{
    /// <summary>
    /// Stored as 0, 1 and 2 in member order; the value is part of the NB_ChannelRights key, so
    /// reordering the members changes what stored rows mean.
    /// </summary>
    public enum RightLevel
    {
        ReadItem,
        ReadWrite,
        Administrator
    }

    public enum PermissionTargetType
    {
        None,
        Web
    }

    /// <summary>
    /// Explicit values fix the stored ints regardless of the order of the members.
    /// </summary>
    public enum NB_SyncType
    {
        News = 0,
        Channel = 1
    }

    public class NB_Channel
    {
        [Key]
        public int ChannelID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Null for a top-level channel; through the ForeignKey attribute it is the key of
        /// NB_ChannelParent.
        /// </summary>
        public int? ParentID { get; set; }
        [ForeignKey("ParentID")]
        public virtual NB_Channel NB_ChannelParent { get; set; }
        public bool BreakRightsInherit { get; set; }
        public bool CanContainItems { get; set; }
        public int SortOrder { get; set; }
        public string PermissionTarget { get; set; }
        public int PermissionTargetType { get; set; }
        public DateTime Modified { get; set; }
        /// <summary>
        /// Collections start out empty, so a new channel can be filled before saving without null
        /// checks.
        /// </summary>
        public virtual ICollection<NB_ChannelRights> NB_ChannelRights { get; set; } = new List<NB_ChannelRights>();
        public virtual ICollection<NB_ContentType> NB_ContentType { get; set; } = new List<NB_ContentType>();
    }

    public class NB_ChannelRights
    {
        [Key, Column(Order = 0)]
        public int ChannelID { get; set; }
        [Key, Column(Order = 1)]
        public int PrincipalID { get; set; }
        /// <summary>
        /// Level is the third part of the key, so one principal may hold several levels on the same
        /// channel as separate rows, e.g. (5, 12, ReadItem) and (5, 12, Administrator).
        /// </summary>
        [Key, Column(Order = 2)]
        public RightLevel Level { get; set; }
        public virtual Principal Principal { get; set; }
    }

    public class NB_ContentType
    {
        [Key]
        public int ContentTypeID { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
    }

    public class NB_View
    {
        [Key]
        public Guid ViewID { get; set; }
        public string DeviceIdentifier { get; set; }
        public string ExtendedProperties { get; set; }
        public int ChannelSetID { get; set; }
    }

    public class NB_ChannelSet
    {
        [Key]
        public int ChannelSetID { get; set; }
    }

    public class NB_ChannelSetChannel
    {
        /// <summary>
        /// Composite key (ChannelSetID, ChannelID): a channel appears at most once in a set.
        /// </summary>
        [Key, Column(Order = 0)]
        public int ChannelSetID { get; set; }
        [Key, Column(Order = 1)]
        public int ChannelID { get; set; }
        public bool Visible { get; set; }
    }

    public class NB_ChannelSetMandatoryPrincipal
    {
        [Key, Column(Order = 0)]
        public int ChannelSetID { get; set; }
        [Key, Column(Order = 1)]
        public int ChannelID { get; set; }
        /// <summary>
        /// Key (ChannelSetID, ChannelID, PrincipalID): a principal is listed at most once for each
        /// channel of a set.
        /// </summary>
        [Key, Column(Order = 2)]
        public int PrincipalID { get; set; }
    }

    public class NB_Item
    {
        [Key]
        public int ItemID { get; set; }
        public string Heading { get; set; }
        public string Content { get; set; }
        public string TranslatedValues { get; set; }
        /// <summary>
        /// Through the ForeignKey attribute on NB_Author, this column holds the key of the author
        /// principal.
        /// </summary>
        public int NB_AuthorID { get; set; }
        [ForeignKey("NB_AuthorID")]
        public virtual Principal NB_Author { get; set; }
        // The database keeps UTC times: SQLite's EF provider has no DateTimeOffset column.
        [Column("Created")]
        public DateTime CreatedUtc { get; set; }
        [Column("Modified")]
        public DateTime ModifiedUtc { get; set; }
        [Column("Startdate")]
        public DateTime StartdateUtc { get; set; }
        [Column("Enddate")]
        public DateTime EnddateUtc { get; set; }

        /// <summary>
        /// Not mapped, so LINQ to Entities queries cannot use it; they must filter on CreatedUtc.
        /// </summary>
        [NotMapped]
        public DateTimeOffset Created
        {
            get { return Utc(CreatedUtc); }
            // A value of 10:00 at +02:00 is stored in CreatedUtc as 08:00.
            set { CreatedUtc = value.UtcDateTime; }
        }

        [NotMapped]
        public DateTimeOffset Modified
        {
            get { return Utc(ModifiedUtc); }
            set { ModifiedUtc = value.UtcDateTime; }
        }

        [NotMapped]
        public DateTimeOffset Startdate
        {
            get { return Utc(StartdateUtc); }
            set { StartdateUtc = value.UtcDateTime; }
        }

        [NotMapped]
        public DateTimeOffset Enddate
        {
            get { return Utc(EnddateUtc); }
            set { EnddateUtc = value.UtcDateTime; }
        }

        /// <summary>
        /// EF reads DateTime columns with Kind Unspecified, and the DateTimeOffset constructor
        /// would treat those as local time; marking them UTC gives offset zero, so a stored 08:00
        /// reads back as 08:00 +00:00.
        /// </summary>
        private static DateTimeOffset Utc(DateTime value)
        {
            return new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc));
        }
        /// <summary>
        /// Filled through the NB_ItemNB_Channel join table set up in MeldeviaContainer.
        /// </summary>
        public virtual ICollection<NB_Channel> NB_Channel { get; set; } = new List<NB_Channel>();
    }

    /// <summary>
    /// The table name is given here because the class name is singular and pluralizing is off.
    /// </summary>
    [Table("NB_SyncItems")]
    public class NB_SyncItem
    {
        [Key]
        public int Id { get; set; }
        public int ItemId { get; set; }
        public string DestinationId { get; set; }
        /// <summary>
        /// Stored as 0 for News and 1 for Channel.
        /// </summary>
        public NB_SyncType SyncType { get; set; }
        public DateTime Synchronized { get; set; }
    }

    public class Comment
    {
        [Key]
        public int CommentID { get; set; }
        public string Content { get; set; }
        public int TargetType { get; set; }
        public int? ComputedNB_ItemId { get; set; }
        public int Status { get; set; }
        public DateTime DatePosted { get; set; }
        public DateTime? DateModified { get; set; }
    }
}
