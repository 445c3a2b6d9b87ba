using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolvaLin
{
    /// <summary>
    /// Horizontal scroll bar that paints itself, so it can follow the dark palette: the track in
    /// BackColor and the thumb in a lighter grey. Its range rules are ScrollBar's.
    /// </summary>
    internal class DarkHScrollBar : Control
    {
        private int _minimum, _maximum = 100, _value;
        private int _dragOffset = -1;   // pointer offset inside the thumb while dragging; -1 = none

        public event ScrollEventHandler Scroll;

        public DarkHScrollBar()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        public int SmallChange { get; set; } = 1;
        public int LargeChange { get; set; } = 10;

        public int Minimum
        {
            get { return _minimum; }
            set
            {
                // As ScrollBar does, the other limits and the value follow a new minimum.
                _minimum = value;
                if (_maximum < value) _maximum = value;
                if (_value < value) _value = value;
                Invalidate();
            }
        }

        public int Maximum
        {
            get { return _maximum; }
            set
            {
                _maximum = value;
                if (_minimum > value) _minimum = value;
                if (_value > value) _value = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Setting Value from code repaints but raises no Scroll; only a move by the user does.
        /// </summary>
        public int Value
        {
            get { return _value; }
            set
            {
                if (value < _minimum || value > _maximum)
                    throw new ArgumentOutOfRangeException(nameof(Value), value, "Value must lie between Minimum and Maximum.");
                _value = value;
                Invalidate();
            }
        }

        // A move by the user stops here, so the last page fills the bar, as in ScrollBar.
        private int UserMaximum => Math.Max(_minimum, _maximum - Math.Max(1, LargeChange) + 1);

        private Rectangle ThumbBounds()
        {
            int span = _maximum - _minimum + 1;
            // The thumb shows the page's share of the range, but never so narrow it can't be grabbed.
            int width = Math.Min(ClientSize.Width, Math.Max(16, (int)((long)ClientSize.Width * Math.Max(1, LargeChange) / span)));
            int travel = UserMaximum - _minimum;
            int left = travel <= 0 ? 0 : (int)((long)(ClientSize.Width - width) * (Math.Min(_value, UserMaximum) - _minimum) / travel);
            return new Rectangle(left, 2, width, Math.Max(1, ClientSize.Height - 4));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            using (var brush = new SolidBrush(_dragOffset >= 0 ? Color.FromArgb(110, 110, 110) : Color.FromArgb(80, 80, 80)))
                e.Graphics.FillRectangle(brush, ThumbBounds());
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            var thumb = ThumbBounds();
            if (e.X >= thumb.Left && e.X < thumb.Right)
            {
                _dragOffset = e.X - thumb.Left;
                Invalidate();
            }
            else
            {
                // A click on the track moves one page toward the click.
                int step = e.X < thumb.Left ? -LargeChange : LargeChange;
                MoveByUser(_value + step, step < 0 ? ScrollEventType.LargeDecrement : ScrollEventType.LargeIncrement);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragOffset < 0) return;
            int room = ClientSize.Width - ThumbBounds().Width;
            if (room <= 0) return;
            double fraction = (e.X - _dragOffset) / (double)room;
            MoveByUser(_minimum + (int)Math.Round(fraction * (UserMaximum - _minimum)), ScrollEventType.ThumbTrack);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_dragOffset < 0) return;
            _dragOffset = -1;
            Invalidate();
        }

        private void MoveByUser(int newValue, ScrollEventType type)
        {
            newValue = Math.Max(_minimum, Math.Min(newValue, UserMaximum));
            if (newValue == _value) return;
            int old = _value;
            Value = newValue;
            Scroll?.Invoke(this, new ScrollEventArgs(type, old, newValue, ScrollOrientation.HorizontalScroll));
        }
    }
}
