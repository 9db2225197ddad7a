/*
 * Builds short text summaries of recording schedule recurrences and drives WPF bindings that
 * switch on a recurrence mode. A pattern is classified from the counts of its days of month,
 * weekdays and months, and that mode then picks the text format. A monthly interval is inferred
 * from how many months a pattern holds, and the reverse call spreads months out from the current
 * month. Two value converters compare a mode, given as a name or an enum value, and return a bool
 * or a Visibility.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SeldaVio.Renvetec.Recording;
using System.Globalization;
using System.Windows.Data;
using System.Windows;

namespace QuaviZa
{
    static class RecurrencePatternHelper
    {
        /// <summary>
        /// Three-letter labels for the weekly summary; every DayOfWeek value is a key.
        /// </summary>
        private static readonly Dictionary<DayOfWeek, string> DaysOfWeekAbbrev = new Dictionary<DayOfWeek, string>()
        {
            { DayOfWeek.Sunday, "Sun" },
            { DayOfWeek.Monday, "Mon" },
            { DayOfWeek.Tuesday, "Tue" },
            { DayOfWeek.Wednesday, "Wed" },
            { DayOfWeek.Thursday, "Thu" },
            { DayOfWeek.Friday, "Fri" },
            { DayOfWeek.Saturday, "Sat" }
        };

        public static string GetRecurrencePatternString(List<int> daysOfMonth, List<DayOfWeek> daysOfWeek, List<Month> months)
        {
            var mode = CalculateRecurrencePatternMode(daysOfMonth, daysOfWeek, months);
            return GetRecurrencePatternString(mode, daysOfMonth, daysOfWeek, months);
        }

        /// <summary>
        /// Checks run in order and the first match wins. No items at all is Daily, and weekdays
        /// alone is Weekly. Exactly one day and one month is Yearly, whatever the weekdays. One day
        /// across several months with no weekdays is Monthly. For example, one day and three months
        /// gives Monthly, while one day and no months throws NotSupportedException.
        /// </summary>
        public static RecurrencePatternMode CalculateRecurrencePatternMode(List<int> daysOfMonth, IEnumerable<DayOfWeek> daysOfWeekItems, List<Month> months)
        {
            
            var daysOfWeek = daysOfWeekItems.ToList();

            if (daysOfMonth.Count == 0 && daysOfWeek.Count == 0 && months.Count == 0)
                return RecurrencePatternMode.Daily;

            if (daysOfWeek.Count > 0 && daysOfMonth.Count == 0 && months.Count == 0)
                return RecurrencePatternMode.Weekly;

            if (daysOfMonth.Count == 1 && months.Count == 1)
                return RecurrencePatternMode.Yearly;

            if (daysOfWeek.Count == 0 && daysOfMonth.Count == 1 && months.Count > 1)
                return RecurrencePatternMode.Monthly;

            throw new NotSupportedException();
        }

        public static string GetRecurrencePatternString(RecurrencePatternMode mode, IEnumerable<int> days, IEnumerable<DayOfWeek> daysOfWeek, List<Month> months)
        {
            // An empty day or month list makes First throw InvalidOperationException, which is
            // caught and shown as "Invalid"; the NotSupportedException for an unknown mode is not
            // caught.
            try
            {
                switch (mode)
                {
                    case RecurrencePatternMode.Daily:
                        return string.Empty;

                    case RecurrencePatternMode.Weekly:
                        // Weekdays keep their given order, so Monday and Wednesday give "Mon Wed".
                        return string.Join(" ", daysOfWeek.Select(day => DaysOfWeekAbbrev[day]));

                    case RecurrencePatternMode.Monthly:
                        // Only the first day is used; day 15 with four months gives "Day 15 of
                        // every 3 months".
                        return string.Format("Day {0} of every {1} months", days.First(), CalculateMonthlyInterval(months));

                    case RecurrencePatternMode.Yearly:
                        return string.Format("Every {0} {1}", months.First(), days.First());

                    default:
                        throw new NotSupportedException();
                }
            }
            catch (InvalidOperationException /* .First() was empty */) { return "Invalid";  }
        }
        
        /// <summary>
        /// Returns 12 divided by the month count when the count is 2, 3, 4, 6 or 12, so 6 months
        /// gives 2; a single month or any other count gives 0.
        /// </summary>
        public static int CalculateMonthlyInterval(IEnumerable<Month> months)
        {
            switch (months.Count())
            {
                case 12: return 1;
                case 6: return 2;
                case 4: return 3;
                case 3: return 4;
                case 2: return 6;
            }
            return 0;
        }
        /// <summary>
        /// Yields month indexes 0 to 11, starting at the current UTC month and stepping by interval
        /// with wraparound. Because this is an iterator, the range check and the clock read happen
        /// on first enumeration, not at the call. With March current (index 2) and interval 4, it
        /// yields 2, 6 and 10.
        /// </summary>
        public static IEnumerable<Month> CalculateMonthsForInterval(int interval)
        {
            if (interval < 1 || interval > 6)
                throw new ArgumentOutOfRangeException("interval");

            for (int i = (int)DateTime.UtcNow.Month - 1, n = 0; n < 12; n += interval )
            {
                yield return (Month)((i + n) % 12);
            }
        }
    }

    public class RecurrencePatternModeToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var targetMode = ToRecurrencePatternMode(parameter);
            var mode = ToRecurrencePatternMode(value);
            return targetMode == mode;
        }

        /// <summary>
        /// A known mode name maps to its value; anything else is unboxed as a
        /// RecurrencePatternMode, and a null argument throws on ToString.
        /// </summary>
        private static RecurrencePatternMode ToRecurrencePatternMode(object parameter)
        {
            switch (parameter.ToString())
            {
                case "Daily": return RecurrencePatternMode.Daily;
                case "Weekly": return RecurrencePatternMode.Weekly;
                case "Monthly": return RecurrencePatternMode.Monthly;
                case "Yearly": return RecurrencePatternMode.Yearly;
                default: return (RecurrencePatternMode)parameter;
            }
        }

        /// <summary>
        /// Only a true value, such as from a checked radio button, writes the parameter back; false
        /// leaves the source unchanged through Binding.DoNothing.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is bool && (bool)value))
                return Binding.DoNothing;
            return parameter;
        }
    }
    public class RecurrencePatternModeToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var targetMode = ToRecurrencePatternMode(parameter);
            var mode = ToRecurrencePatternMode(value);
            return targetMode == mode ? Visibility.Visible : Visibility.Collapsed;
        }

        private static RecurrencePatternMode ToRecurrencePatternMode(object parameter)
        {
            switch (parameter.ToString())
            {
                case "Daily": return RecurrencePatternMode.Daily;
                case "Weekly": return RecurrencePatternMode.Weekly;
                case "Monthly": return RecurrencePatternMode.Monthly;
                case "Yearly": return RecurrencePatternMode.Yearly;
                default: return (RecurrencePatternMode)parameter;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return parameter;
        }
    }
}
