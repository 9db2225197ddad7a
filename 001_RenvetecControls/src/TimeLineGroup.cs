using System;
using System.Collections.Generic;

using SeldaVio.Collections;

using System.Drawing;

namespace Renvetec.Controls
{
    /// <summary>
    /// Groups a set of date ranges together using the same color.
    /// </summary>
    public class TimeLineGroup
    {
        private readonly SortedArrayList _dateRanges = new SortedArrayList();

        private string groupName;

        /// <summary>
        /// Function that returns the color that appends to the given
        /// date range. This function returns the same color for all
        /// date ranges (passed color), so use the constructor that 
        /// takes a function for more specialized coloring.
        /// </summary>
        private Func<DateRange, Color> getColor;

        /// <summary>
        /// Constructs a named TimeLineGroup that uses a given color for 
        /// date range instances.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="color"></param>
        public TimeLineGroup(string name, Color color)
        {
            // Duplicate ranges are rejected by the sorted list, so adding the same range twice
            // leaves one entry and Count unchanged.
            _dateRanges.AllowDuplicates = false;
            GroupName = name;
            // Every range in this group gets the same color captured here; assign GetColor later
            // to color ranges individually.
            GetColor = delegate(DateRange dateRange) { return color; };
        }


        public TimeLineGroup(string name,
            Func<DateRange, Color> colorFunc)
        {
            _dateRanges.AllowDuplicates = false;
            GroupName = name;
            // A null function falls back to green for every range, so GetColor is never null after
            // construction.
            GetColor = colorFunc ??
                delegate(DateRange dateRange) { return Color.Green; };
        }


        /// <summary>
        /// Add a date range to this group.
        /// </summary>
        /// <param name="range"></param>
        public void AddRange(DateRange range)
        {
            _dateRanges.Add(range);
        }

        /// <summary>
        /// Removes a date range to this group if it
        /// exists. 
        /// </summary>
        /// <param name="range"></param>
        public void RemoveRange(DateRange range)
        {
            _dateRanges.Remove(range);
        }

        /// <summary>
        /// Clear all date ranges in this group.
        /// </summary>
        public void Clear()
        {
            _dateRanges.Clear();
        }

        public string GroupName
        {
            get { return groupName; }
            // The name is fixed at construction; there is no public way to rename a group.
            private set { groupName = value; }
        }

        public Func<DateRange, Color> GetColor
        {
            get { return getColor; }
            set { getColor = value; }
        }

        /// <summary>
        /// Gets an array of the date range instances in this group.
        /// </summary>
        public DateRange[] DateRanges
        {
            get
            {
                // Returns a new array in the list's sorted order each call; callers can modify it
                // without affecting the group.
                return (DateRange[])Core.Utilities.ToArray(_dateRanges, typeof(DateRange));
            }
        }

        /// <summary>
        /// Gets the number of date range instances in this group.
        /// </summary>
        public int Count
        {
            get
            {
                return _dateRanges.Count;
            }
        }

    }
}
