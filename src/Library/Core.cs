using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Xml.Linq;
using DotNetNuke.Common;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using DotNetNuke.Services.Localization;
using DotNetNuke.Services.Url.FriendlyUrl;
using EvriRen.Modules.LanraVexNews.Library.Core.BLL;
using EvriRen.Modules.LanraVexNews.Library.Core.Extensions;
using EvriRen.Modules.LanraVexNews.Library.Core.Permissions;

namespace EvriRen.Modules.LanraVexNews.Library.Core
{
    /// <summary>
    /// The base of the news module's views: resources, theme, links and module checks.
    /// </summary>
    public class NewsBase : PortalModuleBase
    {
        private ThemeController themeController;

        /// <summary>
        /// Set when the browser accepts WebP and the news module serves it.
        /// </summary>
        protected bool BrowserSupportsWebp { get; set; }

        /// <summary>
        /// The module's resource text; empty for a missing key.
        /// </summary>
        protected string _(string key)
        {
            return Localization.GetString(key, LocalResourceFile) ?? string.Empty;
        }

        /// <summary>
        /// The resource text, HTML-encoded when asked for.
        /// </summary>
        protected string _(string key, bool htmlEncode)
        {
            return htmlEncode ? HttpUtility.HtmlEncode(_(key)) : _(key);
        }

        protected string GetLocalizedString(string key)
        {
            return _(key);
        }

        protected bool _UseFriendlyUrls
        {
            get
            {
                // Without news settings for the portal, friendly URLs are off.
                var newsPortalSettings = new SettingsController().GetPortalSettings(PortalId);
                if (newsPortalSettings == null)
                {
                    return false;
                }
                return newsPortalSettings.UseFriendlyUrls;
            }
        }

        /// <summary>
        /// True when that tab holds that module and it is of the given definition.
        /// </summary>
        protected bool _IsModuleValid(int moduleId, int tabId, string moduleDefinition)
        {
            // A module that is not on the tab has no definition.
            string definition = null;
            var module = new ModuleController().GetModule(moduleId, tabId);
            if (module != null)
            {
                definition = module.ModuleDefinition;
            }
            return definition == moduleDefinition;
        }

        protected ThemeController GetThemeController()
        {
            // The theme controller is created once, on first use.
            if (themeController == null)
            {
                themeController = new ThemeController(this);
            }
            return themeController;
        }

        /// <summary>
        /// The detail page of an article or event occurrence. "" or "#" means it has none: the
        /// "None" detail type, or a details page without a tab.
        /// </summary>
        protected string GetArticleUrl(string userId, bool userIdInLink, string articleId, string recurringId, string titleLink,
            int linkTabId, int linkModuleId, string detailType, string detailTypeData, List<string> categories)
        {
            // The "None" and "Link" detail types need no details page.
            if (detailType == "None")
            {
                return "#";
            }
            if (detailType == "Link")
            {
                return detailTypeData;
            }
            // Without a tab for the details page there is no link.
            if (linkTabId <= 0)
            {
                return string.Empty;
            }

            // The details module and the article always go in the query; the occurrence, title,
            // user and categories only when they are given.
            var parameters = new List<string> { "mid=" + linkModuleId, "art=" + articleId };
            if (!string.IsNullOrEmpty(recurringId))
            {
                parameters.Add("rid=" + recurringId);
            }
            if (!string.IsNullOrEmpty(titleLink))
            {
                parameters.Add("title=" + HttpUtility.UrlEncode(titleLink));
            }
            if (userIdInLink)
            {
                parameters.Add("userid=" + userId);
            }
            if (categories != null && categories.Count > 0)
            {
                parameters.Add("cats=" + HttpUtility.UrlEncode(string.Join(",", categories)));
            }

            return LanraVexNewsLinkManager.TabUrl(PortalId, linkTabId, _UseFriendlyUrls, parameters.ToArray());
        }
    }

    /// <summary>
    /// Passes the page to the resource helpers of a view.
    /// </summary>
    public class ResourceManager
    {
        public Page Page { get; }

        public ResourceManager(Page page)
        {
            Page = page;
        }
    }

    public class UrlMeta
    {
        public int TabId { get; }
        public int ModuleId { get; }

        public UrlMeta(int tabId, int moduleId)
        {
            TabId = tabId;
            ModuleId = moduleId;
        }
    }

    public enum NewsControlType
    {
        Calendar,
        CalendarList
    }

    public class RequestControlMeta
    {
        public NewsControlType ControlType { get; }
        public int TabId { get; }
        public int ModuleId { get; }
        public bool ShowAllCategories { get; }

        public RequestControlMeta(NewsControlType controlType, int tabId, int moduleId, bool showAllCategories)
        {
            ControlType = controlType;
            TabId = tabId;
            ModuleId = moduleId;
            ShowAllCategories = showAllCategories;
        }
    }

