/*
 * Builds HTML fragments for the calendar view: a full article block, an upcoming-event block, and
 * two alert-style wrappers that put a title above a detail block. The fragments share the
 * sharingInfoByPortal cache, which is filled per portal the first time an article or event from
 * that portal is rendered. Each method gets a category CSS class and an article URL through
 * GetArticleUrl. An empty URL or "#" means "no link": the title is plain text and no read-more
 * link is written. BuildCalendarLinkHtml embeds BuildCalendarArticleHtml as its fallback detail,
 * while BuildCalendarTooltipHtml uses RenderCalendarArticle.
 */
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using DotNetNuke.Framework;
using System.Collections.Generic;
using EvriRen.Modules.LanraVexNews.Common.View;
using EvriRen.Modules.LanraVexNews.Library.Core;
using DotNetNuke.Entities.Users;
using System.Globalization;
using DotNetNuke.Entities.Modules;
using System.Text;


namespace EvriRen.Modules.LanraVexNews.Calendar
{
	public partial class ViewLanraVexNewsCalendar : NewsBase, IActionable
    {
        /// <summary>
        /// Returns one "article clearFix" block holding a date linked to that day's list, an
        /// optional image tooltip anchor, the title, the summary and, when there is a URL, a
        /// read-more link. The outer div is closed in both URL branches.
        /// </summary>
        private string BuildCalendarArticleHtml(NewsDataController.CalendarArticle article, bool moreLink, int summaryLength, int pageIndex, int pageSize)
        {
            StringBuilder result = new StringBuilder();
            // The cache entry must exist before the image anchor below reads
            // sharingInfoByPortal[article.PortalID]; without it that lookup would throw
            // KeyNotFoundException.
            if (!sharingInfoByPortal.ContainsKey(article.PortalID))
            {
                sharingInfoByPortal.Add(article.PortalID, new SharingInfo(article.PortalID, this.Request.ApplicationPath));
            }

            string cssclass = GetArticleCategoryCssClass2().GetArticleCategoryCssClass(article.CssCategoryClasses);

            // The leading space lets the class be appended right after a fixed class name: "news"
            // becomes " news", giving "articleDate news". An empty result stays empty, so no stray
            // space is written.
            if (!string.IsNullOrEmpty(cssclass))
            {
                cssclass = " " + cssclass;
            }

            // The recurring ID is passed as null here, and categories are passed only when
            // GetIsAdvancedIconsShown returns true.
            string rewriteurl = GetArticleUrl(article.UserID.ToString(), moreLink, article.ArticleID.ToString(), null, article.TitleLink, article.LinkTabId, article.LinkModuleId, article.DetailType, article.DetailTypeData, GetIsAdvancedIconsShown() ? article.Categories : null);
            result.Append("<div class=\"article clearFix\">\r\n");
            // The day link also carries pageIndex and pageSize, so the day list opens with the
            // same paging. ToShortDateString formats the date with the current thread culture.
            result.Append("<div class=\"articleDate" + cssclass + "\"><a href=\"" + CreateDayListLink(article.PublishDate.Day, article.PublishDate.Month, article.PublishDate.Year, pageIndex, pageSize) + "\">" + article.PublishDate.ToShortDateString() + "</a></div>\r\n");

            result.Append("<div class=\"articleImgBorder" + cssclass + "\"><span class=\"tooltip_value_image" + cssclass + "\">");
            // With no image the tooltip span stays empty. Otherwise the anchor's href is home
            // directory + "/" + article ID + "?" + image value, its title is the article ID, and
            // its visible text is "*".
            result.Append(string.IsNullOrEmpty(article.ArticleImage)
                                ? ""
                                : ("<a href=\"" + sharingInfoByPortal[article.PortalID].HomeDirectory + "/" + article.ArticleID + "?" + article.ArticleImage + "\" title=\"" + article.ArticleID + "\" class=\"jTip\">*</a>"));
            result.Append("</span></div>\r\n");
            // Both an empty URL and "#" count as having no link target.
            if (string.IsNullOrEmpty(rewriteurl) || rewriteurl == "#")
            {
                result.Append("<div class=\"articleText\">" + article.Title + "</div>\r\n");
            }
            else
            {
                result.Append("<div class=\"articleText " + GetCategoryCssClass2().GetCategoryCssClass(article.CssCategoryClasses) + "\"><a href=\"" + rewriteurl + "\" target=\"" + article.DetailTarget + "\">" + article.Title + "</a></div>\r\n");
            }

            // The summary is HTML-decoded and stripped of tokens. It is cut to summaryLength only
            // when GetShowToolTip returns true; otherwise it is written in full.
            result.Append("<div class=\"articleSummary\">" + (GetShowToolTip() ? StringHelpers.StringCut(StringHelpers.RemoveTokensFromArticle(HttpUtility.HtmlDecode(article.Summary)), summaryLength) : StringHelpers.RemoveTokensFromArticle(HttpUtility.HtmlDecode(article.Summary))) + "</div>\r\n");

            // In this branch only the outer div is closed. The other branch writes the read-more
            // div and then closes the outer div.
            if (string.IsNullOrEmpty(rewriteurl) || rewriteurl == "#")
            {
                result.Append("</div>");
            }
            else
            {
                result.Append("<div class=\"articleReadMore " + GetCategoryCssClass2().GetCategoryCssClass(article.CssCategoryClasses) + "\"><a href=\"" + rewriteurl + "\" target=\"" + article.DetailTarget + "\">" + _("ArticleRedMore") + "</a></div></div>\r\n");
            }

            return result.ToString();
        }

