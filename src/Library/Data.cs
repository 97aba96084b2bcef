using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using EvriRen.Modules.LanraVexNews.Controllers;
using EvriRen.Modules.LanraVexNews.NewsDataController;
using static ResourceStrings.StringTable;

namespace EvriRen.Modules.LanraVexNews.Controllers
{
    /// <summary>
    /// The news module's records: one XML file in the site's App_Data (categories, articles and
    /// events, calendar module settings, news module settings), parsed again when the file changes.
    /// </summary>
    public static class NewsDataStore
    {
        public static XElement Load(bool reload = false)
        {
            var path = HttpContext.Current.Server.MapPath("~/App_Data/LanraVexNews.xml");
            var stamp = File.GetLastWriteTimeUtc(path).Ticks;
            var cached = HttpRuntime.Cache.Get("LanraVexNewsData") as Tuple<long, XElement>;
            // The file is parsed again when asked for, when nothing is cached yet or when the
            // file changed since it was cached.
            if (reload || cached == null || cached.Item1 != stamp)
            {
                cached = Tuple.Create(stamp, XDocument.Load(path).Root);
                HttpRuntime.Cache.Insert("LanraVexNewsData", cached);
            }
            return cached.Item2;
        }
    }
}

namespace EvriRen.Modules.LanraVexNews.NewsDataController
{
    public class EventOccurrence
    {
        public DateTime EventDate { get; set; }
    }

    public class CalendarArticle : Library.Core.CalendarArticleMeta
    {
        /// <summary>
        /// The publish date of an article; null for an event.
        /// </summary>
        public DateTime? ArticleDatetime { get; set; }
        public DateTime CombinedOrderBy { get; set; }
        /// <summary>
        /// Each day of the event within the loaded range.
        /// </summary>
        public List<EventOccurrence> EventOccurrencesInRange { get; set; } = new List<EventOccurrence>();
        /// <summary>
        /// The days of EventOccurrencesInRange not before the past-events limit.
        /// </summary>
        public List<EventOccurrence> EventOccurrencesActiveInRange { get; set; } = new List<EventOccurrence>();
    }

    public class UpcomingEvent : Library.Core.CalendarArticleMeta
    {
        /// <summary>
        /// The summary of a recurring occurrence, when it has its own.
        /// </summary>
        public string CustomSummary { get; set; }
    }

    public class ArticlesArchiveMonth
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public int ArticlesCount { get; set; }
        public string MonthText { get; set; }
        public string MonthLink { get; set; }
    }
}

namespace EvriRen.Modules.LanraVexNews.Library.Core
{
    public class Article
    {
        /// <summary>
        /// In portal time.
        /// </summary>
        public DateTime PublishDate { get; set; }
    }

    public class CalendarArticleMeta : Article
    {
        public int ArticleID { get; set; }
        public int? RecurringID { get; set; }
        public int UserID { get; set; }
        public int PortalID { get; set; }
        public string Title { get; set; }
        public string Summary { get; set; }
        public string TitleLink { get; set; }
        public int LinkTabId { get; set; }
        public int LinkModuleId { get; set; }
        /// <summary>
        /// "Page" (the details module of LinkTabId/LinkModuleId), "Link" (DetailTypeData) or "None".
        /// </summary>
        public string DetailType { get; set; }
        public string DetailTypeData { get; set; }
        public string DetailTarget { get; set; }
        public List<string> Categories { get; set; }
        /// <summary>
        /// One child per category, its name and CSS class in the attributes Lookup(756) and Lookup(794).
        /// </summary>
        public XElement CssCategoryClasses { get; set; }
        public string ArticleImage { get; set; }
        public string GoogleMapData { get; set; }
        public bool EventArticle { get; set; }
        /// <summary>
        /// Event start and end in portal time; an article has none (DateTime.MinValue).
        /// </summary>
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool WholeDay { get; set; }
        public bool ShowEndDate { get; set; }
    }

    /// <summary>
    /// Selects the calendar's articles and events from the news records.
    /// </summary>
    public class NewsDataController
    {
        private readonly PortalSettings portalSettings;
        private readonly bool reload;
        private Dictionary<int, XElement> categories;

        public NewsDataController(PortalSettings portalSettings, UserInfo user, bool reload)
        {
            this.portalSettings = portalSettings;
            this.reload = reload;
        }

        /// <summary>
        /// One record per event occurrence (or the event itself) and per article, in UTC.
        /// </summary>
        private class Item
        {
            public XElement Node;
            public XElement Occurrence;
            public bool IsEvent;
            public List<int> Categories;
            public DateTime Published;
            public DateTime Start;
            public DateTime End;
        }

