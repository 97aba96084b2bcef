/*
 * Code-behind for a calendar view control of a DotNetNuke news module, deriving from NewsBase and
 * implementing IActionable. It declares the markup-bound controls, a large set of private state
 * fields reached only through private get/set pairs, and a constructor that seeds most of that
 * state with defaults. The state feeds two kinds of helper: a guest-visibility check that reads
 * the settings, readiness flag and selected category, and four cache-key builders that combine the
 * portal, the module, the edit-mode flag and the page locale. Calendar settings must be assigned
 * before the guest check runs, because nothing in the constructor sets them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using EvriRen.Modules.LanraVexNews.Categories;
using EvriRen.Modules.LanraVexNews.Common.View;
using DotNetNuke.Entities.Modules;
using System.Web.UI.HtmlControls;
using DotNetNuke.Common.Utilities;
using EvriRen.Modules.LanraVexNews.Library.Core;
using DotNetNuke.Entities.Portals;

namespace EvriRen.Modules.LanraVexNews.Calendar
{
    public partial class ViewLanraVexNewsCalendar : NewsBase, IActionable
    {
        /// <summary>
        /// ASP.NET assigns these protected fields when the .ascx markup declares controls with the
        /// same IDs; a field with no matching control stays null.
        /// </summary>
        protected Literal litSettingsInfo;
        protected PlaceHolder includeJavaScriptToolTip;
        protected PlaceHolder includeFullCalendar;
        protected PlaceHolder phAdvancedIcons;
        protected HtmlGenericControl divAdvancedIcons;
        protected Label lblContactFormSubject;
        protected DropDownList ddlCalendarMonthSelect;
        protected HtmlGenericControl divCalendarMonthSelect;
        /// <summary>
        /// The type is fully qualified because inside the EvriRen.Modules.LanraVexNews.Calendar
        /// namespace the bare name Calendar would resolve to that namespace rather than the web
        /// control.
        /// </summary>
        protected System.Web.UI.WebControls.Calendar calDate;
        protected Panel pnlCalendarArchive;
        protected UpdatePanel upCalendar;
        protected Literal htmlArchive;
        protected Panel pnlMonthlyArchive;
        protected PlaceHolder phUpcomingEventsIcons;
        protected HtmlGenericControl EventH1;
        protected PlaceHolder phupcomingEventsArchive;
        protected Panel pnlEventArchive;
        protected Label lblCalMessage;

        /// <summary>
        /// The constructor sets none of these integers, so they start at 0 until assigned.
        /// </summary>
        private int LanguageId;
        private int CategoryId;
        private int CalendarYear;
        private int CalendarMonth;
        private int displayedDayCount;
        private int dayOffset;
        private int UpcomingEventsYear;
        private int UpcomingEventsMonth;
        protected string ArchiveHeader;
        protected string EventHeader;
        protected string MainDivClass;
        protected string TemplateFolder = string.Empty;
        /// <summary>
        /// Each control instance creates its own CDefault object when the field is initialized.
        /// </summary>
        private DotNetNuke.Framework.CDefault defaultPage = new DotNetNuke.Framework.CDefault();
        /// <summary>
        /// Starts empty for every instance and is keyed by an int; nothing here fills it.
        /// </summary>
        private Dictionary<int, SharingInfo> sharingInfoByPortal = new Dictionary<int, SharingInfo>();
        private CategoryCssClass categoryCssClass;
        private ArticleCategoryCssClass articleCategoryCssClass;
        private List<CalendarDay> calendarDays;
        private Boolean isCalendarVisible;
        private DateTime selectedDate;
        private DateTime visibleMonth;
        /// <summary>
        /// A null value means no category is selected, and IsGuestUnfilteredView treats that as the
        /// unfiltered case.
        /// </summary>
        private Int32? selectedCategoryId;
        private String archiveMonthKey;
        private String eventDateKey;
        private String pageTitle;
        private Boolean isArchiveEnabled;
        private Boolean isEventsEnabled;
        private Boolean showUpcomingEvents;
        private Boolean isEditMode;
        /// <summary>
        /// Stays null until SetUrlParameters is called, because the constructor does not assign it.
        /// </summary>
        private Dictionary<string, string> urlParameters;
        private Boolean showArchive;
        private Boolean showEvents;
        /// <summary>
        /// Null until assigned; IsGuestUnfilteredView dereferences it without a check, so calling
        /// that method first throws a NullReferenceException.
        /// </summary>
        private CalendarSettings calendarSettings;
        private Library.Core.NewsDataController newsController;
        private List<NewsDataController.CalendarArticle> calendarArticles;
        private Boolean isLoadingArticles;
        private Boolean isCalendarInitialized;
        private String calendarTitle;
        private Boolean isMonthlyView;
        private Boolean showEventIcons;
        private Boolean isAdvancedIconsShown;
        private Boolean isPostbackPending;
        private String archiveUrl;
        private Boolean showSharingIcons;
        private Boolean showToolTip;
        private Boolean isFullCalendarIncluded;
        private ResourceManager resourceManager;
        private Boolean isCalendarReady;
        private Boolean isSelectionChanged;
        private int? startCategoryId;
        private int? endCategoryId;
        private String eventCssClass;
        /// <summary>
        /// Null until SetLastRefreshDate is called.
        /// </summary>
        private DateTime? lastRefreshDate;
        private ArticleList eventArticles;
        private ArticleList archivedArticles;

        /// <summary>
        /// The direct cast throws InvalidCastException if the request's profile is not a
        /// DefaultProfile.
        /// </summary>
        protected System.Web.Profile.DefaultProfile Profile
		{
			get
			{
				return (System.Web.Profile.DefaultProfile)this.Context.Profile;
			}
		}
		/// <summary>
		/// The cast throws InvalidCastException if the running application instance is not of the
		/// global_asax type.
		/// </summary>
		protected ASP.global_asax ApplicationInstance
		{
			get
			{
				return ((ASP.global_asax)(Context.ApplicationInstance));
			}
		}

        /// <summary>
        /// Seeds defaults so the accessors return empty collections and strings instead of null.
        /// The selected date and the visible month both start at the current UTC time, not local
        /// time. Flags not set here, such as edit mode and events enabled, keep their false
        /// default.
        /// </summary>
        public ViewLanraVexNewsCalendar()
        {
            SetCategoryCssClass(new CategoryCssClass());
            SetArticleCategoryCssClass(new ArticleCategoryCssClass());
            SetCalendarDays(new List<CalendarDay>());
            SetCalendarArticles(new List<NewsDataController.CalendarArticle>());
            SetPageTitle(string.Empty);
            SetSelectedDate(DateTime.UtcNow);
            SetVisibleMonth(DateTime.UtcNow);
            SetIsArchiveEnabled(true);
            SetIsCalendarInitialized(true);
            SetCalendarTitle(string.Empty);
            SetShowEventIcons(true);
            SetArchiveUrl(string.Empty);
            SetEventCssClass(string.Empty);
            SetIsCalendarReady(true);
        }

        /// <summary>
        /// Each Get/Set pair only reads or writes its backing field, with no validation, so null
        /// and any other value are stored as given.
        /// </summary>
        private CategoryCssClass GetCategoryCssClass2() { return categoryCssClass; }
        private void SetCategoryCssClass(CategoryCssClass value) { categoryCssClass = value; }

        private ArticleCategoryCssClass GetArticleCategoryCssClass2() { return articleCategoryCssClass; }
        private void SetArticleCategoryCssClass(ArticleCategoryCssClass value) { articleCategoryCssClass = value; }

        private List<CalendarDay> GetCalendarDays() { return calendarDays; }
        private void SetCalendarDays(List<CalendarDay> value) { calendarDays = value; }

        private Boolean GetIsCalendarVisible() { return isCalendarVisible; }
        private void SetIsCalendarVisible(Boolean value) { isCalendarVisible = value; }

        private DateTime GetSelectedDate() { return selectedDate; }
        private void SetSelectedDate(DateTime value) { selectedDate = value; }

        private DateTime GetVisibleMonth() { return visibleMonth; }
        private void SetVisibleMonth(DateTime value) { visibleMonth = value; }

        private Int32? GetSelectedCategoryId() { return selectedCategoryId; }
        private void SetSelectedCategoryId(Int32? value) { selectedCategoryId = value; }

        private String GetArchiveMonthKey() { return archiveMonthKey; }
        private void SetArchiveMonthKey(String value) { archiveMonthKey = value; }

        private String GetEventDateKey() { return eventDateKey; }
        private void SetEventDateKey(String value) { eventDateKey = value; }

        private String GetPageTitle() { return pageTitle; }
        private void SetPageTitle(String value) { pageTitle = value; }

        private Boolean GetIsArchiveEnabled() { return isArchiveEnabled; }
        private void SetIsArchiveEnabled(Boolean value) { isArchiveEnabled = value; }

        private Boolean GetIsEventsEnabled() { return isEventsEnabled; }
        private void SetIsEventsEnabled(Boolean value) { isEventsEnabled = value; }

        private Boolean GetShowUpcomingEvents() { return showUpcomingEvents; }
        private void SetShowUpcomingEvents(Boolean value) { showUpcomingEvents = value; }

        private Boolean GetIsEditMode() { return isEditMode; }
        private void SetIsEditMode(Boolean value) { isEditMode = value; }

        private Dictionary<string, string> GetUrlParameters() { return urlParameters; }
        private void SetUrlParameters(Dictionary<string, string> value) { urlParameters = value; }

        private Boolean GetShowArchive() { return showArchive; }
        private void SetShowArchive(Boolean value) { showArchive = value; }

        private Boolean GetShowEvents() { return showEvents; }
        private void SetShowEvents(Boolean value) { showEvents = value; }

        private CalendarSettings GetCalendarSettings() { return calendarSettings; }
        private void SetCalendarSettings(CalendarSettings value) { calendarSettings = value; }

        private Library.Core.NewsDataController GetNewsController() { return newsController; }
        private void SetNewsController(Library.Core.NewsDataController value) { newsController = value; }

        private List<NewsDataController.CalendarArticle> GetCalendarArticles() { return calendarArticles; }
        private void SetCalendarArticles(List<NewsDataController.CalendarArticle> value) { calendarArticles = value; }

        private Boolean GetIsLoadingArticles() { return isLoadingArticles; }
        private void SetIsLoadingArticles(Boolean value) { isLoadingArticles = value; }

        private Boolean GetIsCalendarInitialized() { return isCalendarInitialized; }
        private void SetIsCalendarInitialized(Boolean value) { isCalendarInitialized = value; }

        private String GetCalendarTitle() { return calendarTitle; }
        private void SetCalendarTitle(String value) { calendarTitle = value; }

        private Boolean GetIsMonthlyView() { return isMonthlyView; }
        private void SetIsMonthlyView(Boolean value) { isMonthlyView = value; }

        private Boolean GetShowEventIcons() { return showEventIcons; }
        private void SetShowEventIcons(Boolean value) { showEventIcons = value; }

        private Boolean GetIsAdvancedIconsShown() { return isAdvancedIconsShown; }
        private void SetIsAdvancedIconsShown(Boolean value) { isAdvancedIconsShown = value; }

        private Boolean GetIsPostbackPending() { return isPostbackPending; }
        private void SetIsPostbackPending(Boolean value) { isPostbackPending = value; }

        private String GetArchiveUrl() { return archiveUrl; }
        private void SetArchiveUrl(String value) { archiveUrl = value; }

        private Boolean GetShowSharingIcons() { return showSharingIcons; }
        private void SetShowSharingIcons(Boolean value) { showSharingIcons = value; }

        private Boolean GetShowToolTip() { return showToolTip; }
        private void SetShowToolTip(Boolean value) { showToolTip = value; }

        private Boolean GetIsFullCalendarIncluded() { return isFullCalendarIncluded; }
        private void SetIsFullCalendarIncluded(Boolean value) { isFullCalendarIncluded = value; }

        private ResourceManager GetResourceManager() { return resourceManager; }
        private void SetResourceManager(ResourceManager value) { resourceManager = value; }

        private Boolean GetIsCalendarReady() { return isCalendarReady; }
        private void SetIsCalendarReady(Boolean value) { isCalendarReady = value; }

        private Boolean GetIsSelectionChanged() { return isSelectionChanged; }
        private void SetIsSelectionChanged(Boolean value) { isSelectionChanged = value; }

        private int? GetStartCategoryId() { return startCategoryId; }
        private void SetStartCategoryId(int? value) { startCategoryId = value; }

        private int? GetEndCategoryId() { return endCategoryId; }
        private void SetEndCategoryId(int? value) { endCategoryId = value; }

        private String GetEventCssClass() { return eventCssClass; }
        private void SetEventCssClass(String value) { eventCssClass = value; }

        /// <summary>
        /// Returns true only when four conditions all hold: the settings are not a social instance,
        /// the calendar is ready, the user is anonymous (UserId of -1 in DotNetNuke), and no
        /// category is selected. For example, a guest on a non-social, ready calendar with no
        /// category gets true, while the same guest with category 5 selected gets false. A
        /// signed-in user with UserId 12 also gets false.
        /// </summary>
        private Boolean IsGuestUnfilteredView()
        {
            // If any of the first three conditions fails, the category check is skipped and the
            // method returns false.
            if (!GetCalendarSettings().IsSocialInstance && GetIsCalendarReady() && UserId == -1)
            {
                return !GetSelectedCategoryId().HasValue;
            }

            return false;
        }

        /// <summary>
        /// The key is joined from string-table entries, the portal id, the module id, the edit-mode
        /// flag and the page locale name. With PortalId 0, ModuleId 412, edit mode off and locale
        /// en-US, it contains 0, 412, false and en-US in that order, each separated by its table
        /// entry. Because the edit-mode flag is part of the key, editors and viewers get separate
        /// cache entries, and each locale gets its own entry as well.
        /// </summary>
        private String BuildCalendarCacheKey()
        {
            // ToLowerInvariant keeps the flag text as true or false regardless of the current
            // culture, so the same state always yields the same key.
            return String.Concat(new object[] { ResourceStrings.StringTable.RcnvSLdFvT(0), PortalId, ResourceStrings.StringTable.RcnvSLdFvT(20), ModuleId, ResourceStrings.StringTable.RcnvSLdFvT(68), GetIsEditMode().ToString().ToLowerInvariant(), ResourceStrings.StringTable.RcnvSLdFvT(84), DotNetNuke.Services.Localization.Localization.GetPageLocale(PortalSettings).Name });
        }
        /// <summary>
        /// Has the same shape as BuildCalendarCacheKey and differs only in which string-table entry
        /// follows the portal id.
        /// </summary>
        private String BuildArchiveCacheKey()
        {
            return String.Concat(new object[] { ResourceStrings.StringTable.RcnvSLdFvT(0), PortalId, ResourceStrings.StringTable.RcnvSLdFvT(90), ModuleId, ResourceStrings.StringTable.RcnvSLdFvT(68), GetIsEditMode().ToString().ToLowerInvariant(), ResourceStrings.StringTable.RcnvSLdFvT(84), DotNetNuke.Services.Localization.Localization.GetPageLocale(PortalSettings).Name });
        }
        /// <summary>
        /// Also matches the calendar key except for the table entry after the portal id, so events
        /// content is stored under its own key for the same module and locale.
        /// </summary>
        private String BuildEventsCacheKey()
        {
            return String.Concat(new object[] { ResourceStrings.StringTable.RcnvSLdFvT(0), PortalId, ResourceStrings.StringTable.RcnvSLdFvT(140), ModuleId, ResourceStrings.StringTable.RcnvSLdFvT(68), GetIsEditMode().ToString().ToLowerInvariant(), ResourceStrings.StringTable.RcnvSLdFvT(84), DotNetNuke.Services.Localization.Localization.GetPageLocale(PortalSettings).Name });
        }
        /// <summary>
        /// Unlike the other three builders, this key leaves out the edit-mode flag, so editors and
        /// viewers share one entry per portal, module and locale.
        /// </summary>
        private String BuildListCacheKey()
        {
            return String.Concat(new object[] { ResourceStrings.StringTable.RcnvSLdFvT(0), PortalId, ResourceStrings.StringTable.RcnvSLdFvT(190), ModuleId, ResourceStrings.StringTable.RcnvSLdFvT(84), DotNetNuke.Services.Localization.Localization.GetPageLocale(PortalSettings).Name });
        }

        /// <summary>
        /// Read and written only through this pair, like the other private state fields.
        /// </summary>
        private DateTime? GetLastRefreshDate() { return lastRefreshDate; }
        private void SetLastRefreshDate(DateTime? value) { lastRefreshDate = value; }
	}
}
