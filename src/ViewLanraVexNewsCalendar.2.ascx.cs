/*
 * Builds pieces of a news calendar view. It fills month-level placeholders in template text,
 * records category names and their CSS class names from XML category nodes, formats the text for
 * an article's date range, and loads calendar data from the news controller or the DNN cache.
 * Template filling and range formatting return strings, while the other two methods change
 * instance state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DotNetNuke.Common;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Modules.Actions;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Services.Localization;
using EvriRen.Modules.LanraVexNews.Library.Core;
using EvriRen.Modules.LanraVexNews.NewsDataController;
using System.Xml.Linq;
using System.Web.UI;
using System.Threading;
using System.Security;

using static ResourceStrings.StringTable;
namespace EvriRen.Modules.LanraVexNews.Calendar
{
    public partial class ViewLanraVexNewsCalendar : NewsBase, IActionable
    {
        /// <summary>
        /// Each token definition whose label equals one of the looked-up names replaces every
        /// occurrence of its placeholder in s. A label that matches no branch leaves s as it was,
        /// and s is returned only after every definition has been applied.
        /// </summary>
        private string ApplyMonthTokens(List<TemplateToken> tokenDefinitions, string s, ArticlesArchiveMonth archMonth, int? yearWeek)
        {
            foreach (TemplateToken tokenDef in tokenDefinitions)
            {
                string itemTokenName = tokenDef.GetLabel();
                if (itemTokenName == Lookup(244))
                {
                    // The link is built from the archive year and the instance fields
                    // displayedDayCount and dayOffset, not from the month's own data, so those
                    // fields must already be set when this runs.
                    s = s.Replace(Lookup(394), BuildCalendarArticleUrl(archMonth.Year, displayedDayCount, dayOffset));
                }
                else if (itemTokenName == Lookup(264))
                {
                    UmAlQuraCalendar umAlQuraCalendar = new UmAlQuraCalendar();
                    // The converted year is used only when the culture name starts with the
                    // looked-up prefix and the culture's calendar is UmAlQuraCalendar. Any other
                    // culture gets the Gregorian year unchanged.
                    if (Thread.CurrentThread.CurrentCulture.Name.ToLowerInvariant().StartsWith(Lookup(448)) && Thread.CurrentThread.CurrentCulture.Calendar.GetType() == typeof(UmAlQuraCalendar))
                    {
                        // The Gregorian date 2 January of the archive year is converted, and
                        // GetYear returns the Um Al-Qura year containing that day. It throws
                        // ArgumentOutOfRangeException for dates outside that calendar's supported
                        // range.
                        DateTime archiveYearShamsiStart = new DateTime(archMonth.Year, 1, 2);
                        int archiveYearShamsiValue = umAlQuraCalendar.GetYear(archiveYearShamsiStart);
                        s = s.Replace(Lookup(456), archiveYearShamsiValue.ToString());
                    }
                    else
                    {
                        s = s.Replace(Lookup(456), archMonth.Year.ToString());
                    }
                }
                else if (itemTokenName == Lookup(276))
                {
                    // yearWeek is nullable, and a null value's ToString() is an empty string, so
                    // the placeholder is then removed rather than filled.
                    s = s.Replace(Lookup(502), yearWeek.ToString());
                }
                else if (itemTokenName == Lookup(312))
                {
                    s = s.Replace(Lookup(572), archMonth.MonthLink);
                }
                else if (itemTokenName == Lookup(334))
                {
                    s = s.Replace(Lookup(628), archMonth.MonthText);
                }
                else if (itemTokenName == Lookup(356))
                {
                    s = s.Replace(Lookup(684), archMonth.ArticlesCount.ToString());
                }
            }

            return s;
        }

        /// <summary>
        /// Does nothing for a null or empty element. Each child must carry the attribute read here,
        /// because its value is the key for both the name list and the CSS class dictionary.
        /// </summary>
        private void RegisterCategories(XElement element, ref List<string> categoriesNames)
        {
            if (element != null && !element.IsEmpty)
            {
                foreach (XElement categoryNode in element.Elements())
                {
                    if (!categoriesNames.Contains(categoryNode.Attribute(Lookup(756)).Value))
                    {
                        categoriesNames.Add(categoryNode.Attribute(Lookup(756)).Value);
                    }

                    // The dictionary entry is added only the first time a key is seen, so a later
                    // node with the same key but a different second attribute keeps the first
                    // class name.
                    if (!GetArticleCategoryCssClass2().diCategoryCssClassName.ContainsKey(categoryNode.Attribute(Lookup(756)).Value))
                    {
                        GetArticleCategoryCssClass2().diCategoryCssClassName.Add(categoryNode.Attribute(Lookup(756)).Value, Lookup(764) + EvriRen.Modules.LanraVexNews.StringHelpers.CleanCssClassName(categoryNode.Attribute(Lookup(794)).Value) + Lookup(84) + categoryNode.Attribute(Lookup(756)).Value);
                    }
                }
            }
        }

        /// <summary>
        /// When showTimeStamps is true only dates are emitted, and when it is false times are
        /// included. forCaption adds the end part after a separator. For example, 5 March 10:00 to
        /// 5 March 12:00 with showTimeStamps false and forCaption true gives date, separator,
        /// 10:00, separator, 12:00, all in the current culture's short formats.
        /// </summary>
        private string FormatDateRange(DateTime dtFrom, DateTime dtTo, bool showTimeStamps, bool forCaption)
        {
            if (showTimeStamps && dtFrom.Date == dtTo.Date)
            {
                return dtFrom.ToShortDateString();
            }
            else if (showTimeStamps && dtFrom.Date < dtTo.Date)
            {
                return dtFrom.ToShortDateString() + (forCaption ? Lookup(806) + dtTo.ToShortDateString() : "");
            }
            else if (dtFrom.Date == dtTo.Date)
            {
                return dtFrom.ToShortDateString() + Lookup(816) + dtFrom.ToShortTimeString() + (forCaption ? Lookup(806) + dtTo.ToShortTimeString() : "");
            }
            else if (dtFrom.Date < dtTo.Date)
            {
                return dtFrom.ToShortDateString() + Lookup(816) + dtFrom.ToShortTimeString() + (forCaption ? Lookup(806) + dtTo.ToShortDateString() + Lookup(816) + dtTo.ToShortTimeString() : "");
            }
            else
            {
                // Reached only when dtFrom falls on a later date than dtTo.
                return dtFrom.ToString();
            }

        }

        /// <summary>
        /// Sets either calendar articles or calendar days, depending on instance type and cache
        /// state.
        /// </summary>
        private void LoadCalendarData(CalendarDateRange data, CalendarDateRange data2, bool unpublished, bool useCache)
        {
            if (GetCalendarSettings().IsSocialInstance)
            {
                // LanguageId is checked before CategoryId, so it wins when both are set. If both
                // are zero on a social instance, nothing is loaded.
                if (LanguageId != 0)
                {
                    SetCalendarArticles(GetNewsController().GetCalendarData(GetCalendarSettings(), data.GetStart(), data.GetEnd(), data2.GetStart(), data2.GetEnd(), 0, LanguageId, unpublished, GetSelectedCategoryId()));
                    return;
                }

                if (CategoryId != 0)
                {
                    SetCalendarArticles(GetNewsController().GetCalendarData(GetCalendarSettings(), data.GetStart(), data.GetEnd(), data2.GetStart(), data2.GetEnd(), CategoryId, 0, unpublished, GetSelectedCategoryId()));
                    return;
                }

            }
            else
            {
                if (useCache)
                {
                    // A cache miss queries the controller but does not store the result here. On a
                    // hit, the 'as' cast yields null if the cached object is not a
                    // List<CalendarDay>.
                    object cachedData = DataCache.GetCache(BuildArchiveCacheKey());
                    if (cachedData == null)
                    {
                        SetShowUpcomingEvents(true);
                        SetCalendarArticles(GetNewsController().GetCalendarData(GetCalendarSettings(), data.GetStart(), data.GetEnd(), data2.GetStart(), data2.GetEnd(), 0, 0, unpublished, GetSelectedCategoryId()));
                        return;
                    }
                    else
                    {
                        SetIsEventsEnabled(true);
                        SetCalendarDays(cachedData as List<CalendarDay>);
                        return;
                    }
                }

                // Uncached path for non-social instances, with both language and category filters
                // passed as 0.
                SetCalendarArticles(GetNewsController().GetCalendarData(GetCalendarSettings(), data.GetStart(), data.GetEnd(), data2.GetStart(), data2.GetEnd(), 0, 0, unpublished, GetSelectedCategoryId()));
            }
        }
    }
}
