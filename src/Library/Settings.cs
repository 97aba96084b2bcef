using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using EvriRen.Modules.LanraVexNews.Controllers;
using EvriRen.Modules.LanraVexNews.Library.Core.BLL;
using EvriRen.Modules.LanraVexNews.Library.Core.Permissions;

namespace EvriRen.Modules.LanraVexNews.Library.Core
{
    public enum Visibility
    {
        No,
        UserOnly,
        NoUser
    }

    /// <summary>
    /// The templates of a calendar module, kept with its settings.
    /// </summary>
    public class CalendarTemplateInfo
    {
        public string CalendarTooltipDetailsHtml { get; set; } = "";
        public string CalendarTooltipListHeaderHtml { get; set; } = "";
        public string CalendarTooltipListRepeatHtml { get; set; } = "";
        public string CalendarTooltipListFooterHtml { get; set; } = "";
        public string UpcomingEventsTooltipDetailsHtml { get; set; } = "";
        public bool CalendarTooltipDetailsTemplateExists { get; set; }
        public bool CalendarTooltipListTemplateExists { get; set; }
        public bool UpcomingEventsTooltipTemplateExists { get; set; }
    }

    public class FullCalendarSettings
    {
        public string SelectedViews { get; set; } = "month";
        public string DefaultView { get; set; } = "month";
        /// <summary>
        /// "auto", "height" (HeightValue pixels) or a keyword passed on, such as "parent".
        /// </summary>
        public string HeightType { get; set; } = "auto";
        public int HeightValue { get; set; } = 600;
        public string AspectRatio { get; set; } = "1.35";
        public bool WeekNumbers { get; set; }
    }

    /// <summary>
    /// What the tooltip templates may show: how long titles and summaries get.
    /// </summary>
    public class TokenAnalizerOptions
    {
        public int TitleLength { get; set; }
        public int SummaryLength { get; set; }
    }

    /// <summary>
    /// One calendar module's settings; each attribute of its record sets the property of that name.
    /// </summary>
    public class CalendarSettings
    {
        public int CalendarType { get; set; } = 1;
        public bool ShowCalendarArchive { get; set; }
        public bool ShowEventArchive { get; set; }
        public bool MonthlyShowArchive { get; set; }
        public bool ShowEventsInCalendar { get; set; }
        public bool ShowArticlesInCalendar { get; set; }
        public bool ShowEventsBypublishDate { get; set; }
        public bool IsTooltipEnabled { get; set; }
        public bool UpcomingEventsToolTip { get; set; }
        public bool IsSocialInstance { get; set; }
        public bool Imported { get; set; }
        public Visibility Visibility { get; set; }
        public string DetailsModule { get; set; } = "";
        public string MonthlyArchiveModule { get; set; } = "";
        public string OpenEventDetails { get; set; } = "";
        public string FirstDayOfTheWeek { get; set; } = "Default";
        /// <summary>
        /// "All", "current" (events that ended are cut) or "days" (cut PastEventsLimitDays back).
        /// </summary>
        public string PastEventsLimit { get; set; } = "All";
        public int PastEventsLimitDays { get; set; }
        public int NumOfItemsInCell { get; set; }
        public int CellHeight { get; set; } = 80;
        public int TitleLenght { get; set; }
        public int CalendarTooltipSummaryLenght { get; set; }
        public int UpcomingEventsTTSummaryLenght { get; set; }
        public bool CalendarUserIDInLink { get; set; }
        public bool UpcomingEventsUserIDInLink { get; set; }
        public bool DisplayHeader { get; set; } = true;
        public bool DisplayHeaderEvents { get; set; } = true;
        public bool DisplayCalendarMonthSelect { get; set; }
        public bool ShowUpcomingEventsPortalTimeZone { get; set; }
        public bool ShowUpcomingEventsRSSIcon { get; set; }
        public bool ShowUpcomingEventsExportIcon { get; set; }
        public bool ShowListLink { get; set; }
        public bool CalendarEventsExportIcon { get; set; }
        public bool ShowNewsRSSLink { get; set; }
        public bool ShowEventRSSLink { get; set; }
        public bool ShowAllCategories { get; set; } = true;
        public bool AutoAddChildCategories { get; set; }
        public bool DisplayAllAuthors { get; set; } = true;
        public bool HideUnlocalizedItems { get; set; }
        public bool ArchiveOnlyArticles { get; set; }
        public bool ArchiveOnlyEvents { get; set; }
        public int ArchiveTypeOfView { get; set; }
        /// <summary>
        /// 0 collapsed, 1 all years open, 2 the first year open.
        /// </summary>
        public int ArchiveExpandMode { get; set; }
        public string ArchiveTemplate { get; set; } = "";
        public string ArchiveTemplateGroup { get; set; } = "";
        public string ModuleTheme { get; set; } = "Default";
        public string DisplayStyle { get; set; } = "";
        public FullCalendarSettings FullCalendarSettings { get; set; } = new FullCalendarSettings();
        public CalendarTemplateInfo TemplateInfo { get; set; }
        internal XElement Record { get; set; }

