using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace CalendarTests
{
    public class GridSite : Site
    {
        // A month two months ahead, so that no past-events rule touches it.
        public static readonly DateTime Month = new DateTime(Today.Year, Today.Month, 1).AddMonths(2);

        public GridSite() : base(
            Portal(@"<tab id=""10"" name=""Cal""><module id=""100"" title=""Plain"" definition=""Calendar"" /></tab>"),
            News($@"
  <calendar module=""100"" portal=""0"" CalendarType=""1"" ShowCalendarArchive=""true"" ShowEventsInCalendar=""true"" ShowArticlesInCalendar=""true"" DetailsModule=""90--901"" FirstDayOfTheWeek=""Monday"" />
  <article id=""1"" portal=""0"" author=""1"" published=""{D(Today.AddDays(-1))}"" title=""Match"" categories=""1"" linkTab=""90"" linkModule=""901"">
    <event start=""{D(Month.AddDays(4).AddHours(10))}"" end=""{D(Month.AddDays(4).AddHours(12))}"" />
  </article>")) { }
    }

    /// <summary>J2: the plain month grid.</summary>
    public class GridTests : IClassFixture<GridSite>
    {
        private readonly GridSite site;
        public GridTests(GridSite site) { this.site = site; }

        [Fact]
        public async Task DaysWithItemsLinkToTheirDayListAndEmptyDaysArePlain()
        {
            var m = GridSite.Month;
            var html = await site.Get($"Default.aspx?tabid=10&d={m.Month}-{m.Year}");
            Assert.Contains(m.ToString("MMMM yyyy"), html);
            Assert.Matches(new Regex($@"<a href=""[^""]*tabid=90&amp;mid=901&amp;calmid=100&amp;dt=5-{m.Month}-{m.Year}""[^>]*>5</a>".Replace("&amp;", "&(amp;)?")), html);
            Assert.Contains(@"<div class=""day"">6</div>", html);
            Assert.Equal("", site.Log);
        }
    }
}
