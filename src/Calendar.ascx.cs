/*
 * Renders each day cell of a month calendar. For the day being drawn, it picks matching articles
 * and events out of GetCalendarArticles according to the calendar settings, orders them, and
 * appends one HTML fragment per item from BuildRecurringArticleHtml or BuildArticleHtml. It also
 * builds the cell's space-separated CSS class list, adding category classes gathered through
 * RegisterCategories and mapped through the category CSS dictionary. When upcoming events are
 * shown, a copy of each rendered cell goes into GetCalendarDays. Two private properties expose the
 * eventArticles and archivedArticles fields.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

using DotNetNuke.Entities.Modules.Actions;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Services.Localization;

namespace EvriRen.Modules.LanraVexNews.Calendar
{
    public partial class ViewLanraVexNewsCalendar : Library.Core.NewsBase, IActionable
    {
        #region Calendar rendering stuff

        /// <summary>
        /// Runs once per visible day, including days of adjacent months. Every call starts with new
        /// builders and lists, so the only state one cell leaves for the next is what it adds to
        /// GetCalendarDays.
        /// </summary>
        protected void calDateAdvanced_DayRender(object sender, System.Web.UI.WebControls.DayRenderEventArgs e)
        {
            // Declared up front and reused by both branches; in the limited branch
            // lstArticleCategories holds the publish-date events first and is then overwritten by
            // the plain articles.
            List<NewsDataController.CalendarArticle> lstEvents;
            List<NewsDataController.CalendarArticle> lstEventsByDate;
            List<NewsDataController.CalendarArticle> lstArticles;
            List<NewsDataController.CalendarArticle> lstArticleCategories;
            List<NewsDataController.CalendarArticle> lstEventCategories;

            // cellData collects the item HTML, and cellContainsEvents later decides between a
            // linked day number and a plain, unselectable one.
            var cellData = new StringBuilder();
            var cellContainsEvents = false;
            var dayCellClassBuilder = new StringBuilder();

            // Filled by RegisterCategories through ref; each entry is later used as a key into the
            // category CSS dictionary.
            var articleCategoryCssClasses = new List<string>();

            // The base class is always first, and every later class is appended with a leading
            // space so the result stays space-separated.
            dayCellClassBuilder.Append("NormalDayCell");

            // With all three display settings off, no items are gathered and the cell falls
            // through to the plain span with only the base, other-month, Today and selected
            // classes.
            if (GetCalendarSettings().ShowEventsBypublishDate || GetCalendarSettings().ShowEventsInCalendar || GetCalendarSettings().ShowArticlesInCalendar)
            {
                // A value below 1, whether 0 or negative, means no per-cell limit and takes this
                // branch; a positive value takes the limited branch below.
                if (GetCalendarSettings().NumOfItemsInCell < 1)
                {
                    // firstItem makes DayCellHasArticles appear once even when both publish-date
                    // events and plain articles match this day.
                    var firstItem = true;
                    var lstCalendarArticles = new List<NewsDataController.CalendarArticle>();

                    if (GetCalendarSettings().ShowEventsBypublishDate)
                    {
                        // Events placed by publish date match on PublishDate, not on their
                        // occurrence dates.
                        lstEventsByDate = GetCalendarArticles().Where(x => x.PublishDate.Date == e.Day.Date && x.EventArticle).ToList();

                        if (lstEventsByDate.Count > 0)
                        {
                            lstCalendarArticles.AddRange(lstEventsByDate);
                            if (firstItem)
                            {
                                dayCellClassBuilder.Append(" DayCellHasArticles");
                                firstItem = false;
                            }
                            foreach (var calendarArticle in lstEventsByDate)
                            {
                                RegisterCategories(calendarArticle.CssCategoryClasses, ref articleCategoryCssClasses);
                            }
                        }
                    }

                    if (GetCalendarSettings().ShowEventsInCalendar)
                    {
                        if (GetIsCalendarVisible())
                        {
                            // GetIsCalendarVisible chooses which occurrence collection is
                            // searched; an event matches when any occurrence in that collection
                            // falls on this date, with time of day ignored through .Date.
                            lstEvents = GetCalendarArticles().Where(x => x.EventArticle && x.EventOccurrencesActiveInRange.Any(y => y.EventDate.Date == e.Day.Date)).ToList();
                        }
                        else
                        {
                            lstEvents = GetCalendarArticles().Where(x => x.EventArticle && x.EventOccurrencesInRange.Any(y => y.EventDate.Date == e.Day.Date)).ToList();
                        }

                        if (lstEvents.Count > 0)
                        {
                            lstCalendarArticles.AddRange(lstEvents);
                            // No guard is needed here because this block runs at most once per
                            // call.
                            dayCellClassBuilder.Append(" DayCellHasEvents");
                            foreach (var calendarArticle in lstEvents)
                            {
                                RegisterCategories(calendarArticle.CssCategoryClasses, ref articleCategoryCssClasses);
                            }
                        }
                    }
                    if (GetCalendarSettings().ShowArticlesInCalendar)
                    {
                        // Non-event articles match only by publish date, so one article shows on
                        // one day at most.
                        lstArticles = GetCalendarArticles().Where(x => !x.EventArticle && x.PublishDate.Date == e.Day.Date).ToList();
                        if (lstArticles.Count > 0)
                        {
                            lstCalendarArticles.AddRange(lstArticles);
                            if (firstItem)
                            {
                                dayCellClassBuilder.Append(" DayCellHasArticles");
                                firstItem = false;
                            }
                            foreach (var calendarArticle in lstArticles)
                            {
                                RegisterCategories(calendarArticle.CssCategoryClasses, ref articleCategoryCssClasses);
                            }
                        }
                    }

                    if (lstCalendarArticles.Count > 0)
                    {
                        cellContainsEvents = true;
                        // The combined list is ordered by DateKeySelector2 and then by
                        // ArticleIdKeySelector2, and that order fixes the order of the fragments
                        // in the cell.
                        var sortedArticleOccurrences = lstCalendarArticles.OrderBy(DateKeySelector2).ThenBy(ArticleIdKeySelector2).ToList();
                        foreach (var calendarArticle in sortedArticleOccurrences)
                        {

                            // Event articles get the recurring fragment and all others the plain
                            // one; both get the same user-ID-in-link flag and title length
                            // setting.
                            if (calendarArticle.EventArticle)
                            {
                                cellData.Append(BuildRecurringArticleHtml(calendarArticle, GetCalendarSettings().CalendarUserIDInLink, GetCalendarSettings().TitleLenght));
                            }
                            else
                            {
                                cellData.Append(BuildArticleHtml(calendarArticle, GetCalendarSettings().CalendarUserIDInLink, GetCalendarSettings().TitleLenght));
                            }
                        }
                    }
                }
                else
                {
                    // The limited branch gathers every match first, trims the list, and only
                    // afterwards derives the cell classes, so the classes describe only what is
                    // displayed.
                    var articleList = new List<NewsDataController.CalendarArticle>();

                    if (GetCalendarSettings().ShowEventsBypublishDate)
                    {
                        lstEventsByDate = GetCalendarArticles().Where(x => x.PublishDate.Date == e.Day.Date && x.EventArticle).ToList();

                        if (lstEventsByDate.Count > 0)
                        {
                            articleList.AddRange(lstEventsByDate);
                        }
                    }

                    if (GetCalendarSettings().ShowEventsInCalendar)
                    {
                        if (GetIsCalendarVisible())
                        {
                            lstEvents = GetCalendarArticles().Where(x => x.EventArticle && x.EventOccurrencesActiveInRange.Any(y => y.EventDate.Date == e.Day.Date)).ToList();
                        }
                        else
                        {
                            lstEvents = GetCalendarArticles().Where(x => x.EventArticle && x.EventOccurrencesInRange.Any(y => y.EventDate.Date == e.Day.Date)).ToList();
                        }
                        if (lstEvents.Count > 0)
                        {
                            articleList.AddRange(lstEvents);
                        }
                    }

                    if (GetCalendarSettings().ShowArticlesInCalendar)
                    {
                        lstArticles = GetCalendarArticles().Where(x => !x.EventArticle && x.PublishDate.Date == e.Day.Date).ToList();
                        if (lstArticles.Count > 0)
                        {
                            articleList.AddRange(lstArticles);
                        }
                    }

                    if (articleList.Count > 0)
                    {
                        // Same role as in the unlimited branch: DayCellHasArticles is appended at
                        // most once.
                        var firstItem = true;
                        cellContainsEvents = true;
                        // Example: with NumOfItemsInCell 3 and five matches, the list is ordered
                        // by DateKeySelector3 and then ArticleIdKeySelector3, and the first three
                        // are kept; with two matches both are kept.
                        var sortedArticles = articleList.OrderBy(DateKeySelector3).ThenBy(ArticleIdKeySelector3).Take(GetCalendarSettings().NumOfItemsInCell).ToList();
                        foreach (var calendarArticle in sortedArticles)
                        {
                            if (calendarArticle.EventArticle)
                            {
                                cellData.Append(BuildRecurringArticleHtml(calendarArticle, GetCalendarSettings().CalendarUserIDInLink, GetCalendarSettings().TitleLenght));
                            }
                            else
                            {
                                cellData.Append(BuildArticleHtml(calendarArticle, GetCalendarSettings().CalendarUserIDInLink, GetCalendarSettings().TitleLenght));
                            }
                        }

                        // These checks run against sortedArticles, not against all matches. If the
                        // only item of some category was fifth under a limit of 3, its class is
                        // not added, and DayCellHasEvents appears only if a displayed item is an
                        // event occurring on this day.
                        if (GetCalendarSettings().ShowEventsBypublishDate)
                        {
                            lstArticleCategories = sortedArticles.Where(x => x.EventArticle && x.PublishDate.Date == e.Day.Date).ToList();

                            if (lstArticleCategories.Count > 0)
                            {
                                articleList.AddRange(lstArticleCategories);
                                if (firstItem)
                                {
                                    dayCellClassBuilder.Append(" DayCellHasArticles");
                                    firstItem = false;
                                }
                                foreach (var calendarArticle in lstArticleCategories)
                                {
                                    RegisterCategories(calendarArticle.CssCategoryClasses, ref articleCategoryCssClasses);
                                }
                            }
                        }
                        if (GetCalendarSettings().ShowEventsInCalendar)
                        {
                            if (GetIsCalendarVisible())
                            {
                                lstEventCategories = sortedArticles.Where(x => x.EventArticle && x.EventOccurrencesActiveInRange.Any(y => y.EventDate.Date == e.Day.Date)).ToList();
                            }
                            else
                            {
                                lstEventCategories = sortedArticles.Where(x => x.EventArticle && x.EventOccurrencesInRange.Any(y => y.EventDate.Date == e.Day.Date)).ToList();
                            }

                            if (lstEventCategories.Count > 0)
                            {
                                articleList.AddRange(lstEventCategories);
                                dayCellClassBuilder.Append(" DayCellHasEvents");
                                foreach (var calendarArticle in lstEventCategories)
                                {
                                    RegisterCategories(calendarArticle.CssCategoryClasses, ref articleCategoryCssClasses);
                                }
                            }
                        }
                        if (GetCalendarSettings().ShowArticlesInCalendar)
                        {
                            lstArticleCategories = sortedArticles.Where(x => !x.EventArticle && x.PublishDate.Date == e.Day.Date).ToList();

                            if (lstArticleCategories.Count > 0)
                            {
                                articleList.AddRange(lstArticleCategories);
                                if (firstItem)
                                {
                                    dayCellClassBuilder.Append(" DayCellHasArticles");
                                    firstItem = false;
                                }
                                foreach (var calendarArticle in lstArticleCategories)
                                {
                                    RegisterCategories(calendarArticle.CssCategoryClasses, ref articleCategoryCssClasses);
                                }
                            }
                        }
                    }
                }
            }

            {
                if (cellContainsEvents)
                {
                    // The date format comes from the module's local resources and falls back to
                    // month/day/year when the key is empty or missing.
                    var dateFormat = Localization.GetString("DateTime_Format.Text", LocalResourceFile);
                    if (string.IsNullOrEmpty(dateFormat))
                    {
                        dateFormat = "MM/dd/yyyy";
                    }
                    // The day number links to the address built by CreateDayListLink from this day
                    // and from CalendarYear and CalendarMonth, with calendarfocusdate added; under
                    // the fallback format, day 5 of month 3 gives 03/05 followed by the four-digit
                    // year.
                    e.Cell.Text = "<a href=\"" + CreateDayListLink(e.Day.Date.Day, e.Day.Date.Month, e.Day.Date.Year, CalendarYear, CalendarMonth) + "?calendarfocusdate=" + e.Day.Date.ToString(dateFormat) + "\">" + e.Day.Date.Day + "</a>";
                    // The item fragments are wrapped in one div below the linked day number.
                    e.Cell.Text += "<div>";
                    e.Cell.Text += cellData.ToString();
                    e.Cell.Text += "</div>";
                }
                else
                {
                    // A day without items cannot be selected and shows only its number.
                    e.Day.IsSelectable = false;
                    e.Cell.Text = "<span>" + e.Day.Date.Day + "</span>";
                }
                // Days from adjacent months get OtherMonthCell whether or not they hold items.
                if (e.Day.IsOtherMonth)
                {
                    dayCellClassBuilder.Append(" OtherMonthCell");
                }

                foreach (string className in articleCategoryCssClasses)
                {
                    // Each collected name is looked up in diCategoryCssClassName, and the mapped
                    // value, not the collected name, is appended to the cell class.
                    dayCellClassBuilder.Append(" " + GetArticleCategoryCssClass2().diCategoryCssClassName[className]);
                }

                // The upcoming-events copy is taken here, before the Today and SelectedDayCell
                // classes are appended. Its CellCssClass therefore never carries those two
                // classes, and moving this block below them would change what is stored.
                if (GetShowUpcomingEvents())
                {
                    // The snapshot keeps what was just rendered for this day so a cached render
                    // can reuse it.
                    var calendarDay = new CalendarDay();

                    // The stored date is day-month-year without zero padding, the key
                    // calDateCached_DayRender looks up, so day 5 of month 3 gives "5-3-" followed
                    // by the year.
                    calendarDay.CurrentDateTime = e.Day.Date.Day + @"-" + e.Day.Date.Month + @"-" + e.Day.Date.Year;
                    // The stored text and selectability are the values set above, so the snapshot
                    // holds either the linked markup or the plain span.
                    calendarDay.CellText = e.Cell.Text;
                    calendarDay.IsSelectable = e.Day.IsSelectable;
                    calendarDay.CellCssClass = dayCellClassBuilder.ToString();
                    GetCalendarDays().Add(calendarDay);
                }

                // Today marks the day equal to the visible month's date (the portal's today).
                if (e.Day.Date == GetVisibleMonth().Date)
                {
                    dayCellClassBuilder.Append(" Today");
                }

                // The SelectedDayCell class is given to the day matching the calendar control's
                // selected date.
                if (e.Day.Date == calDate.SelectedDate.Date)
                {
                    dayCellClassBuilder.Append(" SelectedDayCell");
                }

                // A full result could read "NormalDayCell DayCellHasEvents OtherMonthCell"
                // followed by the mapped category classes, Today and SelectedDayCell, in that
                // order.
                e.Cell.CssClass = dayCellClassBuilder.ToString();
            }
        }

        #endregion

        /// <summary>
        /// Reads and writes the eventArticles field directly, with no checks or copying.
        /// </summary>
        private ArticleList EventArticles
        {
            get { return eventArticles; }
            set { eventArticles = value; }
        }

        /// <summary>
        /// Backed by the archivedArticles field, so writing through this property changes what that
        /// field holds for any other code that reads it.
        /// </summary>
        private ArticleList CalendarArticles
        {
            get { return archivedArticles; }
            set { archivedArticles = value; }
        }

    }
}
