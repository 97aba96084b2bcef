using System.Threading.Tasks;
using Xunit;

namespace CalendarTests
{
    public class PageLoadSite : Site
    {
        public PageLoadSite() : base(
            Portal(@"<tab id=""10"" name=""Cal""><module id=""100"" title=""No settings"" definition=""Calendar"" /></tab>"),
            News("")) { }
    }

    /// <summary>J1: module load.</summary>
    public class PageLoadTests : IClassFixture<PageLoadSite>
    {
        private readonly PageLoadSite site;
        public PageLoadTests(PageLoadSite site) { this.site = site; }

        [Fact]
        public async Task ModuleWithoutSettingsAsksEditorsToConfigureItAndIsHiddenFromGuests()
        {
            var editor = await site.Get("Default.aspx?tabid=10", "admin");
            Assert.Contains("This calendar has no settings yet", editor);
            Assert.Contains("moduleTitle", editor);

            var guest = await site.Get("Default.aspx?tabid=10");
            Assert.DoesNotContain("This calendar has no settings yet", guest);
            Assert.DoesNotContain("ctr100_calDate", guest);
            Assert.DoesNotContain("No settings</h2>", guest);
        }
    }
}
