// Stand-in for the Microsoft chart control (System.Windows.Forms.DataVisualization.Charting),
// written from SolvaLin's calls only: Mono's own copy of that assembly is an empty shell.
// This file: chart areas, their axes, zoom views and cursors.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum AxisName { X, Y, Y2 }

    public enum AxisEnabled { Auto, True, False }

    /// <summary>X, Y, Width and Height in percent of the element's container.</summary>
    public class ElementPosition
    {
        public ElementPosition(float x, float y, float width, float height)
        {
            X = x; Y = y; Width = width; Height = height;
        }

        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
    }

    public class Grid
    {
        public bool Enabled { get; set; } = true;
        public Color LineColor { get; set; } = Color.Black;
        public ChartDashStyle LineDashStyle { get; set; } = ChartDashStyle.Solid;
    }

    public class TickMark
    {
        public Color LineColor { get; set; } = Color.Black;
    }

    public class LabelStyle
    {
        public string Format { get; set; } = "";
        public Color ForeColor { get; set; } = Color.Black;
    }

    /// <summary>Kept settings only: the stand-in draws no axis scroll bars.</summary>
    public class AxisScrollBar
    {
        public bool Enabled { get; set; } = true;
        public Color ButtonColor { get; set; } = Color.LightGray;
        public Color BackColor { get; set; } = Color.White;
    }

    public class Cursor
    {
        public bool IsUserEnabled { get; set; }
        public bool IsUserSelectionEnabled { get; set; }
        public Color LineColor { get; set; } = Color.Red;
        public Color SelectionColor { get; set; } = Color.LightGray;
        public double SelectionStart { get; set; } = double.NaN;
        public double SelectionEnd { get; set; } = double.NaN;
    }

    /// <summary>
    /// The visible part of an axis. Each Zoom is kept, so ZoomReset(n) can undo the last n of
    /// them (0: all).
    /// </summary>
    public class AxisScaleView
    {
        private readonly Axis _axis;
        private readonly List<double[]> _zooms = new List<double[]>();

        internal AxisScaleView(Axis axis) { _axis = axis; }

        public bool Zoomable { get; set; } = true;
        public bool IsZoomed => _zooms.Count > 0;
        public double ViewMinimum => IsZoomed ? _zooms[_zooms.Count - 1][0] : _axis.Minimum;
        public double ViewMaximum => IsZoomed ? _zooms[_zooms.Count - 1][1] : _axis.Maximum;

        public void Zoom(double viewStart, double viewEnd)
        {
            _zooms.Add(new[] { viewStart, viewEnd });
            _axis.Area.Chart?.Invalidate();
        }

        public void ZoomReset(int numberOfViews)
        {
            int keep = numberOfViews <= 0 ? 0 : Math.Max(0, _zooms.Count - numberOfViews);
            _zooms.RemoveRange(keep, _zooms.Count - keep);
            _axis.Area.Chart?.Invalidate();
        }
    }

    public class Axis
    {
        // NaN means automatic: the getters then return the range last computed from the data.
        internal double SetMinimum = double.NaN, SetMaximum = double.NaN;
        internal double AutoMinimum = double.NaN, AutoMaximum = double.NaN;

        internal Axis(ChartArea area, AxisName name)
        {
            Area = area;
            AxisName = name;
            ScaleView = new AxisScaleView(this);
        }

        internal ChartArea Area { get; }
        public AxisName AxisName { get; }
        public string Title { get; set; } = "";
        public Color TitleForeColor { get; set; } = Color.Black;
        public Color LineColor { get; set; } = Color.Black;
        public AxisEnabled Enabled { get; set; }
        public Grid MajorGrid { get; } = new Grid();
        public TickMark MajorTickMark { get; } = new TickMark();
        public LabelStyle LabelStyle { get; } = new LabelStyle();
        public AxisScrollBar ScrollBar { get; } = new AxisScrollBar();
        public AxisScaleView ScaleView { get; }

        public double Minimum
        {
            get { return double.IsNaN(SetMinimum) ? AutoMinimum : SetMinimum; }
            set { SetMinimum = value; }
        }

        public double Maximum
        {
            get { return double.IsNaN(SetMaximum) ? AutoMaximum : SetMaximum; }
            set { SetMaximum = value; }
        }

        /// <summary>Client pixels of the chart, through the plot rectangle and the visible range.</summary>
        public double ValueToPixelPosition(double axisValue)
        {
            return ToPixel(axisValue, Area.PlotRectangle(Area.Chart.ClientSize));
        }

        public double PixelPositionToValue(double position)
        {
            return ToValue(position, Area.PlotRectangle(Area.Chart.ClientSize));
        }

        internal double ToPixel(double value, RectangleF plot)
        {
            double f = (value - ScaleView.ViewMinimum) / (ScaleView.ViewMaximum - ScaleView.ViewMinimum);
            // Pixel rows grow downward while values grow upward.
            return AxisName == AxisName.X ? plot.Left + f * plot.Width : plot.Bottom - f * plot.Height;
        }

        internal double ToValue(double pixel, RectangleF plot)
        {
            double f = AxisName == AxisName.X ? (pixel - plot.Left) / plot.Width : (plot.Bottom - pixel) / plot.Height;
            return ScaleView.ViewMinimum + f * (ScaleView.ViewMaximum - ScaleView.ViewMinimum);
        }
    }

    public class ChartArea : ChartNamedElement
    {
        public ChartArea(string name)
        {
            Name = name;
            AxisX = new Axis(this, AxisName.X);
            AxisY = new Axis(this, AxisName.Y);
            AxisY2 = new Axis(this, AxisName.Y2);
        }

        public Color BackColor { get; set; } = Color.White;
        public Axis AxisX { get; }
        public Axis AxisY { get; }
        public Axis AxisY2 { get; }
        public Cursor CursorX { get; } = new Cursor();
        public Cursor CursorY { get; } = new Cursor();

        // Fixed layout that leaves room for the labels and titles of the left, right and bottom axes.
        public ElementPosition Position { get; } = new ElementPosition(0, 0, 100, 100);
        public ElementPosition InnerPlotPosition { get; } = new ElementPosition(7, 4, 86, 84);

        internal Axis[] Axes => new[] { AxisX, AxisY, AxisY2 };

        public void RecalculateAxesScale()
        {
            Recalculate();
            Chart?.Invalidate();
        }

        /// <summary>
        /// Fits each automatic axis to the finite points of this area's series: X to all of them,
        /// AxisY to the primary ones and AxisY2 to the secondary ones.
        /// </summary>
        internal void Recalculate()
        {
            if (Chart == null) return;
            Fit(AxisX, s => true, p => p.XValue);
            Fit(AxisY, s => s.YAxisType == AxisType.Primary, p => p.YValues[0]);
            Fit(AxisY2, s => s.YAxisType == AxisType.Secondary, p => p.YValues[0]);
        }

        private void Fit(Axis axis, Func<Series, bool> plotsOn, Func<DataPoint, double> value)
        {
            double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
            foreach (Series s in Chart.Series)
            {
                if (s.ChartArea != Name || !plotsOn(s)) continue;
                foreach (DataPoint p in s.Points)
                {
                    double v = value(p);
                    if (double.IsNaN(v) || double.IsInfinity(v)) continue;
                    lo = Math.Min(lo, v);
                    hi = Math.Max(hi, v);
                }
            }
            // An empty or flat range still needs a span to map pixels through.
            if (lo > hi) { lo = 0; hi = 1; }
            else if (lo == hi) { lo -= 1; hi += 1; }
            axis.AutoMinimum = lo;
            axis.AutoMaximum = hi;
        }

        /// <summary>
        /// The plot in pixels of a chart of the given size: InnerPlotPosition is a percentage of
        /// Position, which is a percentage of the chart.
        /// </summary>
        internal RectangleF PlotRectangle(SizeF size)
        {
            float x = Position.X + Position.Width * InnerPlotPosition.X / 100f;
            float y = Position.Y + Position.Height * InnerPlotPosition.Y / 100f;
            float w = Position.Width * InnerPlotPosition.Width / 100f;
            float h = Position.Height * InnerPlotPosition.Height / 100f;
            return new RectangleF(size.Width * x / 100f, size.Height * y / 100f, size.Width * w / 100f, size.Height * h / 100f);
        }
    }
}
