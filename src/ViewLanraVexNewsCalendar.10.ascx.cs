/*
 * Supports a DotNetNuke calendar view that places news articles and events on days. The month
 * drop-down handler parses the chosen value and hands it to SetLastRefreshDate. For non-editable
 * views, the UpdatePanel unload handler uses reflection to call a non-public ScriptManager method
 * picked by name. CalendarDateRange turns a date into a six-week grid window, can shift it to UTC
 * with the portal time zone, and checks it against SqlDateTime limits. The HTML builders join
 * string-table fragments into linked or plain article markup, and the filter classes pair a view
 * with one cell's DayRenderEventArgs so their predicates can judge each article for that day.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using EvriRen.Modules.LanraVexNews.Library.Core;
using EvriRen.Modules.LanraVexNews.NewsDataController;

namespace EvriRen.Modules.LanraVexNews.Calendar
{
    public partial class ViewLanraVexNewsCalendar : NewsBase, IActionable
    {
        #region Events

        protected void ddlCalendarMonthSelect_SelectedIndexChanged(object sender, EventArgs e)
        {
            DateTime dt;
            // An empty value or one that does not parse under the current culture is ignored, so
            // the last refresh date stays unchanged.
            if (ddlCalendarMonthSelect.SelectedValue != string.Empty && DateTime.TryParse(ddlCalendarMonthSelect.SelectedValue, out dt))
            {
                SetLastRefreshDate(dt);
            }
        }

        /// <summary>
        /// Cached delegate for IsMethodNamed, filled on first use so later unloads reuse the same
        /// instance.
        /// </summary>
        private Func<MethodInfo, bool> methodFilter;

        protected void UpdatePanel_Unload(object sender, EventArgs e)
        {
            // The reflective call runs only for views that are not editable.
            if (!IsEditable)
            {
                MethodInfo[] methods = typeof(ScriptManager).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance);
                if (methodFilter == null)
                {
                    methodFilter = IsMethodNamed;
                }
                // First throws InvalidOperationException when no non-public instance method of
                // ScriptManager matches the name, and that exception escapes the unload handler.
                MethodInfo method = methods.Where(methodFilter).First();
                // The sender is passed through an as-cast, so a sender that is not an UpdatePanel
                // reaches the invoked method as null.
                method.Invoke(ScriptManager.GetCurrent(this.Page), new object[] { sender as UpdatePanel });
            }
        }

        #endregion

        #region Class Because we can't return Anonymous Type

        /// <summary>
        /// Per-cell data for the calendar, marked serializable so instances can be kept in
        /// serialized state.
        /// </summary>
        [Serializable]
        class CalendarDay
        {
            #region properties
            public string CellCssClass { get; set; }
            /// <summary>
            /// Matched in MatchesCellDate against the day, month and year joined by a separator
            /// string, with no zero padding on any of the parts.
            /// </summary>
            public string CurrentDateTime { get; set; }
            public string CellText { get; set; }
            public bool IsSelectable { get; set; }
            #endregion
        }

        /// <summary>
        /// Serializable holder for a nullable DateTime, where null means no value has been
        /// recorded.
        /// </summary>
        [Serializable]
        class CalendarLastUpcomingEventCache {
            public DateTime? LastUpcomingEvent { get; set; }
        }

        #endregion

        #region Custom Control Building

        /// <summary>
        /// Starts with an empty label and an empty week list; the weeks list, a list of token rows,
        /// can be reached only from inside this class.
        /// </summary>
        class TemplateToken
        {
            public TemplateToken()
            {
                SetLabel(string.Empty);
                SetWeeks(new List<List<TemplateToken>>());
            }
            private string label;
            public string GetLabel()
            {
                return label;
            }
            public void SetLabel(string value)
            {
                label = value;
            }
            private List<List<TemplateToken>> weeks;
            private List<List<TemplateToken>> GetWeeks()
            {
                return weeks;
            }
            private void SetWeeks(List<List<TemplateToken>> value)
            {
                weeks = value;
            }
        }

        /// <summary>
        /// Date window whose bounds are set only by its constructors and by ConvertToUtc.
        /// </summary>
        class CalendarDateRange
        {
            private DateTime startDate;
            public DateTime GetStart()
            {
                return startDate;
            }
            private void SetStart(DateTime value)
            {
                startDate = value;
            }
            private DateTime endDate;
            public DateTime GetEnd()
            {
                return endDate;
            }
            private void SetEnd(DateTime value)
            {
                endDate = value;
            }
            public CalendarDateRange(DateTime start, DateTime end)
            {
                SetStart(start);
                SetEnd(end);
            }

            /// <summary>
            /// Builds a 42-day window for the grid. For example, if the date is a Wednesday and
            /// weeks start on Monday, the start steps back two days to the Monday. If the date is
            /// itself a Monday, the start first moves back seven days, so the date falls in the
            /// second row rather than the first.
            /// </summary>
            public CalendarDateRange(DateTime date, FirstDayOfWeek firstDayOfWeek)
            {
                SetStart(date);
                DayOfWeek firstDay;
                if (firstDayOfWeek == FirstDayOfWeek.Default)
                {
                    firstDay = System.Globalization.DateTimeFormatInfo.CurrentInfo.FirstDayOfWeek;
                }
                else
                {
                    // Each named FirstDayOfWeek value matches a DayOfWeek name, so parsing by name
                    // maps Monday to Monday and so on.
                    firstDay = (DayOfWeek)System.Enum.Parse(typeof(DayOfWeek), firstDayOfWeek.ToString());
                }
                if (firstDay == date.DayOfWeek)
                {
                    SetStart(GetStart().AddDays(-7));
                }
                while (GetStart().DayOfWeek != firstDay)
                {
                    SetStart(GetStart().AddDays(-1));
                }

                // Start plus 41 days is the 42nd day, which is six full weeks.
                SetEnd(GetStart().AddDays(41));
                // Moves the end to the last second of the 42nd day, so any time on that day falls
                // inside the window.
                SetEnd(GetEnd().AddDays(1).AddSeconds(-1));
            }

            /// <summary>
            /// Both bounds are read as clock times in the portal's time zone and replaced with
            /// their UTC equivalents; the end and start are converted independently.
            /// </summary>
            public void ConvertToUtc(PortalSettings portalSettings)
            {
                SetEnd(TimeZoneInfo.ConvertTimeToUtc(GetEnd(), portalSettings.TimeZone));
                SetStart(TimeZoneInfo.ConvertTimeToUtc(GetStart(), portalSettings.TimeZone));
            }

            public bool IsWithinSqlDateRange()
            {
                // Comparing against the DateTime values of the SqlDateTime bounds turns a DateTime
                // outside the SQL range into False; the start is checked only when the end passed.
                SqlBoolean result = (SqlDateTime.MaxValue.Value >= GetEnd());
                if (result != SqlBoolean.False)
                {
                    result = result & (SqlDateTime.MinValue.Value <= GetStart());
                }

                // Neither compared value is null, so the SqlBoolean is never Null and the
                // comparison reduces to an ordinary bool.
                return (result == true ? true : false);
            }
        }
        #endregion
        /// <summary>
        /// Markup for an occurrence of a recurring article; unlike BuildArticleHtml, it passes the
        /// article's RecurringID to GetArticleUrl.
        /// </summary>
        private string BuildRecurringArticleHtml(CalendarArticle article, bool editMode, int titleLength)
        {
            string categoryCssClass = GetArticleCategoryCssClass2().GetArticleCategoryCssClass(article.CssCategoryClasses);
            // The string-table prefix is added only when a category class exists, so an empty
            // class adds no text to the markup.
            if (!string.IsNullOrEmpty(categoryCssClass))
            {
                categoryCssClass = ResourceStrings.StringTable.RcnvSLdFvT(816) + categoryCssClass;
            }
            string articleUrl;
            // Categories are passed only when advanced icons are shown; otherwise the argument is
            // null.
            articleUrl = GetArticleUrl(article.UserID.ToString(), editMode, article.ArticleID.ToString(), article.RecurringID.ToString(), article.TitleLink, article.LinkTabId, article.LinkModuleId, article.DetailType, article.DetailTypeData, GetIsAdvancedIconsShown() ? article.Categories : null);
            // An empty URL, or one equal to the compared string-table entry, produces markup
            // without a link.
            if (string.IsNullOrEmpty(articleUrl) || articleUrl == ResourceStrings.StringTable.RcnvSLdFvT(2294))
            {
                // The title is cut to titleLength only when GetShowSharingIcons returns true;
                // otherwise the full title is used.
                return ResourceStrings.StringTable.RcnvSLdFvT(19678) + categoryCssClass + ResourceStrings.StringTable.RcnvSLdFvT(2404) + (GetShowSharingIcons() ? StringHelpers.StringCut(article.Title, titleLength) : article.Title) + ResourceStrings.StringTable.RcnvSLdFvT(2540);
            }
            else
            {
                // The linked form also inserts the category CSS class, the URL and
                // article.DetailTarget between string-table fragments.
                return ResourceStrings.StringTable.RcnvSLdFvT(19678) + categoryCssClass + ResourceStrings.StringTable.RcnvSLdFvT(19714) + GetCategoryCssClass2().GetCategoryCssClass(article.CssCategoryClasses) + ResourceStrings.StringTable.RcnvSLdFvT(2384) + articleUrl + ResourceStrings.StringTable.RcnvSLdFvT(18934) + article.DetailTarget + ResourceStrings.StringTable.RcnvSLdFvT(2404) + (GetShowSharingIcons() ? StringHelpers.StringCut(article.Title, titleLength) : article.Title) + ResourceStrings.StringTable.RcnvSLdFvT(19578);
            }
        }
        /// <summary>
        /// Same shape as BuildRecurringArticleHtml, but it passes null for the recurring ID, wraps
        /// the category class with fragments on both sides, and uses different opening fragments.
        /// </summary>
        private string BuildArticleHtml(CalendarArticle article, bool editMode, int titleLength)
        {
            string categoryCssClass = GetArticleCategoryCssClass2().GetArticleCategoryCssClass(article.CssCategoryClasses);
            if (!string.IsNullOrEmpty(categoryCssClass))
            {
                categoryCssClass = ResourceStrings.StringTable.RcnvSLdFvT(19742) + categoryCssClass + ResourceStrings.StringTable.RcnvSLdFvT(19762);
            }
            string articleUrl;
            articleUrl = GetArticleUrl(article.UserID.ToString(), editMode, article.ArticleID.ToString(), null, article.TitleLink, article.LinkTabId, article.LinkModuleId, article.DetailType, article.DetailTypeData, GetIsAdvancedIconsShown() ? article.Categories : null);
            if (string.IsNullOrEmpty(articleUrl) || articleUrl == ResourceStrings.StringTable.RcnvSLdFvT(2294))
            {
                return ResourceStrings.StringTable.RcnvSLdFvT(19768) + categoryCssClass + ResourceStrings.StringTable.RcnvSLdFvT(5590) + (GetShowSharingIcons() ? StringHelpers.StringCut(article.Title, titleLength) : article.Title) + ResourceStrings.StringTable.RcnvSLdFvT(2540);
            }
            else
            {
                return ResourceStrings.StringTable.RcnvSLdFvT(19768) + categoryCssClass + ResourceStrings.StringTable.RcnvSLdFvT(19778) + GetCategoryCssClass2().GetCategoryCssClass(article.CssCategoryClasses) + ResourceStrings.StringTable.RcnvSLdFvT(2384) + articleUrl + ResourceStrings.StringTable.RcnvSLdFvT(18934) + article.DetailTarget + ResourceStrings.StringTable.RcnvSLdFvT(2404) + (GetShowSharingIcons() ? StringHelpers.StringCut(article.Title, titleLength) : article.Title) + ResourceStrings.StringTable.RcnvSLdFvT(19578);
            }
        }
        /// <summary>
        /// Each DateKeySelector returns CombinedOrderBy and each ArticleIdKeySelector returns
        /// ArticleID, as method-group key selectors.
        /// </summary>
        private static DateTime DateKeySelector1(CalendarArticle article)
        {
            return article.CombinedOrderBy;
        }
        private static int ArticleIdKeySelector1(CalendarArticle article)
        {
            return article.ArticleID;
        }
        private static DateTime DateKeySelector2(CalendarArticle article)
        {
            return article.CombinedOrderBy;
        }
        private static int ArticleIdKeySelector2(CalendarArticle article)
        {
            return article.ArticleID;
        }
        private static DateTime DateKeySelector3(CalendarArticle article)
        {
            return article.CombinedOrderBy;
        }
        private static int ArticleIdKeySelector3(CalendarArticle article)
        {
            return article.ArticleID;
        }
        private static DateTime DateKeySelector4(CalendarArticle article)
        {
            return article.CombinedOrderBy;
        }
        private static int ArticleIdKeySelector4(CalendarArticle article)
        {
            return article.ArticleID;
        }
        private static DateTime DateKeySelector5(CalendarArticle article)
        {
            return article.CombinedOrderBy;
        }
        private static int ArticleIdKeySelector5(CalendarArticle article)
        {
            return article.ArticleID;
        }
        private static DateTime DateKeySelector6(CalendarArticle article)
        {
            return article.CombinedOrderBy;
        }
        private static int ArticleIdKeySelector6(CalendarArticle article)
        {
            return article.ArticleID;
        }
        private static DateTime DateKeySelector7(CalendarArticle article)
        {
            return article.CombinedOrderBy;
        }
        private static int ArticleIdKeySelector7(CalendarArticle article)
        {
            return article.ArticleID;
        }
        /// <summary>
        /// Exact, case-sensitive match of the method name against a string-table entry.
        /// </summary>
        private static bool IsMethodNamed(MethodInfo method)
        {
            return method.Name.Equals(ResourceStrings.StringTable.RcnvSLdFvT(19804));
        }

        /// <summary>
        /// Holds the view and one DayRenderEventArgs, so these predicates can be called for each
        /// article while a single calendar cell is judged.
        /// </summary>
        private sealed class DayArticleFilter
        {
            public ViewLanraVexNewsCalendar View;
            public DayRenderEventArgs RenderArgs;

            public bool IsEventPublishedOnDay(CalendarArticle article)
            {
                // Compares only the date parts, so the publish time of day is ignored.
                return article.EventArticle && article.PublishDate.Date == RenderArgs.Day.Date;
            }

            public bool IsArticleVisibleOnDay(CalendarArticle article)
            {
                // When the publish-date setting is on and an event was published on the day it
                // starts, the article is dropped from its start-day cell, since a publish-date
                // predicate can place it there. The day strings use the current culture's short
                // date format.
                if (View.GetCalendarSettings().ShowEventsBypublishDate
                    && article.PublishDate.Date == article.StartDate.Date
                    && RenderArgs.Day.Date.ToShortDateString() == article.StartDate.Date.ToShortDateString())
                {
                    return false;
                }
                // The event must span the rendered day inclusively, for example a Monday to
                // Wednesday event on the Tuesday cell.
                if (article.EventArticle && article.StartDate.Date <= RenderArgs.Day.Date && article.EndDate.Date >= RenderArgs.Day.Date)
                {
                    // Keeps the event if it starts on or after the selected date, or ends on or
                    // after it. For the Monday to Wednesday event with Thursday selected, both
                    // tests fail and the event is hidden.
                    return View.GetSelectedDate().Date <= article.StartDate.Date || article.EndDate.Date >= View.GetSelectedDate().Date;
                }
                return false;
            }

            /// <summary>
            /// Same as IsArticleVisibleOnDay without the selected-date test, so every event
            /// spanning the rendered day passes unless the publish-date rule drops it.
            /// </summary>
            public bool IsArticleVisibleOnDaySimple(CalendarArticle article)
            {
                if (View.GetCalendarSettings().ShowEventsBypublishDate
                    && article.PublishDate.Date == article.StartDate.Date
                    && RenderArgs.Day.Date.ToShortDateString() == article.StartDate.Date.ToShortDateString())
                {
                    return false;
                }
                return article.EventArticle && article.StartDate.Date <= RenderArgs.Day.Date && article.EndDate.Date >= RenderArgs.Day.Date;
            }

            /// <summary>
            /// Counterpart of IsEventPublishedOnDay for articles that are not events.
            /// </summary>
            public bool IsNonEventPublishedOnDay(CalendarArticle article)
            {
                return !article.EventArticle && article.PublishDate.Date == RenderArgs.Day.Date;
            }
        }

        /// <summary>
        /// Holds one cell's render arguments so cached CalendarDay entries can be matched to that
        /// cell.
        /// </summary>
        private sealed class CachedDayRenderContext
        {
            public DayRenderEventArgs RenderArgs;

            public bool MatchesCellDate(CalendarDay day)
            {
                // Builds the key as day, separator, month, separator, year from plain integers, so
                // a cached value with zero-padded parts would not match.
                return day.CurrentDateTime == RenderArgs.Day.Date.Day + ResourceStrings.StringTable.RcnvSLdFvT(9900) + RenderArgs.Day.Date.Month + ResourceStrings.StringTable.RcnvSLdFvT(9900) + RenderArgs.Day.Date.Year;
            }
        }

        private sealed partial class ArticleDayFilter
        {
            /// <summary>
            /// Copies of the DayArticleFilter predicates with numbered names; each pair reads the
            /// same settings and selected date through Calendar and the cell date through
            /// RenderArgs.
            /// </summary>
            public ViewLanraVexNewsCalendar Calendar;
            public DayRenderEventArgs RenderArgs;

            public bool IsEventPublishedOnDay1(CalendarArticle article)
            {
                return article.EventArticle && article.PublishDate.Date == RenderArgs.Day.Date;
            }

            public bool IsArticleVisibleOnDay1(CalendarArticle article)
            {
                if (Calendar.GetCalendarSettings().ShowEventsBypublishDate
                    && article.PublishDate.Date == article.StartDate.Date
                    && RenderArgs.Day.Date.ToShortDateString() == article.StartDate.Date.ToShortDateString())
                {
                    return false;
                }
                if (article.EventArticle && article.StartDate.Date <= RenderArgs.Day.Date && article.EndDate.Date >= RenderArgs.Day.Date)
                {
                    // As in IsArticleVisibleOnDay, the span test is followed by a check against
                    // the calendar's selected date.
                    return Calendar.GetSelectedDate().Date <= article.StartDate.Date || article.EndDate.Date >= Calendar.GetSelectedDate().Date;
                }
                return false;
            }

            public bool IsArticleVisibleOnDaySimple1(CalendarArticle article)
            {
                if (Calendar.GetCalendarSettings().ShowEventsBypublishDate
                    && article.PublishDate.Date == article.StartDate.Date
                    && RenderArgs.Day.Date.ToShortDateString() == article.StartDate.Date.ToShortDateString())
                {
                    return false;
                }
                // Passes any event spanning the rendered day unless the publish-date rule above
                // drops it.
                return article.EventArticle && article.StartDate.Date <= RenderArgs.Day.Date && article.EndDate.Date >= RenderArgs.Day.Date;
            }

            public bool IsNonEventPublishedOnDay1(CalendarArticle article)
            {
                // True only for articles that are not events and were published on the rendered
                // day.
                return !article.EventArticle && article.PublishDate.Date == RenderArgs.Day.Date;
            }

            public bool IsEventPublishedOnDay2(CalendarArticle article)
            {
                return article.EventArticle && article.PublishDate.Date == RenderArgs.Day.Date;
            }

            public bool IsArticleVisibleOnDay2(CalendarArticle article)
            {
                if (Calendar.GetCalendarSettings().ShowEventsBypublishDate
                    && article.PublishDate.Date == article.StartDate.Date
                    && RenderArgs.Day.Date.ToShortDateString() == article.StartDate.Date.ToShortDateString())
                {
                    return false;
                }
                if (article.EventArticle && article.StartDate.Date <= RenderArgs.Day.Date && article.EndDate.Date >= RenderArgs.Day.Date)
                {
                    // Same rule as IsArticleVisibleOnDay1, with the selected date read twice
                    // through the Calendar field.
                    return Calendar.GetSelectedDate().Date <= article.StartDate.Date || article.EndDate.Date >= Calendar.GetSelectedDate().Date;
                }
                return false;
            }

            public bool IsArticleVisibleOnDaySimple2(CalendarArticle article)
            {
                if (Calendar.GetCalendarSettings().ShowEventsBypublishDate
                    && article.PublishDate.Date == article.StartDate.Date
                    && RenderArgs.Day.Date.ToShortDateString() == article.StartDate.Date.ToShortDateString())
                {
                    return false;
                }
                // Inclusive span test on date parts only.
                return article.EventArticle && article.StartDate.Date <= RenderArgs.Day.Date && article.EndDate.Date >= RenderArgs.Day.Date;
            }

            public bool IsNonEventPublishedOnDay2(CalendarArticle article)
            {
                return !article.EventArticle && article.PublishDate.Date == RenderArgs.Day.Date;
            }

            public bool IsEventPublishedOnDay3(CalendarArticle article)
            {
                // Date parts only, so an event published at any time on the rendered day matches.
                return article.EventArticle && article.PublishDate.Date == RenderArgs.Day.Date;
            }
        }
    }
}
