/*
 * Renders each day cell of an ASP.NET Calendar in advanced-tooltip mode and provides the module's
 * edit action, token replacement for tooltip HTML and tab URL building. For each day, the
 * DayRender handler asks an ArticleDayMatcher which articles belong to that day, drawing on up to
 * three sources that settings can turn on. It sorts the matches by date and then id, and writes
 * each one into the cell as tooltip HTML for events or link HTML otherwise. It also builds the
 * cell's CSS class from content flags, category classes, other-month, today and selected-day
 * markers. When upcoming events are shown, it records a CalendarDay snapshot of every rendered
 * cell.
 */
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Modules.Actions;
using DotNetNuke.Services.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.UI.WebControls;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Security;
using EvriRen.Modules.LanraVexNews.Common.View;
using EvriRen.Modules.LanraVexNews.LinkManager;
using EvriRen.Modules.LanraVexNews.Library.Core;
using EvriRen.Modules.LanraVexNews.NewsDataController;

namespace EvriRen.Modules.LanraVexNews.Calendar
{
    public partial class ViewLanraVexNewsCalendar : NewsBase, IActionable
    {
        #region AdvancedTooltip

        /// <summary>
        /// Called once per rendered day. It fills e.Cell.Text with either a linked day plus tooltip
        /// body or a bare day number, then sets e.Cell.CssClass. Settings and articles are read
        /// through GetCalendarSettings and GetCalendarArticles at each use rather than cached in
        /// locals.
        /// </summary>
        protected void calDateAdvancedTooltipNewsAndEvents_DayRender(object sender, DayRenderEventArgs e)
        {
            // The matcher carries the current day and this control, so its predicate methods can
            // be passed straight to Where and decide per article whether it falls on e.Day.
            var dayMatcher = new ArticleDayMatcher();
            dayMatcher.RenderArgs = e;
            dayMatcher.Calendar = this;

            // The tooltip HTML, the space-separated CSS class string and the category keys
            // collected here are all consumed after the branches below, in the closing region.
            var cellHtmlToolTip = new StringBuilder();
            bool cellHaveContent = false;
            var cellCssClass = new StringBuilder();
            var cellCategoryCssClass = new List<string>();

            cellCssClass.Append("diCalendarDay");

            // If none of the three sources is enabled, cellHaveContent stays false and the day is
            // rendered as an empty, non-selectable cell.
            if (GetCalendarSettings().ShowEventsBypublishDate || GetCalendarSettings().ShowEventsInCalendar || GetCalendarSettings().ShowArticlesInCalendar)
            {
                // A NumOfItemsInCell of zero or below means no limit. Every matching article is
                // rendered, and each match also adds CSS classes as soon as it is found.
                if (GetCalendarSettings().NumOfItemsInCell < 1)
                {
                    #region AllItemInCell

                    // Shared across the publish-date and plain-article blocks, so "
                    // diCalendarDayWithcontent" is appended at most once even when both sources
                    // have matches.
                    bool isFirsItem = true;
                    //article published in selected day

                    var articleListInDay = new List<CalendarArticle>();

                    //events published in day
                    if (GetCalendarSettings().ShowEventsBypublishDate)
                    {
                        // Event articles whose publish date falls on this day; their categories
                        // are registered so the cell can carry matching category classes.
                        var itemsInDay = GetCalendarArticles().Where(dayMatcher.IsArticleEventPublishedOnDay).ToList();
                        if (itemsInDay.Count > 0)
                        {
                            //summary
                            articleListInDay.AddRange(itemsInDay);
                            //css class
                            if (isFirsItem)
                            {
                                cellCssClass.Append(" diCalendarDayWithcontent");
                                isFirsItem = false;
                            }
                            foreach (CalendarArticle item in itemsInDay)
                            {
                                RegisterCategories(item.CssCategoryClasses, ref cellCategoryCssClass);
                            }
                        }
                    }

                    //events between dates
                    if (GetCalendarSettings().ShowEventsInCalendar)
                    {
                        List<CalendarArticle> itemsBetweenDate;
                        // When the calendar is visible, the matcher also applies a publish check;
                        // otherwise only the event's own dates are tested against the day.
                        if (this.GetIsCalendarVisible())
                            itemsBetweenDate = GetCalendarArticles().Where(dayMatcher.IsArticleVisibleWithPublishCheck).ToList();
                        else
                            itemsBetweenDate = GetCalendarArticles().Where(dayMatcher.IsArticleEventOnDay).ToList();

                        // " diCalendarEvent" is appended without the isFirsItem guard, so a day
                        // with spanning events gets this class alongside any content class.
                        if (itemsBetweenDate.Count > 0)
                        {
                            //summary
                            articleListInDay.AddRange(itemsBetweenDate);
                            //css class
                            cellCssClass.Append(" diCalendarEvent");
                            foreach (CalendarArticle item in itemsBetweenDate)
                            {
                                RegisterCategories(item.CssCategoryClasses, ref cellCategoryCssClass);
                            }
                        }
                    }

                    //articles published in day
                    if (GetCalendarSettings().ShowArticlesInCalendar)
                    {
                        // Non-event articles published on this day; they are later rendered as
                        // links rather than tooltips.
                        var itemsInDay = GetCalendarArticles().Where(dayMatcher.IsArticleNonEventPublishedDay).ToList();
                        if (itemsInDay.Count > 0)
                        {
                            //summary
                            articleListInDay.AddRange(itemsInDay);
                            //css class
                            if (isFirsItem)
                            {
                                cellCssClass.Append(" diCalendarDayWithcontent");
                                isFirsItem = false;
                            }
                            foreach (CalendarArticle item in itemsInDay)
                            {
                                RegisterCategories(item.CssCategoryClasses, ref cellCategoryCssClass);
                            }
                        }
                    }

                    // The three source lists are concatenated without de-duplication, so an
                    // article matched by two enabled sources is rendered twice.
                    if (articleListInDay.Count > 0)
                    {
                        cellHaveContent = true;
                        // Sorting by date, then article id, gives a stable order, so articles with
                        // equal dates always appear in the same sequence.
                        var sortedList = articleListInDay.OrderBy(DateKeySelector6).ThenBy(ArticleIdKeySelector6).ToList();

                        foreach (CalendarArticle item in sortedList)
                        {
                            // EventArticle picks the renderer: events get tooltip HTML, other
                            // articles get a link that also carries the displayed year and month.
                            if (item.EventArticle)
                            {
                                cellHtmlToolTip.Append(BuildCalendarTooltipHtml(item, GetCalendarSettings().CalendarUserIDInLink, GetCalendarSettings().TitleLenght, GetCalendarSettings().CalendarTooltipSummaryLenght));
                            }
                            else
                            {
                                cellHtmlToolTip.Append(BuildCalendarLinkHtml(item, GetCalendarSettings().CalendarUserIDInLink, GetCalendarSettings().TitleLenght, GetCalendarSettings().CalendarTooltipSummaryLenght, CalendarYear, CalendarMonth));
                            }
                        }


                        #region html layout

                    }

                    #endregion

                    #endregion AllItemInCell
                }
                else
                {
                    #region x Item In Cell

                    // In limited mode, candidates are first gathered with one set of matcher
                    // predicates, then cut to NumOfItemsInCell. Only the kept items are classified
                    // for CSS afterwards.
                    var articleListInDay = new List<CalendarArticle>();

                    if (GetCalendarSettings().ShowEventsBypublishDate)
                    {
                        // The predicates in this gathering step differ from the ones used for CSS
                        // classification below, so an article can be rendered without adding a
                        // class.
                        var itemsInDay = GetCalendarArticles().Where(dayMatcher.IsArticleEventPublishedCheck).ToList();
                        if (itemsInDay.Count > 0)
                        {
                            articleListInDay.AddRange(itemsInDay);
                        }
                    }

                    if (GetCalendarSettings().ShowEventsInCalendar)
                    {
                        List<CalendarArticle> itemsBetweenDate;
                        // Same visibility switch as the unlimited branch: a publish-checked range
                        // test when the calendar is visible, otherwise an end-on-day event test.
                        if (this.GetIsCalendarVisible())
                            itemsBetweenDate = GetCalendarArticles().Where(dayMatcher.IsArticleVisibleInRange).ToList();
                        else
                            itemsBetweenDate = GetCalendarArticles().Where(dayMatcher.IsArticleEventEndingOnDay).ToList();

                        if (itemsBetweenDate.Count > 0)
                        {
                            articleListInDay.AddRange(itemsBetweenDate);
                        }
                    }

                    if (GetCalendarSettings().ShowArticlesInCalendar)
                    {
                        var itemsInDay = GetCalendarArticles().Where(dayMatcher.IsArticleNonEventOnDay).ToList();
                        if (itemsInDay.Count > 0)
                        {
                            articleListInDay.AddRange(itemsInDay);
                        }
                    }

                    if (articleListInDay.Count > 0)
                    {
                        cellHaveContent = true;

                        // Scoped to this branch, so the content class is added at most once across
                        // the publish-date and plain-article classification blocks below.
                        var isFirsItem = true;

                        // The cut list is materialised once, so the later Where calls see the
                        // rendered items whatever is added to articleListInDay. With
                        // NumOfItemsInCell = 3 and five candidates, only the first three by date
                        // then id are rendered and classified.
                        var sortedList = articleListInDay.OrderBy(DateKeySelector7).ThenBy(ArticleIdKeySelector7).Take(GetCalendarSettings().NumOfItemsInCell).ToList();

                        foreach (CalendarArticle item in sortedList)
                        {
                            if (item.EventArticle)
                            {
                                cellHtmlToolTip.Append(BuildCalendarTooltipHtml(item, GetCalendarSettings().CalendarUserIDInLink, GetCalendarSettings().TitleLenght, GetCalendarSettings().CalendarTooltipSummaryLenght));
                            }
                            else
                            {
                                cellHtmlToolTip.Append(BuildCalendarLinkHtml(item, GetCalendarSettings().CalendarUserIDInLink, GetCalendarSettings().TitleLenght, GetCalendarSettings().CalendarTooltipSummaryLenght, CalendarYear, CalendarMonth));
                            }
                        }

                        // From here on, classification uses only the cut list. For example, if the
                        // limit drops a spanning event, the cell gets no " diCalendarEvent" class
                        // and no category classes from that event.
                        if (GetCalendarSettings().ShowEventsBypublishDate)
                        {
                            // Rendered events that started on this day mark the cell as having
                            // content and contribute their category keys.
                            var itemsInDay = sortedList.Where(dayMatcher.IsArticleEventStartedOnDay).ToList();
                            if (itemsInDay.Count > 0)
                            {
                                articleListInDay.AddRange(itemsInDay);
                                if (isFirsItem)
                                {
                                    cellCssClass.Append(" diCalendarDayWithcontent");
                                    isFirsItem = false;
                                }
                                foreach (CalendarArticle item in itemsInDay)
                                {
                                    RegisterCategories(item.CssCategoryClasses, ref cellCategoryCssClass);
                                }
                            }
                        }


                        if (GetCalendarSettings().ShowEventsInCalendar)
                        {
                            List<CalendarArticle> itemsBetweenDate;
                            if (this.GetIsCalendarVisible())
                                itemsBetweenDate = sortedList.Where(dayMatcher.IsArticleVisibleOnDayChecked).ToList();
                            else
                                itemsBetweenDate = sortedList.Where(dayMatcher.IsArticleEventSpanningDay).ToList();

                            // As in the unlimited branch, this class is appended unguarded
                            // whenever at least one kept item spans the day.
                            if (itemsBetweenDate.Count > 0)
                            {
                                articleListInDay.AddRange(itemsBetweenDate);
                                cellCssClass.Append(" diCalendarEvent");
                                foreach (CalendarArticle item in itemsBetweenDate)
                                {
                                    RegisterCategories(item.CssCategoryClasses, ref cellCategoryCssClass);
                                }
                            }
                        }


                        if (GetCalendarSettings().ShowArticlesInCalendar)
                        {
                            // Rendered non-event articles published on this day add the content
                            // class only if no earlier block has added it.
                            var itemsInDay = sortedList.Where(dayMatcher.IsArticleNonEventPublishedOnDay).ToList();
                            if (itemsInDay.Count > 0)
                            {
                                articleListInDay.AddRange(itemsInDay);
                                if (isFirsItem)
                                {
                                    cellCssClass.Append(" diCalendarDayWithcontent");
                                    isFirsItem = false;
                                }
                                foreach (CalendarArticle item in itemsInDay)
                                {
                                    RegisterCategories(item.CssCategoryClasses, ref cellCategoryCssClass);
                                }
                            }
                        }
                    }

                    #endregion x Item In Cell

                }
            }

            #region End Adv Tooltip

            // The layout of a day with content puts a link to the day list, labelled with the
            // formatted date, next to the plain day number, followed by a tooltip container
            // holding the accumulated article HTML.
            if (cellHaveContent)
            {
                string dateFormat = Localization.GetString("DateFormat", LocalResourceFile);
                // A missing or empty localized DateFormat falls back to day-month-four-digit-year
                // with zero padding.
                if (string.IsNullOrEmpty(dateFormat))
                {
                    dateFormat = "dd-MM-yyyy";
                }

                // CreateDayListLink receives the cell's own day, month and year plus the displayed
                // CalendarYear and CalendarMonth, so the link can return to the current view.
                e.Cell.Text = "<div class='diCalendarDayWithContent'><div class='diDayNameInTooltip'><a href='" + CreateDayListLink(e.Day.Date.Day, e.Day.Date.Month, e.Day.Date.Year, CalendarYear, CalendarMonth) + "'>" + e.Day.Date.ToString(dateFormat) + "</a><div>" + e.Day.Date.Day.ToString() + "</div></div>";
                e.Cell.Text += "<div class='diCalendarDayWithTooltip calender_tooltip'>";
                e.Cell.Text += cellHtmlToolTip.ToString();
                e.Cell.Text += "</div></div>";
            }
            else
            {
                
                // Days without content cannot be selected, so clicking them posts nothing back;
                // only the day number is written.
                e.Day.IsSelectable = false;

                e.Cell.Text = "<div class='diCalendarDayWithoutContent'><div class='diDayNameInTooltip'>" + e.Day.Date.Day.ToString() + "</div></div>";
            } 
            
            // Days from the adjacent months that the calendar grid shows get an extra class so
            // they can be styled apart.
            if (e.Day.IsOtherMonth)
            {
                cellCssClass.Append(" diCalendarOtherMonth");
            }

            // Each registered category key is mapped to its CSS class name through
            // diCategoryCssClassName before being appended.
            foreach (string item in cellCategoryCssClass)
            {
                cellCssClass.Append(" " + GetArticleCategoryCssClass2().diCategoryCssClassName[item]);
            }

            // The snapshot is taken before the today and selected-day classes are appended, so
            // CalendarDay.CellCssClass never contains those two markers.
            if (GetShowUpcomingEvents())
            {
                var calendarDay = new CalendarDay();

                // The date key is built from unpadded numbers joined by hyphens in day-month-year
                // order, unlike the localized format used for the visible label.
                calendarDay.CurrentDateTime = e.Day.Date.Day + "-" + e.Day.Date.Month + "-" + e.Day.Date.Year;
                calendarDay.CellText = e.Cell.Text;
                calendarDay.IsSelectable = e.Day.IsSelectable;
                calendarDay.CellCssClass = cellCssClass.ToString();

                // One CalendarDay is appended per DayRender call, so the collection grows in
                // rendering order across the grid.
                GetCalendarDays().Add(calendarDay);
            }

            //today
            if (e.Day.Date == GetVisibleMonth().Date)
            {
                // Marks the cell whose date equals the date part of GetVisibleMonth().
                cellCssClass.Append(" diCalendarToday");
            }

            //day selected
            if (e.Day.Date == calDate.SelectedDate.Date)
            {
                // Compared on the date part only, so a time component in SelectedDate does not
                // prevent the match.
                cellCssClass.Append(" diCalendarSelectedDay");
            }

            // Assigned last, so every class appended above, including today and selected, reaches
            // the rendered cell.
            e.Cell.CssClass = cellCssClass.ToString();

            #endregion End Adv Tooltip
        }

#pragma warning restore 612, 618

