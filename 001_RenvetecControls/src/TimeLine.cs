using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Renvetec.Core;

namespace Renvetec.Controls
{
    /// <summary>
    /// A TimeLine is a Windows Form control which allows the caller
    /// to visually display multiple timelines -- date/time -- where 
    /// date ranges are described by a color-coded range and text values 
    /// assigned to those date ranges.
    /// </summary>
    public class TimeLine : Control
    {
        #region Members

        private Container components;

        private DateTime _maxDate;
        private DateTime _minDate;
        private int _gapThresholdMs;

        DateRange _visibleRange;
        readonly ArrayList _timeLines = new ArrayList();
        Point _grabPoint = Point.Empty;
        DateRange _grabRange;
        Point _mouseLocation;
        #endregion

        #region "Constructors"

        /// <summary>
        /// Constructor initializes the TimeLine member variables
        /// </summary>
        public TimeLine()
            : base()
        {
            // The visible range is always clamped into the window MinDate..MaxDate.
            _maxDate = DateTime.Parse("2070/01/01");
            _minDate = DateTime.Parse("1970/01/01");
            
            // Starts by showing the current calendar day.
            _visibleRange = new DateRange(DateTime.Today, DateTime.Today.AddDays(1));

            InitializeComponent();
        }
        #endregion

        /// <summary>
        /// Cleanup any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Visual Studio generated code
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Integer division over the group count. For example, a height of 100 with 3 groups gives
        /// 33 px rows and leaves 1 px unused. Callers must ensure at least one group exists.
        /// </summary>
        public int RowHeight
        {
            get
            {
                return (Height / _timeLines.Count);
            }
        }

        /// <summary>
        /// For example, a 24 h range over 1440 px gives 60,000 ms per pixel.
        /// </summary>
        private double MillisecondsPerPixel
        {
            get
            {
                return VisibleRange.GetTimeSpan().TotalMilliseconds / Width;
            }
        }
        #endregion

        #region "Public Methods"

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            Invalidate();
        }

