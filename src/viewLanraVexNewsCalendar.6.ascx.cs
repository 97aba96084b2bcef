/*
 * Builds the calendar view's day cells and its optional icon links. calDate_DayRender matches the
 * calendar articles against each rendered day to choose a link or a plain number and the cell CSS
 * classes. When upcoming events are shown, it also records each rendered cell in the list from
 * GetCalendarDays(). calDate_Unload stores that list in the cache, and calDateCached_DayRender
 * reads it back by day key to restyle a second calendar without querying articles again. The icon
 * builders join string-table fragments with generated URLs into raw anchor markup for the
 * placeholders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Globalization;
using DotNetNuke.Services.Localization;
using DotNetNuke.Entities.Modules.Actions;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Common;
using EvriRen.Modules.LanraVexNews.Library.Core;

namespace EvriRen.Modules.LanraVexNews.Calendar
{
    public partial class ViewLanraVexNewsCalendar : NewsBase, IActionable
    {
        #region " Get HTML "

        /// <summary>
        /// Puts the tab URL for the current CalendarYear and CalendarMonth between two string-table
        /// fragments. The text after the URL passes through _ before the closing anchor tag, and
        /// each icon builder below uses the same pattern.
        /// </summary>
        private string BuildListIconMarkup()
        {
            return ResourceStrings.StringTable.RcnvSLdFvT(16058) + BuildTabUrl(CalendarYear, CalendarMonth) + ResourceStrings.StringTable.RcnvSLdFvT(16132) + _(ResourceStrings.StringTable.RcnvSLdFvT(16154)) + "\" >" + _(ResourceStrings.StringTable.RcnvSLdFvT(16200)) + "</a>";
        }

        private string BuildCalendarExportIconMarkup()
        {
            // The iCal URL comes from the link manager for the current portal, module, month,
            // category and language, and ResolveUrl turns it into a client URL.
            return ResourceStrings.StringTable.RcnvSLdFvT(16248) + ResolveUrl(LanraVexNewsLinkManager.CreateCalendarMonthlyEventsiCalUrl(PortalId, ModuleId, CalendarMonth, GetCalendarSettings().IsSocialInstance, CategoryId, LanguageId)) + ResourceStrings.StringTable.RcnvSLdFvT(16132) + _(ResourceStrings.StringTable.RcnvSLdFvT(16320)) + "\" >" + _(ResourceStrings.StringTable.RcnvSLdFvT(16370)) + "</a>";
        }

        private string BuildNewsRssIconMarkup()
        {
            return ResourceStrings.StringTable.RcnvSLdFvT(16410) + BuildCalendarMonthUrl(CalendarYear, CalendarMonth) + ResourceStrings.StringTable.RcnvSLdFvT(16132) + _(ResourceStrings.StringTable.RcnvSLdFvT(16474)) + "\" >" + _(ResourceStrings.StringTable.RcnvSLdFvT(16526)) + "</a>";
        }

        private string BuildEventRssIconMarkup()
        {
            return ResourceStrings.StringTable.RcnvSLdFvT(16568) + BuildCalendarWeekUrl(CalendarYear, CalendarMonth) + ResourceStrings.StringTable.RcnvSLdFvT(16132) + _(ResourceStrings.StringTable.RcnvSLdFvT(16628)) + "\" >" + _(ResourceStrings.StringTable.RcnvSLdFvT(16682)) + "</a>";
        }

        /// <summary>
        /// Returns the same four links wrapped in one list element, in a fixed order: list, export,
        /// news RSS, event RSS. When none of the four settings is on, it returns an empty string
        /// rather than an empty list.
        /// </summary>
        private string BuildAdvancedIconsMarkup()
        {
            if (GetCalendarSettings().ShowEventRSSLink || GetCalendarSettings().ShowNewsRSSLink || GetCalendarSettings().ShowListLink || GetCalendarSettings().CalendarEventsExportIcon)
            {
                return "<ul class=\"list-inline pull-right\">" + (GetCalendarSettings().ShowListLink ? BuildListIconMarkup() : "") + (GetCalendarSettings().CalendarEventsExportIcon ? BuildCalendarExportIconMarkup() : "") + (GetCalendarSettings().ShowNewsRSSLink ? BuildNewsRssIconMarkup() : "") + (GetCalendarSettings().ShowEventRSSLink ? BuildEventRssIconMarkup() : "") + "</ul>";
            }
            return String.Empty;
        }

        #endregion

        #region " Private Methods "

        /// <summary>
        /// Adds each enabled icon to phAdvancedIcons as its own literal, in the same order as
        /// BuildAdvancedIconsMarkup, without the wrapping list.
        /// </summary>
        private void RenderAdvancedIcons()
        {
            // Calendar type 3 gets no advanced icons, and divAdvancedIcons keeps whatever
            // visibility it already had.
            if (GetCalendarSettings().CalendarType == 3)
            {
                return;
            }

            if (GetCalendarSettings().ShowListLink)
            {
                phAdvancedIcons.Controls.Add(new LiteralControl(BuildListIconMarkup()));
            }

            if (GetCalendarSettings().CalendarEventsExportIcon)
            {
                phAdvancedIcons.Controls.Add(new LiteralControl(BuildCalendarExportIconMarkup()));
            }

            if (GetCalendarSettings().ShowNewsRSSLink)
            {
                phAdvancedIcons.Controls.Add(new LiteralControl(BuildNewsRssIconMarkup()));
            }

            if (GetCalendarSettings().ShowEventRSSLink)
            {
                phAdvancedIcons.Controls.Add(new LiteralControl(BuildEventRssIconMarkup()));
            }

            // The container is shown only if at least one of the four links was added above.
            divAdvancedIcons.Visible = GetCalendarSettings().ShowEventRSSLink || GetCalendarSettings().ShowNewsRSSLink || GetCalendarSettings().ShowListLink || GetCalendarSettings().CalendarEventsExportIcon;
        }

        private void RenderUpcomingEventsIcons()
        {
            if (GetCalendarSettings().ShowUpcomingEventsRSSIcon)
            {
                // Unlike the advanced icons, this RSS link uses the upcoming-events year and month
                // rather than the calendar's own.
                phUpcomingEventsIcons.Controls.Add(new LiteralControl(ResourceStrings.StringTable.RcnvSLdFvT(16798) + BuildCalendarDayViewUrl(UpcomingEventsYear, UpcomingEventsMonth) + ResourceStrings.StringTable.RcnvSLdFvT(16132) + _(ResourceStrings.StringTable.RcnvSLdFvT(16628)) + "\" >" + _(ResourceStrings.StringTable.RcnvSLdFvT(16682)) + "</a>"));
            }


            if (GetCalendarSettings().ShowUpcomingEventsExportIcon)
            {
                // The iCal link still passes CalendarMonth, as the monthly export does.
                phUpcomingEventsIcons.Controls.Add(new LiteralControl(ResourceStrings.StringTable.RcnvSLdFvT(16844) + ResolveUrl(LanraVexNewsLinkManager.CreateCalendarUpcomingEventsiCalUrl(PortalId, ModuleId, CalendarMonth, GetCalendarSettings().IsSocialInstance, CategoryId, LanguageId)) + ResourceStrings.StringTable.RcnvSLdFvT(16132) + _(ResourceStrings.StringTable.RcnvSLdFvT(16320)) + "\" >" + _(ResourceStrings.StringTable.RcnvSLdFvT(16370)) + "</a>"));
            }
        }

        #endregion

        #region " Event Handlers "

        /// <summary>
        /// Runs once per rendered day cell. It collects matching articles in up to three passes,
        /// each one switched on by a setting, then writes the cell's text and CSS. When upcoming
        /// events are shown, it records the result before the today and selected classes are added.
        /// </summary>
        protected void calDate_DayRender(object sender, DayRenderEventArgs e)
        {
            // Only a day with at least one matching article gets a link; every other day becomes a
            // non-selectable plain number.
            bool bValidDay = false;
            StringBuilder sbTooltipCss = new StringBuilder();
            List<string> lMultipleCss = new List<string>();
            sbTooltipCss.Append("day ");

            if (GetCalendarSettings().ShowEventsBypublishDate || GetCalendarSettings().ShowEventsInCalendar || GetCalendarSettings().ShowArticlesInCalendar)
            {
                #region " Build tooltip "
                // Both the publish-date pass and the article-date pass add toolTipEventDate, but
                // this flag ensures the class is added only once. bValidDay becomes true whenever
                // first is cleared.
                bool first = true;
                List<NewsDataController.CalendarArticle> lAticles = new List<NewsDataController.CalendarArticle>();

                if (GetCalendarSettings().ShowEventsBypublishDate)
                {
                    List<NewsDataController.CalendarArticle> hbObjectsWithEvents = (from art in GetCalendarArticles() where art.PublishDate.Date == e.Day.Date select art).ToList();

                    if (hbObjectsWithEvents.Count > 0)
                    {
                        lAticles.AddRange(hbObjectsWithEvents);

                        if (first)
                        {
                            sbTooltipCss.Append("toolTipEventDate ");
                            first = false;
                            bValidDay = true;
                        }

                        foreach (NewsDataController.CalendarArticle oArticle in hbObjectsWithEvents)
                        {
                            RegisterCategories(oArticle.CssCategoryClasses, ref lMultipleCss);
                        }
                    }
                }

                if (GetCalendarSettings().ShowEventsInCalendar)
                {
                    List<NewsDataController.CalendarArticle> vrCObjectsWithdates;

                    // With the calendar visible, an event matches every day from its start date
                    // through its end date. Otherwise it matches only its start date. For example,
                    // an event on days 3 to 5 marks day 4 in the first mode but not in the second.
                    if (GetIsCalendarVisible())
                    {
                        vrCObjectsWithdates = (from art in GetCalendarArticles() where e.Day.Date >= art.StartDate.Date && e.Day.Date <= art.EndDate.Date select art).ToList();
                    }
                    else
                    {
                        vrCObjectsWithdates = (from myCal in GetCalendarArticles() where myCal.StartDate.Date == e.Day.Date select myCal).ToList();
                    }


                    if (vrCObjectsWithdates.Count > 0)
                    {
                        lAticles.AddRange(vrCObjectsWithdates);
                        // This class does not depend on the first flag, so a day can carry both
                        // toolTipEventDate and toolTipEvent.
                        sbTooltipCss.Append("toolTipEvent ");
                        bValidDay = true;

                        foreach (NewsDataController.CalendarArticle oArticle in vrCObjectsWithdates)
                        {
                            RegisterCategories(oArticle.CssCategoryClasses, ref lMultipleCss);
                        }
                    }
                }

                if (GetCalendarSettings().ShowArticlesInCalendar)
                {
                    // Articles with no ArticleDatetime are skipped, which keeps the cast to
                    // DateTime from failing on null.
                    List<NewsDataController.CalendarArticle> aNewsObjects = (from news in GetCalendarArticles() where news.ArticleDatetime != null && ((DateTime)news.ArticleDatetime).Date == e.Day.Date select news).ToList();

                    if (aNewsObjects.Count > 0)
                    {
                        lAticles.AddRange(aNewsObjects);

                        if (first)
                        {
                            sbTooltipCss.Append("toolTipEventDate ");
                            first = false;
                            bValidDay = true;
                        }

                        foreach (NewsDataController.CalendarArticle oArticle in aNewsObjects)
                        {
                            RegisterCategories(oArticle.CssCategoryClasses, ref lMultipleCss);
                        }
                    }
                }

                if (lAticles.Count > 0)
                {
                    // The article with the latest publish date wins, with ties going to the
                    // highest ArticleID. Only that article's category class is added here, while
                    // the per-category classes are added further down.
                    var oArticleLast = lAticles.OrderBy(x => ((CalendarArticleMeta)x).PublishDate).ThenBy(x => ((CalendarArticleMeta)x).ArticleID).Last();

                    var strCategoryCssClass = GetCategoryCssClass2().GetCategoryCssClass(oArticleLast.CssCategoryClasses);

                    if (!String.IsNullOrEmpty(strCategoryCssClass))
                    {
                        sbTooltipCss.Append(" " + strCategoryCssClass + " ");
                    }
                }

                #endregion
            }

            {
                // Falls back to a built-in day format when the resource file has none. The format
                // only feeds the link's title.
                string strDayFormat = Localization.GetString("CalendarDayFormat", LocalResourceFile);

                if (String.IsNullOrEmpty(strDayFormat))
                {
                    strDayFormat = "dd MMMM yyyy";
                }

                if (bValidDay)
                {
                    e.Cell.Text = "<a href=\"" + CreateDayListLink(e.Day.Date.Day, e.Day.Date.Month, e.Day.Date.Year, CalendarYear, CalendarMonth) + "\" title=\"" + e.Day.Date.ToString(strDayFormat) + "\" >" + e.Day.Date.Day + "</a>";
                }
                else
                {
                    e.Day.IsSelectable = false;
                    e.Cell.Text = "<div class=\"day\">" + e.Day.Date.Day + "</div>";
                }

                if (e.Day.IsOtherMonth)
                {
                    sbTooltipCss.Append("otherMonth ");
                }

                // Every key that RegisterCategories collected is looked up in the
                // diCategoryCssClassName dictionary by indexer. Because of that, each key must
                // exist there or the lookup throws.
                foreach (string curCss in lMultipleCss)
                {
                    sbTooltipCss.Append(" " + GetArticleCategoryCssClass2().diCategoryCssClassName[curCss]);
                }

                #region " Add entry to cache "

                // The key is day-month-year without zero padding, so day 4 of month 3 becomes
                // "4-3-" followed by the year. calDateCached_DayRender builds the same string to
                // find it.
                if (GetShowUpcomingEvents())
                {
                    CalendarDay oCalendarDay = new CalendarDay();
                    oCalendarDay.CurrentDateTime = e.Day.Date.Day + "-" + e.Day.Date.Month + "-" + e.Day.Date.Year;
                    oCalendarDay.CellText = e.Cell.Text;
                    oCalendarDay.IsSelectable = e.Day.IsSelectable;
                    // The CSS is taken before today and selected are appended. Cached cells
                    // therefore carry neither class, and the cached renderer adds its own
                    // versions.
                    oCalendarDay.CellCssClass = sbTooltipCss.ToString();

                    GetCalendarDays().Add(oCalendarDay);
                }

                #endregion

                // The day equal to GetVisibleMonth()'s date gets the today class.
                if (e.Day.Date == GetVisibleMonth().Date)
                {
                    sbTooltipCss.Append(" " + "today");
                }

                if (e.Day.Date == calDate.SelectedDate.Date)
                {
                    sbTooltipCss.Append(" " + "selected");
                }
                e.Cell.CssClass = sbTooltipCss.ToString();
            }
        }

        /// <summary>
        /// Restyles a cell from the cached CalendarDay whose key matches this day. If no cached
        /// entry matches, the cell keeps its default text and CSS.
        /// </summary>
        protected void calDateCached_DayRender(object sendoer, DayRenderEventArgs e)
        {
            // Uses the same unpadded "day-month-year" format as the entry written in
            // calDate_DayRender. A different format would never match, and every cell would stay
            // unstyled.
            var iCalendarDay = (from oCalendarDay in GetCalendarDays()
                                where ((String.Format("{0}-{1}-{2}", e.Day.Date.Day, e.Day.Date.Month, e.Day.Date.Year) == oCalendarDay.CurrentDateTime))
                                select oCalendarDay).FirstOrDefault();

            if (iCalendarDay != null)
            {
                e.Cell.CssClass = iCalendarDay.CellCssClass;

                // The today and selected classes are those of the renderer that filled the cache.
                bool tooltip = GetCalendarSettings().IsTooltipEnabled, advanced = GetCalendarSettings().CalendarType != 1;
                // Calendar types other than 1 use the advanced class names. Within each branch,
                // the tooltip setting chooses between two names.
                if (e.Day.Date == GetVisibleMonth().Date)
                {
                    e.Cell.CssClass += " " + (advanced ? (tooltip ? "diCalendarToday" : "Today") : (tooltip ? "todaysCalendarCell" : "today"));
                }

                if (e.Day.Date == calDate.SelectedDate.Date)
                {
                    e.Cell.CssClass += " " + (advanced ? (tooltip ? "diCalendarSelectedDay" : "SelectedDayCell") : (tooltip ? "calendarCell_selected" : "selected"));
                }

                // Both branches restore the cached text, but only a day cached as non-selectable
                // is also marked non-selectable here.
                if (iCalendarDay.IsSelectable)
                {
                    e.Cell.Text = iCalendarDay.CellText;
                }
                else
                {
                    e.Day.IsSelectable = false;
                    e.Cell.Text = iCalendarDay.CellText;
                }
            }
        }

        protected void calDate_Unload(object sender, EventArgs e)
        {
            // The list is cached under the archive cache key only when upcoming events are shown
            // and at least one day was recorded, so an empty list is never stored.
            if (GetShowUpcomingEvents() && GetCalendarDays().Count > 0)
            {
                edsCacheManager.SetCache(BuildArchiveCacheKey(), GetCalendarDays());
            }
        }
        #endregion
    }
}
