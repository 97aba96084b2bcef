/*
 * Supplies day-matching tests that decide whether a CalendarArticle belongs to the calendar day
 * being rendered, each taking one article and returning a bool. The three nested classes read the
 * day from a DayRenderEventArgs and read the display setting and selected date from the owning
 * ViewLanraVexNewsCalendar, so both must be set before any test runs. There are four kinds of
 * test: an event whose publish date is the day; an event whose start-to-end span covers the day,
 * with or without a selected-date limit; and a non-event article published on the day. Comparisons
 * use only the Date part, so times of day are ignored.
 */
using System;
using System.Web;
using EvriRen.Modules.LanraVexNews.Library.Core;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using DotNetNuke.Entities.Users;
using DotNetNuke.Entities.Modules.Actions;
using DotNetNuke.Services.Localization;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Services.Exceptions;
using DotNetNuke.Common;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Framework;
using System.Globalization;
using EvriRen.Modules.LanraVexNews;
using EvriRen.Modules.LanraVexNews.NewsDataController;

namespace EvriRen.Modules.LanraVexNews.Calendar {
    public partial class ViewLanraVexNewsCalendar : NewsBase, DotNetNuke.Entities.Modules.IActionable {

        private sealed partial class ArticleDayFilter {

            /// <summary>
            /// Matches an event whose span covers the rendered day, then drops it if it both starts
            /// and ends before the selected date. Example: an event from 3 to 5 March, shown on 4
            /// March with selected date 4 March, is kept because its end (5) is not earlier. With
            /// selected date 6 March, both dates are earlier, so it is dropped.
            /// </summary>
            public bool IsEventOnDayChecked(CalendarArticle a) {
                DateTime day = RenderArgs.Day.Date;
                // With ShowEventsBypublishDate on, an event published on its start date is skipped
                // on that start day, so it is matched there by the publish-date test and not by
                // both. Comparing short date strings of two midnight values gives the same result
                // as comparing the dates.
                if (Calendar.GetCalendarSettings().ShowEventsBypublishDate &&
                    a.PublishDate.Date == a.StartDate.Date &&
                    day.ToShortDateString() == a.StartDate.Date.ToShortDateString()) {
                    return false;
                }
                // Non-events fail here, as do days outside the inclusive start-to-end range. If
                // the end date is earlier than the start date, every day fails.
                if (!a.EventArticle || a.StartDate.Date > day || a.EndDate.Date < day) {
                    return false;
                }
                // Only the date part of the selected date counts, so a selected time of day has no
                // effect.
                DateTime selectedDate = Calendar.GetSelectedDate().Date;
                return a.StartDate.Date >= selectedDate || a.EndDate.Date >= selectedDate;
            }

            /// <summary>
            /// Uses the same exclusion and inclusive range as IsEventOnDayChecked, but with no
            /// selected-date limit, so days of an event before the selected date still match.
            /// </summary>
            public bool IsEventWithinRange(CalendarArticle a) {
                DateTime day = RenderArgs.Day.Date;
                if (Calendar.GetCalendarSettings().ShowEventsBypublishDate &&
                    a.PublishDate.Date == a.StartDate.Date &&
                    day.ToShortDateString() == a.StartDate.Date.ToShortDateString()) {
                    return false;
                }
                // Both bounds are inclusive: an event from 3 to 5 March matches on 3, 4 and 5
                // March.
                return a.EventArticle && a.StartDate.Date <= day && a.EndDate.Date >= day;
            }

            /// <summary>
            /// Ties regular articles to their publish day alone, since only events are placed by
            /// start and end dates.
            /// </summary>
            public bool IsNonEventPublishedOnDay(CalendarArticle a) {
                return !a.EventArticle && a.PublishDate.Date == RenderArgs.Day.Date;
            }
        }

        /// <summary>
        /// Carries the control and the render arguments for one day. Its tests repeat those of
        /// ArticleDayFilter and add one for events by publish date.
        /// </summary>
        private sealed class DayRenderContext {
            public ViewLanraVexNewsCalendar Calendar;
            public DayRenderEventArgs RenderArgs;

