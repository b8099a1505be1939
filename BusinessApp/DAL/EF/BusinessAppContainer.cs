/*
 * EF6 context for the BusinessApp tables: principals, instances, metadata definitions, site types,
 * sites, site history and course instance configuration. Like MeldeviaContainer, it turns off EF's
 * initializer, keeps class names as table names and maps relations to shadow key columns. It can
 * also run its embedded schema script to build the database.
 */
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.IO;
using BusinessApp.Model;

namespace BusinessApp.DAL.EF
{
    public class BusinessAppContainer : DbContext
    {
        static BusinessAppContainer()
        {
            // With no initializer, EF neither creates nor checks the schema on first use.
            Database.SetInitializer<BusinessAppContainer>(null);
        }

        /// <summary>
        /// Needs a connection string named BusinessAppContainer in the configuration file.
        /// </summary>
        public BusinessAppContainer()
            : base("name=BusinessAppContainer")
        {
        }

        public virtual DbSet<BA_Principal> BA_Principal { get; set; }
        public virtual DbSet<BA_Instance> BA_Instance { get; set; }
        public virtual DbSet<BA_MetadataDefinition> BA_MetadataDefinition { get; set; }
        public virtual DbSet<BA_SiteType> BA_SiteType { get; set; }
        public virtual DbSet<BA_SiteTypeMetadataDefinition> BA_SiteTypeMetadataDefinition { get; set; }
        public virtual DbSet<BA_Site> BA_Site { get; set; }
        public virtual DbSet<BA_SiteHistory> BA_SiteHistory { get; set; }
        public virtual DbSet<Courses_InstanceConfiguration> Courses_InstanceConfiguration { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            // Each BA_SiteTypeMetadataDefinition row belongs to one site type through column
            // SiteTypeId, and the relation can be navigated from both ends.
            modelBuilder.Entity<BA_SiteType>().HasMany(x => x.MetadataDefinitionAssociations).WithRequired(x => x.BA_SiteType).Map(x => x.MapKey("SiteTypeId"));
            // A site type requires its instance, held in column InstanceId.
            modelBuilder.Entity<BA_SiteType>().HasRequired(x => x.Instance).WithMany().Map(x => x.MapKey("InstanceId"));
            // Column MetadataDefinitionId ties an association row to its definition.
            modelBuilder.Entity<BA_SiteTypeMetadataDefinition>().HasRequired(x => x.BA_MetadataDefinition).WithMany().Map(x => x.MapKey("MetadataDefinitionId"));
            // Each history row requires its site, held in column SiteId.
            modelBuilder.Entity<BA_Site>().HasMany(x => x.History).WithRequired(x => x.Site).Map(x => x.MapKey("SiteId"));
            // Column CreatedById holds the principal a history row was created by.
            modelBuilder.Entity<BA_SiteHistory>().HasRequired(x => x.CreatedBy).WithMany().Map(x => x.MapKey("CreatedById"));
        }

        /// <summary>
        /// Creates the database and the tables of the schema script BusinessAppContainer.sql that it does not have yet.
        /// </summary>
        public static void CreateDatabaseIfMissing()
        {
            using (var context = new BusinessAppContainer())
            {
                // A name that matches no embedded resource gives a null stream, and StreamReader
                // then throws ArgumentNullException.
                using (var script = typeof(BusinessAppContainer).Assembly.GetManifestResourceStream("BusinessApp.DAL.EF.BusinessAppContainer.sql"))
                using (var reader = new StreamReader(script))
                {
                    context.Database.ExecuteSqlCommand(reader.ReadToEnd());
                }
            }
        }
    }
}