        private IEnumerable<Item> Items(int categoryId, int authorId, int? selectedCategoryId, bool unpublished)
        {
            var now = DateTime.UtcNow;
            foreach (var a in NewsDataStore.Load(reload).Elements("article"))
            {
                // The article's category ids, separated by spaces or commas
                var cats = ((string)a.Attribute("categories") ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
                var published = Utc(a.Attribute("published"));

                // Skip other portals, unpublished items (unless asked for) and items outside the
                // category, author or selected category filters
                if ((int?)a.Attribute("portal") != portalSettings.PortalId || (!unpublished && published > now)
                    || (categoryId != 0 && !cats.Contains(categoryId)) || (authorId != 0 && (int?)a.Attribute("author") != authorId)
                    || (selectedCategoryId.HasValue && !cats.Contains(selectedCategoryId.Value)))
                {
                    continue;
                }

                // An article without an event is one item at its publish date
                var ev = a.Element("event");
                if (ev == null)
                {
                    yield return new Item
                    {
                        Node = a,
                        Categories = cats,
                        Published = published,
                        Start = published,
                        End = published
                    };
                    continue;
                }

                // Each occurrence is an item of its own; an event without occurrences is one item
                // (no occurrence) over its own start and end
                var occurrences = a.Elements("occurrence").ToList();
                if (occurrences.Count == 0)
                {
                    occurrences.Add(null);
                }
                foreach (var o in occurrences)
                {
                    var dates = o ?? ev;
                    yield return new Item
                    {
                        Node = a,
                        Categories = cats,
                        Occurrence = o,
                        IsEvent = true,
                        Published = published,
                        Start = Utc(dates.Attribute("start")),
                        End = Utc(dates.Attribute("end"))
                    };
                }
            }
        }

        private static DateTime Utc(XAttribute a)
        {
            return DateTime.SpecifyKind(((DateTime)a).ToUniversalTime(), DateTimeKind.Unspecified);
        }

        private DateTime Local(DateTime utc)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(utc, portalSettings.TimeZone);
        }

        private T Fill<T>(T m, Item i) where T : CalendarArticleMeta
        {
            var a = i.Node;
            var ev = a.Element("event");

            // The category table is built once per controller
            if (this.categories == null)
            {
                this.categories = NewsDataStore.Load(reload).Elements("category").ToDictionary(c => (int)c.Attribute("id"));
            }
            var categories = this.categories;
            var ids = i.Categories.Where(categories.ContainsKey).ToList();

            // Ids, author and portal; the recurring id is the occurrence's, when there is one
            m.ArticleID = (int)a.Attribute("id");
            if (i.Occurrence != null)
            {
                m.RecurringID = (int?)i.Occurrence.Attribute("id");
            }
            else
            {
                m.RecurringID = null;
            }
            m.UserID = (int?)a.Attribute("author") ?? -1;
            m.PortalID = (int)a.Attribute("portal");

            // Texts and links
            m.Title = (string)a.Attribute("title");
            m.Summary = (string)a.Element("summary") ?? "";
            m.TitleLink = (string)a.Attribute("titleLink") ?? "";
            m.LinkTabId = (int?)a.Attribute("linkTab") ?? 0;
            m.LinkModuleId = (int?)a.Attribute("linkModule") ?? 0;
            m.DetailType = (string)a.Attribute("detailType") ?? "Page";
            m.DetailTypeData = (string)a.Attribute("detailData") ?? "";
            m.DetailTarget = (string)a.Attribute("target") ?? "_self";

            // Category names, and each category's name and CSS class
            m.Categories = ids.Select(id => (string)categories[id].Attribute("name")).ToList();
            m.CssCategoryClasses = new XElement("categories", ids.Select(id => new XElement("category",
                new XAttribute(Lookup(756), (string)categories[id].Attribute("name")),
                new XAttribute(Lookup(794), (string)categories[id].Attribute("css") ?? ""))));
            m.ArticleImage = (string)a.Attribute("image") ?? "";
            m.GoogleMapData = (string)a.Attribute("map") ?? "";

            // Dates in portal time; only an event has a start and an end
            m.EventArticle = i.IsEvent;
            m.PublishDate = Local(i.Published);
            m.StartDate = i.IsEvent ? Local(i.Start) : default(DateTime);
            m.EndDate = i.IsEvent ? Local(i.End) : default(DateTime);

            // Whole day and end display come from the event element; an article has none
            if (ev != null)
            {
                m.WholeDay = (bool?)ev.Attribute("wholeDay") ?? false;
                m.ShowEndDate = (bool?)ev.Attribute("showEnd") ?? true;
            }
            else
            {
                m.WholeDay = false;
                m.ShowEndDate = true;
            }
            return m;
        }