    /// <summary>
    /// Writes to the site's App_Data/LanraVexNews.log; logging never throws.
    /// </summary>
    public static class DataAccess
    {
        public static void LogException(Exception ex, string source, int userId, PortalSettings portalSettings)
        {
            Write(source + " (user " + userId + "): " + ex);
        }

        public static void LogMessage(string message, string source, int userId, int moduleId, PortalSettings portalSettings)
        {
            Write(source + " (user " + userId + ", module " + moduleId + "): " + message);
        }

        private static void Write(string line)
        {
            try
            {
                File.AppendAllText(HttpContext.Current.Server.MapPath("~/App_Data/LanraVexNews.log"), DateTime.UtcNow.ToString("o") + " " + line + Environment.NewLine);
            }
            catch (Exception)
            {
                // Logging never throws: a line that cannot be written is dropped.
            }
        }
    }

    public static class edsCacheManager
    {
        /// <summary>
        /// Stores into the host cache; a null value clears the key.
        /// </summary>
        public static void SetCache(string key, object value)
        {
            DataCache.SetCache(key, value);
        }

        /// <summary>
        /// The characters the portal replaces in friendly URLs, from its news settings.
        /// </summary>
        public static Dictionary<string, string> GetSEOReplaceCharacters(int portalId)
        {
            return Controllers.NewsDataStore.Load().Elements("portal").Where(p => (int)p.Attribute("id") == portalId).Elements("seoReplace")
                .ToDictionary(r => (string)r.Attribute("from"), r => (string)r.Attribute("to"));
        }
    }

    public static class FileHelper
    {
        /// <summary>
        /// The file's text, or empty when it is missing or unreadable.
        /// </summary>
        public static string ReadFile(string path)
        {
            try
            {
                return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
            }
            catch (IOException)
            {
                return string.Empty;
            }
        }
    }

    public static class CommonHelper
    {
        public static class DateTimeHelper
        {
            /// <summary>
            /// A UTC time in the portal's time zone.
            /// </summary>
            public static DateTime ConvertDateTimeFromUTC(DateTime utc, PortalSettings portalSettings, UserInfo user)
            {
                return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Unspecified), portalSettings.TimeZone);
            }
        }
    }

    /// <summary>
    /// The links of the news module's other views (day list, iCal feeds).
    /// </summary>
    public static class LanraVexNewsLinkManager
    {
        public static string CreateListArticlesLinkByDay(int portalId, int moduleId, bool showAllCategories, bool autoAddChildCategories, bool displayAllAuthors,
            bool useFriendlyUrls, string socialQuery, bool hideUnlocalizedItems, string itemTypeKey, int day, int month, int year, int tabId, int listModuleId)
        {
            // The list module, the calendar and the day always go in the query; the category,
            // author, localization, item type and social parts only when they are set.
            var parameters = new[]
            {
                "mid=" + listModuleId,
                "calmid=" + moduleId,
                "dt=" + day + "-" + month + "-" + year,
                autoAddChildCategories ? "chld=1" : (showAllCategories ? "" : "ctin=1"),
                displayAllAuthors ? "" : "usin=1",
                hideUnlocalizedItems ? "huli=1" : "",
                (itemTypeKey ?? "").Replace("&", ""),
                socialQuery
            }.Where(p => !string.IsNullOrEmpty(p)).ToArray();
            return TabUrl(portalId, tabId, useFriendlyUrls, parameters);
        }

        /// <summary>
        /// The page of a tab with the given query parameters: the tab's friendly address when
        /// friendly URLs are on, otherwise the plain one.
        /// </summary>
        internal static string TabUrl(int portalId, int tabId, bool useFriendlyUrls, string[] parameters)
        {
            if (useFriendlyUrls)
            {
                return FriendlyUrlProvider.Instance().FriendlyUrl(new TabController().GetTab(tabId, portalId, false), "~/Default.aspx?tabid=" + tabId + "&" + string.Join("&", parameters));
            }
            return Globals.NavigateURL(tabId, "", parameters);
        }

        public static string CreateCalendarMonthlyEventsiCalUrl(int portalId, int moduleId, int eventsModuleId, bool isSocial, int categoryId, int authorId)
        {
            return ICalUrl("monthly", portalId, moduleId, eventsModuleId, isSocial, categoryId, authorId);
        }

        public static string CreateCalendarUpcomingEventsiCalUrl(int portalId, int moduleId, int eventsModuleId, bool isSocial, int categoryId, int authorId)
        {
            return ICalUrl("upcoming", portalId, moduleId, eventsModuleId, isSocial, categoryId, authorId);
        }

        private static string ICalUrl(string type, int portalId, int moduleId, int eventsModuleId, bool isSocial, int categoryId, int authorId)
        {
            return "~/DesktopModules/LanraVexNews/Services/iCal.ashx?type=" + type + "&pid=" + portalId + "&mid=" + moduleId + "&emid=" + eventsModuleId
                + (isSocial ? "&catid=" + categoryId + "&authorid=" + authorId : "");
        }
    }

    /// <summary>
    /// The portal's home directory, where article images are kept.
    /// </summary>
    public class SharingInfo
    {
        public string HomeDirectory { get; }

        public SharingInfo(int portalId, string applicationPath)
        {
            HomeDirectory = applicationPath.TrimEnd('/') + "/Portals/" + portalId;
        }
    }
}

