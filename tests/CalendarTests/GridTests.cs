/*
 * Builds one shared portal whose tabs 10 to 20 each hold one calendar module, 100 to 110, set up
 * as a plain, tooltip, templated-tooltip or advanced grid with different past-event limits, month
 * picker and item limits. It also places articles and events relative to Month, Past and Today.
 * Each test requests grid pages over HTTP and picks day cells out of the HTML with regexes,
 * matching them by their day link, then checks links, classes, tooltip markup, item cuts, guest
 * caching, navigation and category filters. Because xUnit hands the same GridSite to every test, a
 * record added by AddRecords stays in the data for the tests that run after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace CalendarTests
{
    /// <summary>
    /// Serves the grid portal and its news data. All dates are computed from Today when the class
    /// loads, so the same cases hold whichever day the tests run.
    /// </summary>
    public class GridSite : Site
    {
        // A month two months ahead, so that no past-events rule touches it.
        public static readonly DateTime Month = new DateTime(Today.Year, Today.Month, 1).AddMonths(2);
        // A month two months back, whose records are all published.
        public static readonly DateTime Past = Month.AddMonths(-4);

        // Tab n holds module 90 + n: 10 plain, 11 tooltip, 12 tooltip templates, 13 advanced, 14 advanced tooltip,
        // 15 plain with the month picker, 16 tooltip with PastEventsLimit current, 17 plain with 3 past days,
        // 18 plain with PastEventsLimit current, 19 advanced and 20 advanced tooltip with two items a cell and events by publish date.
        private static string Cal(int mid, string attrs, string inner = "") =>
            $@"<calendar module=""{mid}"" portal=""0"" ShowCalendarArchive=""true"" ShowEventsInCalendar=""true"" ShowArticlesInCalendar=""true"" DetailsModule=""90--901"" FirstDayOfTheWeek=""Monday"" {attrs}>{inner}</calendar>";

        /// <summary>
        /// Builds an article published 30 days before Today and linked to tab 90, module 901,
        /// carrying one event from start to end.
        /// </summary>
        private static string Event(int id, string title, int cat, DateTime start, DateTime end) =>
            $@"<article id=""{id}"" portal=""0"" author=""1"" published=""{D(Today.AddDays(-30))}"" title=""{title}"" categories=""{cat}"" linkTab=""90"" linkModule=""901""><event start=""{D(start)}"" end=""{D(end)}"" /></article>";

        /// <summary>
        /// Enumerable.Range(10, 11) yields tabs 10 to 20, each with module t + 90. Match (category
        /// 1, 10:00) and Early (category 2, 8:00) share day 5 of Month. Fair runs from day 10 to
        /// day 12. Eve falls on the last day of the month before. Gala's event starts on day 3 of
        /// Past but is published on day 15, the same day as Notice and Epilogue, at 7:00, 10:00 and
        /// 12:00.
        /// </summary>
        public GridSite() : base(
            Portal(string.Concat(Enumerable.Range(10, 11).Select(t => $@"<tab id=""{t}"" name=""GridTests""><module id=""{t + 90}"" title=""M{t + 90}"" definition=""Calendar"" /></tab>"))),
            News($@"
  {Cal(100, @"CalendarType=""1""")}
  {Cal(101, @"CalendarType=""1"" IsTooltipEnabled=""true""")}
  {Cal(102, @"CalendarType=""1"" IsTooltipEnabled=""true""", "<CalendarTooltipDetails>&lt;b&gt;[-article:title-]&lt;/b&gt;</CalendarTooltipDetails><CalendarTooltipListHeader>&lt;ul&gt;</CalendarTooltipListHeader><CalendarTooltipListRepeat>&lt;i&gt;[-article:title-]&lt;/i&gt;</CalendarTooltipListRepeat><CalendarTooltipListFooter>&lt;/ul&gt;</CalendarTooltipListFooter>")}
  {Cal(103, @"CalendarType=""2"" NumOfItemsInCell=""1"" CellHeight=""80""")}
  {Cal(104, @"CalendarType=""2"" IsTooltipEnabled=""true"" NumOfItemsInCell=""1""")}
  {Cal(105, @"CalendarType=""1"" DisplayCalendarMonthSelect=""true""")}
  {Cal(106, @"CalendarType=""1"" IsTooltipEnabled=""true"" PastEventsLimit=""current""")}
  {Cal(107, @"CalendarType=""1"" PastEventsLimit=""days"" PastEventsLimitDays=""3""")}
  {Cal(108, @"CalendarType=""1"" PastEventsLimit=""current""")}
  {Cal(109, @"CalendarType=""2"" NumOfItemsInCell=""2"" ShowEventsBypublishDate=""true""")}
  {Cal(110, @"CalendarType=""2"" IsTooltipEnabled=""true"" NumOfItemsInCell=""2"" ShowEventsBypublishDate=""true""")}
  <article id=""11"" portal=""0"" author=""1"" published=""{D(Past.AddDays(14).AddHours(7))}"" title=""Gala"" categories=""2""><event start=""{D(Past.AddDays(2).AddHours(10))}"" end=""{D(Past.AddDays(2).AddHours(11))}"" /></article>
  <article id=""12"" portal=""0"" author=""1"" published=""{D(Past.AddDays(14).AddHours(10))}"" title=""Notice"" categories=""1"" />
  <article id=""13"" portal=""0"" author=""1"" published=""{D(Past.AddDays(14).AddHours(12))}"" title=""Epilogue"" categories=""2"" />
  <article id=""1"" portal=""0"" author=""1"" published=""{D(Today.AddDays(-1))}"" title=""Match"" categories=""1"" linkTab=""90"" linkModule=""901"">
    <event start=""{D(Month.AddDays(4).AddHours(10))}"" end=""{D(Month.AddDays(4).AddHours(12))}"" />
  </article>
  {Event(2, "Early", 2, Month.AddDays(4).AddHours(8), Month.AddDays(4).AddHours(9))}
  {Event(3, "Fair", 2, Month.AddDays(9).AddHours(10), Month.AddDays(11).AddHours(12))}
  {Event(4, "Eve", 1, Month.AddDays(-1).AddHours(10), Month.AddDays(-1).AddHours(11))}
  {Event(5, "Old", 2, Today.AddDays(-5).AddHours(10), Today.AddDays(-5).AddHours(11))}
  {Event(6, "Recent", 2, Today.AddDays(-1).AddHours(10), Today.AddDays(-1).AddHours(11))}
  {Event(8, "Soon", 2, Today.AddDays(1).AddHours(10), Today.AddDays(1).AddHours(11))}
  {Event(7, "LastYear", 2, new DateTime(Today.Year - 1, 12, 10, 10, 0, 0), new DateTime(Today.Year - 1, 12, 10, 11, 0, 0))}")) { }

        /// <summary>Adds records to this site's served data (the data is read again when its file changes).</summary>
        public void AddRecords(string xml)
        {
            var file = Path.Combine(SitePath, "App_Data/LanraVexNews.xml");
            // Inserts the records just before the closing root tag. The file is never restored, so
            // they remain for every later test on this fixture.
            File.WriteAllText(file, File.ReadAllText(file).Replace("</lanravexnews>", xml + "</lanravexnews>"));
        }
    }

    /// <summary>J2-J7, J15: the month grids, their cache, navigation and category filter.</summary>
    public class GridTests : IClassFixture<GridSite>
    {
        private readonly GridSite site;
        public GridTests(GridSite site) { this.site = site; }

        /// <summary>
        /// The month the grid tests show, far enough ahead that the past-events limits leave its
        /// items in place.
        /// </summary>
        private static readonly DateTime M = GridSite.Month;
        /// <summary>
        /// Builds the month query the calendar reads; a May month gives d=5-&lt;year&gt;.
        /// </summary>
        private static string Q(DateTime d) => $"d={d.Month}-{d.Year}";

        /// <summary>The day cells of the page: (classes, content).</summary>
        private static List<(string Css, string Html)> Cells(string html) =>
            Regex.Matches(html, @"<td class=""([^""]*)""[^>]*>(.*?)</td>", RegexOptions.Singleline).Select(m => (m.Groups[1].Value, m.Groups[2].Value)).ToList();

        /// <summary>The cell whose day link leads to day d (null when the day has no link).</summary>
        private static (string Css, string Html) Cell(string html, DateTime d) =>
            Cells(html).FirstOrDefault(c => Regex.IsMatch(c.Html, $@"^(<div[^>]*>)*<a [^>]*dt={d.Day}-{d.Month}-{d.Year}\D"));

        /// <summary>
        /// Cell returns a default tuple when no day link matches. Its null Css becomes an empty
        /// array here, so DoesNotContain checks pass for days without a cell.
        /// </summary>
        private static string[] Css((string Css, string Html) c) => c.Css?.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? new string[0];

        [Fact]
        public async Task DaysWithItemsLinkToTheirDayListAndEmptyDaysArePlain()
        {
            // Module 100 links a day with items to the details tab 90, module 901, and names
            // itself as calmid. AddDays(4) is day 5.
            var m = GridSite.Month;
            var html = await site.Get($"Default.aspx?tabid=10&d={m.Month}-{m.Year}");
            Assert.Contains(m.ToString("MMMM yyyy"), html);
            // The pattern lets each ampersand appear either raw or as &amp;, so the check holds
            // for both encodings of the href.
            Assert.Matches(new Regex($@"<a href=""[^""]*tabid=90&amp;mid=901&amp;calmid=100&amp;dt=5-{m.Month}-{m.Year}""[^>]*>5</a>".Replace("&amp;", "&(amp;)?")), html);
            // Day 6 of Month has no item, so it renders as a bare div with no link.
            Assert.Contains(@"<div class=""day"">6</div>", html);
            // Each test ends by requiring that the site logged nothing while serving its pages.
            Assert.Equal("", site.Log);
        }

        [Fact]
        public async Task TooltipGridShowsBuiltInMarkupOrTheTooltipTemplates()
        {
            // M.AddDays(10) is day 11, inside Fair's span, where Fair is the only item.
            // M.AddDays(4) is day 5, with Early and Match.
            var html = await site.Get($"Default.aspx?tabid=11&{Q(M)}");
            var single = Cell(html, M.AddDays(10)).Html;
            Assert.Contains("LanraVexNews_CalendarDayLinkwithTooltip", single);
            Assert.Contains("Fair", single);
            var list = Cell(html, M.AddDays(4)).Html;
            Assert.Matches($@"<p>Events and news for <a href=""[^""]*dt=5-{M.Month}-{M.Year}"">", list);
            // Early starts at 8:00 and Match at 10:00, so the list orders them by start time. The
            // > 0 check also requires Early to be present.
            Assert.True(list.IndexOf("Early") < list.IndexOf("Match") && list.IndexOf("Early") > 0);

            // Module 102's templates are entity-encoded in the XML and come out as real tags. A
            // cell with one item uses the details template, and a cell with several uses header,
            // one repeat per item, then footer.
            var templated = await site.Get($"Default.aspx?tabid=12&{Q(M)}");
            Assert.Contains(@"<div class=""LanraVexNewsToolTip""><b>Fair</b></div>", Cell(templated, M.AddDays(10)).Html);
            Assert.Contains(@"<div class=""LanraVexNewsToolTip""><ul><i>Early</i><i>Match</i></ul></div>", Cell(templated, M.AddDays(4)).Html);
            Assert.Equal("", site.Log);
        }

        [Fact]
        public async Task AdvancedGridsListItemsInCellsCutToNumOfItemsInCell()
        {
            // Module 103 sets CellHeight 80 and NumOfItemsInCell 1, so day 5 keeps only Early, the
            // item that starts first.
            var html = await site.Get($"Default.aspx?tabid=13&{Q(M)}");
            Assert.Contains("calendar_grid", html);
            Assert.Contains("height:80px", html);
            var cell = Cell(html, M.AddDays(4));
            Assert.Contains("Early", cell.Html);
            Assert.DoesNotContain("Match", cell.Html);
            Assert.Contains("DayCellHasEvents", Css(cell));
            // The cell carries only the category class of items it shows: culture from Early's
            // category 2, and no sport because Match is cut.
            Assert.Contains("culture", cell.Css);
            Assert.DoesNotContain("sport", cell.Css);

            var tooltip = await site.Get($"Default.aspx?tabid=14&{Q(M)}");
            cell = Cell(tooltip, M.AddDays(4));
            Assert.Contains("diCalendarDayWithTooltip", cell.Html);
            Assert.Contains("Early", cell.Html);
            Assert.DoesNotContain("Match", cell.Html);
            // The tooltip renderer must put these two classes first, in this order, before any
            // category class.
            Assert.Equal(new[] { "diCalendarDay", "diCalendarEvent" }, Css(cell).Take(2));
            Assert.Contains("culture", cell.Css);
            Assert.DoesNotContain("sport", cell.Css);
            Assert.Equal("", site.Log);
        }

        [Fact]
        public async Task AdvancedGridsClassACutCellByTheItemsItShows()
        {
            // An event published that day, first by its start date, and two articles: the limit of two leaves the last out.
            var day = GridSite.Past.AddDays(14);
            // Tabs 19 and 20 place items by publish date with at most two a cell. Gala lands on
            // day 15 of Past, not its start day, and sorts first at 7:00. Notice follows at 10:00,
            // and Epilogue at 12:00 is the third and is cut.
            foreach (var tab in new[] { 19, 20 })
            {
                var cell = Cell(await site.Get($"Default.aspx?tabid={tab}&{Q(GridSite.Past)}"), day);
                Assert.Contains("Gala", cell.Html);
                Assert.Contains("Notice", cell.Html);
                Assert.DoesNotContain("Epilogue", cell.Html);
                // sport comes from Notice, the category 1 item that stays in the cell.
                Assert.Contains("sport", cell.Css);
            }
            Assert.Equal("", site.Log);
        }

        [Fact]
        public async Task EventSpanningDaysAndOtherMonthDaysKeepTheirClassesInEveryRenderer()
        {
            // Maps each renderer's tab to the class that renderer gives days outside the shown
            // month.
            var other = new Dictionary<int, string> { [10] = "otherMonth", [11] = "otherDayCalendarCell", [13] = "OtherMonthCell", [14] = "diCalendarOtherMonth" };
            foreach (var tab in other.Keys)
            {
                var html = await site.Get($"Default.aspx?tabid={tab}&{Q(M)}");
                // Days 10, 11 and 12 are Fair's span. The assertion message uses day + 1 because
                // AddDays(day) lands on that day of the month.
                foreach (var day in new[] { 9, 10, 11 })
                {
                    var cell = Cell(html, M.AddDays(day));
                    if (tab == 10 && day > 9) Assert.Null(cell.Html); // the plain grid marks an event's start day only (PastEventsLimit All)
                    else Assert.True(cell.Html != null && cell.Css.Contains("culture"), $"tab {tab} day {day + 1}");
                    // Days inside the shown month must never carry the other-month class; a
                    // missing cell passes through Css's empty array.
                    Assert.DoesNotContain(other[tab], Css(cell));
                }
                // Day 13 is after Fair ends, so no renderer links it.
                Assert.Null(Cell(html, M.AddDays(12)).Html);
                // Eve, on the last day of the previous month, must keep both the other-month class
                // and its category class sport.
                var eve = Cell(html, M.AddDays(-1));
                Assert.Contains(other[tab], Css(eve));
                Assert.Contains("sport", eve.Css);
            }
            Assert.Equal("", site.Log);
        }

        [Fact]
        public async Task GuestsGetTheCachedCellsOfTheFirstRequestForEveryRenderer()
        {
            var tabs = new[] { 10, 11, 13, 14 };
            // Requests without a month query show the current month. Two guest requests per tab
            // must give identical cell lists, element by element.
            foreach (var tab in tabs)
                Assert.Equal(Cells(await site.Get($"Default.aspx?tabid={tab}")), Cells(await site.Get($"Default.aspx?tabid={tab}")));

            // Adds Fresh, a category 2 article published today, to a guest cache that was already
            // filled by the requests above.
            site.AddRecords($@"<article id=""20"" portal=""0"" author=""1"" published=""{Site.D(Site.Today)}"" title=""Fresh"" categories=""2"" />");
            foreach (var tab in tabs)
            {
                // A guest still gets the cached cells, where today has no link. The signed-in user
                // jane gets a fresh render, where today links to Fresh.
                Assert.Null(Cell(await site.Get($"Default.aspx?tabid={tab}"), Site.Today).Html);
                Assert.NotNull(Cell(await site.Get($"Default.aspx?tabid={tab}", "jane"), Site.Today).Html);
            }
            Assert.Equal("", site.Log);
        }

        [Fact]
        public async Task MonthPickerPostbackShowsThePickedMonth()
        {
            var first = await site.Get("Default.aspx?tabid=15");
            // Collects every hidden form field for the postback. The values are HTML-decoded
            // because the page encodes attribute values, and the form must post them raw.
            var fields = Regex.Matches(first, @"<input type=""hidden"" name=""([^""]+)"" id=""[^""]*"" value=""([^""]*)""").ToDictionary(m => m.Groups[1].Value, m => System.Net.WebUtility.HtmlDecode(m.Groups[2].Value));
            fields["__EVENTTARGET"] = "ctr105$ddlCalendarMonthSelect";
            // Picks the dropdown option whose text is M's month and year, and posts its value as
            // the new selection.
            fields["ctr105$ddlCalendarMonthSelect"] = Regex.Match(first, $@"<option value=""([^""]+)"">{M:MMMM yyyy}</option>").Groups[1].Value;
            var html = await site.Send(new HttpRequestMessage(HttpMethod.Post, site.BaseUrl + "Default.aspx?tabid=15") { Content = new FormUrlEncodedContent(fields) });
            // The month heading cell shows the picked month, and day 10 links to Fair.
            Assert.Contains($@"style=""width:70%;"">{M:MMMM yyyy}</td>", html);
            Assert.NotNull(Cell(html, M.AddDays(9)).Html);

            // A dt query alone also switches the grid to that day's month and marks the day as
            // selected.
            var dt = await site.Get($"Default.aspx?tabid=10&dt=5-{M.Month}-{M.Year}");
            Assert.Contains($@"style=""width:70%;"">{M:MMMM yyyy}</td>", dt);
            Assert.Contains("selected", Css(Cell(dt, M.AddDays(4))));

            // A guest's cached current month is not served for another month (PastEventsLimit current).
            await site.Get("Default.aspx?tabid=16");
            Assert.NotNull(Cell(await site.Get($"Default.aspx?tabid=16&{Q(M)}"), M.AddDays(9)).Html);
            Assert.Equal("", site.Log);
        }

        [Fact]
        public async Task PastEventsAreCutAsPastEventsLimitSays()
        {
            // Old ended five days ago and Recent yesterday. The query shows Old's month.
            var old = Site.Today.AddDays(-5);
            var q = $"d={old.Month}-{old.Year}";
            // Tab 11 has no past limit, so both ended events appear as titles.
            var all = await site.Get($"Default.aspx?tabid=11&{q}");
            Assert.Contains(">Old<", all);
            Assert.Contains(">Recent<", all);
            // Tab 16, with PastEventsLimit current, drops both ended events.
            var current = await site.Get($"Default.aspx?tabid=16&{q}");
            Assert.DoesNotContain(">Old<", current);
            Assert.DoesNotContain(">Recent<", current);
            // Tab 17 keeps three past days: Old, five days back, loses its link, while yesterday's
            // Recent keeps one.
            var days = await site.Get($"Default.aspx?tabid=17&{q}");
            Assert.Null(Cell(days, old).Html);
            Assert.NotNull(Cell(days, Site.Today.AddDays(-1)).Html);
            // A December of last year is before the current month: the past-days window applies too.
            Assert.Null(Cell(await site.Get($"Default.aspx?tabid=17&d=12-{Site.Today.Year - 1}"), new DateTime(Site.Today.Year - 1, 12, 10)).Html);
            // The same December on tab 10, which has no past limit, still links LastYear on day
            // 10.
            Assert.NotNull(Cell(await site.Get($"Default.aspx?tabid=10&d=12-{Site.Today.Year - 1}"), new DateTime(Site.Today.Year - 1, 12, 10)).Html);
            Assert.Equal("", site.Log);
        }

        [Fact]
        public async Task PlainGridWithPastEventsLimitCurrentLinksNoEndedEvent()
        {
            // The plain grid with PastEventsLimit current must behave the same with no month query
            // and with the current month named outright.
            foreach (var query in new[] { "", $"&d={Site.Today.Month}-{Site.Today.Year}" })
            {
                var html = await site.Get("Default.aspx?tabid=18" + query);
                // Recent ended yesterday, so its day has no link. Soon, tomorrow, keeps one.
                Assert.Null(Cell(html, Site.Today.AddDays(-1)).Html);
                Assert.NotNull(Cell(html, Site.Today.AddDays(1)).Html);
            }
            Assert.Equal("", site.Log);
        }

        [Fact]
        public async Task TodayAndSelectedDayGetTheirOwnClasses()
        {
            // Maps each renderer's tab to the class names it uses for today and for the selected
            // day.
            var names = new Dictionary<int, (string Today, string Selected)> { [10] = ("today", "selected"), [11] = ("todaysCalendarCell", "calendarCell_selected"), [13] = ("Today", "SelectedDayCell"), [14] = ("diCalendarToday", "diCalendarSelectedDay") };
            foreach (var (tab, n) in names.Select(p => (p.Key, p.Value)))
            {
                // Cells always yields a non-null class string, since the regex group always
                // matches, so Split is safe here.
                var today = Cells(await site.Get($"Default.aspx?tabid={tab}")).Where(c => c.Css.Split(' ').Contains(n.Today)).ToList();
                Assert.Single(today);
                // Today's number must be the whole text, between tag edges or string ends, so that
                // today being day 1 cannot match 11 or 21.
                Assert.Matches($@"(^|>){Site.Today.Day}($|<)", today[0].Html);
                Assert.DoesNotContain(n.Selected, today[0].Css.Split(' '));
                // dt selects day 10 of M. Because M lies two months ahead, that cell must be
                // marked selected and never today.
                var selected = Css(Cell(await site.Get($"Default.aspx?tabid={tab}&dt=10-{M.Month}-{M.Year}"), M.AddDays(9)));
                Assert.Contains(n.Selected, selected);
                Assert.DoesNotContain(n.Today, selected);
            }
            Assert.Equal("", site.Log);
        }

        [Fact]
        public async Task CategoryFilterShowsOnlyThatCategoryAndSkipsTheGuestCache()
        {
            var recent = Site.Today.AddDays(-1);
            // Without a filter, Recent (category 2) links yesterday.
            Assert.NotNull(Cell(await site.Get("Default.aspx?tabid=10"), recent).Html);
            // Date carries a category id and Modid the module it applies to. Filtering module 100
            // to category 1 removes Recent, even though the earlier request may have filled the
            // guest cache.
            Assert.Null(Cell(await site.Get("Default.aspx?tabid=10&Date=1&Modid=100"), recent).Html);
            // A filter naming another module leaves this grid unfiltered.
            Assert.NotNull(Cell(await site.Get("Default.aspx?tabid=10&Date=1&Modid=999"), recent).Html);
            var month = await site.Get($"Default.aspx?tabid=10&{Q(M)}&Date=2&Modid=100");
            // Filtering to category 2 keeps Fair, category 2, on day 10 and drops Eve, category 1.
            Assert.NotNull(Cell(month, M.AddDays(9)).Html);
            Assert.Null(Cell(month, M.AddDays(-1)).Html);
            Assert.Equal("", site.Log);
        }
    }
}
