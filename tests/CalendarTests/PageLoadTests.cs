/*
 * Builds a test portal of calendar modules on tabs 10 to 16 with two events, then requests pages
 * over HTTP and checks the HTML each module renders. PageLoadSite passes generated portal and news
 * XML to the base Site, which serves a private copy of the example site, and then appends entries
 * to that copy's resource file. xUnit creates one PageLoadSite and shares it across every test in
 * PageLoadTests, so a test that writes files into the site must remove them again. The helpers cut
 * one module's markup out of a page, or pull out a full calendar script and have node check its
 * syntax, so node must be on the PATH.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace CalendarTests
{
    public class PageLoadSite : Site
    {
        /// <summary>
        /// The first day of the current UTC month. Both events and the Day checks are placed
        /// relative to it, so the events always fall in the month the calendar shows by default.
        /// </summary>
        public static readonly DateTime Month = new DateTime(Today.Year, Today.Month, 1);

        /// <summary>
        /// Tab(11, 110, 111) gives tab 11 named T11 with Calendar modules titled M110 and M111. The
        /// tests look for these "M{id}" titles in the rendered headings.
        /// </summary>
        private static string Tab(int id, params int[] modules) =>
            $@"<tab id=""{id}"" name=""T{id}"">" + string.Concat(modules.Select(m => $@"<module id=""{m}"" title=""M{m}"" definition=""Calendar"" />")) + "</tab>";

        private static string Cal(int mid, string attrs, string inner = "") =>
            $@"<calendar module=""{mid}"" portal=""0"" {attrs}>{inner}</calendar>";

        /// <summary>
        /// Grid and Full both target module 900 on tab 90 through "90--900". Grid is altered with
        /// Replace to give empty, non-numeric and wrong-definition targets (module 901 is a News
        /// module in Portal).
        /// </summary>
        private const string Grid = @"CalendarType=""1"" ShowCalendarArchive=""true"" ShowEventsInCalendar=""true"" ShowArticlesInCalendar=""true"" DetailsModule=""90--900""";
        /// <summary>
        /// FirstDayOfTheWeek Monday is expected to appear in the script as "firstDay: 1".
        /// </summary>
        private const string Full = @"CalendarType=""3"" ShowCalendarArchive=""true"" ShowEventsInCalendar=""true"" DetailsModule=""90--900"" FirstDayOfTheWeek=""Monday""";

        /// <summary>
        /// Each event lasts one hour and is published the day before Month. Event 1, by author 1 in
        /// category 1, is on day 3; event 2, by author 2 in category 2, is on day 20. The social
        /// test tells them apart by those days.
        /// </summary>
        private static string Event(int id, int author, int cat, DateTime start) =>
            $@"<article id=""{id}"" portal=""0"" author=""{author}"" published=""{D(Month.AddDays(-1))}"" title=""E{id}"" categories=""{cat}"" linkTab=""90"" linkModule=""900""><event start=""{D(start)}"" end=""{D(start.AddHours(1))}"" /></article>";

        // The portal's default language is de-AT (single locale en-US), so the full calendar looks for a locale file.
        public PageLoadSite() : base(
            Portal(@"<tab id=""10"" name=""Cal""><module id=""100"" title=""No settings"" definition=""Calendar"" /></tab>"
                + Tab(11, 110, 111) + Tab(12, 120) + Tab(13, 130) + Tab(14, 140, 141) + Tab(15, 150, 151, 152, 153, 154) + Tab(16, 160))
                .Replace(@"defaultLanguage=""en-US""", @"defaultLanguage=""de-AT"""),
            News($@"
  {Cal(110, @"DisplayStyle=""dark.css"" ArchiveTemplate=""list_tmplt.html"" ArchiveTemplateGroup=""g1""")}
  {Cal(111, @"ShowEventArchive=""true"" OpenEventDetails=""90--900"" MonthlyShowArchive=""true"" MonthlyArchiveModule=""90--900""")}
  {Cal(120, Full + @" ShowListLink=""true""", @"<FullCalendarSettings SelectedViews=""month,listMonth"" DefaultView=""listMonth"" HeightType=""auto"" AspectRatio=""2"" WeekNumbers=""true"" />")}
  {Cal(130, Full + @" IsSocialInstance=""true""")}
  {Cal(140, Grid + @" Visibility=""UserOnly""")}
  {Cal(141, Grid + @" Visibility=""NoUser""")}
  {Cal(150, Grid.Replace("90--900", "90--901") + @" Imported=""true""")}
  {Cal(151, Grid.Replace("90--900", ""))}
  {Cal(152, Grid.Replace("90--900", "x--900"))}
  {Cal(153, Grid.Replace("90--900", "90--901"))}
  {Cal(154, Grid)}
  {Cal(160, Grid + @" IsSocialInstance=""true""")}
  {Event(1, 1, 1, Month.AddDays(2).AddHours(10))}
  {Event(2, 2, 2, Month.AddDays(19).AddHours(10))}"))
        {
            // Resource entries under the hidden keys' placeholders: the module title of 110, the section headers, the imported warning.
            var resx = Path.Combine(SitePath, "DesktopModules/LanraVexNews/Calendar/App_LocalResources/ViewLanraVexNewsCalendar.ascx.resx");
            // Inserts the data entries before the closing root tag of the site copy's resx. The
            // copy belongs to this fixture alone, so the example site itself is unchanged.
            File.WriteAllText(resx, File.ReadAllText(resx).Replace("</root>",
                @"<data name=""hs878x110hs906x.Text""><value>Title from resx</value></data><data name=""hs920x.Text""><value>Archive header</value></data>"
                + @"<data name=""hs948x.Text""><value>Events header</value></data><data name=""hs1022x.Text""><value>Imported module</value></data></root>"));
        }

        /// <summary>
        /// For "de" this is .../Calendar/Locale/de.js. The locale test creates and deletes these
        /// files.
        /// </summary>
        public string LocaleFile(string name) => Path.Combine(SitePath, "DesktopModules/LanraVexNews/Calendar/Locale/" + name + ".js");
    }

    /// <summary>J1 module load, J10 full calendar, J13 visibility and warnings, J14 social instance.</summary>
    public class PageLoadTests : IClassFixture<PageLoadSite>
    {
        private readonly PageLoadSite site;
        public PageLoadTests(PageLoadSite site) { this.site = site; }

        /// <summary>
        /// Day and month are unpadded, so the 3rd of month 6 gives "dt=3-6-&lt;year&gt;&amp;". The
        /// trailing "&amp;" makes the whole query pair match.
        /// </summary>
        private static string Day(DateTime d) => $"dt={d.Day}-{d.Month}-{d.Year}&";

        /// <summary>The part of the page that belongs to module id.</summary>
        private static string Module(string html, int id)
        {
            // Returns "" when the module is absent, so Contains fails and DoesNotContain passes
            // for it.
            var start = html.IndexOf($"id=\"dnn_ctr{id}\"");
            if (start < 0) return "";
            // Starting 10 characters in skips the match just found, so the next module container
            // marks the end. The last module runs to the end of the page.
            var end = html.IndexOf("id=\"dnn_ctr", start + 10);
            return end < 0 ? html.Substring(start) : html.Substring(start, end - start);
        }

        /// <summary>The full calendar script of module id, checked by node as JavaScript.</summary>
        private static string Script(string html, int id)
        {
            // Without Singleline, ".*?" does not cross line breaks, so the script body must sit on
            // one line to be found. The capture stops at the first "</script>".
            var m = Regex.Match(html, @"<script type=""text/javascript"">(jQuery\(document\)\.ready\(function\(\) \{\$\('#calendar" + id + @"a'\).*?)</script>");
            Assert.True(m.Success, "no full calendar script");
            var file = Path.GetTempFileName() + ".js";
            File.WriteAllText(file, m.Groups[1].Value);
            // node --check parses the file without running it. Standard error is read to the end
            // before WaitForExit, so a full error pipe cannot block the wait.
            var node = Process.Start(new ProcessStartInfo("node", $"--check \"{file}\"") { RedirectStandardError = true, UseShellExecute = false });
            var error = node.StandardError.ReadToEnd();
            node.WaitForExit();
            File.Delete(file);
            // On failure the message holds node's error followed by the script it rejected.
            Assert.True(node.ExitCode == 0, error + m.Groups[1].Value);
            return m.Groups[1].Value;
        }

        [Fact]
        public async Task ModuleWithoutSettingsAsksEditorsToConfigureItAndIsHiddenFromGuests()
        {
            // Passing "admin" requests the page as the portal's administrator, while a null user
            // requests it as a guest.
            var editor = await site.Get("Default.aspx?tabid=10", "admin");
            Assert.Contains("This calendar has no settings yet", editor);
            Assert.Contains("moduleTitle", editor);

            var guest = await site.Get("Default.aspx?tabid=10");
            Assert.DoesNotContain("This calendar has no settings yet", guest);
            Assert.DoesNotContain("ctr100_calDate", guest);
            Assert.DoesNotContain("No settings</h2>", guest);
        }

        [Fact]
        public async Task NothingEnabledShowsTheMessageTitlesAndHeadersComeFromResourcesInAValidWrapper()
        {
            // Module 110 has none of the Show* flags set, so it shows the "nothing enabled"
            // message. Its title comes from the resx entry added in the constructor. Its wrapper's
            // modID and temp combine the module id with its ArchiveTemplate, DisplayStyle and
            // ArchiveTemplateGroup values.
            var html = await site.Get("Default.aspx?tabid=11");
            var m110 = Module(html, 110);
            Assert.Contains("Title from resx</h2>", m110);
            Assert.Contains("Nothing is enabled for this calendar", m110);
            Assert.Contains(@"<div class=""eds_Default_table"" modID=""LanraVexNewsMaster_110_list_tmplt eds_style_dark"" temp=""g1"">", m110);
            // Module 111 keeps its own title M111, and its section headers come from the resx
            // entries.
            var m111 = Module(html, 111);
            Assert.Contains("M111</h2>", m111);
            Assert.DoesNotContain("Nothing is enabled", m111);
            Assert.Contains("Events header</h1>", m111);
            Assert.Contains("Archive header</h2>", m111);
            Assert.Matches(@"<div class=""eds_Default_table"" modID=""LanraVexNewsMaster_111"">", m111);
        }

        [Fact]
        public async Task FullCalendarEmitsItsDivAndAValidScriptConfiguredFromItsSettings()
        {
            // calendar=3-2027 is month-year, and it sets the script header to the first of that
            // month as "3/1/2027".
            var html = await site.Get("Default.aspx?tabid=12&calendar=3-2027");
            var js = Script(html, 120);
            // Both SelectedViews and DefaultView are expected under the "defaultView:" key. The
            // service URL carries module 120, tab 12 and lid=false for a guest.
            foreach (var part in new[] { "defaultView: 'month,listMonth'", "defaultView: 'listMonth'", "aspectRatio: 2,", "weekNumbers: true,", "firstDay: 1,",
                "header: '3/1/2027',", "service: '/DesktopModules/LanraVexNews/Services/CalendarService.ashx?name=0&namemod=120&lid=false&tabId=12',",
                "maxNumItemsInCell: 1," })
                Assert.Contains(part, js);
            // HeightType "auto" leaves the height option out.
            Assert.DoesNotContain("height:", js);
            // The lower bound of 0 also checks that the list link exists. The upper bound requires
            // it to come before the calendar div.
            Assert.InRange(html.IndexOf("<ul class=\"list-inline pull-right\">"), 0, html.IndexOf(@"<div id=""calendar120a""></div>"));
            // date=5-2-2027 is read as day-month-year, and the header writes it month/day/year.
            Assert.Contains("header: '2/5/2027',", Script(await site.Get("Default.aspx?tabid=12&date=5-2-2027"), 120));
            Assert.Contains("fullcalendar.min.js", html);
        }

        [Fact]
        public async Task ServiceUrlAddsEachOptionalParameterOnlyWhenSetAndStaysValid()
        {
            // An administrator request turns lid into true.
            Assert.Contains("&lid=true&tabId=12',", Script(await site.Get("Default.aspx?tabid=12", "admin"), 120));
            // Date is passed on as nitroParam only when Modid names this module. With Modid 999
            // the URL ends at tabId.
            Assert.Contains("&tabId=12' + '&nitroParam='+ '2',", Script(await site.Get("Default.aspx?tabid=12&Date=2&Modid=120"), 120));
            Assert.Contains("&tabId=12',", Script(await site.Get("Default.aspx?tabid=12&Date=2&Modid=999"), 120));
            // On the social instance, userid becomes authorIds and groupid becomes
            // IDnnArticleCategoryId.
            Assert.Contains("&tabId=13' + '&authorIds=1',", Script(await site.Get("Default.aspx?tabid=13&userid=1"), 130));
            Assert.Contains("&tabId=13' + '&IDnnArticleCategoryId='+ '2',", Script(await site.Get("Default.aspx?tabid=13&groupid=2"), 130));
        }

        [Fact]
        public async Task LocaleFileIsTheDefaultLanguageOrItsNeutralPartOrNone()
        {
            // The portal's default language is de-AT. With no locale file nothing is added; a "de"
            // file selects the neutral part; a "de-AT" file then takes precedence. The files only
            // need to exist, so they are empty.
            try
            {
                Assert.DoesNotContain("ctlLocale", Script(await site.Get("Default.aspx?tabid=12"), 120));
                Directory.CreateDirectory(Path.GetDirectoryName(site.LocaleFile("de")));
                File.WriteAllText(site.LocaleFile("de"), "");
                var html = await site.Get("Default.aspx?tabid=12");
                Assert.Contains("&tabId=12' + '&ctlLocale='+ 'de',", Script(html, 120));
                Assert.Contains("/Calendar/Locale/de.js", html);
                File.WriteAllText(site.LocaleFile("de-AT"), "");
                html = await site.Get("Default.aspx?tabid=12");
                Assert.Contains("+ '&ctlLocale='+ 'de-AT',", Script(html, 120));
                Assert.Contains("/Calendar/Locale/de-AT.js", html);
            }
            finally
            {
                // The fixture is shared across the class, so the locale files are removed even
                // when an assertion fails.
                File.Delete(site.LocaleFile("de"));
                File.Delete(site.LocaleFile("de-AT"));
            }
        }

        [Fact]
        public async Task VisibilityHidesUserOnlyWithoutUseridAndNoUserWithItFromNonEditors()
        {
            // A guest and the registered user jane get the same result. UserOnly needs a numeric
            // userid, so "x" counts as none, and NoUser is hidden, title included, once a userid
            // is given.
            foreach (var user in new[] { null, "jane" })
            {
                var none = await site.Get("Default.aspx?tabid=14", user);
                Assert.DoesNotContain("ctr140_calDate", none);
                Assert.Contains("ctr141_calDate", none);
                var bad = await site.Get("Default.aspx?tabid=14&userid=x", user);
                Assert.DoesNotContain("ctr140_calDate", bad);
                Assert.Contains("ctr141_calDate", bad);
                var withUser = await site.Get("Default.aspx?tabid=14&userid=2", user);
                Assert.Contains("ctr140_calDate", withUser);
                Assert.DoesNotContain("ctr141_calDate", withUser);
                Assert.DoesNotContain("M141</h2>", withUser);
            }
            // The administrator sees both modules with or without a userid.
            foreach (var query in new[] { "", "&userid=2" })
            {
                var editor = await site.Get("Default.aspx?tabid=14" + query, "admin");
                Assert.Contains("ctr140_calDate", editor);
                Assert.Contains("ctr141_calDate", editor);
            }
        }

        [Fact]
        public async Task AdministratorsAreWarnedOfImportedModulesAndBadTargetModules()
        {
            const string bad = "[warning] The target module of this calendar is not set, or is not an event details module. [/warning]";
            var admin = await site.Get("Default.aspx?tabid=15", "admin");
            // Module 150 targets a News module, as 153 does, but because it is marked Imported it
            // shows only the imported warning.
            Assert.Contains("[warning] Imported module [/warning]", Module(admin, 150));
            Assert.DoesNotContain(bad, Module(admin, 150));
            // The three bad targets are an empty one, one whose tab part is not a number, and one
            // whose target is a News module.
            foreach (var id in new[] { 151, 152, 153 })
                Assert.Contains(bad, Module(admin, id));
            Assert.DoesNotContain("[warning]", Module(admin, 154));
            Assert.Contains("ctr154_calDate", admin);

            var guest = await site.Get("Default.aspx?tabid=15");
            // Guests get no warnings, yet a module with a bad target still renders its calendar.
            Assert.DoesNotContain("[warning]", guest);
            Assert.Contains("ctr151_calDate", guest);
        }

        [Fact]
        public async Task SocialInstanceShowsOnlyTheOwnersItemsAndAsksForAProfileWithoutOne()
        {
            // userid=1 shows only author 1's event, on day 3, and groupid=2 shows only the event
            // in category 2, on day 20.
            var author = await site.Get("Default.aspx?tabid=16&userid=1");
            Assert.Contains(Day(PageLoadSite.Month.AddDays(2)), author);
            Assert.DoesNotContain(Day(PageLoadSite.Month.AddDays(19)), author);
            var group = await site.Get("Default.aspx?tabid=16&groupid=2");
            Assert.Contains(Day(PageLoadSite.Month.AddDays(19)), group);
            Assert.DoesNotContain(Day(PageLoadSite.Month.AddDays(2)), group);

            // With neither userid nor groupid, the social instance shows a prompt instead of a
            // calendar.
            var none = await site.Get("Default.aspx?tabid=16");
            Assert.Contains("This calendar shows the events of a profile or group", none);
            Assert.DoesNotContain("ctr160_calDate", none);
        }
    }
}