namespace EvriRen.Modules.LanraVexNews
{
    using EvriRen.Modules.LanraVexNews.Library.Core;

    /// <summary>
    /// Renders items with a tooltip template, replacing the item tokens.
    /// </summary>
    public class ArticleList
    {
        private readonly TokenAnalizerOptions options;
        private readonly string templateHtml;

        public ArticleList(HttpRequest request, PortalSettings portalSettings, UserInfo user, NewsPortalSettings newsPortalSettings, NewsModuleSettings newsModuleSettings,
            ArticlePermissions permissions, UrlMeta urlMeta, RequestControlMeta controlMeta, TokenAnalizerOptions options, string listName, string controlPath,
            int itemCount, string locale, string socialQuery, string tokenResx, string templateResx, string repeatResx, string repeatTokenResx, bool isPaged, string templateHtml)
        {
            this.options = options;
            this.templateHtml = templateHtml ?? string.Empty;
        }

        public string GetHTMLDisplayListBySettings(CalendarArticleMeta item, int index, UserInfo user, string pageTitle, PortalSettings portalSettings, bool isFirstPage)
        {
            // The summary is shown without the article's own tokens.
            var summary = StringHelpers.RemoveTokensFromArticle(HttpUtility.HtmlDecode(item.Summary ?? ""));
            // Title and summary are cut to the configured lengths when those are set.
            return templateHtml
                .Replace("[-article:title-]", HttpUtility.HtmlEncode(options.TitleLength > 0 ? StringHelpers.StringCut(item.Title, options.TitleLength) : item.Title))
                .Replace("[-article:summary-]", options.SummaryLength > 0 ? StringHelpers.StringCut(summary, options.SummaryLength) : summary)
                .Replace("[-article:date-]", item.PublishDate.ToShortDateString())
                .Replace("[-event:start-]", item.StartDate.ToString("g"))
                .Replace("[-event:end-]", item.EndDate.ToString("g"))
                .Replace("[-article:index-]", index.ToString(CultureInfo.InvariantCulture));
        }
    }
}

namespace EvriRen.Modules.LanraVexNews.Library.Core.Extensions
{
    /// <summary>
    /// Registers a view's theme, style, scripts and style sheets with the page.
    /// </summary>
    public class ThemeController
    {
        private const string ThemesPath = "~/DesktopModules/LanraVexNews/Themes/";
        private readonly Control view;
        private string styleName = "";

        public ThemeController(Control view)
        {
            this.view = view;
        }

        public string ThemeName { get; private set; } = "";

        public void SetTheme(string themeName)
        {
            ThemeName = themeName;
        }

        /// <summary>
        /// The style is the theme's style file name without its extension.
        /// </summary>
        public void SetStyleFromFilename(string fileName)
        {
            styleName = string.IsNullOrEmpty(fileName) ? "" : Path.GetFileNameWithoutExtension(fileName);
        }

        public void LoadThemeAndStyle()
        {
            RegisterStyleSheet(ThemesPath + ThemeName + "/" + ThemeName + ".css");
            if (styleName.Length > 0)
            {
                RegisterStyleSheet(ThemesPath + ThemeName + "/styles/" + styleName + ".css");
            }
        }

        /// <summary>
        /// The CSS class of the style, or empty without one.
        /// </summary>
        public string GenerateStyleClasses()
        {
            return styleName.Length > 0 ? "eds_style_" + styleName : "";
        }

        /// <summary>
        /// A path without "~/" or "/" is a file of the theme.
        /// </summary>
        public void RegisterStyleSheet(string path)
        {
            // A relative path is taken from the theme's folder.
            var url = view.ResolveUrl(path.StartsWith("~/") || path.StartsWith("/") ? path : ThemesPath + ThemeName + "/" + path);
            // Nothing is added without a page header, or when the style sheet is already linked.
            var header = view.Page.Header;
            if (header == null || header.Controls.OfType<HtmlLink>().Any(l => l.Href == url))
            {
                return;
            }
            // The style sheet is linked in the page header.
            var link = new HtmlLink { Href = url };
            link.Attributes["rel"] = "stylesheet";
            link.Attributes["type"] = "text/css";
            header.Controls.Add(link);
        }

        public void RegisterScript(string path)
        {
            view.Page.ClientScript.RegisterClientScriptInclude(typeof(ThemeController), path, view.ResolveUrl(path));
        }

        /// <summary>
        /// A jQuery plug-in, registered after the host's jQuery.
        /// </summary>
        public void RegisterJqueryScript(string library, string path)
        {
            view.Page.ClientScript.RegisterClientScriptInclude(typeof(ThemeController), library + ":" + path, view.ResolveUrl(path));
        }
    }
}
