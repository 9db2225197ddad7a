using System;

namespace Renvetec.Controls
{
    /// <summary>
    /// Represents a range of dates.
    /// </summary>
    public class DateRange : IFormattable, IComparable {
        private DateTime startDate;
        private DateTime endDate;

        /// <summary>
        /// Initializes a new instance of the DateRange class.
        /// </summary>
        public DateRange() : this(DateTime.MinValue, DateTime.MaxValue) { }

        /// <summary>
        /// Initializes a new instance of the DateRange class.
        /// </summary>
        /// <param name="other"> The DateRange to make a copy of.</param>
        public DateRange(DateRange other) : this(other.StartDate, other.EndDate) { }

        /// <summary>
        /// Initializes a new instance of the DateRange class.
        /// </summary>
        /// <param name="start">The start of the range.</param>
        /// <param name="end">The end of the range.</param>
        public DateRange(DateTime start, DateTime end) {
            // No check that start is before end.
            this.StartDate = start;
            this.EndDate = end;
        }

        /// <summary>
        /// Gets the time span covered by this range.
        /// </summary>
        /// <returns>The TimeSpan.</returns>
        public TimeSpan GetTimeSpan() {
            // Negative when EndDate is before StartDate, since the dates are stored as given.
            return this.EndDate.Subtract(this.StartDate);
        }

        /// <summary>
        /// Tests if given value is inside this range.
        /// </summary>
        /// <param name="value">The value to test.</param>
        /// <returns>True if the value falls inside this range.</returns>
        public bool IsInRange(DateTime value) {
            // Both ends are inclusive.
            return value >= this.StartDate && value <= this.EndDate;
        }
        /// <summary>
        /// Tests if the given DateRange reaches into this range.
        /// </summary>
        /// <param name="range">The DateRange to test.</param>
        /// <returns>True if the range ends after this range starts and starts before this range ends.</returns>
        public bool IsInRange(DateRange range) {
            // Strict comparisons, so a range ending exactly at StartDate or starting exactly at
            // EndDate does not count.
            return range.EndDate > StartDate && range.StartDate < EndDate;
        }

        /// <summary>
        /// Returns a formatted string representing this range.
        /// </summary>
        /// <returns>The date range as a string.</returns>
        public override string ToString() {
            return string.Format("{0} - {1}", this.StartDate, this.EndDate);
        }

        /// <summary>
        /// Tests if another DateRange overlaps this DateRange.
        /// </summary>
        /// <param name="value">The DateRange to test.</param>
        /// <returns>True if the ranges overlap.</returns>
        public bool IsOverlapping(DateRange value) {
            // Touching endpoints count as overlap here, unlike the strict test in
            // IsInRange(DateRange). The third test catches a value that encloses this range: this
            // 5..6 against 1..10 has neither end of value inside, but 5 falls inside value.
            return IsInRange(value.StartDate) || IsInRange(value.EndDate) || value.IsInRange(this.StartDate);
        }

        /// <summary>
        /// Returns a DateRange big enough to combine two ranges.
        /// !Ranges do not need to overlap.
        /// </summary>
        /// <param name="value">The DateRange to combine.</param>
        /// <returns>DateRange containing both ranges.</returns>
        public DateRange Combine(DateRange value) {
            // Takes the earlier start and the later end, so any gap is absorbed: 1..3 combined
            // with 7..9 gives 1..9.
            DateTime start = this.StartDate < value.StartDate ? this.StartDate : value.StartDate;
            DateTime end = this.EndDate > value.EndDate ? this.EndDate : value.EndDate;
            return new DateRange(start, end);
        }

        #region IComparable Members

        /// <summary>
        /// Default comparison for dates.
        /// </summary>
        /// <param name="obj">Object to compare to.</param>
        /// <returns>-1, 0, or 1.</returns>
        public int CompareTo(object obj) {
            DateRange comp = obj as DateRange;
            // A null or non-DateRange argument throws rather than being ordered.
            if (comp == null) throw new InvalidOperationException("Could not compare types.");
            // Orders by start, then by end: 1..5 sorts before 1..8, which sorts before 2..3.
            int result = StartDate.CompareTo(comp.StartDate);
            return (result == 0) ? EndDate.CompareTo(comp.EndDate) : result;
        }

        #endregion

        #region IFormattable Members

        /// <summary>
        /// Gets the string representation of this DateRange.
        /// </summary>
        /// <param name="format">A string representing different ways to format the DateRange.</param>
        /// <param name="formatProvider">Object used to convert this DateRange into a string.</param>
        /// <returns>String representing this DateRange.</returns>
        string IFormattable.ToString(string format, IFormatProvider formatProvider) {
            // The format is a composite format string with {0} as the start and {1} as the end,
            // not a date pattern like "d".
            if (string.IsNullOrEmpty(format)) format = "{0} - {1}";
            return string.Format(formatProvider, format, this.StartDate, this.EndDate);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the start of the range.
        /// </summary>
        public DateTime StartDate {
            get { return startDate; }
            set { startDate = value; }
        }

        /// <summary>
        /// Gets or sets the end of the range.
        /// </summary>
        public DateTime EndDate {
            get { return endDate; }
            set { endDate = value; }
        }

        /// <summary>
        /// Gets a value indicating whether the start of this range is the smallest possible date.
        /// </summary>
        public bool HasStartDate {
            get { return StartDate == DateTime.MinValue; }
        }

        /// <summary>
        /// Gets a value indicating whether the end of this range is the largest possible date.
        /// </summary>
        public bool HasEndDate {
            get { return EndDate == DateTime.MaxValue; }
        }

        #endregion

    }
}
