/*
 * Sets up a DNN calendar module on each page load. It loads the module's calendar settings and
 * hides the module for viewers the visibility rules exclude. It then checks three linked-module
 * settings written as two numbers joined by "--", warning administrators when one is unusable.
 * Next it fills a month dropdown up to the last upcoming event, renders the upcoming events list
 * as HTML, and renders the monthly archive by cutting a theme template into header, loop and
 * footer sections. When IsGuestUnfilteredView is true, the query result and the HTML are read from
 * and written to the DNN cache; other views are built fresh each time. All of it runs inside one
 * try whose failures go to DNN's module load exception handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Threading;
using System.Text.RegularExpressions;
using System.Web.UI.WebControls;
using System.Data;
using DotNetNuke;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Users;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Services.Exceptions;

using EvriRen.Modules.LanraVexNews.Library.Core;
using FrameworkHelpers = EvriRen.Modules.LanraVexNews.FrameworkHelpers;
using DNNCommon = DotNetNuke.Common;
using DNNModuleController = DotNetNuke.Entities.Modules.ModuleController;
using DNNModuleInfo = DotNetNuke.Entities.Modules.ModuleInfo;
using DNNTabController = DotNetNuke.Entities.Tabs.TabController;
using DNNTabInfo = DotNetNuke.Entities.Tabs.TabInfo;

namespace EvriRen.Modules.LanraVexNews.Calendar
{
    public partial class ViewLanraVexNewsCalendar : NewsBase, IActionable
    {

        #region Event Handlers

        /// <summary>
        /// Runs on every request, postbacks included, and does all setup in one pass. The order is:
        /// settings, the visibility gate, validation of the linked-module settings, the month
        /// select, the upcoming events list, the monthly archive, and finally calendar visibility
        /// and the selected date. Several early returns leave everything after them unrun. Any step
        /// added at the end will not run when the module is hidden, or when a social instance lacks
        /// its profile parameters.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // The single try covers the whole method. Any exception that escapes the inner catches
            // skips the rest of the setup and reaches the handler at the end. Examples are a
            // Substring with a negative length while cutting template sections, or Enum.Parse
            // given a day name that FirstDayOfWeek does not have.
            try
            {
                // Settings are loaded fresh for this portal and module on each request and stored
                // through SetCalendarSettings. Every later GetCalendarSettings call reads that
                // stored object. A null here sends control to the else branch near the end, which
                // shows a message to editors and hides the module from everyone else.
                SetCalendarSettings(new CalendarController().GetSettings(PortalId, ModuleId));
                if (GetCalendarSettings() != null)
                {

                    // TemplateInfo_Init has to run before any TemplateInfo member is read. The
                    // upcoming events block later reads
                    // TemplateInfo.UpcomingEventsTooltipTemplateExists and
                    // UpcomingEventsTooltipDetailsHtml.
                    GetCalendarSettings().TemplateInfo_Init();

                    SetResourceManager(new ResourceManager(Page));
                    SetIsEditMode(IsEditable);

                    // The data controller is built once here and fetched through GetNewsController
                    // for every query below: the last upcoming event, the upcoming events list and
                    // the monthly archive.
                    SetNewsController(new Library.Core.NewsDataController(PortalSettings, UserInfo, GetIsSelectionChanged()));

                    // The page title gets the culture name only when two things hold: the
                    // request's culture differs from the portal default, and the portal has more
                    // than one locale. With a single locale the title is left alone, even if the
                    // cultures differ.
                    if (PortalSettings.DefaultLanguage != Thread.CurrentThread.CurrentCulture.Name)
                    {
                        if (new DotNetNuke.Services.Localization.LocaleController().GetLocales(PortalId).Count > 1)
                        {
                            SetPageTitle(Thread.CurrentThread.CurrentCulture.Name);
                        }
                    }

                    //Return if not enough permissions to view calendar
                    if (!IsEditable && GetCalendarSettings().Visibility != Visibility.No)
                    {
                        int id;
                        // Editors never reach this check. For UserOnly, the archive flag is
                        // cleared when the "userid" value is absent or ConvertToIntSql rejects it.
                        // The converted value in id is not used past the test. The flag only takes
                        // effect at the GetIsArchiveEnabled test further down, which hides the
                        // module.
                        if (GetCalendarSettings().Visibility == Visibility.UserOnly)
                        {
                            if (Request.QueryString["userid"] == null || !StringHelpers.ConvertToIntSql(Request.QueryString["userid"], out id))
                            {
                                SetIsArchiveEnabled(false);
                            }
                        }
                        else if (GetCalendarSettings().Visibility == Visibility.NoUser && Request.QueryString["userid"] != null && StringHelpers.ConvertToIntSql(Request.QueryString["userid"], out id))
                        {
                            // NoUser is the reverse of UserOnly: the flag is cleared when a
                            // "userid" value is present and ConvertToIntSql accepts it. A request
                            // without userid keeps the module visible.
                            SetIsArchiveEnabled(false);
                        }
                    }

                    //Get the date from the querystring and set it if validation passes
                    if (Request.QueryString["Date"] != null && Request.QueryString["Modid"] != null && Request.QueryString["Modid"] == ModuleId.ToString())
                    {
                        int DateInt;
                        // The Date value is read only when Modid equals this module's id, so a
                        // link aimed at another module on the same page is ignored here. A value
                        // that ConvertToIntSql rejects leaves the stored value unchanged.
                        if (StringHelpers.ConvertToIntSql(Request.QueryString["Date"], out DateInt))
                        {
                            SetSelectedCategoryId(DateInt);

                        }
                    }

                    // Hiding both the module configuration and its container, then returning,
                    // skips all rendering below. This path is taken when the visibility check
                    // above cleared the flag.
                    if (!GetIsArchiveEnabled())
                    {
                        ModuleConfiguration.Visibility = VisibilityState.None;
                        ContainerControl.Visible = false;
                        return;
                    }

                    // The title is built from two table strings around ModuleId and passed through
                    // _. It is applied only when the result is non-empty, so an empty result keeps
                    // the title configured in DNN.
                    var moduleTitle = _(ResourceStrings.StringTable.GetString(878) + ModuleId + ResourceStrings.StringTable.GetString(906));
                    if (!string.IsNullOrEmpty(moduleTitle))
                    {
                        ModuleConfiguration.ModuleTitle = moduleTitle;
                    }
                    ArchiveHeader = _(ResourceStrings.StringTable.GetString(920));
                    EventHeader = _(ResourceStrings.StringTable.GetString(948));
                    // The visible month starts at the current moment converted from UTC to the
                    // portal's time zone, not the server's local zone.
                    SetVisibleMonth(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, PortalSettings.TimeZone));

                    #region Prepare Monthly Archive and Event Archive Modules

                    // On an imported instance, administrators and superusers see a warning, and
                    // isImportedWarningShown becomes true. That flag skips all three linked-module
                    // checks below for them. Other users of an imported instance go through those
                    // checks as usual.
                    var isImportedWarningShown = false;
                    if (GetCalendarSettings().Imported && (UserInfo.IsInRole(PortalSettings.AdministratorRoleName) || UserInfo.IsSuperUser))
                    {
                        SetShowEvents(true);
                        litSettingsInfo.Visible = true;
                        litSettingsInfo.Text = "[warning] " + _(ResourceStrings.StringTable.GetString(1022)) + " [/warning]<br />";
                        isImportedWarningShown = true;
                    }

                    if (!isImportedWarningShown && GetCalendarSettings().ShowCalendarArchive)
                    {
                        // CalendarYear and CalendarMonth start as TabId and ModuleId. They keep
                        // both values only when Substring throws before int.TryParse runs. If the
                        // first TryParse fails, it writes 0 to CalendarYear and the second is
                        // skipped by short-circuit, so CalendarMonth stays ModuleId. For
                        // "abc--412" that gives 0 and this module's ModuleId.
                        CalendarYear = TabId;
                        CalendarMonth = ModuleId;
                        try
                        {
                            // The setting is expected as "tab--module", for example "57--412". The
                            // second part starts after the "--", so for "57--412" it is 412. When
                            // "--" is missing, IndexOf returns -1 and Substring throws, which lands
                            // in the catch below.
                            if (int.TryParse(GetCalendarSettings().DetailsModule.Substring(0, GetCalendarSettings().DetailsModule.IndexOf("--")), out CalendarYear) && int.TryParse(GetCalendarSettings().DetailsModule.Substring(GetCalendarSettings().DetailsModule.IndexOf("--") + 2), out CalendarMonth))
                            {
                                // Only administrators and superusers get the warning.
                                // _IsModuleValid is called only for them, because the role test
                                // comes first. The second number of the setting is passed first
                                // and the first number second.
                                if ((UserInfo.IsInRole(PortalSettings.AdministratorRoleName) || UserInfo.IsSuperUser) && !_IsModuleValid(CalendarMonth, CalendarYear, "CalendarEventDetails"))
                                {
                                    SetShowEvents(true);
                                    litSettingsInfo.Visible = true;
                                    litSettingsInfo.Text = "[warning] " + _("CalendarEventDetailsModuleSettingsError") + " [/warning]<br />";
                                }
                            }
                            else
                            {
                                // This else handles a setting whose two parts are not both
                                // integers while "--" is present. No exception occurs then, so
                                // this branch, not the catch, shows the warning.
                                if (UserInfo.IsInRole(PortalSettings.AdministratorRoleName) || UserInfo.IsSuperUser)
                                {
                                    SetShowEvents(true);
                                    litSettingsInfo.Visible = true;
                                    litSettingsInfo.Text = "[warning] " + _("CalendarEventDetailsModuleSettingsError") + " [/warning]<br />";
                                }
                            }

                            // The portal and module settings are read for the id now in
                            // CalendarMonth. As traced above, that is the parsed second number, or
                            // ModuleId when parsing stopped early.
                            var sc = new SettingsController();
                            var ps = sc.GetPortalSettings(PortalId); var ms = sc.GetModuleSettings(ps, CalendarMonth);

                            // WebP images are flagged only when the linked module enables them and
                            // the request's Accept header lists "image/webp". AcceptTypes is
                            // tested for null first, because ASP.NET returns null when the request
                            // has no Accept header.
                            if (ms != null && Request.AcceptTypes != null && ms.EnableWebpImages && (Request.AcceptTypes.Contains("image/webp")))
                            {
                                BrowserSupportsWebp = true;
                            }

                            if (ps != null && ms != null)
                            {
                                // The advanced-icons flag copies the linked module's
                                // CategoryInArticleLink setting. It keeps its prior value when
                                // either settings object is null.
                                SetIsAdvancedIconsShown(ms.CategoryInArticleLink);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception in this block, whether from Substring or from the
                            // settings lookups, shows admins the same warning. It is always logged
                            // with a key naming this section, so one bad setting does not stop the
                            // rest of the page.
                            if (UserInfo.IsInRole(PortalSettings.AdministratorRoleName) || UserInfo.IsSuperUser)
                            {
                                SetShowEvents(true);
                                litSettingsInfo.Visible = true;
                                litSettingsInfo.Text = "[warning] " + _("CalendarEventDetailsModuleSettingsError") + " [/warning]<br />";
                            }
                            DataAccess.LogException(ex, "CalendarEventDetailsModuleSettingsException", UserId, PortalSettings);
                        }
                    }

                    if (!isImportedWarningShown && GetCalendarSettings().MonthlyShowArchive)
                    {
                        // displayedDayCount and dayOffset follow the same default-then-parse
                        // pattern as above, read from MonthlyArchiveModule. They are later passed
                        // to BuildCalendarItemUrl for every month link in the monthly archive.
                        displayedDayCount = TabId;
                        dayOffset = ModuleId;
                        try
                        {
                            if (int.TryParse(GetCalendarSettings().MonthlyArchiveModule.Substring(0, GetCalendarSettings().MonthlyArchiveModule.IndexOf("--")), out displayedDayCount) && int.TryParse(GetCalendarSettings().MonthlyArchiveModule.Substring(GetCalendarSettings().MonthlyArchiveModule.IndexOf("--") + 2), out dayOffset))
                            {
                                if ((UserInfo.IsInRole(PortalSettings.AdministratorRoleName) || UserInfo.IsSuperUser) && !_IsModuleValid(dayOffset, displayedDayCount, "CalendarEventDetails"))
                                {
                                    SetShowEvents(true);
                                    litSettingsInfo.Visible = true;
                                    // This section adds to litSettingsInfo.Text with +=, so a
                                    // warning already written by the calendar section above stays
                                    // visible next to this one.
                                    litSettingsInfo.Text += "[warning] " + _("CalendarEventDetailsModuleSettingsError") + " [/warning]<br />";
                                }
                            }
                            else
                            {
                                if (UserInfo.IsInRole(PortalSettings.AdministratorRoleName) || UserInfo.IsSuperUser)
                                {
                                    SetShowEvents(true);
                                    litSettingsInfo.Visible = true;
                                    litSettingsInfo.Text += "[warning] " + _("CalendarEventDetailsModuleSettingsError") + " [/warning]<br />";
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            if (UserInfo.IsInRole(PortalSettings.AdministratorRoleName) || UserInfo.IsSuperUser)
                            {
                                SetShowEvents(true);
                                litSettingsInfo.Visible = true;
                                litSettingsInfo.Text += "[warning] " + _("CalendarEventDetailsModuleSettingsError") + " [/warning]<br />";
                            }
                            DataAccess.LogException(ex, "MonthlyArchiveDetailsModuleSettingsException", UserId, PortalSettings);
                        }
                    }

                    if (!isImportedWarningShown && GetCalendarSettings().ShowEventArchive)
                    {
                        // UpcomingEventsYear and UpcomingEventsMonth are read from
                        // OpenEventDetails in the same way. UpcomingEventsMonth is used later to
                        // look up module settings for the events list. Together with
                        // UpcomingEventsYear it builds the UrlMeta for the tooltip template path.
                        UpcomingEventsYear = TabId;
                        UpcomingEventsMonth = ModuleId;
                        try
                        {
                            if (int.TryParse(GetCalendarSettings().OpenEventDetails.Substring(0, GetCalendarSettings().OpenEventDetails.IndexOf("--")), out UpcomingEventsYear) && int.TryParse(GetCalendarSettings().OpenEventDetails.Substring(GetCalendarSettings().OpenEventDetails.IndexOf("--") + 2), out UpcomingEventsMonth))
                            {
                                if ((UserInfo.IsInRole(PortalSettings.AdministratorRoleName) || UserInfo.IsSuperUser) && !_IsModuleValid(UpcomingEventsMonth, UpcomingEventsYear, "CalendarEventDetails"))
                                {
                                    SetShowEvents(true);
                                    litSettingsInfo.Visible = true;
                                    // This section assigns litSettingsInfo.Text with =, so its
                                    // warning replaces any text the two sections above wrote.
                                    litSettingsInfo.Text = "[warning] " + _("CalendarEventDetailsModuleSettingsError") + " [/warning]<br />";
                                }
                            }
                            else
                            {
                                if (UserInfo.IsInRole(PortalSettings.AdministratorRoleName) || UserInfo.IsSuperUser)
                                {
                                    SetShowEvents(true);
                                    litSettingsInfo.Visible = true;
                                    litSettingsInfo.Text = "[warning] " + _("CalendarEventDetailsModuleSettingsError") + " [/warning]<br />";
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            if (UserInfo.IsInRole(PortalSettings.AdministratorRoleName) || UserInfo.IsSuperUser)
                            {
                                SetShowEvents(true);
                                litSettingsInfo.Visible = true;
                                litSettingsInfo.Text = "[warning] " + _("CalendarEventDetailsModuleSettingsError") + " [/warning]<br />";
                            }
                            DataAccess.LogException(ex, "EventArchiveDetailsModuleSettingsException", UserId, PortalSettings);
                        }
                    }

                    #endregion


                    // When ShowUpcomingEventsPortalTimeZone is on, the stored value is a table
                    // string followed by the portal time zone's display name; otherwise it is
                    // empty. GetEventCssClass returns it inside each event's title attribute when
                    // the list is built below.
                    SetEventCssClass(GetCalendarSettings().ShowUpcomingEventsPortalTimeZone ? ResourceStrings.StringTable.GetString(816) + PortalSettings.TimeZone.DisplayName : string.Empty);

                    //Set calendar attributes
                    calDate.FirstDayOfWeek = (FirstDayOfWeek)Enum.Parse(typeof(FirstDayOfWeek), GetCalendarSettings().FirstDayOfTheWeek, true);
                    // Each of these three flags is true for any non-zero length setting, so a
                    // length of 0 turns that feature off.
                    SetShowSharingIcons(GetCalendarSettings().TitleLenght == 0 ? false : true);
                    SetShowToolTip(GetCalendarSettings().CalendarTooltipSummaryLenght == 0 ? false : true);
                    SetIsFullCalendarIncluded(GetCalendarSettings().UpcomingEventsTTSummaryLenght == 0 ? false : true);
                    SetIsLoadingArticles(_UseFriendlyUrls);
                    //If we want to show calendar header, else we remove calendar header
                    EventH1.Visible = GetCalendarSettings().DisplayHeaderEvents;

                    //Set SEO modification
                    SetUrlParameters(edsCacheManager.GetSEOReplaceCharacters(PortalId));

                    #region Social/Single Setup

                    if (GetCalendarSettings().IsSocialInstance)
                    {
                        // GetSocialQueryString returns the title and fills CategoryId and
                        // LanguageId from the request. An empty title hides the update panel,
                        // shows the no-profile message and returns before any calendar data is
                        // queried.
                        SetCalendarTitle(Common.View.CommonView.GetSocialQueryString(Request, out CategoryId, out LanguageId));
                        if (string.IsNullOrEmpty(GetCalendarTitle()))
                        {
                            SetIsCalendarInitialized(false);
                            lblCalMessage.Text = _("CalendarNoProfileParameters");
                            lblCalMessage.Visible = true;
                            upCalendar.Visible = false;
                            return;
                        }
                    }

                    #endregion

                    // A date key is set only when exactly one content type is shown: articles only
                    // picks one table entry, events only the other. With both shown the outer test
                    // fails. With neither shown no inner branch matches. In both cases the key
                    // keeps its prior value.
                    if (!GetCalendarSettings().ShowEventsInCalendar || !GetCalendarSettings().ShowArticlesInCalendar)
                    {
                        if (GetCalendarSettings().ShowArticlesInCalendar)
                        {
                            SetEventDateKey(ResourceStrings.StringTable.GetString(1860));
                        }
                        else if (GetCalendarSettings().ShowEventsInCalendar)
                        {
                            SetEventDateKey(ResourceStrings.StringTable.GetString(1874));
                        }
                    }

                    #region Calendar Month Select
                    //Determine calendar month selection start and end dates
                    //Only populated once on page_load
                    //Monthly Calendar and events only
                    if (GetCalendarSettings().CalendarType != 3 && !IsPostBack && GetCalendarSettings().ShowCalendarArchive && GetCalendarSettings().ShowEventsInCalendar && GetCalendarSettings().DisplayCalendarMonthSelect)
                    {
                        // This block runs only on a first request, not a postback, and only when
                        // all of these hold: the calendar type is not 3, and the calendar archive,
                        // calendar events and the month select are all enabled. On postbacks the
                        // list is not rebuilt here.
                        DateTime? earliestEvent = null;
                        // Social instances query by LanguageId when it is set, otherwise by
                        // CategoryId. When both are 0 no query runs and earliestEvent stays null,
                        // so no month list is built.
                        if (GetCalendarSettings().IsSocialInstance)
                        {
                            //Find the last/furthest upcoming event for this particular instance
                            if (LanguageId != 0)
                            {
                                earliestEvent = GetNewsController().CalendarGetLastUpcomingEvent(PortalId, ModuleId, GetCalendarSettings(), 0, LanguageId, GetSelectedCategoryId());
                            }
                            else if (CategoryId != 0)
                            {
                                earliestEvent = GetNewsController().CalendarGetLastUpcomingEvent(PortalId, ModuleId, GetCalendarSettings(), CategoryId, 0, GetSelectedCategoryId());
                            }
                        }
                        else if (IsGuestUnfilteredView())
                        {
                            // When IsGuestUnfilteredView is true, one result per
                            // BuildCalendarCacheKey key is shared through the DNN cache. Every
                            // other view queries the controller each time.
                            var cached = DNNCommon.Utilities.DataCache.GetCache(BuildCalendarCacheKey()) as CalendarLastUpcomingEventCache;
                            if (cached != null)
                            {
                                earliestEvent = cached.LastUpcomingEvent;
                            }
                            else
                            {
                                earliestEvent = GetNewsController().CalendarGetLastUpcomingEvent(PortalId, ModuleId, GetCalendarSettings(), 0, 0, GetSelectedCategoryId());
                                // A null result is also cached, wrapped so that it reads back.
                                edsCacheManager.SetCache(BuildCalendarCacheKey(), new CalendarLastUpcomingEventCache { LastUpcomingEvent = earliestEvent });
                            }
                        }
                        else
                        {
                            earliestEvent = GetNewsController().CalendarGetLastUpcomingEvent(PortalId, ModuleId, GetCalendarSettings(), 0, 0, GetSelectedCategoryId());
                        }

                        if (earliestEvent.HasValue)
                        {
                            // The list is built only when that event falls outside the current UTC
                            // year and month. Example: for an event on the tenth day three months
                            // ahead, the loop adds the current month and the next three, four
                            // entries after the leading item. For an event in a past month the
                            // loop adds nothing, leaving only the leading item.
                            if (earliestEvent.Value.Year != DateTime.UtcNow.Year || earliestEvent.Value.Month != DateTime.UtcNow.Month)
                            {
                                divCalendarMonthSelect.Visible = true;
                                ddlCalendarMonthSelect.Items.Clear();
                                var currentMonthStart = DateTime.UtcNow;
                                // Setting the time to midnight on the first of the month makes
                                // every AddMonths step land on a first. The loop test then
                                // includes the event's own month whenever the event is later than
                                // that month's first midnight.
                                currentMonthStart = new DateTime(currentMonthStart.Year, currentMonthStart.Month, 1, 0, 0, 0);
                                ddlCalendarMonthSelect.Items.Add(new ListItem(_("LatestCalendarEvents"), string.Empty));
                                var gIndex = 0;
                                while (currentMonthStart < earliestEvent.Value)
                                {
                                    // Each entry shows the month name and year in the current
                                    // culture. Its value is the DateTime's default string, also in
                                    // the current culture's format. The leading item has an empty
                                    // value.
                                    ddlCalendarMonthSelect.Items.Add(new ListItem(currentMonthStart.ToString("MMMM yyyy"), currentMonthStart.ToString()));
                                    currentMonthStart = currentMonthStart.AddMonths(1);
                                    gIndex++;
                                    // The counter breaks out after 1001 month entries have been
                                    // added, which bounds the list when the returned date is very
                                    // far ahead.
                                    if (gIndex > 1000)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    #endregion

                    #region Event Archive

                    if (GetCalendarSettings().ShowEventArchive)
                    {
                        var hasValSet = false;
                        // When IsGuestUnfilteredView is true, the cached HTML is tried first. A
                        // cached empty string is a stored empty result and hides the panel. A null
                        // from the cache is a miss and falls through to the query below.
                        if (IsGuestUnfilteredView())
                        {
                            var val = DNNCommon.Utilities.DataCache.GetCache(BuildEventsCacheKey());
                            if (val != null)
                            {
                                hasValSet = true;
                                if (string.IsNullOrEmpty(val.ToString()))
                                {
                                    pnlEventArchive.Visible = false;
                                }
                                else
                                {
                                    pnlEventArchive.Visible = true;
                                    phupcomingEventsArchive.Controls.Add(new LiteralControl(val.ToString()));
                                }
                            }
                        }

                        if (!hasValSet)
                        {
                            // Social instances again use LanguageId before CategoryId. When both
                            // are 0 the empty list created here is kept.
                            List<NewsDataController.UpcomingEvent> upcomingEvents_ = new List<NewsDataController.UpcomingEvent>();

                            if (GetCalendarSettings().IsSocialInstance)
                            {
                                if (LanguageId != 0)
                                {
                                    upcomingEvents_ = GetNewsController().CalendarGetUpcomingEvents(PortalId, ModuleId, GetCalendarSettings(), 0, LanguageId, GetSelectedCategoryId(), false);
                                }
                                else if (CategoryId != 0)
                                {
                                    upcomingEvents_ = GetNewsController().CalendarGetUpcomingEvents(PortalId, ModuleId, GetCalendarSettings(), CategoryId, 0, GetSelectedCategoryId(), false);
                                }
                            }
                            else
                            {
                                upcomingEvents_ = GetNewsController().CalendarGetUpcomingEvents(PortalId, ModuleId, GetCalendarSettings(), 0, 0, GetSelectedCategoryId(), false);
                            }

                            var sb = new StringBuilder();

                            // With no events, the panel visibility is not changed here and sb
                            // stays empty. For cacheable views that empty string is then cached,
                            // so the next such request hides the panel from the cache branch
                            // above.
                            if (upcomingEvents_.Count > 0)
                            {
                                pnlEventArchive.Visible = true;
                                var sc = new SettingsController();
                                // ms is looked up for UpcomingEventsMonth, the id parsed from
                                // OpenEventDetails earlier. Its CategoryInArticleLink setting,
                                // read back through GetIsPostbackPending, decides whether each
                                // event's categories are passed to GetArticleUrl.
                                var ps = sc.GetPortalSettings(PortalId); var ms = sc.GetModuleSettings(ps, UpcomingEventsMonth);

                                if (ps != null && ms != null)
                                {
                                    SetIsPostbackPending(ms.CategoryInArticleLink);
                                }

                                // The template tooltip path needs both the tooltip template and
                                // the UpcomingEventsToolTip setting. It also needs ps and ms. If
                                // either is null nothing is appended, so an empty literal is added
                                // and, for cacheable views, an empty string is cached.
                                if (GetCalendarSettings().TemplateInfo.UpcomingEventsTooltipTemplateExists && GetCalendarSettings().UpcomingEventsToolTip)
                                {
                                    //Prepare setup for sub template module
                                    if (ps != null && ms != null)
                                    {
                                        var _PermControl = new PermissionsController();
                                        var permissions = _PermControl.GetPermissions(PortalSettings, UserInfo, ms);

                                        string fileName = "settings.ascx";

                                        // One ArticleList is built for the whole loop and rendered
                                        // once per event. In the control path, the table-string
                                        // pattern is replaced by "CalendarEventDetails". The four
                                        // resource files are resolved against the module's custom
                                        // resx folder.
                                        var cH = new ArticleList(Request, PortalSettings, UserInfo, ps, ms, permissions, new UrlMeta(UpcomingEventsYear, UpcomingEventsMonth),
                                            new RequestControlMeta(NewsControlType.CalendarList, TabId, ModuleId, GetCalendarSettings().ShowAllCategories),
                                            GetCalendarSettings().UpcomingEventsTokenAnalizerOptions(), string.Empty, Regex.Replace(this.ControlPath, ResourceStrings.StringTable.GetString(2046), "CalendarEventDetails"),
                                            upcomingEvents_.Count,
                                            GetPageTitle(), GetCalendarTitle(), FrameworkHelpers.LocalizationHelper.GetResxFile(fileName + ResourceStrings.StringTable.GetString(2088), ms.CustomResxFolder), FrameworkHelpers.LocalizationHelper.GetResxFile(fileName + ResourceStrings.StringTable.GetString(2142), ms.CustomResxFolder), FrameworkHelpers.LocalizationHelper.GetResxFile(fileName + ResourceStrings.StringTable.GetString(2190), ms.CustomResxFolder), FrameworkHelpers.LocalizationHelper.GetResxFile(fileName + ResourceStrings.StringTable.GetString(2252), ms.CustomResxFolder), false, GetCalendarSettings().TemplateInfo.UpcomingEventsTooltipDetailsHtml);

                                        sb.Append(ResourceStrings.StringTable.GetString(2282));
                                        var gIndex = 0;
                                        foreach (var _curArticle in upcomingEvents_)
                                        {
                                            var articleLink = GetArticleUrl(_curArticle.UserID.ToString(), GetCalendarSettings().UpcomingEventsUserIDInLink, _curArticle.ArticleID.ToString(), _curArticle.RecurringID.ToString(), _curArticle.TitleLink, _curArticle.LinkTabId, _curArticle.LinkModuleId, _curArticle.DetailType, _curArticle.DetailTypeData, GetIsPostbackPending() ? _curArticle.Categories : null);

                                            // An empty link or "#" renders the event title without
                                            // an anchor and without category CSS classes. Any
                                            // other link wraps the title in an anchor, and its li
                                            // gets the classes from GetCategoryCssClass.
                                            if (string.IsNullOrEmpty(articleLink) || articleLink == "#")
                                            {
                                                sb.Append("<li class=\"upcomingEventsArchive\"><span class=\"upcomingEventsArchiveWhen\">" + _curArticle.Title + "</span> <span title='" + FormatDateRange(_curArticle.StartDate, _curArticle.EndDate, _curArticle.WholeDay, _curArticle.ShowEndDate) + GetEventCssClass() + ResourceStrings.StringTable.GetString(2332));
                                            }
                                            else
                                            {
                                                sb.Append("<li class=\"upcomingEventsArchive " + GetCategoryCssClass2().GetCategoryCssClass(_curArticle.CssCategoryClasses) + "\"><a href=\"" + articleLink + ResourceStrings.StringTable.GetString(2404) + _curArticle.Title + "</span> <span title='" + FormatDateRange(_curArticle.StartDate, _curArticle.EndDate, _curArticle.WholeDay, _curArticle.ShowEndDate) + GetEventCssClass() + ResourceStrings.StringTable.GetString(2412));
                                            }

                                            // Each event is followed by a separate li holding its
                                            // tooltip. The tooltip HTML is rendered by ArticleList
                                            // with the running index and then passed through
                                            // ReplaceTokens for that event.
                                            sb.Append("<li class=\"upcomingEventsTooltipContainer\">");
                                            string _tooltip = cH.GetHTMLDisplayListBySettings(_curArticle, gIndex, UserInfo, defaultPage.Title, PortalSettings, false);

                                            ReplaceTokens(ref _tooltip, _curArticle);

                                            // gIndex starts at 0 and rises by one per event, so
                                            // the first event is rendered with index 0.
                                            gIndex++;
                                            sb.Append(_tooltip);
                                            sb.Append("</li>");
                                        }
                                        sb.Append("</ul>");
                                    }
                                }
                                else
                                {
                                    // Without the template path, a tooltip is added only when
                                    // UpcomingEventsToolTip is on. It goes inside the event's own
                                    // li and is built by BuildUpcomingEventHtml using the summary
                                    // length setting.
                                    sb.Append(ResourceStrings.StringTable.GetString(2282));
                                    foreach (var _curArticle in upcomingEvents_)
                                    {
                                        string articleLink_ = GetArticleUrl(_curArticle.UserID.ToString(), GetCalendarSettings().UpcomingEventsUserIDInLink, _curArticle.ArticleID.ToString(), _curArticle.RecurringID.ToString(), _curArticle.TitleLink, _curArticle.LinkTabId, _curArticle.LinkModuleId, _curArticle.DetailType, _curArticle.DetailTypeData, GetIsPostbackPending() ? _curArticle.Categories : null);

                                        if (string.IsNullOrEmpty(articleLink_) || articleLink_ == "#")
                                        {
                                            sb.Append("<li class=\"upcomingEventsArchive\"><span class=\"upcomingEventsArchiveWhen\">" + _curArticle.Title + "</span> <span title='" + FormatDateRange(_curArticle.StartDate, _curArticle.EndDate, _curArticle.WholeDay, _curArticle.ShowEndDate) + GetEventCssClass() + ResourceStrings.StringTable.GetString(2332));
                                        }
                                        else
                                        {
                                            sb.Append("<li class=\"upcomingEventsArchive " + GetCategoryCssClass2().GetCategoryCssClass(_curArticle.CssCategoryClasses) + "\"><a href=\"" + articleLink_ + ResourceStrings.StringTable.GetString(2404) + _curArticle.Title + "</span> <span title='" + FormatDateRange(_curArticle.StartDate, _curArticle.EndDate, _curArticle.WholeDay, _curArticle.ShowEndDate) + GetEventCssClass() + ResourceStrings.StringTable.GetString(2412));
                                        }
                                        if (GetCalendarSettings().UpcomingEventsToolTip)
                                        {
                                            sb.Append(BuildUpcomingEventHtml(_curArticle, GetCalendarSettings().UpcomingEventsUserIDInLink, GetCalendarSettings().UpcomingEventsTTSummaryLenght));
                                        }
                                        sb.Append("</li>");
                                    }
                                    sb.Append("</ul>");
                                }

                                phupcomingEventsArchive.Controls.Add(new LiteralControl(sb.ToString()));
                            }

                            if (IsGuestUnfilteredView())
                            {
                                // The built HTML is cached even when it is empty. Later cacheable
                                // requests read the same result for as long as the entry stays in
                                // the cache.
                                edsCacheManager.SetCache(BuildEventsCacheKey(), sb.ToString());
                            }
                        }

                        // Icons are rendered after both the cached path and the freshly built
                        // path.
                        RenderUpcomingEventsIcons();
                    }

                    #endregion

                    #region Monthly Archive
                    //Grab monthly archives
                    if (GetCalendarSettings().MonthlyShowArchive)
                    {
                        var hasValSet = false;
                        // month and year start at 0 and stay 0 unless parsed. The year-level
                        // selected class below tests month == 0. That holds only for a valid
                        // "years" filter, because a valid "archive" filter needs a month of at
                        // least 1.
                        int year = 0, month = 0;
                        var isValidQuerystring = false;
                        var isValidQuerystringYear = false;

                        //Limit to archive display to the query month or year WHEN NEEDED
                        if (Request.QueryString["archive"] != null)
                        {
                            // The "archive" value is split on '-' with the month first and the
                            // year second; parts after the second are ignored. The range test uses
                            // DateTime.MinValue and MaxValue, so months 1 to 12 and years 1 to
                            // 9999 pass and a month of 13 fails. The "years" value is read only
                            // when "archive" is absent.
                            var d = Request.QueryString["archive"].Split('-');
                            if (d.Length >= 2 && int.TryParse(d[0], out month) && int.TryParse(d[1], out year))
                            {
                                if (!(month < DateTime.MinValue.Month | month > DateTime.MaxValue.Month | year < DateTime.MinValue.Year | year > DateTime.MaxValue.Year))
                                {
                                    isValidQuerystring = true;
                                }
                            }
                        }
                        else if (Request.QueryString["years"] != null)
                        {
                            if (int.TryParse(Request.QueryString["years"], out year))
                            {
                                if (!(year < DateTime.MinValue.Year | year > DateTime.MaxValue.Year))
                                {
                                    isValidQuerystringYear = true;
                                }
                            }
                        }

                        // Any valid "archive" or "years" filter skips both this cache read and the
                        // cache write at the end. Filtered pages are therefore built fresh every
                        // time and never stored.
                        if (IsGuestUnfilteredView() && !isValidQuerystring && !isValidQuerystringYear)
                        {
                            var val = DNNCommon.Utilities.DataCache.GetCache(BuildListCacheKey());
                            if (val != null)
                            {
                                hasValSet = true;
                                if (string.IsNullOrEmpty(val.ToString()))
                                {
                                    pnlMonthlyArchive.Visible = false;
                                }
                                else
                                {
                                    pnlMonthlyArchive.Visible = true;
                                    htmlArchive.Text = val.ToString();
                                }
                            }
                        }
                        if (!hasValSet)
                        {
                            //Allow for Article Only or Events Only Archives
                            if (!GetCalendarSettings().ArchiveOnlyArticles || !GetCalendarSettings().ArchiveOnlyEvents)
                            {
                                // The same exactly-one rule as the calendar date key applies: a
                                // key is set only when exactly one of the two archive-only
                                // settings is on.
                                if (GetCalendarSettings().ArchiveOnlyArticles)
                                {
                                    SetArchiveMonthKey(ResourceStrings.StringTable.GetString(1860));
                                }
                                else if (GetCalendarSettings().ArchiveOnlyEvents)
                                {
                                    SetArchiveMonthKey(ResourceStrings.StringTable.GetString(1874));
                                }
                            }

                            var allMonths = new List<NewsDataController.ArticlesArchiveMonth>();

                            // Social instances query by LanguageId, then CategoryId. When both are
                            // 0, allMonths stays empty and nothing is rendered.
                            if (GetCalendarSettings().IsSocialInstance)
                            {
                                if (LanguageId != 0)
                                {
                                    allMonths = GetNewsController().CalendarGetArchive(GetCalendarSettings(), 0, LanguageId, GetSelectedCategoryId());
                                }
                                else if (CategoryId != 0)
                                {
                                    allMonths = GetNewsController().CalendarGetArchive(GetCalendarSettings(), CategoryId, 0, GetSelectedCategoryId());
                                }
                            }
                            else
                            {
                                allMonths = GetNewsController().CalendarGetArchive(GetCalendarSettings(), 0, 0, GetSelectedCategoryId());
                            }

                            var strArchive = new StringBuilder();

                            if (allMonths.Count > 0)
                            {
                                pnlMonthlyArchive.Visible = true;
                                //Set the month display values and links
                                for (var i = 0; i <= allMonths.Count - 1; i++)
                                {
                                    // The month name comes from a fixed base date moved forward by
                                    // Month - 1 months and formatted as "MMMM" in the current
                                    // culture, so Month 3 gives the third month's name. Each link
                                    // uses displayedDayCount and dayOffset parsed from
                                    // MonthlyArchiveModule.
                                    allMonths[i].MonthText = new DateTime(2000, 1, 1).AddMonths(allMonths[i].Month - 1).ToString("MMMM");
                                    allMonths[i].MonthLink = BuildCalendarItemUrl(allMonths[i].Month, allMonths[i].Year, displayedDayCount, dayOffset);
                                }

                                // When the theme template file is missing or empty, a built-in
                                // default is used: year rows in ARCHIVELOOP, month rows in
                                // ARCHIVELOOPB, their token markers hidden in HTML comments.
                                var template = FileHelper.ReadFile(Server.MapPath(ResourceStrings.StringTable.GetString(2620) + GetCalendarSettings().ModuleTheme + ResourceStrings.StringTable.GetString(2702) + GetCalendarSettings().ArchiveTemplate));
                                // The template path joins table strings with the module theme and
                                // the ArchiveTemplate setting, mapped to a server path.
                                if (string.IsNullOrEmpty(template))
                                {
                                    template = "[ARCHIVEHEADER]<div class=\"div-article-archive-overview\"><div class=\"div-article-archive\"><ul class=\"ul-article-archive\">[/ARCHIVEHEADER]"
                                        + "[ARCHIVELOOP]<!--[ARCHIVECOLLAPSEDHEADER]" + ResourceStrings.StringTable.GetString(244) + "[/ARCHIVECOLLAPSEDHEADER][ARCHIVECOLLAPSEDHEADER]" + ResourceStrings.StringTable.GetString(264) + "[/ARCHIVECOLLAPSEDHEADER][ARCHIVECOLLAPSEDHEADER]" + ResourceStrings.StringTable.GetString(276) + "[/ARCHIVECOLLAPSEDHEADER]--><a href=\"" + ResourceStrings.StringTable.GetString(394) + "\">" + ResourceStrings.StringTable.GetString(456) + "</a> <span class=\"archiveCount\">(" + ResourceStrings.StringTable.GetString(502) + ")</span>[/ARCHIVELOOP]"
                                        + "[ARCHIVELOOPB]<!--[ARCHIVECOLLAPSEDHEADER]" + ResourceStrings.StringTable.GetString(312) + "[/ARCHIVECOLLAPSEDHEADER][ARCHIVECOLLAPSEDHEADER]" + ResourceStrings.StringTable.GetString(334) + "[/ARCHIVECOLLAPSEDHEADER][ARCHIVECOLLAPSEDHEADER]" + ResourceStrings.StringTable.GetString(356) + "[/ARCHIVECOLLAPSEDHEADER]--><a href=\"" + ResourceStrings.StringTable.GetString(572) + "\">" + ResourceStrings.StringTable.GetString(628) + "</a> <span class=\"archiveCount\">(" + ResourceStrings.StringTable.GetString(684) + ")</span>[/ARCHIVELOOPB]"
                                        + "[ARCHIVEFOOTER]</ul></div></div>[/ARCHIVEFOOTER]";
                                }

                                var tempArchiveHeader = string.Empty;
                                var tempArchiveLoop = string.Empty;
                                var tempArchiveLoop2 = string.Empty;
                                var tempArchiveFooter = string.Empty;

                                // Static localization tokens are replaced across the whole
                                // template before any section is cut, so they work in every
                                // section.
                                StringHelpers.TemplateReplaceStaticLocalizations(ref template, LocalResourceFile);

                                var tempPos = 0;
                                if (template.Contains("[ARCHIVEHEADER]") && template.Contains("[/ARCHIVEHEADER]"))
                                {
                                    // Each section starts right after its opening tag.
                                    tempPos = template.IndexOf("[ARCHIVEHEADER]") + "[ARCHIVEHEADER]".Length;
                                    // Example: for "[ARCHIVEHEADER]abc[/ARCHIVEHEADER]", the
                                    // opening tag is at 0 and tempPos becomes 15. The closing tag
                                    // is at 18, giving a length of 3 and the text "abc". A closing
                                    // tag placed before its opening tag gives a negative length,
                                    // and Substring throws into the outer catch. A missing tag
                                    // pair leaves the section empty. Only the first occurrence of
                                    // each tag is used.
                                    tempArchiveHeader = template.Substring(tempPos, template.IndexOf("[/ARCHIVEHEADER]") - tempPos);
                                }
                                if (template.Contains("[ARCHIVELOOP]") && template.Contains("[/ARCHIVELOOP]"))
                                {
                                    // "[ARCHIVELOOP]" is not found inside "[ARCHIVELOOPB]",
                                    // because the character after LOOP differs. The two loop
                                    // sections are therefore located independently.
                                    tempPos = template.IndexOf("[ARCHIVELOOP]") + "[ARCHIVELOOP]".Length;
                                    tempArchiveLoop = template.Substring(tempPos, template.IndexOf("[/ARCHIVELOOP]") - tempPos);
                                }
                                if (template.Contains("[ARCHIVELOOPB]") && template.Contains("[/ARCHIVELOOPB]"))
                                {
                                    tempPos = template.IndexOf("[ARCHIVELOOPB]") + "[ARCHIVELOOPB]".Length;
                                    tempArchiveLoop2 = template.Substring(tempPos, template.IndexOf("[/ARCHIVELOOPB]") - tempPos);
                                }
                                if (template.Contains("[ARCHIVEFOOTER]") && template.Contains("[/ARCHIVEFOOTER]"))
                                {
                                    tempPos = template.IndexOf("[ARCHIVEFOOTER]") + "[ARCHIVEFOOTER]".Length;
                                    tempArchiveFooter = template.Substring(tempPos, template.IndexOf("[/ARCHIVEFOOTER]") - tempPos);
                                }

                                if (!GetCalendarSettings().DisplayHeader)
                                {
                                    // With DisplayHeader off, ARCHIVEDETAILSHIDDEN in the header
                                    // becomes an inline display:none style. With it on, the token
                                    // is left in the header text here.
                                    tempArchiveHeader = tempArchiveHeader.Replace("[ARCHIVEDETAILSHIDDEN]", "style=\"display:none\"");
                                }
                                if (GetCalendarSettings().ArchiveExpandMode == 1)
                                {
                                    // Expand mode 1 switches the header's selected-month token to
                                    // the always-open form. This matches the year rows, which use
                                    // SELECTEDMONTHALWAYSOPEN in that mode.
                                    tempArchiveHeader = tempArchiveHeader.Replace("[SELECTEDMONTH]", "[SELECTEDMONTHALWAYSOPEN]");
                                }

                                // collapsedHeaders come from the ARCHIVELOOP section and fill the
                                // year rows of the grouped view. expandedHeaders, below, come from
                                // ARCHIVELOOPB and fill the month rows in both views.
                                var collapsedHeaders = new List<TemplateToken>();
                                var df = string.Empty;
                                var scanHeader = tempArchiveLoop;

                                // Each pass cuts the string after the next header tag and keeps
                                // the text up to the closing tag as the label. Labels that contain
                                // "--" are skipped. If a closing tag is missing, IndexOf returns -1
                                // and Substring throws.
                                while (scanHeader.Contains("[ARCHIVECOLLAPSEDHEADER]"))
                                {
                                    var d = new TemplateToken();

                                    df = scanHeader.Substring(scanHeader.IndexOf("[ARCHIVECOLLAPSEDHEADER]") + "[ARCHIVECOLLAPSEDHEADER]".Length);
                                    scanHeader = df;
                                    df = df.Substring(0, df.IndexOf("[/ARCHIVECOLLAPSEDHEADER]"));

                                    if (!df.Contains("--"))
                                    {
                                        d.SetLabel(df);
                                        collapsedHeaders.Add(d);
                                    }
                                }

                                var expandedHeaders = new List<TemplateToken>();
                                df = string.Empty;
                                // The same label scan runs over ARCHIVELOOPB, with the same "--"
                                // filter and the same throw when a closing tag is missing.
                                scanHeader = tempArchiveLoop2;

                                while (scanHeader.Contains("[ARCHIVECOLLAPSEDHEADER]"))
                                {
                                    var d = new TemplateToken();

                                    df = scanHeader.Substring(scanHeader.IndexOf("[ARCHIVECOLLAPSEDHEADER]") + "[ARCHIVECOLLAPSEDHEADER]".Length);
                                    scanHeader = df;
                                    df = df.Substring(0, df.IndexOf("[/ARCHIVECOLLAPSEDHEADER]"));

                                    if (!df.Contains("--"))
                                    {
                                        d.SetLabel(df);
                                        expandedHeaders.Add(d);
                                    }
                                }


                                if (!string.IsNullOrEmpty(tempArchiveHeader) && !string.IsNullOrEmpty(tempArchiveFooter))
                                {

                                    // Output is written only when the header and footer are both
                                    // non-empty and at least one label was found. Otherwise
                                    // htmlArchive keeps its existing text, even though the panel
                                    // was already made visible above. The empty strArchive is then
                                    // what gets cached.
                                    if (collapsedHeaders.Count > 0 || expandedHeaders.Count > 0)
                                    {
                                        strArchive.Append(tempArchiveHeader);

                                        // View type 0 lists every month flat, each in its own li.
                                        // The month matching a valid "archive" filter gets
                                        // selectedArchiveMonth.
                                        if (GetCalendarSettings().ArchiveTypeOfView == 0)
                                        {
                                            foreach (var dfData in allMonths)
                                            {
                                                strArchive.Append("<li " + ((isValidQuerystring && dfData.Month == month && dfData.Year == year) ? "class=\"selectedArchiveMonth\"" : "") + ">");
                                                strArchive.Append(ApplyMonthTokens(expandedHeaders, tempArchiveLoop2, dfData, null));
                                                strArchive.Append("</li>");
                                            }
                                        }
                                        else
                                        {
                                            //Grouped (by year) archive year and months with a list
                                            var sb = new StringBuilder();

                                            // The grouped view walks allMonths once and closes a
                                            // year group whenever the year differs from the
                                            // previous entry, so only adjacent entries of the same
                                            // year are grouped. totalMonthArticleCount sums
                                            // ArticlesCount over the open group and goes into its
                                            // year row. Month rows are collected in sb and written
                                            // after that row.
                                            var TotalArticles = allMonths.Count;
                                            var tempYear = allMonths[0].Year;
                                            var totalMonthArticleCount = 0;

                                            // firstLoop marks that the next same-year entry must
                                            // open a year li. broken marks an iteration in which
                                            // the break branch already wrote a one-entry year in
                                            // full, so the row and end-of-loop steps below skip
                                            // it.
                                            var firstLoop = true;
                                            var broken = false;
                                            var expandAll = GetCalendarSettings().ArchiveExpandMode == 1;
                                            // With expand mode 2 and no valid filter, only the
                                            // first year row written is opened, because every year
                                            // row resets expandSelectedYear to false.
                                            var expandSelectedYear = GetCalendarSettings().ArchiveExpandMode == 2 ? !isValidQuerystringYear && !isValidQuerystring : false;

                                            // Example with years A, A, B. Entries 0 and 1 open one
                                            // li, add their counts and queue two month rows. At
                                            // entry 2 the year differs, so the A row is written
                                            // with the summed count, the two queued rows are
                                            // written and the li is closed. Entry 2 then queues
                                            // its own row and, being last, opens a new li, writes
                                            // the B row with its own count and closes it.
                                            for (var i = 0; i <= TotalArticles - 1; i++)
                                            {
                                                if (allMonths[i].Year == tempYear)
                                                {
                                                    //Build header for first time YEAR
                                                    if (firstLoop)
                                                    {
                                                        // The year li gets selectedArchiveYear only for a
                                                        // valid "years" filter naming this year, since month
                                                        // is 0 only in that case.
                                                        if ((isValidQuerystringYear || isValidQuerystring) && month == 0 && year == tempYear)
                                                        {
                                                            strArchive.Append("<li class=\"selectedArchiveYear\">");
                                                        }
                                                        else
                                                        {
                                                            strArchive.Append("<li>");
                                                        }
                                                        firstLoop = false;
                                                    }

                                                    totalMonthArticleCount += allMonths[i].ArticlesCount;
                                                }
                                                else
                                                {
                                                    //Only display expanded view one at a time IF the query string is set
                                                    //or always expand each element if expand all mode is true
                                                    if (expandAll || ((isValidQuerystringYear || isValidQuerystring) && year == allMonths[i - 1].Year))
                                                    {
                                                        // The finished group's year row is built from the
                                                        // previous entry, allMonths[i - 1], with the group
                                                        // total. Opened rows use SELECTEDMONTHALWAYSOPEN and
                                                        // are followed by a table string. Collapsed rows are
                                                        // followed by "</li>".
                                                        strArchive.Append(ApplyMonthTokens(
                                                            collapsedHeaders,
                                                            tempArchiveLoop.Replace("[SELECTEDMONTH]", "[SELECTEDMONTHALWAYSOPEN]"), allMonths[i - 1], totalMonthArticleCount));
                                                        strArchive.Append(ResourceStrings.StringTable.GetString(2282));
                                                    }
                                                    else if (expandSelectedYear)
                                                    {
                                                        strArchive.Append(ApplyMonthTokens(
                                                            collapsedHeaders,
                                                            tempArchiveLoop.Replace("[SELECTEDMONTH]", "[SELECTEDMONTHALWAYSOPEN]"), allMonths[i - 1], totalMonthArticleCount));
                                                        strArchive.Append(ResourceStrings.StringTable.GetString(2282));
                                                    }
                                                    else
                                                    {
                                                        strArchive.Append(ApplyMonthTokens(
                                                            collapsedHeaders,
                                                            tempArchiveLoop, allMonths[i - 1], totalMonthArticleCount));
                                                        strArchive.Append("</li>");
                                                    }
                                                    expandSelectedYear = false;

                                                    strArchive.Append(sb.ToString());
                                                    sb.Length = 0;
                                                    firstLoop = true;
                                                    strArchive.Append("</ul>");
                                                    strArchive.Append("</li>");
                                                    tempYear = allMonths[i].Year;
                                                    totalMonthArticleCount = 0;
                                                    totalMonthArticleCount += allMonths[i].ArticlesCount;
                                                    //Build header for YEAR after a break was hit
                                                    if (i + 1 <= TotalArticles - 1)
                                                    {
                                                        if (firstLoop)
                                                        {
                                                            // When the new entry is not the last and its year
                                                            // differs from the next entry's year, it is a
                                                            // one-entry year. Its li, year row and month row are
                                                            // written and closed here, and broken is set.
                                                            // Example with years A, B, C: at entry 1 group A is
                                                            // closed and B is written in full here. Entry 2 then
                                                            // opens C as a new group, and the end-of-loop step
                                                            // closes it.
                                                            if (allMonths.Count > 1 && allMonths[i].Year != allMonths[i + 1].Year)
                                                            {
                                                                if ((isValidQuerystringYear || isValidQuerystring) && month == 0 && year == tempYear)
                                                                {
                                                                    strArchive.Append("<li class=\"selectedArchiveYear\">");
                                                                }
                                                                else
                                                                {
                                                                    strArchive.Append("<li>");
                                                                }

                                                                broken = true;

                                                                if (expandAll || ((isValidQuerystringYear || isValidQuerystring) && year == allMonths[i].Year))
                                                                {
                                                                    strArchive.Append(ApplyMonthTokens(collapsedHeaders, tempArchiveLoop.Replace("[SELECTEDMONTH]", "[SELECTEDMONTHALWAYSOPEN]"), allMonths[i],
                                                                        totalMonthArticleCount));
                                                                    strArchive.Append(ResourceStrings.StringTable.GetString(2282));
                                                                }
                                                                else if (expandSelectedYear)
                                                                {
                                                                    strArchive.Append(ApplyMonthTokens(collapsedHeaders, tempArchiveLoop.Replace("[SELECTEDMONTH]", "[SELECTEDMONTHALWAYSOPEN]"), allMonths[i],
                                                                        totalMonthArticleCount));
                                                                    strArchive.Append(ResourceStrings.StringTable.GetString(2282));
                                                                }
                                                                else
                                                                {
                                                                    strArchive.Append(ApplyMonthTokens(collapsedHeaders, tempArchiveLoop, allMonths[i],
                                                                        totalMonthArticleCount));
                                                                    strArchive.Append("</li>");
                                                                }
                                                                expandSelectedYear = false;

                                                                if (isValidQuerystring && allMonths[i].Month == month && allMonths[i].Year == year)
                                                                {
                                                                    sb.Append("<ul class=\"ul-article-archive\"><li class=\"selectedArchiveMonth\">" + ApplyMonthTokens(expandedHeaders, tempArchiveLoop2, allMonths[i], null) + "</li>");
                                                                }
                                                                else
                                                                {
                                                                    sb.Append("<ul class=\"ul-article-archive\"><li>" + ApplyMonthTokens(expandedHeaders, tempArchiveLoop2, allMonths[i], null) + "</li>");
                                                                }

                                                                strArchive.Append(sb.ToString());
                                                                sb.Length = 0;
                                                                firstLoop = true;
                                                                strArchive.Append("</ul>");
                                                                strArchive.Append("</li>");
                                                                // tempYear moves to the next entry's year and the
                                                                // count restarts at 0, so the next iteration joins
                                                                // that year's group and adds its own count.
                                                                tempYear = allMonths[i + 1].Year;
                                                                totalMonthArticleCount = 0;
                                                            }
                                                        }
                                                    }
                                                }
                                                //Build rows
                                                if (!broken)
                                                {
                                                    // Month rows are queued in sb, each wrapped in its
                                                    // own ul. A row matching a valid "archive" filter
                                                    // gets selectedArchiveMonth.
                                                    if (isValidQuerystring && month == allMonths[i].Month && year == allMonths[i].Year)
                                                    {
                                                        sb.Append("<ul class=\"ul-article-archive\"><li class=\"selectedArchiveMonth\">" + ApplyMonthTokens(expandedHeaders, tempArchiveLoop2, allMonths[i], null) + "</li>");
                                                    }
                                                    else
                                                    {
                                                        sb.Append("<ul class=\"ul-article-archive\"><li>" + ApplyMonthTokens(expandedHeaders, tempArchiveLoop2, allMonths[i], null) + "</li>");
                                                    }
                                                }
                                                //Special logic for when the loop ends
                                                if (!broken && i == TotalArticles - 1)
                                                {
                                                    // On the last entry the open group is written. A new
                                                    // li is opened only when the last entry starts its
                                                    // own year after a break, because otherwise the
                                                    // group's first entry already opened it. With a
                                                    // single entry, the li from the first step is open,
                                                    // so this only writes the row and closes it.
                                                    if (firstLoop && allMonths.Count > 1 && allMonths[i].Year != allMonths[i - 1].Year)
                                                    {
                                                        if ((isValidQuerystringYear || isValidQuerystring) && month == 0 && year == tempYear)
                                                        {
                                                            strArchive.Append("<li class=\"selectedArchiveYear\">");
                                                        }
                                                        else
                                                        {
                                                            strArchive.Append("<li>");
                                                        }
                                                    }

                                                    if (expandAll || ((isValidQuerystringYear || isValidQuerystring) && year == allMonths[i].Year))
                                                    {
                                                        strArchive.Append(ApplyMonthTokens(collapsedHeaders, tempArchiveLoop.Replace("[SELECTEDMONTH]", "[SELECTEDMONTHALWAYSOPEN]"), allMonths[i],
                                                            totalMonthArticleCount));
                                                        strArchive.Append(ResourceStrings.StringTable.GetString(2282));
                                                    }
                                                    else if (expandSelectedYear)
                                                    {
                                                        strArchive.Append(ApplyMonthTokens(collapsedHeaders, tempArchiveLoop.Replace("[SELECTEDMONTH]", "[SELECTEDMONTHALWAYSOPEN]"), allMonths[i],
                                                            totalMonthArticleCount));
                                                        strArchive.Append(ResourceStrings.StringTable.GetString(2282));
                                                    }
                                                    else
                                                    {
                                                        strArchive.Append(ApplyMonthTokens(collapsedHeaders, tempArchiveLoop, allMonths[i],
                                                            totalMonthArticleCount));
                                                        strArchive.Append("</li>");
                                                    }
                                                    expandSelectedYear = false;
                                                    strArchive.Append(sb.ToString());
                                                    sb.Length = 0;
                                                    firstLoop = true;
                                                    strArchive.Append("</ul>");
                                                    strArchive.Append("</li>");
                                                    tempYear = allMonths[i].Year;
                                                    totalMonthArticleCount = 0;
                                                    totalMonthArticleCount += allMonths[i].ArticlesCount;
                                                }

                                                // broken is reset on every iteration, so it only
                                                // ever affects the iteration that set it.
                                                broken = false;
                                            }
                                        }

                                        strArchive.Append(tempArchiveFooter);
                                        // The footer closes the markup, and the whole string
                                        // replaces the archive literal's text.
                                        htmlArchive.Text = strArchive.ToString();
                                    }
                                }
                            }

                            if (IsGuestUnfilteredView() && !isValidQuerystring && !isValidQuerystringYear)
                            {
                                // This write stores the result even when strArchive is empty, for
                                // example when no labels were found. Later cacheable requests then
                                // hide the panel from the cache branch.
                                edsCacheManager.SetCache(BuildListCacheKey(), strArchive.ToString());
                            }
                        }
                    }
                    else
                    {
                        // With the monthly archive off, its panel is hidden and no archive query
                        // runs.
                        pnlMonthlyArchive.Visible = false;
                    }
                    #endregion

                    //finalize visibility of module elements
                    if (!GetCalendarSettings().ShowCalendarArchive || GetCalendarSettings().CalendarType == 3)
                    {
                        // The calendar and the month select are hidden when the calendar archive
                        // is off or the calendar type is 3, after everything above has been set
                        // up.
                        calDate.Visible = false;
                        divCalendarMonthSelect.Visible = false;
                    }
                    if (!GetCalendarSettings().MonthlyShowArchive && !GetCalendarSettings().ShowCalendarArchive && !GetCalendarSettings().ShowEventArchive)
                    {
                        // The message label is shown when none of the three parts is enabled; its
                        // text is not set here.
                        lblCalMessage.Visible = true;
                    }
                    if (GetCalendarSettings().ShowEventsInCalendar && GetCalendarSettings().PastEventsLimit != "All")
                    {
                        // When calendar events are shown and the past-events limit is not "All",
                        // the calendar is made visible. The selected date becomes the current
                        // moment minus PastEventsLimitDays, converted to portal time; a limit of
                        // 30 days selects 30 days before now.
                        SetIsCalendarVisible(true);

                        SetSelectedDate(CommonHelper.DateTimeHelper.ConvertDateTimeFromUTC(DateTime.UtcNow.AddDays(-GetCalendarSettings().PastEventsLimitDays), PortalSettings, null));
                    }
                }
                else
                {
                    // With no settings, event icons are turned off. Editors see the no-settings
                    // message; everyone else gets the module and its container hidden.
                    SetShowEventIcons(false);

                    if (IsEditable)
                    {
                        lblCalMessage.Text = _("CalendarNoSettings");
                        lblCalMessage.Visible = true;
                    }
                    else
                    {
                        ModuleConfiguration.Visibility = VisibilityState.None;
                        ContainerControl.Visible = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the steps above goes to DNN's module load exception handling,
                // which ends this load.
                Exceptions.ProcessModuleLoadException(this, ex);
            }
        }

        #endregion

    }
}