        /// <summary>
        /// Reads the templates of the record's child elements; a template exists when it is not empty.
        /// </summary>
        public void TemplateInfo_Init()
        {
            // A template is the text of the record's child element of that name, or empty
            Func<string, string> t = name =>
            {
                if (Record == null)
                {
                    return "";
                }
                return (string)Record.Element(name) ?? "";
            };

            // The templates themselves
            TemplateInfo = new CalendarTemplateInfo
            {
                CalendarTooltipDetailsHtml = t("CalendarTooltipDetails"),
                CalendarTooltipListHeaderHtml = t("CalendarTooltipListHeader"),
                CalendarTooltipListRepeatHtml = t("CalendarTooltipListRepeat"),
                CalendarTooltipListFooterHtml = t("CalendarTooltipListFooter"),
                UpcomingEventsTooltipDetailsHtml = t("UpcomingEventsTooltipDetails")
            };

            // Which of them exist
            TemplateInfo.CalendarTooltipDetailsTemplateExists = TemplateInfo.CalendarTooltipDetailsHtml.Length > 0;
            TemplateInfo.CalendarTooltipListTemplateExists = TemplateInfo.CalendarTooltipListRepeatHtml.Length > 0;
            TemplateInfo.UpcomingEventsTooltipTemplateExists = TemplateInfo.UpcomingEventsTooltipDetailsHtml.Length > 0;
        }

        public TokenAnalizerOptions CalendarTooltipTokenAnalizerOptions()
        {
            return new TokenAnalizerOptions { TitleLength = TitleLenght, SummaryLength = CalendarTooltipSummaryLenght };
        }

        public TokenAnalizerOptions UpcomingEventsTokenAnalizerOptions()
        {
            return new TokenAnalizerOptions { TitleLength = TitleLenght, SummaryLength = UpcomingEventsTTSummaryLenght };
        }
    }

    public class CalendarController
    {
        /// <summary>
        /// The settings of a calendar module, or null when it has none.
        /// </summary>
        public CalendarSettings GetSettings(int portalId, int moduleId)
        {
            // The module's record; a record without a portal belongs to any portal
            var record = NewsDataStore.Load().Elements("calendar").FirstOrDefault(c => (int)c.Attribute("module") == moduleId && ((int?)c.Attribute("portal") ?? portalId) == portalId);
            if (record == null)
            {
                return null;
            }
            var settings = new CalendarSettings { Record = record };

            // Each attribute of the record sets the setting of that name
            foreach (var a in record.Attributes())
            {
                Set(settings, a);
            }

            // The attributes of the FullCalendarSettings child set the full calendar's settings
            foreach (var a in record.Elements("FullCalendarSettings").Attributes())
            {
                Set(settings.FullCalendarSettings, a);
            }
            return settings;
        }

        private static void Set(object target, XAttribute a)
        {
            // An attribute without a writable property of its name is left out
            var p = target.GetType().GetProperty(a.Name.LocalName, BindingFlags.Public | BindingFlags.Instance);
            if (p == null || !p.CanWrite)
            {
                return;
            }
            // Enums are parsed by name, ignoring case; other values are converted invariantly
            p.SetValue(target, p.PropertyType.IsEnum ? Enum.Parse(p.PropertyType, a.Value, true) : Convert.ChangeType(a.Value, p.PropertyType, System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Reads the news portal and news module settings of the records.
    /// </summary>
    public class SettingsController
    {
        public NewsPortalSettings GetPortalSettings(int portalId)
        {
            var p = NewsDataStore.Load().Elements("portal").FirstOrDefault(x => (int)x.Attribute("id") == portalId);
            return p == null ? null : new NewsPortalSettings { PortalId = portalId, UseFriendlyUrls = (bool?)p.Attribute("friendlyUrls") ?? false };
        }

        /// <summary>
        /// The settings of a news module of that portal, or null.
        /// </summary>
        public NewsModuleSettings GetModuleSettings(NewsPortalSettings portalSettings, int moduleId)
        {
            var m = portalSettings == null ? null : NewsDataStore.Load().Elements("news").FirstOrDefault(x => (int)x.Attribute("module") == moduleId && (int)x.Attribute("portal") == portalSettings.PortalId);
            return m == null ? null : new NewsModuleSettings
            {
                EnableWebpImages = (bool?)m.Attribute("webp") ?? false,
                CategoryInArticleLink = (bool?)m.Attribute("categoryInLink") ?? false,
                CustomResxFolder = (string)m.Attribute("resxFolder") ?? ""
            };
        }
    }

    public class PermissionsController
    {
        /// <summary>
        /// Administrators and super users may edit the news module's articles.
        /// </summary>
        public ArticlePermissions GetPermissions(PortalSettings portalSettings, UserInfo user, NewsModuleSettings moduleSettings)
        {
            return new ArticlePermissions { CanEdit = user.IsSuperUser || user.IsInRole(portalSettings.AdministratorRoleName) };
        }
    }
}

namespace EvriRen.Modules.LanraVexNews.Library.Core.BLL
{
    public class NewsPortalSettings
    {
        public int PortalId { get; set; }
        public bool UseFriendlyUrls { get; set; }
    }

    public class NewsModuleSettings
    {
        public bool EnableWebpImages { get; set; }
        public bool CategoryInArticleLink { get; set; }
        public string CustomResxFolder { get; set; }
    }
}

namespace EvriRen.Modules.LanraVexNews.Library.Core.Permissions
{
    public class ArticlePermissions
    {
        public bool CanEdit { get; set; }
    }
}