        #region OnPaint and paint related functions

        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);

            // Must run before anything reads RowHeight, which divides by the group count.
            if (_timeLines.Count <= 0) 
                return;

            int y = 0;

            var graphics = pe.Graphics;

            // A zero-length visible range has no scale to paint with.
            if (MillisecondsPerPixel == 0f)
                return;

            // Iterate through all of the timelines to create a layered effect, 
            // where the first timeline appears above the second (and so on).
            foreach (TimeLineGroup group in TimeLines)
                y = PaintTimeLineGroup(graphics, y, group);
        }
        
        /// <summary>
        /// Paints one row at y and returns the y of the next row. Time that is already painted is
        /// not painted again, so where ranges overlap, the earlier entry's colour wins.
        /// </summary>
        private int PaintTimeLineGroup(Graphics graphics, int y, TimeLineGroup group)
        {
            int rowHeight = RowHeight;

            DateRange visibleRange = VisibleRange;

            // Keep track of the last painted time so we can be know where to stop painting.
            DateTime lastPaintedTime = visibleRange.StartDate;

            // Iterate through all of the date ranges from the visible 
            // range start to the visible range end.
            foreach(var entry in group.DateRanges.Where(visibleRange.IsInRange))
            {
                // Select the color for this range.
                SolidBrush rangeBrush = new SolidBrush(group.GetColor(entry));

                // An entry that ends at or before the last painted time is skipped. One that
                // overlaps it is clipped to start there.
                DateTime startTime;
                
                // Look for range start.
                if (entry.StartDate > lastPaintedTime)
                    startTime = entry.StartDate;
                else if (entry.EndDate > lastPaintedTime)
                    startTime = lastPaintedTime;
                else
                    continue;

                if (startTime < visibleRange.StartDate)
                    startTime = visibleRange.StartDate;

                // Clipped to the visible end so the rectangle never runs past the control.
                DateTime endTime = (entry.EndDate > visibleRange.EndDate) ?
                    visibleRange.EndDate : entry.EndDate;

                int startX = TimeToX(startTime);
                int endX = TimeToX(endTime);

                // Adjust DateRanges that are too close together to look like one.
                if (GapThresholdMs > 0)
                {
                    // handle single pixel gaps
                    double gap = startTime.Subtract(lastPaintedTime).TotalMilliseconds;
                    // A real gap longer than the threshold that rounds to the same pixel as the
                    // previous end is pushed one pixel right. This keeps a visible 1 px break
                    // between ranges that would otherwise merge.
                    if (gap > GapThresholdMs)
                    {
                        int lastPaintedPixel = TimeToX(lastPaintedTime);
                        if (lastPaintedPixel == startX)
                        {
                            startX++;
                            // startTime is recomputed from the shifted pixel so the test below
                            // uses the moved start.
                            startTime = visibleRange.StartDate.AddMilliseconds(startX * MillisecondsPerPixel);
                            lastPaintedTime = startTime;
                        }
                    }
                }

                // The one-pixel shift can move the start past a short entry's end. Such an entry
                // is dropped.
                if (startTime >= endTime)
                    continue;

                lastPaintedTime = endTime;

                // A range shorter than a pixel is still drawn 1 px wide, so brief recordings stay
                // visible.
                if (endX > startX) // more than one consecutive pixel
                {
                    graphics.FillRectangle(rangeBrush,
                         startX, y, endX - startX, rowHeight);
                }
                else // only one pixel
                {
                    graphics.FillRectangle(rangeBrush,
                         startX, y, 1, rowHeight);
                }

                // Nothing to the right of the visible end can be painted, so the loop stops.
                if (endTime >= visibleRange.EndDate)
                    break;
            }

            // The label is drawn after the ranges so it sits on top of them.
            PrintLabel(graphics, y, rowHeight, group.GroupName);


            return y + rowHeight;
        }

        private void PrintLabel(Graphics graphics, int rowY, int rowHeight, string label)
        {
            var labelSize = graphics.MeasureString(label, Font);

            // Inset 5 px from the left and centred vertically in the row.
            var labelPoint = new PointF(5, rowY + (rowHeight - labelSize.Height) / 2);

            // The shadow uses 70% of the fore colour's alpha and is drawn 1 px down and right,
            // before the text.
            var shadowColor = Color.FromArgb((int)(0.7 * ForeColor.A), ForeColor);

            // shadow
            graphics.DrawString(label, Font, new SolidBrush(shadowColor), labelPoint.X + 1, labelPoint.Y + 1);
            // text
            graphics.DrawString(label, Font, new SolidBrush(ForeColor), labelPoint);
        }

        /// <summary>
        /// Convert time value to control X coordinate.
        /// </summary>
        private int TimeToX(DateTime time)
        {
            // Using the same 60,000 ms per pixel, a time 1 h after the visible start maps to x =
            // 60.
            return (int)Math.Round(time.Subtract(VisibleRange.StartDate).TotalMilliseconds / MillisecondsPerPixel);
        }
        #endregion

        #region Mouse Events
        
        /// <summary>
        /// Capture the location where the time line was clicked because when we move the mouse 
        /// we will need to know where the clicker "grabbed" the time line.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            if (e.Button != MouseButtons.Left)
                return;

            Cursor = Resources.Grabbing;

            // The drag is measured from this point and from the range saved beside it. Each move
            // recomputes from the snapshot, so rounding does not build up.
            _grabPoint = new Point(e.X, e.Y);
            _grabRange = VisibleRange;
        }

        /// <summary>
        /// Restore Cursor on mouse up.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            // Runs for any button, which ends a drag whichever button is released.
            Cursor = Resources.Grab;

            _grabPoint = Point.Empty;
            _grabRange = null;
        }

        /// <summary>
        /// Make sure to focus the control so that it receives mouse wheel events.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);

            Cursor = Resources.Grab;
            Focus();
        }


        /// <summary>
        /// Implement "grabber" user interface (mouse down and drag).  
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            _mouseLocation = e.Location;

            if (_grabRange == null) // We are not grab/dragging via mouse-down.
                return;

            var currentSpan = _grabRange.GetTimeSpan();

            // How many milliseconds per pixel over the range?
            double millisecondsPerPixel = currentSpan.TotalMilliseconds / Width;

            // Dragging right gives a negative distance and moves the range earlier in time. With
            // 60,000 ms per pixel, a 10 px drag to the right shifts it 10 minutes back.
            double pixelDistanceMoved = _grabPoint.X - e.X;

            var newVisibleRange = new DateRange(
                _grabRange.StartDate.AddMilliseconds(millisecondsPerPixel * pixelDistanceMoved),
                _grabRange.EndDate.AddMilliseconds(millisecondsPerPixel * pixelDistanceMoved));

            // At either limit the span is kept by moving the other end. The span is cut only if it
            // is wider than MinDate..MaxDate.
            if (newVisibleRange.StartDate < MinDate)
            {
                newVisibleRange.StartDate = MinDate;
                newVisibleRange.EndDate = newVisibleRange.StartDate.Add(currentSpan);

                if (newVisibleRange.EndDate > MaxDate)
                    newVisibleRange.EndDate = MaxDate;
            }
            else if (newVisibleRange.EndDate > MaxDate)
            {
                newVisibleRange.EndDate = MaxDate;
                newVisibleRange.StartDate = newVisibleRange.EndDate.Subtract(currentSpan);

                if (newVisibleRange.StartDate < MinDate)
                    newVisibleRange.StartDate = MinDate;
            }

            VisibleRange = newVisibleRange;
        }

        /// <remarks>
        /// Zooms in around the mouse position or zooms out around the center of the visible range.
        /// </remarks>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);

            var delta = 120;

            // One notch (Delta 120) is one step, and wheeling forward gives a negative step. A
            // Delta smaller than 120 rounds to 0 and is ignored.
            var movement = 0 - (e.Delta / delta);

            if (movement == 0)
                return;

            // Capped at 10 steps either way.
            if (movement > 10)
                movement = 10;
            else if (movement < -10)
                movement = -10;

            DateTime center;

            double percent = 1;

            if (movement < 0)
            {
                // Zoom in: each side shrinks toward the mouse time by n/(n+1). One step halves
                // both sides, and two steps keep a third of each.
                percent = 0 - Math.Abs(movement) / (Math.Abs(movement) + 1d);
                center = GetTimeAtPoint(new Point(e.X, e.Y));
            }
            else
            {
                // Zoom out: each side grows by n² times its length around the centre. One step
                // doubles the span, and two steps make it five times as wide.
                percent = (int)Math.Pow(movement, 2);
                var currentSpan = VisibleRange.GetTimeSpan();
                center = VisibleStartDate.AddMilliseconds(currentSpan.TotalMilliseconds / 2);
            }

            // These are the two sides of the range on either side of the zoom centre.
            var leftRange = new DateRange(VisibleStartDate, center);
            var rightRange = new DateRange(center, VisibleEndDate);

            var leftSpan = leftRange.GetTimeSpan();
            var rightSpan = rightRange.GetTimeSpan();

            var newMinDate = VisibleStartDate.AddMilliseconds(leftSpan.TotalMilliseconds * -percent);
            var newMaxDate = VisibleEndDate.AddMilliseconds(rightSpan.TotalMilliseconds * percent);

            // Make sure zooming out actually widens the range.
            if (percent > 0)
            {
                if (newMinDate == VisibleStartDate)
                    newMinDate = VisibleStartDate.AddMilliseconds(1 * -percent);

                if (newMaxDate == VisibleEndDate)
                    newMaxDate = VisibleEndDate.AddMilliseconds(1 * percent);
            }

            // Keep the new range within the allowed dates.
            if (newMinDate < MinDate) newMinDate = MinDate;
            if (newMaxDate > MaxDate) newMaxDate = MaxDate;

            // The setter clamps to MinDate and MaxDate again and swaps a reversed range.
            VisibleRange = new DateRange(newMinDate, newMaxDate);
        }

        /// <summary>
        /// Convert the X position to a time.
        /// </summary>
        public DateTime GetTimeAtPoint(Point p)
        {
            var visibleSpan = VisibleRange.GetTimeSpan();
            // How many milliseconds per pixel over the range?
            double millisecondsPerPixel = visibleSpan.TotalMilliseconds / Width;

            return VisibleStartDate.AddMilliseconds(millisecondsPerPixel * p.X);
        }
        #endregion

        #region Public Events

        public event EventHandler VisibleRangeChanged;

        protected virtual void OnVisibleRangeChanged()
        {
            if (VisibleRangeChanged != null)
                VisibleRangeChanged(this, EventArgs.Empty);
        }
        #endregion

        #endregion

        #region Public Methods

        public void ClearGroups()
        {
            _timeLines.Clear();
        }
    
        /// <summary>
        /// An existing name keeps its date ranges and row position, and only its colour function is
        /// replaced. A null function then means black.
        /// </summary>
        public TimeLineGroup AddGroup(string groupName, Func<DateRange, Color> colorFunc)
        {
            // Find existing group or make a new one.
            var group = GetGroup(groupName);
            if (group == null)
            {
                group = new TimeLineGroup(groupName, colorFunc);
                _timeLines.Add(group);
            }
            else
                group.GetColor = colorFunc ?? (dr => Color.Black);

            return group;
        }

        public TimeLineGroup AddGroup(string groupName, Color color)
        {
            TimeLineGroup group;

            // Find existing group or make a new one.
            group = GetGroup(groupName);
            if (group == null)
            {
                group = new TimeLineGroup(groupName, color);
                _timeLines.Add(group);
            }
            else
                group.GetColor = dr => color;

            return group;
        }

        /// <remarks>
        /// Safe: the group may not exist.
        /// </remarks>
        public void RemoveGroup(string groupName)
        {
            // AddGroup never adds a name twice, so stopping at the first match removes the group.
            // Removing a missing name does nothing.
            for (int i = 0; i < _timeLines.Count; i++)
            {
                var group = (TimeLineGroup)_timeLines[i];
                if (group.GroupName != groupName) 
                    continue;

                _timeLines.RemoveAt(i);
                break;
            }
        }

        /// <remarks>
        /// Returns null if group does not exist.
        /// </remarks>
        public TimeLineGroup GetGroup(string groupName)
        {
            return _timeLines.Cast<TimeLineGroup>().FirstOrDefault(group => group.GroupName == groupName);
        }

        /// <remarks>
        /// groupName must not be null
        /// </remarks>
        public bool HasGroup(string groupName)
        {
            return GetGroup(groupName) != null;
        }
        #endregion

        #region Public Properties

        [Browsable(false)]
        public TimeLineGroup[] TimeLines
        {
            get {
                // Returns a copy. Changing the array does not add or remove groups.
                return (TimeLineGroup[])_timeLines.ToArray(typeof(TimeLineGroup));
            }
        }

        /// <summary>
        /// Retrieve/Assign the portion of the timeline which is visible.
        /// </summary>
        [Browsable(false)]
        public DateRange VisibleRange
        {
            get
            {
                // Returns a copy, so changes to the result do not bypass the setter's clamping or
                // repaint.
                return new DateRange(_visibleRange);
            }

            // The clamping and swapping below modify the caller's object in place.
            set
            {
                // Do not allow start or end date to be too small.
                if (value.StartDate < MinDate)
                    value.StartDate = MinDate;
                else if (value.StartDate > MaxDate)
                    value.StartDate = MaxDate;

                // Do not allow start or end date to be too big.
                if (value.EndDate > MaxDate)
                    value.EndDate = MaxDate;
                else if (value.EndDate < MinDate)
                    value.EndDate = MinDate;

                // Don't try to assign backwards ranges.
                if (value.StartDate > value.EndDate)
                {
                    DateTime swap = value.EndDate;
                    value.EndDate = value.StartDate;
                    value.StartDate = swap;
                }

                if (_visibleRange == value)
                    return;

                // A copy is stored, so later changes to the caller's object do not affect the
                // control.
                _visibleRange = new DateRange(value);

                Invalidate();
                // The event fires after the repaint request, and only when the range actually
                // changed.
                OnVisibleRangeChanged();
            }
        }

        /// <summary>
        /// Retrieve/Assign the start time of the the visible time range.
        /// </summary>
        public DateTime VisibleStartDate
        {
            get { return _visibleRange.StartDate; }
            set
            {
                if (_visibleRange.StartDate != value)
                {
                    VisibleRange = new DateRange(value,
                      VisibleRange.EndDate);
                }
            }
        }

        /// <summary>
        /// Retrieve/Assign the end time of the the visible time range.
        /// </summary>
        public DateTime VisibleEndDate
        {
            get { return _visibleRange.EndDate; }
            set
            {
                if (_visibleRange.EndDate != value)
                {
                    VisibleRange = new DateRange(
                        VisibleRange.StartDate, value);
                }
            }
        }

        public DateTime MinDate
        {
            get { return _minDate; }
            set
            {
                if (_minDate == value) return;
                _minDate = value;

                // Raising MinDate past the visible start pulls the start in through the clamping
                // setter.
                if (_minDate > VisibleStartDate)
                    VisibleStartDate = value;
            }
        }

        public DateTime MaxDate
        {
            get { return _maxDate; }
            set
            {
                if (_maxDate == value) return;
                _maxDate = value;

                // Lowering MaxDate below the visible end pulls the end in through the clamping
                // setter.
                if (_maxDate < VisibleEndDate)
                    VisibleEndDate = value;
            }
        }

        /// <summary>
        /// 0 turns off the gap adjustment in PaintTimeLineGroup. Changing the value repaints.
        /// </summary>
        public int GapThresholdMs
        {
            get { return _gapThresholdMs; }
            set
            {
                _gapThresholdMs.AssertGreaterThan("GapThresholdMs", -1);
                if (value == _gapThresholdMs) return;

                _gapThresholdMs = value;
                Invalidate();
            }
        }
        #endregion
   }
}
