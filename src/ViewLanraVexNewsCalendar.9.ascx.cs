/*
 * Builds the navigation URLs and HTML fragments for a news calendar: links for a day, an article,
 * the month, week and day views, and the markup for calendar cells, pop-up event cards and title
 * links. Every URL builder picks one of two paths on GetIsLoadingArticles(): when it is true, a
 * "~/Default.aspx" query string is built by hand and passed to the friendly URL provider;
 * otherwise the same values go to Globals.NavigateURL as separate "name=value" arguments. The
 * render methods get a target from GetArticleUrl and fall back to markup with no href when it is
 * empty or "#". Titles are HTML-encoded, and summaries go through the PortalSecurity no-scripting
 * filter. sharingInfoByPortal caches per-portal data that the image markup reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DotNetNuke.Common;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Modules;
using System.Data.SqlClient;
using DotNetNuke.Entities.Users;
using DotNetNuke.Security;
using DotNetNuke.Services.Localization;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using System.Globalization;
using DotNetNuke.Services.Url.FriendlyUrl;
using EvriRen.Modules.LanraVexNews.Controllers;
using EvriRen.Modules.LanraVexNews.Events;
using DotNetNuke.Framework;
using System.Web.UI;
using System.Web;
using EvriRen.Modules.LanraVexNews.NewsDataController;
using EvriRen.Modules.LanraVexNews.Common.View;
using EvriRen.Modules.LanraVexNews.Library.Core;

namespace EvriRen.Modules.LanraVexNews.Calendar
{
    /// <summary>
    /// The View Class for LanraVexNewsCalendar
    /// </summary>
    public partial class ViewLanraVexNewsCalendar : NewsBase, IActionable
    {
        /// <summary>
        /// Builds the link for a day cell in the calendar. The category flag is chosen in order:
        /// AutoAddChildCategories adds chld=1; otherwise ShowAllCategories adds nothing; otherwise
        /// ctin=1 is added. usin=1 is added when DisplayAllAuthors is off, and huli=1 when
        /// HideUnlocalizedItems is on. The month is not zero-padded, so month 3 gives a display
        /// date ending in "-3".
        /// </summary>
        private string BuildCalendarItemUrl(int year, int month, int tabId, int day)
        {
            try
            {
                if (GetIsLoadingArticles())
                {
                    // The archive month key is appended as-is here, while the calendar title gets
                    // a leading "&" only when it is non-empty.
                    return FriendlyUrlProvider.Instance().FriendlyUrl(new TabController().GetTab(tabId, PortalId, false), "~/Default.aspx?&tabid=" + tabId.ToString() + "&day=" + day.ToString() + "&mid=" + ModuleId + (GetCalendarSettings().AutoAddChildCategories ? "&chld=1" : (GetCalendarSettings().ShowAllCategories ? "" : "&ctin=1")) + (GetCalendarSettings().DisplayAllAuthors ? "" : "&usin=1") + (GetCalendarSettings().HideUnlocalizedItems ? "&huli=1" : "") + (string.IsNullOrEmpty(GetArchiveMonthKey()) ? "" : GetArchiveMonthKey()) + (string.IsNullOrEmpty(GetCalendarTitle()) ? "" : "&" + GetCalendarTitle()) + "&calendardisplayDate=" + year + "-" + month);
                }
                else
                {
                    // Empty strings are passed for settings that are off, and GetCalendarTitle()
                    // is passed even when it is empty. Every "&" is stripped from the archive key,
                    // so the key goes in as a single parameter.
                    return Globals.NavigateURL(tabId, "", "day=" + day.ToString(), ("mid=" + ModuleId), (GetCalendarSettings().AutoAddChildCategories ? "chld=1" : (GetCalendarSettings().ShowAllCategories ? "" : "ctin=1")),
                    (GetCalendarSettings().DisplayAllAuthors ? "" : "usin=1")
                    , (GetCalendarSettings().HideUnlocalizedItems ? "huli=1" : ""),
                     (string.IsNullOrEmpty(GetArchiveMonthKey()) ? "" : GetArchiveMonthKey().Replace("&", "")),
                     (GetCalendarTitle()),
                     ("calendardisplayDate=" + year + "-" + month)
                    );
                }
            }
            catch (Exception err)
            {
                // Unlike the other builders in this class, failures here are caught. The exception
                // and the request's user agent are logged, and the method then falls through to
                // return an empty string.
                DataAccess.LogException(err, "BuildCalendarItemUrl", UserId, PortalSettings);
                DataAccess.LogMessage(Request.UserAgent, "BuildCalendarItemUrl", UserId, ModuleId, PortalSettings);
            }
            return "";
        }

        /// <summary>
        /// Uses the same day, module and filter parameters as BuildCalendarItemUrl, but adds rpturl
        /// with the article id instead of the display date. It has no try/catch, so a failure in
        /// the tab lookup or URL building reaches the caller.
        /// </summary>
        private string BuildCalendarArticleUrl(int calendarArticleId, int tabId, int day)
        {
            if (GetIsLoadingArticles())
            {
                return FriendlyUrlProvider.Instance().FriendlyUrl(new TabController().GetTab(tabId, PortalId, false), "~/Default.aspx?&tabid=" + tabId.ToString() + "&day=" + day.ToString() + "&mid=" + ModuleId + (GetCalendarSettings().AutoAddChildCategories ? "&chld=1" : (GetCalendarSettings().ShowAllCategories ? "" : "&ctin=1")) + (GetCalendarSettings().DisplayAllAuthors ? "" : "&usin=1") + (GetCalendarSettings().HideUnlocalizedItems ? "&huli=1" : "") + (string.IsNullOrEmpty(GetArchiveMonthKey()) ? "" : GetArchiveMonthKey()) + (string.IsNullOrEmpty(GetCalendarTitle()) ? "" : "&" + GetCalendarTitle()) + "&rpturl=" + calendarArticleId);
            }
            else
            {
                return Globals.NavigateURL(tabId, "", "day=" + day.ToString(), ("mid=" + ModuleId), (GetCalendarSettings().AutoAddChildCategories ? "chld=1" : (GetCalendarSettings().ShowAllCategories ? "" : "ctin=1")), (GetCalendarSettings().DisplayAllAuthors ? "" : "usin=1"), (GetCalendarSettings().HideUnlocalizedItems ? "huli=1" : ""), (string.IsNullOrEmpty(GetArchiveMonthKey()) ? "" : GetArchiveMonthKey().Replace("&","")), (GetCalendarTitle()), ("rpturl=" + calendarArticleId));
            }
        }

        /// <summary>
        /// The month and week builders carry only calendar=1, the year, the view name and the
        /// calendar title. They add no module id or filter flags.
        /// </summary>
        private string BuildCalendarMonthUrl(int tabId, int year)
        {
            if (GetIsLoadingArticles())
            {
                return FriendlyUrlProvider.Instance().FriendlyUrl(new TabController().GetTab(tabId, PortalId, false), "~/Default.aspx?&tabid=" + tabId.ToString() + "&calendar=1&y=" + year.ToString() + "&view=month" + (string.IsNullOrEmpty(GetCalendarTitle()) ? "" : "&" + GetCalendarTitle()));
            }
            else
            {
                return Globals.NavigateURL(tabId, "", "calendar=1", "y=" + year.ToString(), "view=month", (GetCalendarTitle()));
            }
        }

        private string BuildCalendarWeekUrl(int tabId, int year)
        {
            if (GetIsLoadingArticles())
            {
                return FriendlyUrlProvider.Instance().FriendlyUrl(new TabController().GetTab(tabId, PortalId, false), "~/Default.aspx?&tabid=" + tabId.ToString() + "&calendar=1&y=" + year.ToString() + "&view=week" + (string.IsNullOrEmpty(GetCalendarTitle()) ? "" : "&" + GetCalendarTitle()));
            }
            else
            {
                return Globals.NavigateURL(tabId, "", "calendar=1", "y=" + year.ToString(), "view=week", (GetCalendarTitle()));
            }
        }

        /// <summary>
        /// Unlike the month and week builders, the day view also carries mid, so the view can be
        /// tied to this module.
        /// </summary>
        private string BuildCalendarDayViewUrl(int tabId, int year)
        {
            if (GetIsLoadingArticles())
            {
                return FriendlyUrlProvider.Instance().FriendlyUrl(new TabController().GetTab(tabId, PortalId, false), "~/Default.aspx?&tabid=" + tabId.ToString() + "&calendar=1&y=" + year.ToString() + "&mid=" + ModuleId + "&view=day" + (string.IsNullOrEmpty(GetCalendarTitle()) ? "" : "&" + GetCalendarTitle()));
            }
            else
            {
                return Globals.NavigateURL(tabId, "", "calendar=1", "y=" + year.ToString(), ("mid=" + ModuleId), "view=day", (GetCalendarTitle()));
            }
        }

        private static string FilterSummaryMarkup(string markup)
        {
            // Removes scripting from the summary markup. A new PortalSecurity is created on each
            // call, which lets this method stay static.
            return new PortalSecurity().InputFilter(markup, PortalSecurity.FilterFlag.NoScripting);
        }

        private string GetArticleDayLink(Article article, int userID, int linkOption)
        {
            // Takes day, month and year from the article's publish date, so the link lists
            // articles for that publish day.
            return CreateDayListLink(article.PublishDate.Day, article.PublishDate.Month, article.PublishDate.Year, userID, linkOption);
        }

        private string CreateDayListLink(int day, int month, int year, int userID, int linkOption)
        {
            // Hands every calendar setting and key to the link manager, so day lists use the same
            // filters as the URLs built in this class.
            return LanraVexNewsLinkManager.CreateListArticlesLinkByDay(PortalId, ModuleId, GetCalendarSettings().ShowAllCategories, GetCalendarSettings().AutoAddChildCategories, GetCalendarSettings().DisplayAllAuthors, GetIsLoadingArticles(), GetCalendarTitle(), GetCalendarSettings().HideUnlocalizedItems, 
                                                                    GetEventDateKey(), day, month, year, userID, linkOption);
        }

        /// <summary>
        /// set evt details
        /// </summary>
        private string RenderCalendarItemLink(CalendarArticle arty, bool isSpecial)
        {
            // Category data goes to GetArticleUrl only when advanced icons are shown; otherwise
            // null is passed.
            string link = GetArticleUrl(arty.UserID.ToString(), isSpecial, arty.ArticleID.ToString(), arty.RecurringID.ToString(), arty.TitleLink, arty.LinkTabId, arty.LinkModuleId, arty.DetailType, arty.DetailTypeData, GetIsAdvancedIconsShown() ? arty.Categories : null);
            // With no usable target, an anchor with no href still shows the encoded title and the
            // date range, but it does not navigate.
            if (string.IsNullOrEmpty(link) || link == "#")
            {
                return "<a><span class=\"LanraVexNews_CalendarItem\">" + HttpUtility.HtmlEncode(arty.Title) + "</span><div style=\"clear:both;display:block;margin:0px;height:1px;width:100%;\"></div><span class=\"LanraVexNews_CalendarItem\">" + FormatDateRange(arty.StartDate, arty.EndDate, arty.WholeDay, arty.ShowEndDate) + GetEventCssClass() + "</span></a>";
            }

            // The fixed item class is combined with the article's category classes. The target
            // attribute is encoded, and GetEventCssClass() output follows the date range inside
            // the second span.
            return "<a class=\"LanraVexNews_CalendarItem_Link " + GetCategoryCssClass2().GetCategoryCssClass(arty.CssCategoryClasses) + "\" href=\"" + link + "\" target=\"" + HttpUtility.HtmlAttributeEncode(arty.DetailTarget) + "\"><span class=\"LanraVexNews_CalendarItem\">" + HttpUtility.HtmlEncode(arty.Title) + "</span><div style=\"clear:both;display:block;margin:0px;height:1px;width:100%;\"></div><span class=\"LanraVexNews_CalendarItem\">" + FormatDateRange(arty.StartDate, arty.EndDate, arty.WholeDay, arty.ShowEndDate) + GetEventCssClass() + "</span></a>";
        }

        /// <summary>
        /// set popup event details
        /// </summary>
        private string RenderCalendarArticle(CalendarArticle arty, bool isSpecial, int summaryLength)
        {
            StringBuilder ret = new StringBuilder();
            // SharingInfo is created at most once per portal id and reused after that. The image
            // markup below reads it by portal id, so this step must run first.
            if (!sharingInfoByPortal.ContainsKey(arty.PortalID))
            {
                sharingInfoByPortal.Add(arty.PortalID, new SharingInfo(arty.PortalID, Request.ApplicationPath));
            }

            // A non-empty category class gets a leading space so it can follow the fixed pEvent
            // class names. An empty one stays empty, which avoids a trailing space.
            string categoryStyle = GetArticleCategoryCssClass2().GetArticleCategoryCssClass(arty.CssCategoryClasses);
            if (!string.IsNullOrEmpty(categoryStyle))
            {
                categoryStyle = " " + categoryStyle;
            }

            // The same link is used twice: for the title and for the "Read more" anchor at the
            // end.
            string link = GetArticleUrl(arty.UserID.ToString(), isSpecial, arty.ArticleID.ToString(), arty.RecurringID.ToString(), arty.TitleLink, arty.LinkTabId, arty.LinkModuleId, arty.DetailType, arty.DetailTypeData, GetIsAdvancedIconsShown() ? arty.Categories : null);
            ret.Append("<div class=\"pEvent\">");
            ret.Append("<div class=\"pEventTime" + categoryStyle + "\">" + FormatDateRange(arty.StartDate, arty.EndDate, arty.WholeDay, arty.ShowEndDate) + GetEventCssClass() + "</div>");
            ret.Append("<div class=\"pEventBody" + categoryStyle + "\"><div class=\"pEventContent" + categoryStyle + "\">");
            // The image path is the portal home directory, then "LanraVexNews", then the article
            // id, then the file name. Only the file name is attribute-encoded.
            ret.Append(string.IsNullOrEmpty(arty.ArticleImage) ? "" : ("<img src=\"" + sharingInfoByPortal[arty.PortalID].HomeDirectory + "/LanraVexNews/" + arty.ArticleID + "/" + HttpUtility.HtmlAttributeEncode(arty.ArticleImage) + "\" alt=\"" + arty.ArticleID + "\" style=\"border-width:0px;\" />"));
            // Without a usable link, the title is shown in an anchor that has no href.
            if (string.IsNullOrEmpty(link) || link == "#")
            {
                ret.Append("<a>" + HttpUtility.HtmlEncode(arty.Title) + "</a>");
            }
            else
            {
                ret.Append("<a class=\"" + GetCategoryCssClass2().GetCategoryCssClass(arty.CssCategoryClasses) + "\" href=\"" + link + "\" target=\"" + HttpUtility.HtmlAttributeEncode(arty.DetailTarget) + "\">" + HttpUtility.HtmlEncode(arty.Title) + "</a>");
            }
            // The summary pipeline is HTML decode, token removal, an optional cut to summaryLength
            // when tooltips are shown, then the no-scripting filter. Decoding before filtering
            // means encoded markup is filtered too.
            if (!arty.RecurringID.HasValue)
            {
                ret.Append("<span class=\"try\">" + FilterSummaryMarkup(GetShowToolTip() ? StringHelpers.StringCut(StringHelpers.RemoveTokensFromArticle(HttpUtility.HtmlDecode(arty.Summary)), summaryLength) : StringHelpers.RemoveTokensFromArticle(HttpUtility.HtmlDecode(arty.Summary))) + "</span>");
            }
            else
            {
                // For a recurring occurrence, that occurrence's summary is looked up by article
                // id, recurring id and page title.
                RecurringEventSummary recurringEvent = EventsDataDB.GetRecurringEventSummary(arty.ArticleID, arty.RecurringID.Value, GetPageTitle());
                if (recurringEvent.Exists)
                {
                    ret.Append("<span class=\"try\">" + FilterSummaryMarkup(GetShowToolTip() ? StringHelpers.StringCut(StringHelpers.RemoveTokensFromArticle(HttpUtility.HtmlDecode(recurringEvent.Summary)), summaryLength) : StringHelpers.RemoveTokensFromArticle(HttpUtility.HtmlDecode(recurringEvent.Summary))) + "</span>");
                }
                else
                {
                    // Falls back to the article summary when no recurring summary exists.
                    ret.Append("<span class=\"try\">" + FilterSummaryMarkup(GetShowToolTip() ? StringHelpers.StringCut(StringHelpers.RemoveTokensFromArticle(HttpUtility.HtmlDecode(arty.Summary)), summaryLength) : StringHelpers.RemoveTokensFromArticle(HttpUtility.HtmlDecode(arty.Summary))) + "</span>");
                }
            }
            // One map anchor is written for each location parsed from GoogleMapData. These anchors
            // have a target but no href, and each location is HTML-encoded.
            List<string> locations = StringHelpers.Getlocation(arty.GoogleMapData);
            if (locations.Count > 0)
            {
                foreach (string location in locations)
                {
                    ret.Append("<a target=\"_blank\" class=\"LanraVexNews_CalendarItem_PopUpMapLink\">" + GetLocalizedString("mapItLink") + " " + HttpUtility.HtmlEncode(location) + "</a>");
                }
            }
            // Closes the content and body divs, then writes the "Read more" anchor. This anchor
            // uses the link even when it is empty or "#", unlike the title above.
            ret.Append("</div></div><div style=\"clear:both;display:block;\"><a class=\"" + GetCategoryCssClass2().GetCategoryCssClass(arty.CssCategoryClasses) + "\" href=\"" + link + "\" target=\"" + HttpUtility.HtmlAttributeEncode(arty.DetailTarget) + "\">" + GetLocalizedString("ReadMore") + "</a></div></div>");

            return ret.ToString();
        }

        private string RenderCalendarTitleLink(CalendarArticle arty, bool isSpecial)
        {
            // Null is passed for the recurring id, unlike the other two renderers, so the link is
            // built without an occurrence.
            string link = GetArticleUrl(arty.UserID.ToString(), isSpecial, arty.ArticleID.ToString(), null, arty.TitleLink, arty.LinkTabId, arty.LinkModuleId, arty.DetailType, arty.DetailTypeData, GetIsAdvancedIconsShown() ? arty.Categories : null);
            // Without a usable link, the title is shown as plain encoded text in a span.
            if (string.IsNullOrEmpty(link) || link == "#")
            {
                return "<span>" + HttpUtility.HtmlEncode(arty.Title) + "</span>";
            }

            return "<a class=\"" + GetCategoryCssClass2().GetCategoryCssClass(arty.CssCategoryClasses) + "\" href=\"" + link + "\" target=\"" + HttpUtility.HtmlAttributeEncode(arty.DetailTarget) + "\">" + HttpUtility.HtmlEncode(arty.Title) + "</a>";
        }
    }
}
