/*
 * Builds a portal with upcoming-event modules on tab 10, monthly archive modules on tab 20 and
 * advanced grid modules on tab 30, along with events near Today and articles in earlier years
 * measured from Y. Each test fetches a page and cuts out one module's markup with Module. It then
 * checks the upcoming list's order, links, tooltips and icons, the archive's month and year rows
 * through the Years and Months regexes, the icon order and the editor action. The archive counts
 * follow publish months: events 1 to 5 all fall in June of Y - 4, and Summer fest and article 10
 * both fall in August of Y - 1.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace CalendarTests
{
    /// <summary>
    /// Serves the list, archive and icon modules. Every date comes from Today or its year Y, so the
    /// counts stay the same in any year.
    /// </summary>
    public class ListsSite : Site
    {
        public static readonly int Y = Today.Year;
        /// <summary>
        /// Each event is published on June 10 of Y - 4 in category 1 and lasts two hours. link is
        /// inserted raw, so it may be empty or another attribute.
        /// </summary>
        static string Ev(int id, string title, DateTime start, string link) =>
            $@"<article id=""{id}"" portal=""0"" author=""1"" published=""{D(new DateTime(Y - 4, 6, 10))}"" title=""{title}"" categories=""1"" {link}><summary>About {title}.</summary><event start=""{D(start)}"" end=""{D(start.AddHours(2))}"" /></article>";
        /// <summary>
        /// Articles are category 2 with no event, linked to tab 90, module 901, and counted in the
        /// month they were published.
        /// </summary>
        static string Art(int id, DateTime published) => $@"<article id=""{id}"" portal=""0"" author=""1"" published=""{D(published)}"" title=""News {id}"" categories=""2"" linkTab=""90"" linkModule=""901"" />";
        /// <summary>
        /// Archive modules open months on tab 90, module 900, given in the tab--module form.
        /// </summary>
        const string Archive = @"portal=""0"" MonthlyShowArchive=""true"" MonthlyArchiveModule=""90--900""";
        const string Grid = @"portal=""0"" CalendarType=""2"" ShowCalendarArchive=""true"" ShowEventsInCalendar=""true"" ShowArticlesInCalendar=""true"" DetailsModule=""90--900"" FirstDayOfTheWeek=""Monday""";

        public ListsSite() : base(
            Portal(@"<tab id=""10"" name=""Events""><module id=""100"" title=""Upcoming"" definition=""Calendar"" /><module id=""101"" title=""Templated"" definition=""Calendar"" /></tab>
  <tab id=""20"" name=""Archive""><module id=""200"" title=""Flat"" definition=""Calendar"" /><module id=""201"" title=""Collapsed"" definition=""Calendar"" /><module id=""202"" title=""Expanded"" definition=""Calendar"" /><module id=""203"" title=""First open"" definition=""Calendar"" /><module id=""210"" title=""Articles"" definition=""Calendar"" /><module id=""211"" title=""Events"" definition=""Calendar"" /></tab>
  <tab id=""30"" name=""Icons""><module id=""300"" title=""Icons"" definition=""Calendar"" /><module id=""301"" title=""No icons"" definition=""Calendar"" /></tab>"),
            News($@"<news module=""900"" portal=""0"" />
  <calendar module=""100"" portal=""0"" ShowEventArchive=""true"" OpenEventDetails=""90--900"" UpcomingEventsToolTip=""true"" ShowUpcomingEventsPortalTimeZone=""true"" ShowUpcomingEventsRSSIcon=""true"" ShowUpcomingEventsExportIcon=""true"" />
  <calendar module=""101"" portal=""0"" ShowEventArchive=""true"" OpenEventDetails=""90--900"" UpcomingEventsToolTip=""true""><UpcomingEventsTooltipDetails>&lt;b&gt;[-article:title-]&lt;/b&gt;</UpcomingEventsTooltipDetails></calendar>
  <calendar module=""200"" {Archive} ArchiveTypeOfView=""0"" HideUnlocalizedItems=""true"" />
  <calendar module=""201"" {Archive} ArchiveTypeOfView=""1"" ArchiveExpandMode=""0"" />
  <calendar module=""202"" {Archive} ArchiveTypeOfView=""1"" ArchiveExpandMode=""1"" />
  <calendar module=""203"" {Archive} ArchiveTypeOfView=""1"" ArchiveExpandMode=""2"" />
  <calendar module=""210"" {Archive} ArchiveTypeOfView=""0"" ArchiveOnlyArticles=""true"" />
  <calendar module=""211"" {Archive} ArchiveTypeOfView=""0"" ArchiveOnlyEvents=""true"" />
  <calendar module=""300"" {Grid} ShowListLink=""true"" CalendarEventsExportIcon=""true"" ShowEventRSSLink=""true"" />
  <calendar module=""301"" {Grid} />
  {Ev(1, "Match", Today.AddDays(3).AddHours(10), @"linkTab=""90"" linkModule=""900""")}
  {Ev(2, "Concert", Today.AddDays(1).AddHours(18), @"linkTab=""90"" linkModule=""900""")}
  {Ev(3, "Walk", Today.AddDays(5).AddHours(9), "")}
  {Ev(4, "Closed day", Today.AddDays(6).AddHours(8), @"detailType=""None""")}
  {Ev(5, "Old fair", Today.AddDays(-10), @"linkTab=""90"" linkModule=""900""")}
  <article id=""6"" portal=""0"" author=""1"" published=""{D(new DateTime(Y - 1, 8, 12))}"" title=""Summer fest""><event start=""{D(new DateTime(Y - 1, 8, 20))}"" end=""{D(new DateTime(Y - 1, 8, 21))}"" /></article>
  {Art(10, new DateTime(Y - 1, 8, 10))}{Art(11, new DateTime(Y - 2, 5, 3))}{Art(12, new DateTime(Y - 2, 5, 4))}{Art(13, new DateTime(Y - 2, 5, 20))}
  {Art(14, new DateTime(Y - 2, 3, 1))}{Art(15, new DateTime(Y - 3, 1, 10))}{Art(16, new DateTime(Y - 3, 1, 11))}")) { }
    }

    /// <summary>J8 upcoming events, J9 monthly archive, J11 advanced icons, J12 module action.</summary>
    public class ListsTests : IClassFixture<ListsSite>
    {
        private readonly ListsSite site;
        public ListsTests(ListsSite site) { this.site = site; }
        static readonly CultureInfo En = new CultureInfo("en-US");
        static readonly int Y = ListsSite.Y;

        async Task<string> Module(string query, int mid, string user = null)
        {
            var html = await site.Get("Default.aspx?" + query, user);
            // Module markup starts at the dnn_ctr{mid} id and runs to the next module's opening
            // div. The last module on a page takes the rest of the HTML.
            var start = html.IndexOf($"id=\"dnn_ctr{mid}\"", StringComparison.Ordinal);
            Assert.True(start >= 0, "module " + mid + " missing");
            var end = html.IndexOf("<div id=\"dnn_ctr", start, StringComparison.Ordinal);
            return end < 0 ? html.Substring(start) : html.Substring(start, end - start);
        }

        // "year:count:li:open" for each year row of a grouped archive.
        static string[] Years(string html) => Regex.Matches(html, @"(<li[^>]*>)<!--[^>]*--><a href=""[^""]*rpturl=(\d+)"">\d+</a> <span class=""archiveCount"">\((\d+)\)</span>(</li>)?")
            .Select(m => $"{m.Groups[2].Value}:{m.Groups[3].Value}:{m.Groups[1].Value}:{(m.Groups[4].Success ? "shut" : "open")}").ToArray();

        // "M-YYYY:count" for each month row.
        static string[] Months(string html) => Regex.Matches(html, @"calendardisplayDate=(\d+-\d+)"">\w+</a> <span class=""archiveCount"">\((\d+)\)")
            .Select(m => m.Groups[1].Value + ":" + m.Groups[2].Value).ToArray();

        [Fact]
        public async Task UpcomingEventsShowTitlesDateRangesLinksTooltipsAndIcons()
        {
            // By start date the order is Concert (+1 day), Match (+3), Walk (+5), Closed day (+6).
            // Old fair started ten days ago and is left out.
            var html = await Module("tabid=10", 100);
            var d = ListsSite.Today.AddDays(3);
            Assert.Matches(new Regex(@"Concert.*Match.*Walk.*Closed day", RegexOptions.Singleline), html);
            Assert.DoesNotContain("Old fair", html);
            // Match is category 1, so its row carries the sport class and links to article 1 on
            // tab 90, module 900.
            Assert.Contains("<li class=\"upcomingEventsArchive sport\"><a href=\"/Default.aspx?tabid=90&mid=900&art=1", html);
            // Match's en-US date is followed by its 10:00 AM to 12:00 PM range, two hours because
            // Ev sets the end that way, with the page's separator texts between them.
            Assert.Contains(d.ToString("M/d/yyyy", En) + "hs816x10:00 AMhs806x12:00 PMhs816x", html);
            Assert.Contains("<div class=\"articleImgBorder article_sport\"><span class=\"tooltip_value_image article_sport\"></span></div>", html);
            Assert.Contains("<div class=\"articleText sport\"><a href=\"/Default.aspx?tabid=90&mid=900&art=1\" target=\"_self\">Match</a></div>", html);
            Assert.Contains("/Default.aspx?tabid=90&calendar=1&y=900&mid=100&view=day", html);
            Assert.Contains("iCal.ashx?type=upcoming&pid=0&mid=100", html);

            // Module 101 renders its tooltip from the template and sets neither the export icon
            // nor the portal-time-zone range.
            var templated = await Module("tabid=10", 101);
            Assert.Contains("<li class=\"upcomingEventsTooltipContainer\"><b>Match</b></li>", templated);
            Assert.DoesNotContain("iCal.ashx", templated);
            Assert.DoesNotContain("12:00 PMhs816x", templated);
            // A second request must render module 100 byte for byte the same as the first.
            Assert.Equal(html, await Module("tabid=10", 100));
            Assert.Equal("", site.Log);
        }

        [Fact]
        public async Task EventsWithoutDetailPageAreTitlesWithoutLinks()
        {
            var html = await Module("tabid=10", 100);
            // Walk has no link attributes and Closed day has detailType None, so each shows a
            // plain title with no category class on its row.
            Assert.Contains("<li class=\"upcomingEventsArchive\"><span class=\"upcomingEventsArchiveWhen\">Walk</span>", html);
            Assert.Contains("<li class=\"upcomingEventsArchive\"><span class=\"upcomingEventsArchiveWhen\">Closed day</span>", html);
            Assert.Contains("<div class=\"articleText\">Walk</div>", html);
            Assert.DoesNotContain("art=3", html);
            Assert.DoesNotContain("art=4", html);
        }

        [Fact]
        public async Task FlatArchiveListsMonthsWithCountsAndMarksTheSelectedMonth()
        {
            // Month rows run newest first: two items in August of Y - 1 (article 10 and Summer
            // fest), three in May of Y - 2, one in March, two in January of Y - 3, and five events
            // in June of Y - 4.
            var html = await Module($"tabid=20&archive=5-{Y - 2}", 200);
            Assert.Equal(new[] { $"8-{Y - 1}:2", $"5-{Y - 2}:3", $"3-{Y - 2}:1", $"1-{Y - 3}:2", $"6-{Y - 4}:5" }, Months(html));
            // The month link follows MonthlyArchiveModule to tab 90, module 900, and carries the
            // month as calendardisplayDate.
            Assert.Contains("<a href=\"/Default.aspx?tabid=90&day=900&mid=200&huli=1&calendardisplayDate=5-" + (Y - 2) + "\">May</a>", html);
            Assert.Single(Regex.Matches(html, "<li class=\"selectedArchiveMonth\"><!--[^>]*--><a href=\"[^\"]*=5-" + (Y - 2) + "\""));
            // Without an archive query, no month is marked.
            Assert.DoesNotContain("selectedArchiveMonth", await Module("tabid=20", 200));
            Assert.Equal("", site.Log);
        }

        [Fact]
        public async Task ArchiveCountsOnlyArticlesOrOnlyEventsWhenSet()
        {
            // With only articles, Summer fest (which has an event) and the five events drop out,
            // so August of Y - 1 counts 1 and June of Y - 4 vanishes.
            Assert.Equal(new[] { $"8-{Y - 1}:1", $"5-{Y - 2}:3", $"3-{Y - 2}:1", $"1-{Y - 3}:2" }, Months(await Module("tabid=20", 210)));
            // With only events, just Summer fest and the five June events remain.
            Assert.Equal(new[] { $"8-{Y - 1}:1", $"6-{Y - 4}:5" }, Months(await Module("tabid=20", 211)));
        }

        [Fact]
        public async Task YearGroupsSumTheirMonthsAndOpenByExpandMode()
        {
            // Year totals are the sums of their months: 2, 3 + 1, 2 and 5.
            string[] Expect(params string[] states) => new[] { Y - 1, Y - 2, Y - 3, Y - 4 }.Select((y, i) => $"{y}:{new[] { 2, 4, 2, 5 }[i]}:<li>:{states[i]}").ToArray();
            Assert.Equal(Expect("shut", "shut", "shut", "shut"), Years(await Module("tabid=20", 201)));
            Assert.Equal(Expect("open", "open", "open", "open"), Years(await Module("tabid=20", 202)));
            var firstOpen = await Module("tabid=20", 203);
            Assert.Equal(Expect("open", "shut", "shut", "shut"), Years(firstOpen));
            // In first-open mode the month rows of every year are still present, even under shut
            // years.
            Assert.Equal(new[] { $"8-{Y - 1}:2", $"5-{Y - 2}:3", $"3-{Y - 2}:1", $"1-{Y - 3}:2", $"6-{Y - 4}:5" }, Months(firstOpen));
        }

        [Fact]
        public async Task SelectedYearOrMonthIsMarkedAndOpened()
        {
            // years selects Y - 2, the second row, which must open and be marked while the other
            // years stay shut.
            var year = Years(await Module($"tabid=20&years={Y - 2}", 201));
            Assert.Equal($"{Y - 2}:4:<li class=\"selectedArchiveYear\">:open", year[1]);
            Assert.Equal(new[] { "shut", "shut", "shut" }, year.Where((_, i) => i != 1).Select(s => s.Split(':')[3]));

            // Selecting a month in first-open mode opens that month's year instead of the first
            // year. Only the month is marked, as the single selectedArchive match shows.
            var month = await Module($"tabid=20&archive=3-{Y - 2}", 203);
            Assert.Equal(Expect3(), Years(month));
            Assert.Matches($"<li class=\"selectedArchiveMonth\"><!--[^>]*--><a href=\"[^\"]*=3-{Y - 2}\"", month);
            Assert.Single(Regex.Matches(month, "selectedArchive"));

            // A local function may be called before its declaration in the method body.
            string[] Expect3() => new[] { $"{Y - 1}:2:<li>:shut", $"{Y - 2}:4:<li>:open", $"{Y - 3}:2:<li>:shut", $"{Y - 4}:5:<li>:shut" };
        }

        [Fact]
        public async Task TabModuleTargetsArePartedAtTheDoubleDash()
        {
            // "90--900" splits into tab 90 and module 900, both for the archive link and for the
            // upcoming module's OpenEventDetails.
            Assert.Contains("tabid=90&day=900&mid=201", await Module("tabid=20", 201));
            Assert.Contains("tabid=90&calendar=1&y=900&mid=100", await Module("tabid=10", 100));
            // An admin sees the same module without any warning text about the target setting.
            Assert.DoesNotContain("[warning]", await Module("tabid=20", 201, "admin"));
        }

        [Fact]
        public async Task AdvancedIconsFollowTheirOrderAndTheirContainerShowsOnlyWithOne()
        {
            var html = await Module("tabid=30", 300);
            // Finds the list link, the monthly iCal export and the week-view link in the markup.
            // All three must come after the icon container opens and appear in that order.
            var at = new[] { "/Default.aspx?tabid=90", "iCal.ashx?type=monthly&pid=0&mid=300&emid=900", "&y=900&view=week" }.Select(s => html.IndexOf(s, StringComparison.Ordinal)).ToArray();
            Assert.True(at[0] > html.IndexOf("ctr300_divAdvancedIcons", StringComparison.Ordinal) && at[0] < at[1] && at[1] < at[2], string.Join(",", at));
            Assert.DoesNotContain("view=month", html);
            // Module 301 enables no icon, so the container is not rendered at all.
            Assert.DoesNotContain("divAdvancedIcons", await Module("tabid=30", 301));
        }

        [Fact]
        public async Task EditorsGetTheAddArticleAction()
        {
            // An admin gets the add-article action with its query ampersands encoded as &amp;. A
            // guest gets no action link.
            Assert.Contains("<a class=\"moduleAction\" href=\"/Default.aspx?tabid=10&amp;ctl=ArticleAddNewLink&amp;mid=100&amp;userid=5\">", await Module("tabid=10&userid=5", 100, "admin"));
            Assert.DoesNotContain("moduleAction", await Module("tabid=10", 100));
        }
    }
}
