using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;
using DotNetNuke.Common;
using DotNetNuke.Services.Localization;
using static ResourceStrings.StringTable;

namespace EvriRen.Modules.LanraVexNews
{
    public static class StringHelpers
    {
        /// <summary>
        /// True when the text is a whole number within SQL's int range.
        /// </summary>
        public static bool ConvertToIntSql(string value, out int result)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Keeps letters, digits, '-' and '_'; other characters become '_'.
        /// </summary>
        public static string CleanCssClassName(string name)
        {
            return Regex.Replace(name ?? "", @"[^A-Za-z0-9_\-]", "_");
        }

        /// <summary>
        /// Replaces each [RESX:Key] with the key's text from the resource file.
        /// </summary>
        public static void TemplateReplaceStaticLocalizations(ref string template, string localResourceFile)
        {
            template = Regex.Replace(template, @"\[RESX:([^\]]+)\]", m => Localization.GetString(m.Groups[1].Value, localResourceFile) ?? "");
        }

        public static string EscapeJavaScriptString(string value)
        {
            return HttpUtility.JavaScriptStringEncode(value ?? "");
        }

        /// <summary>
        /// The text cut at a word boundary to at most maxLength characters, with "..." when cut.
        /// </summary>
        public static string StringCut(string text, int maxLength)
        {
            // Text that already fits, or no limit, is returned as it is.
            if (string.IsNullOrEmpty(text) || maxLength <= 0 || text.Length <= maxLength)
            {
                return text;
            }
            // The cut goes back to the last space when there is one.
            var cut = text.Substring(0, maxLength);
            var space = cut.LastIndexOf(' ');
            return (space > 0 ? cut.Substring(0, space) : cut) + "...";
        }

        /// <summary>
        /// Removes the article's own tokens, written as {{name}} or {{name:value}}.
        /// </summary>
        public static string RemoveTokensFromArticle(string text)
        {
            return Regex.Replace(text ?? "", @"\{\{[^{}]*\}\}", "");
        }

        /// <summary>
        /// The locations of map data: entries separated by ';', each "address|lat|lng"; the address is kept.
        /// </summary>
        public static List<string> Getlocation(string mapData)
        {
            return (mapData ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('|')[0].Trim()).Where(l => l.Length > 0).ToList();
        }

        /// <summary>
        /// Replaces each startToken + format + endToken with the date in that format.
        /// </summary>
        public static void ReplaceTokenWithDateFormat(string startToken, string endToken, ref string html, DateTime date)
        {
            html = Regex.Replace(html, Regex.Escape(startToken) + "(.*?)" + Regex.Escape(endToken), m => date.ToString(m.Groups[1].Value));
        }
    }
}

namespace EvriRen.Modules.LanraVexNews.FrameworkHelpers
{
    public static class LocalizationHelper
    {
        /// <summary>
        /// The resource file under the module's folder, or under the custom folder when one is set.
        /// </summary>
        public static string GetResxFile(string file, string customFolder)
        {
            if (string.IsNullOrEmpty(customFolder))
            {
                return "~/DesktopModules/LanraVexNews/" + file;
            }
            return "~/DesktopModules/LanraVexNews/" + customFolder.Trim('/') + "/" + file;
        }
    }
}

namespace EvriRen.Modules.LanraVexNews.Common.View
{
    public static class CommonView
    {
        /// <summary>
        /// The owner of a social page: "userid=N" (a profile, read as authorId) or "groupid=N" (a
        /// group, read as categoryId); empty when the request names neither.
        /// </summary>
        public static string GetSocialQueryString(HttpRequest request, out int categoryId, out int authorId)
        {
            categoryId = 0;
            authorId = 0;
            // A positive userid makes it a profile page.
            if (StringHelpers.ConvertToIntSql(request.QueryString["userid"], out authorId) && authorId > 0)
            {
                return "userid=" + authorId;
            }
            authorId = 0;
            // Otherwise a positive groupid makes it a group page.
            if (StringHelpers.ConvertToIntSql(request.QueryString["groupid"], out categoryId) && categoryId > 0)
            {
                return "groupid=" + categoryId;
            }
            // Neither: not a social page.
            categoryId = 0;
            return string.Empty;
        }

        public static string GetSocialQueryString(HttpRequest request)
        {
            int categoryId, authorId;
            return GetSocialQueryString(request, out categoryId, out authorId);
        }
    }
}

namespace EvriRen.Modules.LanraVexNews.Categories
{
    /// <summary>
    /// The CSS classes of an item's categories (the attribute Lookup(794) of each).
    /// </summary>
    public class CategoryCssClass
    {
        public string GetCategoryCssClass(XElement categories)
        {
            if (categories == null)
            {
                return "";
            }
            return string.Join(" ", categories.Elements().Select(c => StringHelpers.CleanCssClassName((string)c.Attribute(Lookup(794)))).Where(c => c.Length > 0));
        }
    }

    /// <summary>
    /// The article classes of categories, and the cell classes the calendar registers by category name.
    /// </summary>
    public class ArticleCategoryCssClass
    {
        public Dictionary<string, string> diCategoryCssClassName = new Dictionary<string, string>();

        public string GetArticleCategoryCssClass(XElement categories)
        {
            if (categories == null)
            {
                return "";
            }
            return string.Join(" ", categories.Elements().Select(c => StringHelpers.CleanCssClassName((string)c.Attribute(Lookup(794)))).Where(c => c.Length > 0).Select(c => "article_" + c));
        }
    }
}

namespace EvriRen.Modules.LanraVexNews.LinkManager
{
    public static class UrlResolve
    {
        /// <summary>
        /// The page of a module control: the control is the key's first part, for example "ArticleAddNewLink".
        /// </summary>
        public static string GetUrl(int tabId, int moduleId, string key, bool withModuleId, List<string> parameters)
        {
            return Globals.NavigateURL(tabId, key.Split('.')[0], new[] { withModuleId ? "mid=" + moduleId : "" }.Concat(parameters).ToArray());
        }
    }
}

namespace EvriRen.Modules.LanraVexNews.Events
{
    public class RecurringEventSummary
    {
        public bool Exists { get; set; }
        public string Summary { get; set; }
    }

    public static class EventsDataDB
    {
        /// <summary>
        /// The own summary of one occurrence of a recurring event; never null.
        /// </summary>
        public static RecurringEventSummary GetRecurringEventSummary(int articleId, int recurringId, string locale)
        {
            // The occurrence of that article, or null when there is none.
            var occurrence = Controllers.NewsDataStore.Load().Elements("article").Where(a => (int)a.Attribute("id") == articleId)
                .Elements("occurrence").FirstOrDefault(o => (int)o.Attribute("id") == recurringId);
            // Its summary attribute, or null when the occurrence or the attribute is missing.
            string summary = null;
            if (occurrence != null)
            {
                summary = (string)occurrence.Attribute("summary");
            }
            return new RecurringEventSummary { Exists = !string.IsNullOrEmpty(summary), Summary = summary ?? "" };
        }
    }
}
