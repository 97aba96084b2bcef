/*
 * Renders each day cell of the news calendar. It gathers the calendar articles that match the day
 * under up to three enabled settings: by publish date, by event date, and by publish date for
 * non-event articles. It then writes the day link, the tooltip markup and the cell's CSS classes.
 * One matching item gets a detail tooltip, built from a template or from the event or news
 * renderer. Several items are sorted by date and then by article ID and rendered as a list. When
 * upcoming events are shown, each rendered cell is also stored in the calendar day list.
 */
#region

using System.Text;
using System.Web;
using System.Web.UI.WebControls;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Modules.Actions;
using EvriRen.Modules.LanraVexNews.Library.Core;
using System;
using System.Linq;
using EvriRen.Modules.LanraVexNews;
using System.Collections.Generic;
using DotNetNuke.Framework;

#endregion

namespace EvriRen.Modules.LanraVexNews.Calendar
{
    public partial class ViewLanraVexNewsCalendar : NewsBase, IActionable
    {
        #region events

        protected void calDateTooltipNewsAndEvents_DayRender(object sender, DayRenderEventArgs e)
        {
            // Bundles this day's render arguments with this control so the predicate methods below
            // can test each article against the day being rendered.
            var context = new DayRenderContext { RenderArgs = e, Calendar = this };
            // Only the single-item branch fills newsStringBuilder and only the multi-item branch
            // fills eventStringBuilder, so exactly one of them ends up in the cell.
            var newsStringBuilder = new StringBuilder(); //create the news calendar day tool-tip
            var eventStringBuilder =
                new StringBuilder(); //create the events calendar day tool-tip (2 tool-tips per day cell)
            // Stays 0 when none of the three settings is enabled, which sends the cell to the
            // plain, non-selectable day-number branch further down.
            var newsAndEvents = 0; //counting metrics we will use below nees/events 
            var calendarCellClass = new StringBuilder(); //add calendar cell css classes
            var calendarCellCategoryClasses = new List<string>(); //if multiple, multiple css classes to be added
            // Every class is appended with a leading space, so the final CssClass string starts
            // with a space and stays space-separated.
            calendarCellClass.Append(" calendarCell");


            if (GetCalendarSettings().ShowEventsBypublishDate || GetCalendarSettings().ShowEventsInCalendar || GetCalendarSettings().ShowArticlesInCalendar)
            {
                // lastCat makes sure " calendarCell_article" is appended only once, even when both
                // the publish-date and the non-event article checks find items.
                var lastCat = true;
                //the following holds all the events and news items in one list to cross check
                var newsAndEventsOB = new List<NewsDataController.CalendarArticle>();

                //add the publish date items (typically news items)
                if (GetCalendarSettings().ShowEventsBypublishDate)
                {
                    //find the publish date items based on this day
                    var nwp = GetCalendarArticles().Where(context.IsEventPublishedOnDay).ToList();

                    if (nwp.Count > 0)
                    {
                        // The combined list is not deduplicated, so an article matched by two
                        // enabled checks appears twice and is counted twice in newsAndEvents.
                        newsAndEventsOB.AddRange(nwp);
                        if (lastCat)
                        {
                            calendarCellClass.Append(" calendarCell_article");
                            lastCat = false;
                        }

                        foreach (var nwpArt in nwp)
                        {
                            // RegisterCategories takes the list by ref and adds this article's
                            // category keys to it. Those keys are later mapped to CSS names
                            // through diCategoryCssClassName.
                            RegisterCategories(nwpArt.CssCategoryClasses, ref calendarCellCategoryClasses);
                        }
                    }
                }

                if (GetCalendarSettings().ShowEventsInCalendar)
                {
                    //find events on this day
                    List<NewsDataController.CalendarArticle> nwp;
                    // Chooses the event predicate. With the calendar visible, events are matched
                    // on the day with a publish check; otherwise, they are matched by falling
                    // within the day's range.
                    if (GetIsCalendarVisible())
                    {
                        nwp = GetCalendarArticles().Where(context.IsEventOnDayWithPublishCheck).ToList();
                    }
                    else
                    {
                        nwp = GetCalendarArticles().Where(context.IsEventWithinDayRange).ToList();
                    }

                    if (nwp.Count > 0)
                    {
                        newsAndEventsOB.AddRange(nwp);
                        // This block runs once per cell, so " calendarCell_event" is added at most
                        // once.
                        calendarCellClass.Append(" calendarCell_event");

                        foreach (var nwpArt in nwp)
                        {
                            RegisterCategories(nwpArt.CssCategoryClasses, ref calendarCellCategoryClasses);
                        }
                    }
                }

                if (GetCalendarSettings().ShowArticlesInCalendar)
                {
                    //find the articles based on this day
                    var nwp = GetCalendarArticles().Where(context.IsNonEventPublishedDay).ToList();

                    if (nwp.Count > 0)
                    {
                        newsAndEventsOB.AddRange(nwp);
                        if (lastCat)
                        {
                            calendarCellClass.Append(" calendarCell_article");
                            lastCat = false;
                        }

                        foreach (var nwpArt in nwp)
                        {
                            RegisterCategories(nwpArt.CssCategoryClasses, ref calendarCellCategoryClasses);
                        }
                    }
                }

                // The total decides the layout: 0 gives a plain day number, 1 gives a detail
                // tooltip, and 2 or more give a list tooltip.
                newsAndEvents = newsAndEventsOB.Count;
                if (newsAndEvents > 0) //Is there news and events to display
                {
                    if (newsAndEvents == 1) //if however only 1 message to display, lets build the custom view or default
                    {
                        // The details template is used only if it exists and
                        // CalendarArticles is non-null. Otherwise the item is rendered with
                        // the event or news default markup.
                        if (GetCalendarSettings().TemplateInfo.CalendarTooltipDetailsTemplateExists &&
                            CalendarArticles != null)
                        {
                            //use tooltip details template/placeholders
                            newsStringBuilder.Append("<div class=\"LanraVexNewsToolTip\">");
                            // Position 0 is passed for the only item. ReplaceTokens then fills the
                            // item's remaining placeholders in html before the markup is closed in
                            // the tooltip div.
                            var html = CalendarArticles.GetHTMLDisplayListBySettings(newsAndEventsOB[0], 0,
                                UserInfo, defaultPage.Title, PortalSettings, false);
                            ReplaceTokens(ref html, newsAndEventsOB[0]);
                            newsStringBuilder.Append(html);
                            newsStringBuilder.Append("</div>");
                        }
                        else if (newsAndEventsOB[0].EventArticle) //show event
                            newsStringBuilder.Append(RenderCalendarArticle(newsAndEventsOB[0],
                                GetCalendarSettings().CalendarUserIDInLink, GetCalendarSettings().CalendarTooltipSummaryLenght));
                        else // show news
                            newsStringBuilder.Append(BuildCalendarArticleHtml(newsAndEventsOB[0],
                                GetCalendarSettings().CalendarUserIDInLink, GetCalendarSettings().CalendarTooltipSummaryLenght, CalendarYear,
                                CalendarMonth));

                        // For a single item, the cell also gets that article's combined category
                        // class string. This is separate from the per-category names appended
                        // later from calendarCellCategoryClasses.
                        var thisNewsCssCatString = GetCategoryCssClass2().GetCategoryCssClass(
                            newsAndEventsOB[0].CssCategoryClasses);
                        if (!string.IsNullOrEmpty(thisNewsCssCatString))
                        {
                            calendarCellClass.Append(" " + thisNewsCssCatString);
                        }
                    }
                    else
                    {
                        //sort it by date, then by article
                        var newsAndEvents2 = newsAndEventsOB.OrderBy(DateKeySelector4).ThenBy(ArticleIdKeySelector4)
                            .ToList();
                        // The list template is used only when it exists and EventArticles is
                        // non-null; otherwise each item is written with the default link markup.
                        if (GetCalendarSettings().TemplateInfo.CalendarTooltipListTemplateExists &&
                            EventArticles != null)
                        {
                            // thisOne is the running position handed to the template, starting at
                            // 0 for the earliest item in the sorted order.
                            var thisOne = 0;
                            foreach (var nae in newsAndEvents2)
                            {
                                var html = EventArticles.GetHTMLDisplayListBySettings(nae, thisOne, UserInfo,
                                    defaultPage.Title, PortalSettings, false);
                                ReplaceTokens(ref html, nae);
                                eventStringBuilder.Append(html);
                                thisOne++;
                            }
                        }
                        else
                        {
                            foreach (var nae in newsAndEvents2)
                            {
                                // Event items are written with RenderCalendarItemLink and news
                                // items with RenderCalendarTitleLink, both taking the
                                // user-ID-in-link setting.
                                if (nae.EventArticle)
                                {
                                    eventStringBuilder.Append(RenderCalendarItemLink(nae,
                                        GetCalendarSettings().CalendarUserIDInLink));
                                }
                                else
                                {
                                    eventStringBuilder
                                        .Append(RenderCalendarTitleLink(nae,
                                            GetCalendarSettings().CalendarUserIDInLink));
                                }
                            }
                        }

                        // Only the last item after sorting by date and then by article ID
                        // contributes its category string. With three items on a day, the third in
                        // that order decides it.
                        var nef = newsAndEventsOB.OrderBy(DateKeySelector5).ThenBy(ArticleIdKeySelector5).Last();
                        var thisEventsCssCatString =
                            GetCategoryCssClass2().GetCategoryCssClass(nef.CssCategoryClasses);
                        if (!string.IsNullOrEmpty(thisEventsCssCatString))
                        {
                            calendarCellClass.Append(" " + thisEventsCssCatString);
                        }
                    }
                } //end if there is events
            }


            // Each mapped CSS name is prefixed with a space. With two registered keys the string
            // becomes a space, the first name, a space, and the second name. It is reused for the
            // cell class, the [Categories] token and the default tooltip text.
            var calendarCellCategories = string.Empty;
            foreach (var calendarCategoryCssClass in calendarCellCategoryClasses)
            {
                calendarCellCategories = calendarCellCategories + " " +
                                         GetArticleCategoryCssClass2().diCategoryCssClassName[calendarCategoryCssClass];
            }

            //lets add our controls required items for tooltip display's to show
            {
                // Uses the same count as the gathering step. If no setting was enabled,
                // newsAndEvents is still 0 here.
                if (newsAndEvents > 0) //Is there news and events to display
                {
                    if (newsAndEvents == 1) //if however only 1 message to display, lets build the custom view or default
                    {
                        // The day number links to this day's article list, and the single-item
                        // tooltip is appended directly after the link.
                        e.Cell.Text =
                            "<a class=\"LanraVexNews_CalendarDayLinkwithTooltip\" href=\"" +
                            CreateDayListLink(e.Day.Date.Day, e.Day.Date.Month, e.Day.Date.Year, CalendarYear, CalendarMonth) +
                            "\">" + e.Day.Date.Day + "</a>" +
                            newsStringBuilder;
                    }
                    else
                    {
                        // The list case starts with the same day link; the tooltip markup is
                        // appended to e.Cell.Text in the following steps.
                        e.Cell.Text =
                            "<a class=\"LanraVexNews_CalendarDayLinkwithTooltip\" href=\"" +
                            CreateDayListLink(e.Day.Date.Day, e.Day.Date.Month, e.Day.Date.Year, CalendarYear, CalendarMonth) +
                            "\">" + e.Day.Date.Day + "</a>";
                        if (GetCalendarSettings().TemplateInfo.CalendarTooltipListTemplateExists &&
                            EventArticles != null)
                        {
                            // The header, items and footer are joined before token replacement, so
                            // tokens placed in the header or footer are replaced as well.
                            var html = GetCalendarSettings().TemplateInfo.CalendarTooltipListHeaderHtml
                                       + eventStringBuilder.ToString()
                                       + GetCalendarSettings().TemplateInfo.CalendarTooltipListFooterHtml;
                            // [Categories] receives the space-prefixed category string built
                            // above.
                            if (html.Contains("[Categories]"))
                                html = html.Replace("[Categories]", calendarCellCategories);
                            if (html.Contains("[DayLink]"))
                                html = html.Replace("[DayLink]", CreateDayListLink(e.Day.Date.Day, e.Day.Date.Month,
                                    e.Day.Date.Year, CalendarYear, CalendarMonth));
                            // StringHelpers.ReplaceTokenWithDateFormat gets the "[DayStamp:"
                            // prefix, the closing "]" and this day's date, and rewrites html in
                            // place.
                            if (html.Contains("[DayStamp:"))
                                StringHelpers.ReplaceTokenWithDateFormat("[DayStamp:", "]", ref html, e.Day.Date);
                            e.Cell.Text += "<div class=\"LanraVexNewsToolTip\">" +
                                           html +
                                           "</div>";
                        }
                        else
                        {
                            // This is the default list tooltip. The category string is used both
                            // as extra classes on the inner div and as visible text in parentheses
                            // after the date link.
                            e.Cell.Text +=
                                "<div class=\"LanraVexNewsToolTip\"><div class=\"LanraVexNewDayCalendarCell" +
                                calendarCellCategories + "\"><p>Events and news for <a href=\"" +
                                CreateDayListLink(e.Day.Date.Day, e.Day.Date.Month, e.Day.Date.Year, CalendarYear, CalendarMonth) +
                                "\">" +
                                e.Day.Date.ToShortDateString() + "</a> (" + calendarCellCategories +
                                ")</p> ";
                            e.Cell.Text += eventStringBuilder.ToString();
                            e.Cell.Text += "</div></div>";
                        }
                    }
                }
                else
                {
                    // Days with no matching items cannot be selected and show only the day number,
                    // without a link or tooltip.
                    e.Day.IsSelectable = false;
                    e.Cell.Text = "" + e.Day.Date.Day + "";
                }

                // Cells from the neighbouring months that the calendar grid shows get an extra
                // class so they can be styled apart.
                if (e.Day.IsOtherMonth)
                {
                    calendarCellClass.Append(" otherDayCalendarCell");
                }

                // category classes of the cell are added here
                calendarCellClass.Append(calendarCellCategories);


                // ************************
                // add day cell to calendar day data
                // ************************
                if (GetShowUpcomingEvents())
                {
                    // The date is stored as day-month-year with no zero padding, the key
                    // calDateCached_DayRender looks up. For example, day 5 of month 3 becomes
                    // "5-3-" followed by the year.
                    var calDay = new CalendarDay
                    {
                        CurrentDateTime = (e.Day.Date.Day + "-" + e.Day.Date.Month + "-" + e.Day.Date.Year),
                        CellText = e.Cell.Text,
                        IsSelectable = e.Day.IsSelectable,
                        CellCssClass = calendarCellClass.ToString()
                    };
                    // The stored CellCssClass is captured before the today and selected classes
                    // below are appended, so cached days never carry todaysCalendarCell or
                    // calendarCell_selected.
                    GetCalendarDays().Add(calDay);
                }

                // Compares the cell's date with the date part returned by GetVisibleMonth and
                // marks the matching cell with todaysCalendarCell.
                if (e.Day.Date == GetVisibleMonth().Date)
                    calendarCellClass.Append(" todaysCalendarCell");
                if (e.Day.Date == calDate.SelectedDate.Date)
                    calendarCellClass.Append(" calendarCell_selected");
                // Assigned last so that every class appended above, including today and selected,
                // reaches the rendered cell.
                e.Cell.CssClass = calendarCellClass.ToString();
            }
        }

        #endregion
    }
}
