/*
 * Wraps an NSM file result as a date range that spans its start and end times. It supplies two
 * static colour functions, one by priority and one by event type. Their Func<DateRange, Color>
 * shape fits the colorFunc parameter of TimeLine.AddGroup, so a timeline row can paint each range
 * from the entry behind it.
 */
using System.Drawing;
using Renvetec.Core;
using SeldaVio.Renvetec.Nsm;

namespace Renvetec.Controls
{
    #region NsmFileResultDateRange Class

    /// <summary>
    /// NSM related date range.
    /// </summary>
    public class NsmFileResultDateRange : DateRange
    {
        #region Member Variables

        private NsmFileResult _entry;

        #endregion

        #region Constructors

        // Constructor.
        public NsmFileResultDateRange(NsmFileResult entry)
            : base(entry.StartTime, entry.EndTime)
        {
            // Entry is publicly settable, so the colour functions read whatever entry is current,
            // while the dates stay those given to the base constructor.
            Entry = entry;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// NSM File Result Event.
        /// </summary>
        public NsmFileResult Entry
        {
            get { return _entry; }
            set { _entry = value; }
        }

        #endregion

        #region Color Functions

        /// <summary>
        /// Return color by priority.
        /// </summary>
        public static Color ColorByPriority(DateRange range)
        {
            // Both functions accept the base type but read Entry, so they expect ranges created by
            // this class.
            var nsmRange = range as NsmFileResultDateRange;
            ArgHelper.BreakIf(nsmRange == null);

            // Matching ignores case through ToLower, so "HIGH" paints red; any value other than
            // high, medium or low paints black.
            switch (nsmRange.Entry.Priority.ToLower())
            {
                case "high":
                    return Color.Red;
                case "medium":
                    return Color.Orange;
                case "low":
                    return Color.Yellow;
                default:
                    return Color.Black;
            }
        }

        /// <summary>
        /// Return color by type.
        /// </summary>
        public static Color ColorByType(DateRange range)
        {
            var nsmRange = range as NsmFileResultDateRange;
            ArgHelper.BreakIf(nsmRange == null);

            // Always paint future events light coral.
            if (range.EndDate > System.DateTime.Now)
                return Color.LightCoral;

            // Ranges ending after now, including ones already started, never reach this switch.
            // Every "record" is stripped after lowering, so "MotionRecord" becomes "motion" and
            // paints dark blue; mark and manual share orange, and unknown types paint black.
            switch (nsmRange.Entry.EventType.ToLower().Replace("record", ""))
            {
                case "timed":
                    return Color.DarkGreen;
                case "motion":
                    return Color.DarkBlue;
                case "alarm":
                    return Color.Red;
                case "analytic":
                    return Color.Purple;
                case "mark":
                case "manual":
                    return Color.Orange;
                default:
                    return Color.Black;
            }
        }

        #endregion
    }
    #endregion

}