        /// <summary>
        /// Works like BuildCalendarArticleHtml, with these differences: a date range instead of a
        /// day link, the recurring ID in the URL, a preference for CustomSummary, and one line per
        /// map location. Here the categories flag comes from GetIsPostbackPending.
        /// </summary>
        private string BuildUpcomingEventHtml(NewsDataController.UpcomingEvent upcomingEvent, bool moreLink, int summaryLength)
        {
            StringBuilder result = new StringBuilder();
            if (!sharingInfoByPortal.ContainsKey(upcomingEvent.PortalID))
            {
                sharingInfoByPortal.Add(upcomingEvent.PortalID, new SharingInfo(upcomingEvent.PortalID, this.Request.ApplicationPath));
            }

            string cssclass = GetArticleCategoryCssClass2().GetArticleCategoryCssClass(upcomingEvent.CssCategoryClasses);

            if (!string.IsNullOrEmpty(cssclass))
            {
                cssclass = " " + cssclass;
            }

            string rewriteurl = GetArticleUrl(upcomingEvent.UserID.ToString(), moreLink, upcomingEvent.ArticleID.ToString(), upcomingEvent.RecurringID.ToString(), upcomingEvent.TitleLink, upcomingEvent.LinkTabId, upcomingEvent.LinkModuleId, upcomingEvent.DetailType, upcomingEvent.DetailTypeData, GetIsPostbackPending() ? upcomingEvent.Categories : null);

            result.Append("<div class=\"article clearFix\">\r\n");
            // The date anchor has no href. Its text is the formatted range followed by the string
            // returned by GetEventCssClass.
            result.Append("<div class=\"articleDate" + cssclass + "\"><a>" + FormatDateRange(upcomingEvent.StartDate, upcomingEvent.EndDate, upcomingEvent.WholeDay, upcomingEvent.ShowEndDate) + GetEventCssClass() + "</a></div>\r\n");
            result.Append("<div class=\"articleImgBorder" + cssclass + "\"><span class=\"tooltip_value_image" + cssclass + "\">");
            result.Append(string.IsNullOrEmpty(upcomingEvent.ArticleImage)
                                ? ""
                                : ("<a href=\"" + sharingInfoByPortal[upcomingEvent.PortalID].HomeDirectory + "/" + upcomingEvent.ArticleID + "?" + upcomingEvent.ArticleImage + "\" title=\"" + upcomingEvent.ArticleID + "\" class=\"jTip\">*</a>"));
            result.Append("</span></div>\r\n");
            if (string.IsNullOrEmpty(rewriteurl) || rewriteurl == "#")
            {
                result.Append("<div class=\"articleText\">" + upcomingEvent.Title + "</div>\r\n");
            }
            else
            {
                result.Append("<div class=\"articleText " + GetCategoryCssClass2().GetCategoryCssClass(upcomingEvent.CssCategoryClasses) + "\"><a href=\"" + rewriteurl + "\" target=\"" + upcomingEvent.DetailTarget + "\">" + upcomingEvent.Title + "</a></div>\r\n");
            }

            // A non-empty CustomSummary replaces Summary. In both cases, truncation to
            // summaryLength depends on GetIsFullCalendarIncluded.
            if (string.IsNullOrEmpty(upcomingEvent.CustomSummary))
            {
                result.Append("<div class=\"articleSummary\">" + (GetIsFullCalendarIncluded() ? StringHelpers.StringCut(StringHelpers.RemoveTokensFromArticle(HttpUtility.HtmlDecode(upcomingEvent.Summary)), summaryLength) : StringHelpers.RemoveTokensFromArticle(HttpUtility.HtmlDecode(upcomingEvent.Summary))) + "</div>\r\n");
            }
            else
            {
                result.Append("<div class=\"articleSummary\">" + (GetIsFullCalendarIncluded() ? StringHelpers.StringCut(StringHelpers.RemoveTokensFromArticle(HttpUtility.HtmlDecode(upcomingEvent.CustomSummary)), summaryLength) : StringHelpers.RemoveTokensFromArticle(HttpUtility.HtmlDecode(upcomingEvent.CustomSummary))) + "</div>\r\n");
            }
            

            // GoogleMapData is turned into a list of location strings, and each one becomes its
            // own div prefixed with the localized "locationlabel" text. An empty list writes no
            // location lines.
            List<string> urs = StringHelpers.Getlocation(upcomingEvent.GoogleMapData);

            if (urs.Count > 0)
            {
                foreach (var ur in urs)
                {
                    result.Append("<div class=\"articleMapForEachLocationLink\">" + _("locationlabel") + " " + ur + "</div>\r\n");
                }
            }

            // This close matches the one in BuildCalendarArticleHtml, and the location lines stay
            // inside the outer article div.
            if (string.IsNullOrEmpty(rewriteurl) || rewriteurl == "#")
            {
                result.Append("</div>");
            }
            else
            {
                result.Append("<div class=\"articleReadMore " + GetCategoryCssClass2().GetCategoryCssClass(upcomingEvent.CssCategoryClasses) + "\"><a href=\"" + rewriteurl + "\" target=\"" + upcomingEvent.DetailTarget + "\">" + _("ArticleRedMore") + "</a></div></div>\r\n");
            }

            return result.ToString();
        }