            /// <summary>
            /// Matches an event only on its publish date, whatever its span. With the setting on,
            /// this is the test that still matches the start day the span tests skip.
            /// </summary>
            public bool IsEventPublishedOnDay(CalendarArticle a) {
                return a.EventArticle && a.PublishDate.Date == RenderArgs.Day.Date;
            }

            /// <summary>
            /// Same logic as IsEventOnDayChecked. GetCalendarSettings and GetSelectedDate are
            /// called again on every call.
            /// </summary>
            public bool IsEventOnDayWithPublishCheck(CalendarArticle a) {
                DateTime day = RenderArgs.Day.Date;
                if (Calendar.GetCalendarSettings().ShowEventsBypublishDate &&
                    a.PublishDate.Date == a.StartDate.Date &&
                    day.ToShortDateString() == a.StartDate.Date.ToShortDateString()) {
                    return false;
                }
                if (!a.EventArticle || a.StartDate.Date > day || a.EndDate.Date < day) {
                    return false;
                }
                DateTime selectedDate = Calendar.GetSelectedDate().Date;
                return a.StartDate.Date >= selectedDate || a.EndDate.Date >= selectedDate;
            }

            /// <summary>
            /// Span test without the selected-date limit, with the same publish-date exclusion.
            /// </summary>
            public bool IsEventWithinDayRange(CalendarArticle a) {
                DateTime day = RenderArgs.Day.Date;
                if (Calendar.GetCalendarSettings().ShowEventsBypublishDate &&
                    a.PublishDate.Date == a.StartDate.Date &&
                    day.ToShortDateString() == a.StartDate.Date.ToShortDateString()) {
                    return false;
                }
                return a.EventArticle && a.StartDate.Date <= day && a.EndDate.Date >= day;
            }

            public bool IsNonEventPublishedDay(CalendarArticle a) {
                return !a.EventArticle && a.PublishDate.Date == RenderArgs.Day.Date;
            }
        }

        /// <summary>
        /// Holds the same two fields as DayRenderContext. Its twelve methods reduce to the four
        /// tests above under several names each.
        /// </summary>
        private sealed class ArticleDayMatcher {
            public ViewLanraVexNewsCalendar Calendar;
            public DayRenderEventArgs RenderArgs;

            public bool IsArticleEventPublishedOnDay(CalendarArticle a) {
                return a.EventArticle && a.PublishDate.Date == RenderArgs.Day.Date;
            }

            /// <summary>
            /// Applies the span test, the publish-date exclusion and the selected-date limit.
            /// </summary>
            public bool IsArticleVisibleWithPublishCheck(CalendarArticle a) {
                DateTime day = RenderArgs.Day.Date;
                if (Calendar.GetCalendarSettings().ShowEventsBypublishDate &&
                    a.PublishDate.Date == a.StartDate.Date &&
                    day.ToShortDateString() == a.StartDate.Date.ToShortDateString()) {
                    return false;
                }
                if (!a.EventArticle || a.StartDate.Date > day || a.EndDate.Date < day) {
                    return false;
                }
                DateTime selectedDate = Calendar.GetSelectedDate().Date;
                return a.StartDate.Date >= selectedDate || a.EndDate.Date >= selectedDate;
            }

            /// <summary>
            /// Applies the inclusive span test with the exclusion but without the selected-date
            /// limit.
            /// </summary>
            public bool IsArticleEventOnDay(CalendarArticle a) {
                DateTime day = RenderArgs.Day.Date;
                if (Calendar.GetCalendarSettings().ShowEventsBypublishDate &&
                    a.PublishDate.Date == a.StartDate.Date &&
                    day.ToShortDateString() == a.StartDate.Date.ToShortDateString()) {
                    return false;
                }
                return a.EventArticle && a.StartDate.Date <= day && a.EndDate.Date >= day;
            }

