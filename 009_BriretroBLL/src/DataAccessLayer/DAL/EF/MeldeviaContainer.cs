using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.IO;

namespace Briretro.DAL.EF.DAL
{
    public class MeldeviaContainer : DbContext
    {
        static MeldeviaContainer()
        {
            Database.SetInitializer<MeldeviaContainer>(null);
        }

        public MeldeviaContainer()
            : base("name=MeldeviaContainer")
        {
        }

        public virtual DbSet<OmniaSetting> OmniaSetting { get; set; }
        public virtual DbSet<MeldeviaConfiguration> MeldeviaConfiguration { get; set; }
        public virtual DbSet<Principal> Principal { get; set; }
        public virtual DbSet<PrincipalRole> PrincipalRole { get; set; }
        public virtual DbSet<Version_Sitecollections> Version_Sitecollections { get; set; }
        public virtual DbSet<ManualPageRead> ManualPageRead { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            modelBuilder.Entity<Principal>().HasMany(x => x.Groups).WithMany(x => x.Members)
                .Map(x => x.ToTable("PrincipalGrouping").MapLeftKey("Members_PrincipalID").MapRightKey("Groups_PrincipalID"));
        }

        /// <summary>
        /// Creates the database and the tables of the schema script MeldeviaContainer.sql that it does not have yet.
        /// </summary>
        public static void CreateDatabaseIfMissing()
        {
            using (var context = new MeldeviaContainer())
            {
                using (var script = typeof(MeldeviaContainer).Assembly.GetManifestResourceStream("Briretro.DAL.EF.DAL.MeldeviaContainer.sql"))
                using (var reader = new StreamReader(script))
                {
                    context.Database.ExecuteSqlCommand(reader.ReadToEnd());
                }
            }
        }
    }
}
