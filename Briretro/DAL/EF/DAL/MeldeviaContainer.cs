/*
 * Maps the platform's entity classes onto an existing database through Entity Framework 6, and can
 * build that database from an embedded SQL script. EF's own initializer is switched off, so the
 * schema comes only from CreateDatabaseIfMissing or from the database as it stands.
 * OnModelCreating sets table names, shadow foreign-key columns, composite keys and join tables so
 * that the model matches that schema. Repository and UnitOfWork work through this context and
 * reach each table with Set<T>().
 */
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.IO;

namespace Briretro.DAL.EF.DAL
{
    public class MeldeviaContainer : DbContext
    {
        static MeldeviaContainer()
        {
            // A null initializer stops EF from creating, checking or migrating the schema on first
            // use, so a database without the tables fails at the first query against them.
            Database.SetInitializer<MeldeviaContainer>(null);
        }

        /// <summary>
        /// The "name=" form needs a connection string called MeldeviaContainer in the configuration
        /// file; without one EF throws instead of making up a database by convention.
        /// </summary>
        public MeldeviaContainer()
            : base("name=MeldeviaContainer")
        {
        }

        public virtual DbSet<OmniaSetting> OmniaSetting { get; set; }
        public virtual DbSet<MeldeviaConfiguration> MeldeviaConfiguration { get; set; }
        public virtual DbSet<Principal> Principal { get; set; }
        public virtual DbSet<PrincipalRole> PrincipalRole { get; set; }
        public virtual DbSet<Version_Sitecollections> Version_Sitecollections { get; set; }
        public virtual DbSet<SiteRepository> SiteRepository { get; set; }
        public virtual DbSet<SiteRepositoryWebSite> SiteRepositoryWebSite { get; set; }
        public virtual DbSet<PL_Category> PL_Category { get; set; }
        public virtual DbSet<PL_Link> PL_Link { get; set; }
        /// <summary>
        /// The property name does not set the table name: with pluralizing off, the table is
        /// PL_LinkViewer, after the entity class.
        /// </summary>
        public virtual DbSet<PL_LinkViewer> PL_LinkViewers { get; set; }
        public virtual DbSet<PL_View> PL_View { get; set; }
        public virtual DbSet<PL_LinkOrder> PL_LinkOrder { get; set; }
        public virtual DbSet<PL_UserCategory> PL_UserCategory { get; set; }
        public virtual DbSet<PL_ViewLinkDenied> PL_ViewLinkDenied { get; set; }
        public virtual DbSet<PL_CategoryOrder> PL_CategoryOrder { get; set; }
        public virtual DbSet<Version_ModernSitecollections> Version_ModernSitecollections { get; set; }
        public virtual DbSet<SitecollectionTaskQueue> SitecollectionTaskQueue { get; set; }
        public virtual DbSet<MeldeviaWebApplication> MeldeviaWebApplication { get; set; }
        public virtual DbSet<TimerJobInformation> TimerJobInformation { get; set; }
        public virtual DbSet<ManualPageRead> ManualPageRead { get; set; }
        public virtual DbSet<NB_Channel> NB_Channel { get; set; }
        public virtual DbSet<NB_ChannelRights> NB_ChannelRights { get; set; }
        public virtual DbSet<NB_ContentType> NB_ContentType { get; set; }
        public virtual DbSet<NB_ChannelSet> NB_ChannelSet { get; set; }
        public virtual DbSet<NB_View> NB_View { get; set; }
        public virtual DbSet<NB_ChannelSetChannel> NB_ChannelSetChannel { get; set; }
        public virtual DbSet<NB_ChannelSetMandatoryPrincipal> NB_ChannelSetMandatoryPrincipal { get; set; }
        public virtual DbSet<NB_Item> NB_Item { get; set; }
        /// <summary>
        /// The table is NB_SyncItems because of the class's Table attribute, not because of this
        /// property's name.
        /// </summary>
        public virtual DbSet<NB_SyncItem> NB_SyncItems { get; set; }
        public virtual DbSet<Comment> Comment { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Tables keep the exact class names, so PL_Category maps to table PL_Category and not
            // PL_Categories.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            // A many-to-many relation of principals to principals: a PrincipalGrouping row
            // (Members_PrincipalID = A, Groups_PrincipalID = G) puts A in G.Members and G in
            // A.Groups.
            modelBuilder.Entity<Principal>().HasMany(x => x.Groups).WithMany(x => x.Members)
                .Map(x => x.ToTable("PrincipalGrouping").MapLeftKey("Members_PrincipalID").MapRightKey("Groups_PrincipalID"));
            // SiteRepository has no foreign-key property, so its column RepositoryConfigId is
            // named here; the relation is required, so a repository without a config is rejected
            // at save.
            modelBuilder.Entity<SiteRepository>().HasRequired(x => x.RepositoryConfig).WithMany().Map(x => x.MapKey("RepositoryConfigId"));
            // A column of the same name in the RepositoryRoleDefinition table points back at the
            // owning config; RepositoryConfig has no DbSet and joins the model through these two
            // lines.
            modelBuilder.Entity<RepositoryConfig>().HasMany(x => x.RoleDefinitions).WithRequired().Map(x => x.MapKey("RepositoryConfigId"));
            // Column RepositoryId in SiteRepositoryWebSite holds the owning SiteRepository.
            modelBuilder.Entity<SiteRepositoryWebSite>().HasRequired(x => x.Repository).WithMany().Map(x => x.MapKey("RepositoryId"));
            // Optional because PL_Link.CategoryID is int?: a link may have no category, and a
            // category's PL_Link collection holds the links whose CategoryID equals its
            // CategoryID.
            modelBuilder.Entity<PL_Category>().HasMany(x => x.PL_Link).WithOptional().HasForeignKey(x => x.CategoryID);
            // These classes have no Id or [Key], so EF would reject the model without these keys;
            // the member order is the order Find and GetByKey expect, e.g. (linkId, principalId)
            // here.
            modelBuilder.Entity<PL_LinkViewer>().HasKey(x => new { x.LinkID, x.PrincipalID });
            // Three-part key: a principal can be denied the same link in several views, with one
            // row per view.
            modelBuilder.Entity<PL_ViewLinkDenied>().HasKey(x => new { x.PrincipalID, x.ViewID, x.LinkID });
            // At most one category order per view and principal.
            modelBuilder.Entity<PL_CategoryOrder>().HasKey(x => new { x.ViewID, x.PrincipalID });
            // PL_ViewLink rows (LinkID, ViewID) list the views a link belongs to; PL_View has no
            // collection back to its links.
            modelBuilder.Entity<PL_Link>().HasMany(x => x.PL_View).WithMany()
                .Map(x => x.ToTable("PL_ViewLink").MapLeftKey("LinkID").MapRightKey("ViewID"));
            // PL_LinkOrderLink ties a link order to its links; the Order string stays in the
            // PL_LinkOrder row itself.
            modelBuilder.Entity<PL_LinkOrder>().HasMany(x => x.PL_ViewLink).WithMany()
                .Map(x => x.ToTable("PL_LinkOrderLink").MapLeftKey("LinkOrderId").MapRightKey("LinkID"));
            // Each link order belongs to exactly one user category through its UserCategoryId
            // property.
            modelBuilder.Entity<PL_UserCategory>().HasMany(x => x.PL_LinkOrder).WithRequired().HasForeignKey(x => x.UserCategoryId);
            // Join table NB_ChannelNB_ContentType lists the content types of a channel.
            modelBuilder.Entity<NB_Channel>().HasMany(x => x.NB_ContentType).WithMany()
                .Map(x => x.ToTable("NB_ChannelNB_ContentType").MapLeftKey("NB_Channel_ChannelID").MapRightKey("NB_ContentType_ContentTypeID"));
            // Join table NB_ItemNB_Channel lists the channels an item belongs to.
            modelBuilder.Entity<NB_Item>().HasMany(x => x.NB_Channel).WithMany()
                .Map(x => x.ToTable("NB_ItemNB_Channel").MapLeftKey("NB_Item_ItemID").MapRightKey("NB_Channel_ChannelID"));
        }

        /// <summary>
        /// Creates the database and the tables of the schema script MeldeviaContainer.sql that it does not have yet.
        /// </summary>
        public static void CreateDatabaseIfMissing()
        {
            // A fresh context opens its connection from the same configured connection string and
            // is disposed once the script has run.
            using (var context = new MeldeviaContainer())
            {
                // The script is an embedded resource; a name that matches no resource gives a null
                // stream, and StreamReader then throws ArgumentNullException.
                using (var script = typeof(MeldeviaContainer).Assembly.GetManifestResourceStream("Briretro.DAL.EF.DAL.MeldeviaContainer.sql"))
                using (var reader = new StreamReader(script))
                {
                    // The whole script is sent as a single command, so skipping tables that
                    // already exist is left to the script's own statements.
                    context.Database.ExecuteSqlCommand(reader.ReadToEnd());
                }
            }
        }
    }
}
