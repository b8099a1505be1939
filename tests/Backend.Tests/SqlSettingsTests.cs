/*
 * Runs one stored setting through add, update, read and remove, resolving the settings manager
 * from the shared container.
 */
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Xunit;

namespace Backend.Tests
{
    [Collection("Site")]
    public class SqlSettingsTests
    {
        public SqlSettingsTests(SiteFixture site)
        {
        }

        [Fact]
        public void Setting_is_added_updated_read_and_removed()
        {
            var manager = Ioc.Resolve<ISqlSettingsManager>();

            manager.AddOrUpdateSettings("Theme", "dark");
            // A second call with the same key replaces the value rather than adding a row.
            manager.AddOrUpdateSettings("Theme", "light");
            var setting = manager.GetSettings("Theme");
            manager.RemoveSettings("Theme");

            Assert.Equal("light", setting.Value);
            // Year > 2000 shows only that a date was stored instead of the default.
            Assert.True(setting.Date.Year > 2000);
            Assert.Null(manager.GetSettings("Theme"));
        }
    }
}
