/*
 * Works out which dates the calendar module shows and loads its events. BindCalendarEvents starts
 * from the current month in portal time and trims a second range by the past-events setting. It
 * converts both ranges to UTC and passes them to LoadCalendarData only if they fit the SQL date
 * range. GetSelectedDateText reads a month or a day from the query string and otherwise uses the
 * portal's current date. IsArchiveVisible gates the archive on the calendar settings.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Modules.Actions;
using EvriRen.Modules.LanraVexNews.Library.Core;
using DotNetNuke.Entities.Users;
using EvriRen.Modules.LanraVexNews.Library.Core.Permissions;
using EvriRen.Modules.LanraVexNews.Library.Core.BLL;
using EvriRen.Modules.LanraVexNews.Library.Core.Extensions;
using System.Globalization;

namespace EvriRen.Modules.LanraVexNews.Calendar
{
    public partial class ViewLanraVexNewsCalendar : NewsBase, IActionable
    {
        #region Methods

        /// <summary>
        /// Binds the calendar events for the current month.
        /// </summary>
        private void BindCalendarEvents()
        {
            // Year and month come from the portal's local time, not UTC, and the time is one
            // second past midnight on the 1st.
            DateTime firstDayOfMonth = new DateTime(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, PortalSettings.TimeZone).Year,
                                                    TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, PortalSettings.TimeZone).Month, 1, 0, 0, 1);

            CalendarDateRange nDateRange = new CalendarDateRange(firstDayOfMonth, calDate.FirstDayOfWeek);

            if (GetCalendarSettings().PastEventsLimit == "current")
            {
                DateTime timeNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, PortalSettings.TimeZone);

                // A range that starts after the current portal time is loaded whole, with the flag
                // set to true, in the else branch.
                if (nDateRange.GetStart() < timeNow)
                {
                    // Same start as the full range, but the end is clamped to now when the range
                    // reaches past it.
                    CalendarDateRange nDateRange2 = new CalendarDateRange(nDateRange.GetStart(),
                        nDateRange.GetEnd() > timeNow ? timeNow : nDateRange.GetEnd());

                    // Conversion to UTC happens only after the comparisons above, which are all
                    // made in portal time; converting first would compare UTC values with local
                    // ones.
                    nDateRange.ConvertToUtc(PortalSettings);
                    nDateRange2.ConvertToUtc(PortalSettings);

                    // Both ranges must pass the SQL range check, otherwise nothing is loaded.
                    if (nDateRange.IsWithinSqlDateRange() && nDateRange2.IsWithinSqlDateRange())
                        LoadCalendarData(nDateRange, nDateRange2, false, IsGuestUnfilteredView());
                }
                else
                {
                    nDateRange.ConvertToUtc(PortalSettings);
                    if (nDateRange.IsWithinSqlDateRange())
                        LoadCalendarData(nDateRange, nDateRange, true, IsGuestUnfilteredView());
                }
            }
            else if (GetCalendarSettings().PastEventsLimit == "days")
            {
                DateTime dtBegin = nDateRange.GetStart();
                // Moves the start to about one day before the current day, then back
                // PastEventsLimitDays more, for example 10 days in with a limit of 7 gives the
                // 2nd. Now is the portal's current time, like the range, and the conversion
                // rounds to whole days.
                CalendarDateRange nDateRange2 = new CalendarDateRange(
                    dtBegin.AddDays(Convert.ToInt32((TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, PortalSettings.TimeZone) - nDateRange.GetStart()).TotalDays) - 1).AddDays(-GetCalendarSettings().PastEventsLimitDays),
                    nDateRange.GetEnd());

                nDateRange.ConvertToUtc(PortalSettings);
                nDateRange2.ConvertToUtc(PortalSettings);

                if (nDateRange.IsWithinSqlDateRange() && nDateRange2.IsWithinSqlDateRange())
                    LoadCalendarData(nDateRange, nDateRange2, false, IsGuestUnfilteredView());
            }
            else
            {
                // Any other PastEventsLimit value passes the full range as both arguments, with
                // the flag false.
                nDateRange.ConvertToUtc(PortalSettings);
                if (nDateRange.IsWithinSqlDateRange())
                    LoadCalendarData(nDateRange, nDateRange, false, IsGuestUnfilteredView());
            }
        }

        /// <summary>
        /// Gets the calendar selected date.
        /// </summary>
        /// <returns></returns>
        private string GetSelectedDateText()
        {
            DateTime? d = null;
            // The "calendar" parameter is month-year and wins over "date"; for example "3-2024"
            // gives 1 March 2024 at 00:00:01. Parts after the second are ignored.
            if (Request.QueryString["calendar"] != null)
            {
                string[] strDate = Request.QueryString["calendar"].Split('-');
                int month = 0, year = 0;
                if (strDate.Length >= 2 &&
                    int.TryParse(strDate[0], out month) && int.TryParse(strDate[1], out year) &&
                    month >= DateTime.MinValue.Month && month <= DateTime.MaxValue.Month &&
                    year >= DateTime.MinValue.Year && year <= DateTime.MaxValue.Year)
                {
                    d = new DateTime(year, month, 1, 0, 0, 1);
                }
            }
            else if (Request.QueryString["date"] != null)
            {
                string[] strDate = Request.QueryString["date"].Split('-');
                int day = 0, month = 0, year = 0;
                // The "date" parameter is day-month-year, for example "15-3-2024". The DaysInMonth
                // check rejects values such as "31-2-2024" before the constructor could throw.
                if (strDate.Length >= 3 &&
                    int.TryParse(strDate[2], out year) && int.TryParse(strDate[1], out month) &&
                    int.TryParse(strDate[0], out day) &&
                    day >= DateTime.MinValue.Day && day <= DateTime.MaxValue.Day &&
                    month >= DateTime.MinValue.Month && month <= DateTime.MaxValue.Month &&
                    year >= DateTime.MinValue.Year && year <= DateTime.MaxValue.Year &&
                    day <= DateTime.DaysInMonth(year, month))
                {
                    d = new DateTime(year, month, day, 0, 0, 1);
                }
            }

            // Falls back to the portal's current time when neither parameter is present or when
            // the present one fails to parse or validate; an invalid "calendar" value does not
            // fall through to "date".
            if (!d.HasValue)
                d = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, PortalSettings.TimeZone);

            // The short date format follows the current thread culture.
            return d.Value.ToShortDateString();
        }

        /// <summary>
        /// Determines whether the calendar archive is visible.
        /// </summary>
        /// <returns></returns>
        private bool IsArchiveVisible()
        {
            // Returns false when there are no settings. Otherwise the archive needs
            // ShowCalendarArchive set and any CalendarType other than 3.
            return GetCalendarSettings() == null ? false : GetCalendarSettings().ShowCalendarArchive && GetCalendarSettings().CalendarType != 3;
        }
        #endregion
    }
}