        /// <summary>
        /// Articles published within [start, end] and events overlapping it (UTC). Events that
        /// ended before the past-events cut are left out: end2 when the second range ends before
        /// the first one (PastEventsLimit "current" in the present month: ended before now),
        /// else start2 ("days", or no cut when both ranges are the same).
        /// Unpublished items (publish date still to come) are included only when asked for.
        /// </summary>
        public List<CalendarArticle> GetCalendarData(CalendarSettings settings, DateTime start, DateTime end, DateTime start2, DateTime end2,
            int categoryId, int authorId, bool unpublished, int? selectedCategoryId)
        {
            // The first day (portal time) whose occurrences are still active
            var activeFrom = Local(DateTime.UtcNow).Date.AddDays(-settings.PastEventsLimitDays);
            // The past-events cut
            var cut = end2 < end ? end2 : start2;

            return Items(categoryId, authorId, selectedCategoryId, unpublished)
                // Events overlapping the range and not ended before the cut; articles published in it
                .Where(i => i.IsEvent ? i.Start <= end && i.End >= start && i.End >= cut : i.Published >= start && i.Published <= end)
                .Select(i =>
                {
                    var c = Fill(new CalendarArticle(), i);
                    c.ArticleDatetime = i.IsEvent ? (DateTime?)null : c.PublishDate;
                    c.CombinedOrderBy = i.IsEvent ? c.StartDate : c.PublishDate;
                    if (i.IsEvent)
                    {
                        // One occurrence per day of the event within the range, then those not
                        // before the past-events limit
                        var from = Local(i.Start > start ? i.Start : start).Date;
                        var to = Local(i.End < end ? i.End : end).Date;
                        for (var d = from; d <= to; d = d.AddDays(1))
                        {
                            c.EventOccurrencesInRange.Add(new EventOccurrence { EventDate = d });
                        }
                        c.EventOccurrencesActiveInRange = c.EventOccurrencesInRange.Where(o => o.EventDate >= activeFrom).ToList();
                    }
                    return c;
                }).ToList();
        }

        /// <summary>
        /// Events still to start (or, with includeStarted, still running), soonest first.
        /// </summary>
        public List<UpcomingEvent> CalendarGetUpcomingEvents(int portalId, int moduleId, CalendarSettings settings, int categoryId, int authorId, int? selectedCategoryId, bool includeStarted)
        {
            var now = DateTime.UtcNow;
            return Items(categoryId, authorId, selectedCategoryId, false)
                .Where(i => i.IsEvent && (includeStarted ? i.End >= now : i.Start >= now))
                .OrderBy(i => i.Start)
                .Select(i =>
                {
                    var u = Fill(new UpcomingEvent(), i);
                    if (i.Occurrence != null)
                    {
                        u.CustomSummary = (string)i.Occurrence.Attribute("summary") ?? "";
                    }
                    else
                    {
                        u.CustomSummary = "";
                    }
                    return u;
                }).ToList();
        }

        /// <summary>
        /// The start (UTC) of the last upcoming event, or null when none is to come.
        /// </summary>
        public DateTime? CalendarGetLastUpcomingEvent(int portalId, int moduleId, CalendarSettings settings, int categoryId, int authorId, int? selectedCategoryId)
        {
            var now = DateTime.UtcNow;
            var starts = Items(categoryId, authorId, selectedCategoryId, false).Where(i => i.IsEvent && i.Start >= now).Select(i => i.Start).ToList();
            return starts.Count == 0 ? (DateTime?)null : starts.Max();
        }

        /// <summary>
        /// Months (portal time) with the number of items published in them, newest first.
        /// </summary>
        public List<ArticlesArchiveMonth> CalendarGetArchive(CalendarSettings settings, int categoryId, int authorId, int? selectedCategoryId)
        {
            // Only articles or only events when just one of the two is set
            var onlyArticles = settings.ArchiveOnlyArticles && !settings.ArchiveOnlyEvents;
            var onlyEvents = settings.ArchiveOnlyEvents && !settings.ArchiveOnlyArticles;

            return Items(categoryId, authorId, selectedCategoryId, false)
                .Where(i => !(onlyArticles && i.IsEvent) && !(onlyEvents && !i.IsEvent))
                // One publish date (portal time) per article, however many occurrences it has
                .GroupBy(i => i.Node).Select(g => Local(g.First().Published))
                // Counted per month, newest first
                .GroupBy(d => new { d.Year, d.Month })
                .OrderByDescending(g => g.Key.Year).ThenByDescending(g => g.Key.Month)
                .Select(g => new ArticlesArchiveMonth { Year = g.Key.Year, Month = g.Key.Month, ArticlesCount = g.Count() })
                .ToList();
        }
    }
}