        /// <summary>
        /// Returns an "alert-message block-message" div with the title first and a detail block
        /// after it. The title is cut to titleLength only when GetShowSharingIcons returns true.
        /// The URL includes the recurring ID.
        /// </summary>
        private string BuildCalendarTooltipHtml(NewsDataController.CalendarArticle article, bool moreLink, int titleLength, int summaryLength)
        {
            string cssclass = GetArticleCategoryCssClass2().GetArticleCategoryCssClass(article.CssCategoryClasses);

            if (!string.IsNullOrEmpty(cssclass))
            {
                cssclass = " " + cssclass;
            }

            string rewriteurl = GetArticleUrl(article.UserID.ToString(), moreLink, article.ArticleID.ToString(), article.RecurringID.ToString(), article.TitleLink, article.LinkTabId, article.LinkModuleId, article.DetailType, article.DetailTypeData, GetIsAdvancedIconsShown() ? article.Categories : null);


            StringBuilder jsdetail = new StringBuilder();
            // The template path runs only when the calendar settings report a tooltip-details
            // template and CalendarArticles is set. It renders the article with
            // GetHTMLDisplayListBySettings, then ReplaceTokens rewrites that string in place
            // through ref, and the result is wrapped in an article div.
            if (GetCalendarSettings().TemplateInfo.CalendarTooltipDetailsTemplateExists && CalendarArticles != null)
            {
                jsdetail.Append("<div class=\"article clearFix\">\r\n");
                string v = CalendarArticles.GetHTMLDisplayListBySettings(article, 0, UserInfo, defaultPage.Title, PortalSettings, false);
                ReplaceTokens(ref v, article);
                jsdetail.Append(v);
                jsdetail.Append("</div>\r\n");
            }
            else
            {
                jsdetail.Append(RenderCalendarArticle(article, moreLink, summaryLength));
            }

            // With no link the title is written as bare text directly before the detail, without
            // the articleTitle div used in the linked branch.
            if (string.IsNullOrEmpty(rewriteurl) || rewriteurl == "#")
            {
                return "<div class=\"alert-message block-message" + cssclass + "\">" + (GetShowSharingIcons() ? StringHelpers.StringCut(article.Title, titleLength) : article.Title) + jsdetail.ToString() + "</div>";
            }
            else
            {
                return "<div class=\"alert-message block-message" + cssclass + "\"><div class=\"articleTitle " + GetCategoryCssClass2().GetCategoryCssClass(article.CssCategoryClasses) + "\"><a href=\"" + rewriteurl + "\" target=\"" + article.DetailTarget + "\">" + (GetShowSharingIcons() ? StringHelpers.StringCut(article.Title, titleLength) : article.Title) + "</a></div>" + jsdetail.ToString() + "</div>";
            }
        }