        #endregion AdvancedTooltip

        /// <summary>
        /// Builds a new collection on every get, holding a single add-content action whose URL
        /// comes from UrlResolve. The URL keeps the social query string of the current request.
        /// </summary>
        public ModuleActionCollection ModuleActions
        {
            get
            {
                var actions = new ModuleActionCollection();
                // SecurityAccessLevel.Edit restricts the action to users with edit rights on the
                // module; GetNextActionID supplies a unique id for it.
                actions.Add(GetNextActionID(), _("ArticleAddNewLink.Action"), ModuleActionType.AddContent, "", "", UrlResolve.GetUrl(TabId, ModuleId, "ArticleAddNewLink.Action", true, new List<string>() { CommonView.GetSocialQueryString(Request) }), false, SecurityAccessLevel.Edit, true, false);
                return actions;
            }
        }

        #region MyRegion

        /// <summary>
        /// Replaces up to three tokens in the tooltip string in place through ref, in a fixed
        /// order. Each replacement is computed only when its token is present, which avoids
        /// building links or class strings that would go unused.
        /// </summary>
        private void ReplaceTokens(ref string cellHTMLtooltip, CalendarArticleMeta itemMeta)
        {
            if (cellHTMLtooltip.Contains("[-article:link-]"))
            {
                // The day link is built from the article metadata together with the displayed year
                // and month.
                cellHTMLtooltip = cellHTMLtooltip.Replace("[-article:link-]", GetArticleDayLink(itemMeta, CalendarYear, CalendarMonth));
            }

            if (cellHTMLtooltip.Contains("[ArticleCssClass]"))
            {
                // [ArticleCssClass] and [-category:cssclass-] are filled from the same category
                // list through two different helpers, so they can produce different class strings.
                cellHTMLtooltip = cellHTMLtooltip.Replace("[ArticleCssClass]", GetArticleCategoryCssClass2().GetArticleCategoryCssClass(itemMeta.CssCategoryClasses));
            }

            if (cellHTMLtooltip.Contains("[-category:cssclass-]"))
            {
                cellHTMLtooltip = cellHTMLtooltip.Replace("[-category:cssclass-]", GetCategoryCssClass2().GetCategoryCssClass(itemMeta.CssCategoryClasses));
            }
        }

#pragma warning restore 612, 618

        /// <summary>
        /// Returns the URL for a tab in one of two forms, depending on whether articles are being
        /// loaded.
        /// </summary>
        private string BuildTabUrl(int tabId, int month)
        {
            if (GetIsLoadingArticles())
            {
                // The friendly URL path appends the tab id and, if the calendar title is not
                // empty, a question mark and that title. For tab 42 with an empty title the path
                // is "&eadvtt=42".
                return DotNetNuke.Services.Url.FriendlyUrl.FriendlyUrlProvider.Instance().FriendlyUrl(new TabController().GetTab(tabId, PortalId, false), "&eadvtt=" + tabId.ToString() + (string.IsNullOrEmpty(GetCalendarTitle()) ? "" : "?" + GetCalendarTitle()));
            }
            else
            {
                // Otherwise the standard DNN navigation URL is used, with an empty control key and
                // the calendar title as an extra parameter.
                return DotNetNuke.Common.Globals.NavigateURL(tabId, "", GetCalendarTitle());
            }
        }
        #endregion MyRegion
    }
}
