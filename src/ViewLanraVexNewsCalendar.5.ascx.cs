/*
 * Builds the calendar part of a news module page just before rendering, but only when event icons,
 * calendar initialisation and the archive are all enabled. It first works out the theme CSS
 * classes for the wrapper and registers the scripts and styles the chosen tooltip and view options
 * need. When the archive is shown, calendar type 3 gets a client-side FullCalendar widget fed by a
 * service URL. Other types use the server-side calDate control. For those, a date range comes from
 * the last refresh date, the "d" (month-year) or "dt" (day-month-year) query value, or
 * BindCalendarEvents as the fallback, and is trimmed by the PastEventsLimit mode before
 * LoadCalendarData runs. The method then may build the tooltip article lists and attaches a
 * DayRender handler. MainDivClass, BrowserSupportsWebp, EventArticles and CalendarArticles are set
 * here for use in later rendering.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using EvriRen.Modules.LanraVexNews;
using EvriRen.Modules.LanraVexNews.Library.Core;
using DotNetNuke.Common;
using DotNetNuke.Entities.Modules.Actions;
using DotNetNuke.Entities.Modules;


namespace EvriRen.Modules.LanraVexNews.Calendar
{
    public partial class ViewLanraVexNewsCalendar : NewsBase, IActionable
    {
        #region "Event Handlers"

        /// <summary>
        /// Runs after control events and before rendering, so anything set or attached here affects
        /// this request's output. The outer try logs any exception the inner handlers do not catch.
        /// Work done before that exception stays in place, and whatever comes after it in the
        /// method is skipped.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            try
            {
                // All three checks must pass. If any one fails, the only effect is hiding the
                // archive panel in the final else: no theme classes, scripts or data loading.
                if (GetShowEventIcons() && GetIsCalendarInitialized() && GetIsArchiveEnabled())
                {
                    // This inner try isolates the theme and class setup. If it fails, the error is
                    // logged, MainDivClass keeps its earlier value, and script registration and
                    // data loading below still run.
                    try
                    {
                        // The table variant of the module theme is chosen by appending "_table",
                        // so a ModuleTheme of "blue" becomes "blue_table".
                        GetThemeController().SetTheme(GetCalendarSettings().ModuleTheme + "_table");
                        // Stays empty unless the archive template name contains "_tmplt". In that
                        // case it adds a template suffix to the modID value below.
                        string srchTemplate = "";
                        if (!String.IsNullOrEmpty(GetCalendarSettings().ArchiveTemplate) && GetCalendarSettings().ArchiveTemplate.Contains("_tmplt"))
                        {
                            // Keeps everything before the first '.' and prefixes an underscore, so
                            // "list_tmplt.html" gives "_list_tmplt". A name with "_tmplt" but no
                            // '.' makes IndexOf return -1; Remove then throws, and the inner catch
                            // logs it.
                            srchTemplate = "_" + GetCalendarSettings().ArchiveTemplate.Remove(GetCalendarSettings().ArchiveTemplate.IndexOf('.'));
                        }
                        // Theme and style are both set before LoadThemeAndStyle, and
                        // GenerateStyleClasses is read only after loading. This order keeps the
                        // generated classes matched to the pair chosen here.
                        GetThemeController().SetStyleFromFilename(GetCalendarSettings().DisplayStyle);

                        GetThemeController().LoadThemeAndStyle();
                        string generatedCSS = GetThemeController().GenerateStyleClasses();

                        // Trace with ThemeName "blue_table", ModuleId 42, srchTemplate
                        // "_list_tmplt", generated CSS "x" and group "g". The result is
                        // class="eds_blue_table" modID="LanraVexNewsMaster_42_list_tmplt x"
                        // temp="g". The generated CSS lands inside the modID quotes, and the temp
                        // attribute is added only when ArchiveTemplateGroup is not empty.
                        MainDivClass = "class=\"eds_" + GetThemeController().ThemeName + "\" " +
                            "modID=\"LanraVexNewsMaster_" + ModuleId +
                            srchTemplate + (String.IsNullOrEmpty(generatedCSS) ? "" : " " + generatedCSS) + "\"" + (String.IsNullOrEmpty(GetCalendarSettings().ArchiveTemplateGroup) ? "" : " temp=\"" + GetCalendarSettings().ArchiveTemplateGroup + "\"");
                    }
                    catch (Exception ex)
                    {
                        // Logged with the current user and portal; execution continues with the
                        // script registration below.
                        DataAccess.LogException(ex, "Problems with TableCustomizationSettings...", UserId, PortalSettings);
                    }

                    // The base stylesheet is registered only when events are shown, independent of
                    // the calendar type chosen later.
                    if (GetShowEvents())
                    {
                        GetThemeController().RegisterStyleSheet("base.css");
                    }

                    // Because && binds tighter than ||, the cluetip script is registered when the
                    // archive is visible with tooltips on, when upcoming-event tooltips are on, or
                    // when ArchiveTypeOfView is 1.
                    if (IsArchiveVisible() && GetCalendarSettings().IsTooltipEnabled || (GetCalendarSettings().UpcomingEventsToolTip || GetCalendarSettings().ArchiveTypeOfView == 1))
                        GetThemeController().RegisterJqueryScript("jquery", "~/DesktopModules/LanraVexNews/Calendar/jquery.cluetip.js");

                    // Same grouping as above without the view-type case. It adds quicktips.js and
                    // an inline start-up call for the archive panel.
                    if (IsArchiveVisible() && GetCalendarSettings().IsTooltipEnabled || GetCalendarSettings().UpcomingEventsToolTip)
                    {
                        GetThemeController().RegisterScript("~/DesktopModules/LanraVexNews/Calendar/quicktips.js");

                        // The inline script calls a function whose name is "newscalendarmodule"
                        // followed by the update panel's ClientID. It is placed in
                        // includeJavaScriptToolTip rather than registered through the theme
                        // controller.
                        StringBuilder sJs = new StringBuilder();
                        HtmlGenericControl javascript = new HtmlGenericControl("script");
                        javascript.Attributes.Add("type", "text/javascript");
                        // For CalendarType 1, theme "blue_table" and DisplayStyle "mystyle.css",
                        // the second argument is 'newsandevents'+ ',newscalendarmodule blue_table
                        // mystyle'. In the browser that joins into one string. The style name is
                        // cut at its last '.', so a DisplayStyle without a '.' makes Substring
                        // throw, which the outer catch logs.
                        sJs.Append("jQuery(document).ready(function() {newscalendarmodule"
                           + upCalendar.ClientID + "(jQuery('#"
                           + pnlEventArchive.ClientID + "')," + (GetCalendarSettings().CalendarType == 1 ? "'newsandevents'" : "'calendardisplay'")
                           + "+ '," + "newscalendarmodule" + " "
                           + GetThemeController().ThemeName + (String.IsNullOrEmpty(GetCalendarSettings().DisplayStyle) ? "" : " " + GetCalendarSettings().DisplayStyle.Substring(0, GetCalendarSettings().DisplayStyle.LastIndexOf('.')))
                           + "');});");
                        javascript.InnerHtml = sJs.ToString();
                        // The script element becomes a child of the includeJavaScriptToolTip
                        // control and renders in its place in the page.
                        includeJavaScriptToolTip.Controls.Add(javascript);
                    }

                    // View type 1 also needs the blockUI script, the same view type that forced
                    // cluetip registration above.
                    if (GetCalendarSettings().ArchiveTypeOfView == 1)
                    {
                        GetThemeController().RegisterScript("~/DesktopModules/LanraVexNews/Library/Core/jquery.blockUI.js");
                    }

                    // When the archive is off, the else branch hides the whole update panel, and
                    // no calendar data is loaded.
                    if (GetCalendarSettings().ShowCalendarArchive)
                    {

                        // Type 3 renders a client-side FullCalendar instead of the server calendar
                        // control, so the update panel holding calDate is hidden.
                        if (GetCalendarSettings().CalendarType == 3)
                        {
                            upCalendar.Visible = false;

                            // Chosen as the name of a locale script that exists on disk. It stays
                            // empty when none is found, and then no locale script and no ctlLocale
                            // parameter are emitted.
                            string BestFullCalendarLanguage = String.Empty;

                            if (!String.IsNullOrEmpty(GetPageTitle()))
                            {
                                // The value from GetPageTitle is used as a culture name and tried
                                // first as an exact file. The check runs under this control's
                                // path, while the registration at the end of this branch uses a
                                // fixed module path, so both must point to the same Locale folder.
                                if (System.IO.File.Exists(Server.MapPath(this.ControlPath + "Locale/" + GetPageTitle() + ".js")))
                                    BestFullCalendarLanguage = GetPageTitle();
                                else
                                {
                                    string archiveLocale = GetPageTitle();
                                    // Only hyphenated names get a second try. A name like "de"
                                    // with no matching file leaves the language empty.
                                    if (GetPageTitle().Contains("-"))
                                    {
                                        // Keeps the part before the first hyphen in lower case, so
                                        // "DE-AT" falls back to "de".
                                        archiveLocale = archiveLocale.Substring(0, archiveLocale.IndexOf("-")).ToLower();
                                        if (System.IO.File.Exists(Server.MapPath(this.ControlPath + "Locale/" + archiveLocale + ".js")))
                                            BestFullCalendarLanguage = archiveLocale;
                                    }
                                }
                            }
                            else
                            {
                                // With an empty page value, the portal default language is used,
                                // except "en-US", which never looks up a locale file and leaves
                                // the language empty.
                                if (PortalSettings.DefaultLanguage != "en-US")
                                {
                                    if (System.IO.File.Exists(Server.MapPath(this.ControlPath + "Locale/" + PortalSettings.DefaultLanguage + ".js")))
                                        BestFullCalendarLanguage = PortalSettings.DefaultLanguage;
                                    else
                                    {
                                        string defaultLocale = PortalSettings.DefaultLanguage;
                                        // Same neutral-language fallback as for the page value:
                                        // "fr-CA" with no file tries "fr".
                                        if (PortalSettings.DefaultLanguage.Contains("-"))
                                        {
                                            defaultLocale = defaultLocale.Substring(0, defaultLocale.IndexOf("-")).ToLower();
                                            if (System.IO.File.Exists(Server.MapPath(this.ControlPath + "Locale/" + defaultLocale + ".js")))
                                                BestFullCalendarLanguage = defaultLocale;
                                        }
                                    }
                                }
                            }

                            // The id includes the module id, for example "calendar42a" for module
                            // 42, so two calendar modules on one page get different element ids.
                            string FullCalendarID = "calendar" + ModuleId + "a";

                            StringBuilder sbJs = new StringBuilder();
                            HtmlGenericControl fullCalendarDiv = new HtmlGenericControl("div");
                            fullCalendarDiv.Attributes.Add("id", FullCalendarID);

                            // The script starts FullCalendar on document ready. Clicking an event
                            // with a non-empty event_url opens it in the same window; otherwise
                            // showEventDetailsPopup gets the calendar id, start and event.
                            // eventRender appends event_content in a paragraph under the event
                            // title.
                            HtmlGenericControl javascriptBlockFullCalendar = new HtmlGenericControl("script");
                            javascriptBlockFullCalendar.Attributes.Add("type", "text/javascript");

                            // Localised button labels are escaped because they sit in
                            // single-quoted literals. HeightType "auto" omits height, "height"
                            // gives a bare number such as height: 600, and any other value is
                            // quoted. firstDay parses FirstDayOfTheWeek case-insensitively, so
                            // "monday" gives 1; an unknown name throws. maxNumItemsInCell is
                            // NumOfItemsInCell plus one when positive, so 3 gives 4, and zero or
                            // less gives 1.
                            sbJs.Append("jQuery(document).ready(function() {$('#" + FullCalendarID + "').fullCalendar({"
                                + "editable:false,"
                                + "defaultView: '" + GetCalendarSettings().FullCalendarSettings.SelectedViews + "',"
                                + "buttonText: {"
                                + "prev: '" + StringHelpers.EscapeJavaScriptString(_("PreviousMonth", true)) + "',"
                                + "next: '" + StringHelpers.EscapeJavaScriptString(_("NextMonth", true)) + "',"
                                + "prevYear: '" + StringHelpers.EscapeJavaScriptString(_("PreviousYear", true)) + "',"
                                + "nextYear: '" + StringHelpers.EscapeJavaScriptString(_("NextYear", true)) + "',"
                                + "today:    '" + StringHelpers.EscapeJavaScriptString(_("Today", true)) + "',"
                                + "month:    '" + StringHelpers.EscapeJavaScriptString(_("Month", true)) + "',"
                                + "week:     '" + StringHelpers.EscapeJavaScriptString(_("Week", true)) + "',"
                                + "day:      '" + StringHelpers.EscapeJavaScriptString(_("Day", true)) + "',"
                                + "list:     '" + StringHelpers.EscapeJavaScriptString(_("List", true)) + "'"
                                + "},"
                                + (GetCalendarSettings().FullCalendarSettings.HeightType == "auto" ? "" : ("height: " + (GetCalendarSettings().FullCalendarSettings.HeightType == "height" ? GetCalendarSettings().FullCalendarSettings.HeightValue.ToString() + "," : "'" + GetCalendarSettings().FullCalendarSettings.HeightType + "',")))
                                + "allDaySlot:false,"
                                + "aspectRatio: " + GetCalendarSettings().FullCalendarSettings.AspectRatio + ","
                                + "weekNumbers: " + GetCalendarSettings().FullCalendarSettings.WeekNumbers.ToString().ToLower() + ","
                                + "defaultView: '" + GetCalendarSettings().FullCalendarSettings.DefaultView + "',"
                                + "firstDay: " + ((int)Enum.Parse(typeof(System.Web.UI.WebControls.FirstDayOfWeek), GetCalendarSettings().FirstDayOfTheWeek, true)).ToString() + ","
                                + "header: '" + GetSelectedDateText() + "',"
                                + "dateFormat: '" + Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern.ToUpper() + "',"
                                + "maxNumItemsInCell: " + (GetCalendarSettings().NumOfItemsInCell > 0 ? (GetCalendarSettings().NumOfItemsInCell + 1).ToString() : "1") + ","
                                + "root: '',"
                                + "appPath: '" + Globals.ApplicationPath + "/'" + ","
                                + "service: '" + Globals.ApplicationPath + "/DesktopModules/LanraVexNews/Services/CalendarService.ashx?name=" + this.PortalId + "&namemod=" + this.ModuleId + "&lid=" + GetIsEditMode().ToString().ToLowerInvariant() + "&tabId=" + this.TabId + "'" + (GetSelectedCategoryId().HasValue ? " + '&nitroParam='+ '" + GetSelectedCategoryId() + "'" : string.Empty)
                                + (CategoryId > 0 ? " + '&IDnnArticleCategoryId='+ '" + CategoryId + "'" : string.Empty)
                                + (LanguageId > 0 ? " + '&authorIds=" + LanguageId + "'" : string.Empty)
                                + (!String.IsNullOrEmpty(BestFullCalendarLanguage) ? " + '&ctlLocale='+ '" + BestFullCalendarLanguage + "'" : string.Empty)
                                + ","
                                + (GetCalendarSettings().IsTooltipEnabled ? "TBtitle: '" + "eds_" + GetThemeController().ThemeName + (String.IsNullOrEmpty(GetCalendarSettings().DisplayStyle) ? "" : " " + GetCalendarSettings().DisplayStyle.Substring(0, GetCalendarSettings().DisplayStyle.LastIndexOf('.'))) + "'," : "")
                                + "eventBackgroundColor:'#ffffff'," //Border color + background
                                + "eventBorderColor:'#ffffff'," //Border color + background
                                + "eventClick:function(event) {if(event.event_url!=''){window.open(event.event_url,'_self');return false;}else{showEventDetailsPopup('" + FullCalendarID + "', event.event_start, event);}}," + "eventMouseover:function(event){$('#" + FullCalendarID + "').css('cursor','pointer');},"
                                + "eventRender:function(event,element){element.find('.fc-event-title').append('<p class=\"eds_fc-content\">' + event.event_content + '</p>');}"
                                + "});"
                                + "});");

                            // The service option is a JavaScript concatenation. Its base URL
                            // carries portal, module, edit mode and tab ids, and optional pieces
                            // are appended as further quoted strings, so module 42 with category 7
                            // ends "...namemod=42&lid=false&tabId=55' + '&nitroParam='+ '7'".
                            javascriptBlockFullCalendar.InnerHtml = sbJs.ToString();
                            // Script, icon markup and the calendar div are added in that order.
                            // The script waits for document ready, so the div exists when
                            // FullCalendar attaches to it.
                            includeFullCalendar.Controls.Add(javascriptBlockFullCalendar);
                            includeFullCalendar.Controls.Add(new LiteralControl(BuildAdvancedIconsMarkup()));
                            includeFullCalendar.Controls.Add(fullCalendarDiv);

                            //Reg all the need script events
                            GetThemeController().RegisterJqueryScript("jquery", "~/DesktopModules/LanraVexNews/Calendar/jquery.cluetip.js");
                            // The moment script is registered before fullcalendar.min.js because
                            // FullCalendar of this kind depends on moment.
                            GetThemeController().RegisterScript("~/DesktopModules/LanraVexNews/Calendar/quicktips.js");
                            GetThemeController().RegisterStyleSheet("~/DesktopModules/LanraVexNews/Library/Css/Calendar/fullcalendar.min.css");
                            GetThemeController().RegisterScript("~/DesktopModules/LanraVexNews/Library/Core/moment.min.js");
                            GetThemeController().RegisterScript("~/DesktopModules/LanraVexNews/Library/Core/fullcalendar.min.js");

                            if (!String.IsNullOrEmpty(BestFullCalendarLanguage))
                            {
                                // Registered last and only when a locale file was found above, so
                                // it follows the fullcalendar script it extends.
                                GetThemeController().RegisterScript("~/DesktopModules/LanraVexNews/Calendar/Locale/" + BestFullCalendarLanguage + ".js");
                            }
                        }
                        else
                        {
                            // Every other calendar type uses the server-side calDate control. Type
                            // 2 also renders the advanced icons.
                            calDate.UseAccessibleHeader = false;
                            pnlCalendarArchive.Visible = true;
                            if (GetCalendarSettings().CalendarType == 2)
                            {
                                RenderAdvancedIcons();
                            }

                            // Date sources are tried in order: the stored last refresh date, then
                            // the "d" query value, then "dt". If none is present,
                            // BindCalendarEvents is used.
                            if (GetLastRefreshDate() != null)
                            {
                                try
                                {
                                    // The visible month comes from the last refresh date, and the
                                    // range is built from that date and the calendar's first day
                                    // of week, before any trimming.
                                    calDate.VisibleDate = GetLastRefreshDate().Value;

                                    CalendarDateRange dr = new CalendarDateRange(calDate.VisibleDate, calDate.FirstDayOfWeek);

                                    // "current" mode loads two ranges: the full range, and a
                                    // second one clipped to the portal's present time. The third
                                    // argument is true only when the whole range starts at or
                                    // after now. For a range Mar 1–Apr 5 with now Mar 20, the
                                    // second range is Mar 1–Mar 20 and the flag is false.
                                    if (GetCalendarSettings().PastEventsLimit == "current")
                                    {
                                        // Now is moved into portal time because the range is still
                                        // in portal-local terms at this point. Conversion to UTC
                                        // happens only after the comparison.
                                        DateTime fromUtcToPortal = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, PortalSettings.TimeZone);

                                        if (dr.GetStart() < fromUtcToPortal)
                                        {
                                            CalendarDateRange drTimeLapsedCurrentUpCommingEvent = new CalendarDateRange(dr.GetStart(), dr.GetEnd() > fromUtcToPortal ? fromUtcToPortal : dr.GetEnd());

                                            // Both ranges go to UTC only after the clipping is
                                            // done. If either falls outside the SQL date range,
                                            // nothing is loaded and no error is raised.
                                            dr.ConvertToUtc(PortalSettings);
                                            drTimeLapsedCurrentUpCommingEvent.ConvertToUtc(PortalSettings);

                                            if (dr.IsWithinSqlDateRange() && drTimeLapsedCurrentUpCommingEvent.IsWithinSqlDateRange())
                                            {
                                                LoadCalendarData(dr, drTimeLapsedCurrentUpCommingEvent, false, false);
                                            }
                                        }
                                        else
                                        {
                                            dr.ConvertToUtc(PortalSettings);

                                            if (dr.IsWithinSqlDateRange())
                                            {
                                                LoadCalendarData(dr, dr, true, false);
                                            }
                                        }
                                    }
                                    else if (GetCalendarSettings().PastEventsLimit == "days")
                                    {
                                        // Here fromUtcToPortal holds the range start, not the
                                        // current time. The day count is portal-local now minus
                                        // that start.
                                        DateTime fromUtcToPortal = dr.GetStart();
                                        TimeSpan tsTotalDays = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, PortalSettings.TimeZone) - dr.GetStart();
                                        // Convert.ToInt32 rounds to nearest with ties to even. For
                                        // start Mar 1 00:00 and now Mar 20 12:00, 19.5 rounds to
                                        // 20, giving Mar 1 plus 19 days, which is Mar 20.
                                        DateTime newCalendarDate = fromUtcToPortal.AddDays(Convert.ToInt32(tsTotalDays.TotalDays) - 1);

                                        // The second range reaches back PastEventsLimitDays from
                                        // that day to the end of the full range. With 7 days and
                                        // the trace above, it runs from Mar 13 to the range end.
                                        CalendarDateRange drTimeLapsedPastdays = new CalendarDateRange(newCalendarDate.AddDays(-GetCalendarSettings().PastEventsLimitDays), dr.GetEnd());
                                        dr.ConvertToUtc(PortalSettings);
                                        drTimeLapsedPastdays.ConvertToUtc(PortalSettings);
                                        if (dr.IsWithinSqlDateRange() && drTimeLapsedPastdays.IsWithinSqlDateRange())
                                        {
                                            LoadCalendarData(dr, drTimeLapsedPastdays, false, false);
                                        }
                                    }
                                    else
                                    {
                                        // Any other PastEventsLimit loads the full converted range
                                        // as both arguments, with the flag false.
                                        dr.ConvertToUtc(PortalSettings);

                                        if (dr.IsWithinSqlDateRange())
                                        {
                                            LoadCalendarData(dr, dr, false, false);
                                        }
                                    }
                                }
                                catch (Exception objE)
                                {
                                    // A failure anywhere in this block is logged, and the calendar
                                    // stays unbound for this request.
                                    DataAccess.LogException(objE, "Failed at Calendar1..", UserId, PortalSettings);
                                }

                            }
                            else if (Request.QueryString["d"] != null)
                            {
                                // Expects month-year such as "3-2024". At least two parts are
                                // needed, parts past the second are ignored, and non-numeric parts
                                // skip loading silently.
                                string queryDateString = Request.QueryString["d"];
                                char[] delimiter = new char[] { '-' };
                                string[] listDate = queryDateString.Split(delimiter);
                                int month = 0, year = 0;

                                if (listDate.Length > 1 && int.TryParse(listDate[0], out month) && int.TryParse(listDate[1], out year))
                                {
                                    // DateTime's min and max months and years limit month to 1–12
                                    // and year to 1–9999, so the constructor below gets a valid
                                    // first-of-month date.
                                    if (month >= DateTime.MinValue.Month && month <= DateTime.MaxValue.Month)
                                    {
                                        if (year >= DateTime.MinValue.Year && year <= DateTime.MaxValue.Year)
                                        {
                                            try
                                            {
                                                // Set one second past midnight on the first of the
                                                // month; this date drives both the visible month and
                                                // the range.
                                                DateTime dt = new DateTime(year, month, 1, 0, 0, 1);

                                                calDate.VisibleDate = dt;
                                                // From here on, dt is in UTC and is used only in the
                                                // past-days month check. With a portal at UTC+2,
                                                // "3-2024" becomes Feb 29 22:00:01, so dt.Month
                                                // reads 2.
                                                dt = TimeZoneInfo.ConvertTimeToUtc(dt, PortalSettings.TimeZone);

                                                CalendarDateRange dr = new CalendarDateRange(calDate.VisibleDate, calDate.FirstDayOfWeek);

                                                // Same current-or-upcoming split as for the last
                                                // refresh date: clip at portal-local now, or flag
                                                // the range when it lies entirely ahead.
                                                if (GetCalendarSettings().PastEventsLimit == "current")
                                                {
                                                    //Server vs Timezone, we want to show upcoming/current as per the timezone, we understand everything else is past
                                                    DateTime fromUtcToPortal = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, PortalSettings.TimeZone);
                                                    if (dr.GetStart() < fromUtcToPortal)
                                                    {
                                                        CalendarDateRange drTimeLapsedCurrentUpCommingEvent = new CalendarDateRange(dr.GetStart(), dr.GetEnd() > fromUtcToPortal ? fromUtcToPortal : dr.GetEnd());
                                                        dr.ConvertToUtc(PortalSettings);
                                                        drTimeLapsedCurrentUpCommingEvent.ConvertToUtc(PortalSettings);

                                                        if (dr.IsWithinSqlDateRange() && drTimeLapsedCurrentUpCommingEvent.IsWithinSqlDateRange())
                                                        {
                                                            LoadCalendarData(dr, drTimeLapsedCurrentUpCommingEvent, false, false);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        dr.ConvertToUtc(PortalSettings);

                                                        if (dr.IsWithinSqlDateRange())
                                                        {
                                                            LoadCalendarData(dr, dr, true, false);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    if (GetCalendarSettings().PastEventsLimit == "days")
                                                    {
                                                        // The past-days window is used only if the requested
                                                        // month is not later than the current UTC year and
                                                        // month.
                                                        if (dt.Year < DateTime.UtcNow.Year || dt.Year == DateTime.UtcNow.Year && dt.Month <= DateTime.UtcNow.Month)
                                                        {
                                                            // Same rounding as in the last-refresh case: the
                                                            // window ends near today in portal time and reaches
                                                            // back PastEventsLimitDays.
                                                            TimeSpan tsTotalDays = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, PortalSettings.TimeZone) - dr.GetStart();
                                                            DateTime newCalendarDate = dr.GetStart().AddDays(Convert.ToInt32(tsTotalDays.TotalDays) - 1);

                                                            CalendarDateRange drTimeLapsedPastdays = new CalendarDateRange(newCalendarDate.AddDays(-GetCalendarSettings().PastEventsLimitDays), dr.GetEnd());
                                                            dr.ConvertToUtc(PortalSettings);
                                                            drTimeLapsedPastdays.ConvertToUtc(PortalSettings);
                                                            if (dr.IsWithinSqlDateRange() && drTimeLapsedPastdays.IsWithinSqlDateRange())
                                                            {
                                                                LoadCalendarData(dr, drTimeLapsedPastdays, false, false);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // A requested month after the current UTC month
                                                            // loads the full range with no past-days trimming.
                                                            dr.ConvertToUtc(PortalSettings);

                                                            if (dr.IsWithinSqlDateRange())
                                                            {
                                                                LoadCalendarData(dr, dr, false, false);
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        dr.ConvertToUtc(PortalSettings);

                                                        if (dr.IsWithinSqlDateRange())
                                                        {
                                                            LoadCalendarData(dr, dr, false, false);
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // Errors from date construction, time zone
                                                // conversion or loading for "d" are logged, and the
                                                // calendar stays unbound.
                                                DataAccess.LogException(ex, "Failed at Calendar2..", UserId, PortalSettings);
                                            }
                                        }
                                    }
                                }
                            }
                            else if (Request.QueryString["dt"] != null)
                            {
                                // Expects day-month-year such as "15-3-2024". It needs at least
                                // three numeric parts, and year, month and day are parsed in that
                                // order.
                                string queryDateString = Request.QueryString["dt"];
                                char[] delimiter = new char[] { '-' };
                                string[] listDate = queryDateString.Split(delimiter);
                                int day = 0, month = 0, year = 0;

                                if (listDate.Length > 2 && int.TryParse(listDate[2], out year) && int.TryParse(listDate[1], out month) && int.TryParse(listDate[0], out day))
                                {
                                    // This check allows days 1–31 whatever the month. A value such
                                    // as "31-4-2024" passes it, but the constructor below then
                                    // throws, and that exception has no local catch and goes to
                                    // the outer handler.
                                    if (day >= DateTime.MinValue.Day && day <= DateTime.MaxValue.Day)
                                    {
                                        if (month >= DateTime.MinValue.Month && month <= DateTime.MaxValue.Month)
                                        {
                                            if (year >= DateTime.MinValue.Year && year <= DateTime.MaxValue.Year)
                                            {
                                                // The full date becomes the selected day, while the
                                                // visible month starts on day 1. Unlike the "d"
                                                // path, dt stays in local time for the month check
                                                // below.
                                                DateTime dt = new DateTime(year, month, day, 0, 0, 1);

                                                DateTime dt1 = new DateTime(year, month, 1, 0, 0, 1);
                                                calDate.VisibleDate = dt1;
                                                calDate.SelectedDate = dt;

                                                // The range is built from the first of the month,
                                                // not the selected day, so selecting the 15th loads
                                                // the same data as the month itself.
                                                CalendarDateRange dr = new CalendarDateRange(calDate.VisibleDate, calDate.FirstDayOfWeek);

                                                if (GetCalendarSettings().PastEventsLimit == "current")
                                                {
                                                    //Server vs Timezone, we want to show upcoming/current as per the timezone, we understand everything else is past
                                                    DateTime fromUtcToPortal = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, PortalSettings.TimeZone);
                                                    if (dr.GetStart() < fromUtcToPortal)
                                                    {
                                                        CalendarDateRange drTimeLapsedCurrentUpCommingEvent = new CalendarDateRange(dr.GetStart(), dr.GetEnd() > fromUtcToPortal ? fromUtcToPortal : dr.GetEnd());

                                                        dr.ConvertToUtc(PortalSettings);
                                                        drTimeLapsedCurrentUpCommingEvent.ConvertToUtc(PortalSettings);

                                                        if (dr.IsWithinSqlDateRange() && drTimeLapsedCurrentUpCommingEvent.IsWithinSqlDateRange())
                                                        {
                                                            LoadCalendarData(dr, drTimeLapsedCurrentUpCommingEvent, false, false);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        dr.ConvertToUtc(PortalSettings);

                                                        if (dr.IsWithinSqlDateRange())
                                                        {
                                                            LoadCalendarData(dr, dr, true, false);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    if (GetCalendarSettings().PastEventsLimit == "days")
                                                    {
                                                        // Compares local year and month with UTC now. A
                                                        // requested month after the current one falls
                                                        // through to the full-range load.
                                                        if (dt.Year < DateTime.UtcNow.Year || dt.Year == DateTime.UtcNow.Year && dt.Month <= DateTime.UtcNow.Month)
                                                        {
                                                            // Unlike the other branches, this window starts from
                                                            // UTC now minus PastEventsLimitDays.
                                                            dr.ConvertToUtc(PortalSettings);
                                                            // This window starts from UTC now, not from the
                                                            // range start, so it is not passed through
                                                            // ConvertToUtc like the full range.
                                                            DateTime dtFirstValidDayOfCalendarMonth = DateTime.UtcNow;
                                                            // SpecifyKind drops the Utc kind carried by
                                                            // DateTime.UtcNow while keeping the clock value.
                                                            // With 7 days and now Mar 20 10:00 UTC, the window
                                                            // starts Mar 13 10:00 and ends at the converted
                                                            // range end.
                                                            CalendarDateRange drTimeLapsedPastdays = new CalendarDateRange(DateTime.SpecifyKind(dtFirstValidDayOfCalendarMonth.AddDays(-GetCalendarSettings().PastEventsLimitDays), DateTimeKind.Unspecified), dr.GetEnd());
                                                            if (dr.IsWithinSqlDateRange() && drTimeLapsedPastdays.IsWithinSqlDateRange())
                                                            {
                                                                LoadCalendarData(dr, drTimeLapsedPastdays, false, false);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            dr.ConvertToUtc(PortalSettings);
                                                            if (dr.IsWithinSqlDateRange())
                                                            {
                                                                LoadCalendarData(dr, dr, false, false);
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        dr.ConvertToUtc(PortalSettings);
                                                        if (dr.IsWithinSqlDateRange())
                                                        {
                                                            LoadCalendarData(dr, dr, false, false);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // No stored date and no query date: event binding is left to
                                // BindCalendarEvents.
                                BindCalendarEvents();
                            }


                            // Tooltip article lists are built only when a tooltip template exists
                            // and the calendar holds at least one article; otherwise EventArticles
                            // and CalendarArticles keep their earlier values.
                            if (IsArchiveVisible() && GetCalendarSettings().IsTooltipEnabled || GetCalendarSettings().UpcomingEventsToolTip)
                            {
                                if (GetCalendarSettings().TemplateInfo.CalendarTooltipDetailsTemplateExists || GetCalendarSettings().TemplateInfo.CalendarTooltipListTemplateExists)
                                {
                                    var calArticles = GetCalendarArticles();

                                    if (calArticles != null && calArticles.Any())
                                    {
                                        // Module settings are looked up from the portal settings
                                        // and CalendarMonth. If either result is null, neither
                                        // list is built.
                                        var settingsCtrl = new SettingsController();
                                        var newsPortalSettings = settingsCtrl.GetPortalSettings(this.PortalId);
                                        var newsModuleSettings = settingsCtrl.GetModuleSettings(newsPortalSettings, CalendarMonth);

                                        if (newsPortalSettings != null && newsModuleSettings != null)
                                        {
                                            // WebP images are enabled only when the module allows
                                            // them and the request's Accept types include
                                            // image/webp. Otherwise the flag keeps its earlier
                                            // value.
                                            if (Request.AcceptTypes != null && newsModuleSettings.EnableWebpImages && Request.AcceptTypes.Contains("image/webp")) {
                                                BrowserSupportsWebp = true;
                                            }

                                            var permissions = new PermissionsController().GetPermissions(PortalSettings, UserInfo, newsModuleSettings);

                                            // Prefix for the template resource files, so the list
                                            // file resolves as
                                            // "Calendar/Templates/TemplateList.resx", with
                                            // CustomResxFolder as the override location.
                                            var mode = "Calendar/Templates/";

                                            if (GetCalendarSettings().TemplateInfo.CalendarTooltipListTemplateExists)
                                            {

                                                // The list variant uses the list repeat HTML. The
                                                // regex replaces every "DesktopModules/" in
                                                // ControlPath, so
                                                // "DesktopModules/LanraVexNews/Calendar/" becomes
                                                // "~/DesktopModules/LanraVexNews/Calendar/". The
                                                // article count comes from a second
                                                // GetCalendarArticles call.
                                                EventArticles = new ArticleList(Request, PortalSettings, UserInfo, newsPortalSettings, newsModuleSettings, permissions, new UrlMeta(CalendarYear, CalendarMonth), new RequestControlMeta(NewsControlType.Calendar, TabId, ModuleId, GetCalendarSettings().ShowAllCategories), GetCalendarSettings().CalendarTooltipTokenAnalizerOptions(), string.Empty, global::System.Text.RegularExpressions.Regex.Replace(ControlPath, "DesktopModules/", "~/DesktopModules/"), GetCalendarArticles().Count, GetPageTitle(), GetCalendarTitle(), FrameworkHelpers.LocalizationHelper.GetResxFile(mode + "TemplateList.Token.resx", newsModuleSettings.CustomResxFolder), FrameworkHelpers.LocalizationHelper.GetResxFile(mode + "TemplateList.resx", newsModuleSettings.CustomResxFolder), FrameworkHelpers.LocalizationHelper.GetResxFile(mode + "TemplateListRepeat.resx", newsModuleSettings.CustomResxFolder), FrameworkHelpers.LocalizationHelper.GetResxFile(mode + "TemplateListRepeat.Token.resx", newsModuleSettings.CustomResxFolder), false, GetCalendarSettings().TemplateInfo.CalendarTooltipListRepeatHtml);
                                            }

                                            if (GetCalendarSettings().TemplateInfo.CalendarTooltipDetailsTemplateExists)
                                            {
                                                // Same arguments as the list variant apart from the
                                                // final HTML, which is the tooltip details template,
                                                // stored in CalendarArticles.
                                                CalendarArticles = new ArticleList(Request, PortalSettings, UserInfo, newsPortalSettings, newsModuleSettings, permissions, new UrlMeta(CalendarYear, CalendarMonth), new RequestControlMeta(NewsControlType.Calendar, TabId, ModuleId, GetCalendarSettings().ShowAllCategories), GetCalendarSettings().CalendarTooltipTokenAnalizerOptions(), string.Empty, global::System.Text.RegularExpressions.Regex.Replace(ControlPath, "DesktopModules/", "~/DesktopModules/"), GetCalendarArticles().Count, GetPageTitle(), GetCalendarTitle(), FrameworkHelpers.LocalizationHelper.GetResxFile(mode + "TemplateList.Token.resx", newsModuleSettings.CustomResxFolder), FrameworkHelpers.LocalizationHelper.GetResxFile(mode + "TemplateList.resx", newsModuleSettings.CustomResxFolder), FrameworkHelpers.LocalizationHelper.GetResxFile(mode + "TemplateListRepeat.resx", newsModuleSettings.CustomResxFolder), FrameworkHelpers.LocalizationHelper.GetResxFile(mode + "TemplateListRepeat.Token.resx", newsModuleSettings.CustomResxFolder), false, GetCalendarSettings().TemplateInfo.CalendarTooltipDetailsHtml);
                                            }
                                        }
                                    }
                                }
                            }


                            // The handlers are attached here, before calDate renders, so they run
                            // once per day cell during rendering. With events enabled, every
                            // branch attaches calDateCached_DayRender.
                            if (GetIsEventsEnabled())
                            {
                                if (GetCalendarSettings().CalendarType == 1)
                                {
                                    if (GetCalendarSettings().IsTooltipEnabled)
                                    {
                                        calDate.DayRender += new DayRenderEventHandler(calDateCached_DayRender);
                                    }
                                    else
                                    {
                                        calDate.DayRender += new DayRenderEventHandler(calDateCached_DayRender);
                                    }
                                }
                                else
                                {
                                    // Types other than 1 set the configured cell height on day
                                    // cells and give the panel the grid class.
                                    calDate.DayStyle.Height = GetCalendarSettings().CellHeight;
                                    pnlCalendarArchive.CssClass = "calendar_grid";

                                    if (GetCalendarSettings().IsTooltipEnabled)
                                    {
                                        calDate.DayRender += new DayRenderEventHandler(calDateCached_DayRender);
                                    }
                                    else
                                    {
                                        calDate.DayRender += new DayRenderEventHandler(calDateCached_DayRender);
                                    }
                                }
                            }
                            else
                            {
                                // Without events, type 1 chooses the news-and-events tooltip
                                // handler or the plain handler, and other types choose the
                                // advanced tooltip or advanced handler. Each choice depends on
                                // IsTooltipEnabled.
                                if (GetCalendarSettings().CalendarType == 1)
                                {
                                    if (GetCalendarSettings().IsTooltipEnabled)
                                    {
                                        calDate.DayRender += new DayRenderEventHandler(calDateTooltipNewsAndEvents_DayRender);
                                    }
                                    else
                                    {
                                        calDate.DayRender += new DayRenderEventHandler(calDate_DayRender);
                                    }
                                }
                                else
                                {
                                    // Same height and grid class as the events-enabled case for
                                    // types other than 1, so the grid layout does not depend on
                                    // events being on.
                                    calDate.DayStyle.Height = GetCalendarSettings().CellHeight;
                                    pnlCalendarArchive.CssClass = "calendar_grid";
                                    if (GetCalendarSettings().IsTooltipEnabled)
                                    {
                                        calDate.DayRender += new DayRenderEventHandler(calDateAdvancedTooltipNewsAndEvents_DayRender);
                                    }
                                    else
                                    {
                                        calDate.DayRender += new DayRenderEventHandler(calDateAdvanced_DayRender);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // With the archive off, the whole update panel is hidden, including the
                        // calDate control and its panel.
                        upCalendar.Visible = false;
                    }
                }
                else
                {
                    // One of the three checks failed, so only the archive panel is hidden. The
                    // update panel itself keeps its current visibility.
                    pnlCalendarArchive.Visible = false;
                }
            }
            catch (Exception ex)
            {
                // Catches anything not handled inside, such as a bad FirstDayOfTheWeek name or an
                // invalid "dt" day. After logging, the page still renders with whatever was set
                // before the failure.
                DataAccess.LogException(ex, "Problems with Calendar...", UserId, PortalSettings);
            }
        }
        #endregion
    }
}