            public bool IsArticleNonEventPublishedDay(CalendarArticle a) {
                return !a.EventArticle && a.PublishDate.Date == RenderArgs.Day.Date;
            }

            /// <summary>
            /// Identical to IsArticleEventPublishedOnDay.
            /// </summary>
            public bool IsArticleEventPublishedCheck(CalendarArticle a) {
                return a.EventArticle && a.PublishDate.Date == RenderArgs.Day.Date;
            }

            /// <summary>
            /// Despite its name, adds the selected-date limit on top of the inclusive range.
            /// </summary>
            public bool IsArticleVisibleInRange(CalendarArticle a) {
                DateTime day = RenderArgs.Day.Date;
                if (Calendar.GetCalendarSettings().ShowEventsBypublishDate &&
                    a.PublishDate.Date == a.StartDate.Date &&
                    day.ToShortDateString() == a.StartDate.Date.ToShortDateString()) {
                    return false;
                }
                if (!a.EventArticle || a.StartDate.Date > day || a.EndDate.Date < day) {
                    return false;
                }
                DateTime selectedDate = Calendar.GetSelectedDate().Date;
                return a.StartDate.Date >= selectedDate || a.EndDate.Date >= selectedDate;
            }

            /// <summary>
            /// Despite its name, matches every day of the event's inclusive span, not only the end
            /// day.
            /// </summary>
            public bool IsArticleEventEndingOnDay(CalendarArticle a) {
                DateTime day = RenderArgs.Day.Date;
                if (Calendar.GetCalendarSettings().ShowEventsBypublishDate &&
                    a.PublishDate.Date == a.StartDate.Date &&
                    day.ToShortDateString() == a.StartDate.Date.ToShortDateString()) {
                    return false;
                }
                return a.EventArticle && a.StartDate.Date <= day && a.EndDate.Date >= day;
            }

            /// <summary>
            /// Tests the publish date only, so a non-event never spans several days.
            /// </summary>
            public bool IsArticleNonEventOnDay(CalendarArticle a) {
                return !a.EventArticle && a.PublishDate.Date == RenderArgs.Day.Date;
            }

            /// <summary>
            /// Tests the publish date, not StartDate, so an event published before it starts
            /// matches on its publish day.
            /// </summary>
            public bool IsArticleEventStartedOnDay(CalendarArticle a) {
                return a.EventArticle && a.PublishDate.Date == RenderArgs.Day.Date;
            }

            /// <summary>
            /// Same test as IsArticleVisibleWithPublishCheck.
            /// </summary>
            public bool IsArticleVisibleOnDayChecked(CalendarArticle a) {
                DateTime day = RenderArgs.Day.Date;
                if (Calendar.GetCalendarSettings().ShowEventsBypublishDate &&
                    a.PublishDate.Date == a.StartDate.Date &&
                    day.ToShortDateString() == a.StartDate.Date.ToShortDateString()) {
                    return false;
                }
                if (!a.EventArticle || a.StartDate.Date > day || a.EndDate.Date < day) {
                    return false;
                }
                DateTime selectedDate = Calendar.GetSelectedDate().Date;
                return a.StartDate.Date >= selectedDate || a.EndDate.Date >= selectedDate;
            }

            /// <summary>
            /// Same test as IsArticleEventOnDay.
            /// </summary>
            public bool IsArticleEventSpanningDay(CalendarArticle a) {
                DateTime day = RenderArgs.Day.Date;
                if (Calendar.GetCalendarSettings().ShowEventsBypublishDate &&
                    a.PublishDate.Date == a.StartDate.Date &&
                    day.ToShortDateString() == a.StartDate.Date.ToShortDateString()) {
                    return false;
                }
                return a.EventArticle && a.StartDate.Date <= day && a.EndDate.Date >= day;
            }

            /// <summary>
            /// Same test as IsArticleNonEventPublishedDay.
            /// </summary>
            public bool IsArticleNonEventPublishedOnDay(CalendarArticle a) {
                return !a.EventArticle && a.PublishDate.Date == RenderArgs.Day.Date;
            }
        }
    }
}