        /// <summary>
        /// Same structure as BuildCalendarTooltipHtml, but the URL omits the recurring ID. The
        /// fallback detail is BuildCalendarArticleHtml, so pageIndex and pageSize reach its
        /// day-list date link.
        /// </summary>
        private string BuildCalendarLinkHtml(NewsDataController.CalendarArticle article, bool moreLink, int titleLength, int summaryLength, int pageIndex, int pageSize)
        {
            string cssclass = GetArticleCategoryCssClass2().GetArticleCategoryCssClass(article.CssCategoryClasses);

            if (!string.IsNullOrEmpty(cssclass))
            {
                cssclass = " " + cssclass;
            }

            string rewriteurl = GetArticleUrl(article.UserID.ToString(), moreLink, article.ArticleID.ToString(), null, article.TitleLink, article.LinkTabId, article.LinkModuleId, article.DetailType, article.DetailTypeData, GetIsAdvancedIconsShown() ? article.Categories : null);


            StringBuilder jsdetail = new StringBuilder();
            // Same template condition as the tooltip builder. When it holds, the paging arguments
            // are not used.
            if (GetCalendarSettings().TemplateInfo.CalendarTooltipDetailsTemplateExists && CalendarArticles != null)
            {
                jsdetail.Append("<div class=\"article clearFix\">\r\n");
                string v = CalendarArticles.GetHTMLDisplayListBySettings(article, 0, UserInfo, defaultPage.Title, PortalSettings, false);
                ReplaceTokens(ref v, article);
                jsdetail.Append(v);
                jsdetail.Append("</div>\r\n");
            }
            else
            {
                jsdetail.Append(BuildCalendarArticleHtml(article, moreLink, summaryLength, pageIndex, pageSize));
            }

            // Title truncation and the plain-versus-linked choice follow the same rules as in
            // BuildCalendarTooltipHtml.
            if (string.IsNullOrEmpty(rewriteurl) || rewriteurl == "#")
            {
                return "<div class=\"alert-message block-message" + cssclass + "\">" + (GetShowSharingIcons() ? StringHelpers.StringCut(article.Title, titleLength) : article.Title) + jsdetail.ToString() + "</div>";
            }
            else
            {
                return "<div class=\"alert-message block-message" + cssclass + "\"><div class=\"articleTitle " + GetCategoryCssClass2().GetCategoryCssClass(article.CssCategoryClasses) + "\"><a href=\"" + rewriteurl + "\" target=\"" + article.DetailTarget + "\">" + (GetShowSharingIcons() ? StringHelpers.StringCut(article.Title, titleLength) : article.Title) + "</a></div>" + jsdetail.ToString() + "</div>";
            }
        }
    }
}
