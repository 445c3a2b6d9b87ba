// Stand-in for the Microsoft chart control (System.Windows.Forms.DataVisualization.Charting),
// written from SolvaLin's calls only: Mono's own copy of that assembly is an empty shell.
// This file: the control itself, its plain painting, drag selection and image export.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum ChartDashStyle { NotSet, Dash, Dot, Solid }

    [Flags]
    public enum AntiAliasingStyles { None = 0, Text = 1, Graphics = 2, All = 3 }

    public enum TextAntiAliasingQuality { Normal, High }

    public enum ChartImageFormat { Jpeg, Png }

    public class CursorEventArgs : EventArgs
    {
        public CursorEventArgs(ChartArea chartArea, Axis axis, double selectionStart, double selectionEnd)
        {
            ChartArea = chartArea;
            Axis = axis;
            NewSelectionStart = selectionStart;
            NewSelectionEnd = selectionEnd;
        }

        public ChartArea ChartArea { get; }
        public Axis Axis { get; }
        public double NewSelectionStart { get; set; }
        public double NewSelectionEnd { get; set; }
    }

    public class Chart : Control
    {
        private ChartArea _dragArea;   // area where a left-button selection drag started
        private Point _dragStart;

        public Chart()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            ChartAreas = new ChartNamedElementCollection<ChartArea>(this);
            Series = new ChartNamedElementCollection<Series>(this);
            Annotations = new ChartNamedElementCollection<Annotation>(this);
            Serializer = new ChartSerializer(this);
            BackColor = Color.White;
        }

        public ChartNamedElementCollection<ChartArea> ChartAreas { get; }
        public ChartNamedElementCollection<Series> Series { get; }
        public ChartNamedElementCollection<Annotation> Annotations { get; }
        public ChartSerializer Serializer { get; }
        public AntiAliasingStyles AntiAliasing { get; set; } = AntiAliasingStyles.All;
        public TextAntiAliasingQuality TextAntiAliasingQuality { get; set; } = TextAntiAliasingQuality.High;
        public ChartDashStyle BorderlineDashStyle { get; set; }
        public Color BorderlineColor { get; set; } = Color.Black;

        /// <summary>Raised on mouse up after a drag, once for each cursor that allows selection.</summary>
        public event EventHandler<CursorEventArgs> SelectionRangeChanged;

        public void SaveImage(Stream imageStream, ChartImageFormat format)
        {
            using (var bmp = Render()) bmp.Save(imageStream, ToImageFormat(format));
        }

        public void SaveImage(string imageFileName, ChartImageFormat format)
        {
            using (var bmp = Render()) bmp.Save(imageFileName, ToImageFormat(format));
        }

        private static ImageFormat ToImageFormat(ChartImageFormat format)
        {
            return format == ChartImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg;
        }

        // Draws at Width x Height, so a chart that was never shown renders too.
        private Bitmap Render()
        {
            var bmp = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
            using (var g = Graphics.FromImage(bmp)) Draw(g, bmp.Size);
            return bmp;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Draw(e.Graphics, ClientSize);
        }

        private void Draw(Graphics g, Size size)
        {
            // Only the Graphics flag is read here; the real chart also applies the Text flag and
            // TextAntiAliasingQuality to labels.
            g.SmoothingMode = (AntiAliasing & AntiAliasingStyles.Graphics) != 0 ? SmoothingMode.AntiAlias : SmoothingMode.None;
            g.Clear(BackColor);
            if (BorderlineDashStyle != ChartDashStyle.NotSet)
                using (var pen = NewPen(BorderlineColor, 1, BorderlineDashStyle))
                    g.DrawRectangle(pen, 0, 0, size.Width - 1, size.Height - 1);

            foreach (ChartArea area in ChartAreas)
            {
                area.Recalculate();
                DrawArea(g, area, area.PlotRectangle(size), size);
            }
            // Annotations without both axes are skipped here; the real chart places them in
            // relative chart coordinates instead.
            foreach (Annotation a in Annotations)
                if (a.Visible && a.AxisX != null && a.AxisY != null)
                    DrawAnnotation(g, a, a.AxisX.Area.PlotRectangle(size));
        }

        private void DrawArea(Graphics g, ChartArea area, RectangleF plot, Size size)
        {
            using (var brush = new SolidBrush(area.BackColor)) g.FillRectangle(brush, plot);
            bool hasSecondary = false;
            foreach (Series s in Series)
                hasSecondary |= s.ChartArea == area.Name && s.YAxisType == AxisType.Secondary;
            DrawAxis(g, area.AxisX, plot, size);
            DrawAxis(g, area.AxisY, plot, size);
            if (area.AxisY2.Enabled == AxisEnabled.True || (area.AxisY2.Enabled == AxisEnabled.Auto && hasSecondary))
                DrawAxis(g, area.AxisY2, plot, size);

            g.SetClip(plot);
            DrawSelection(g, area.CursorX, area.AxisX, plot);
            DrawSelection(g, area.CursorY, area.AxisY, plot);
            // Every series is drawn as a polyline whatever its ChartType; the real chart draws
            // each chart type its own way.
            foreach (Series s in Series)
            {
                if (s.ChartArea != area.Name) continue;
                var axisY = s.YAxisType == AxisType.Secondary ? area.AxisY2 : area.AxisY;
                var run = new List<PointF>();
                using (var pen = NewPen(s.Color.IsEmpty ? Color.SteelBlue : s.Color, s.BorderWidth, ChartDashStyle.Solid))
                {
                    // A point with no finite value ends the line; the next one starts a new run.
                    foreach (DataPoint p in s.Points)
                    {
                        float x = Clamp(area.AxisX.ToPixel(p.XValue, plot)), y = Clamp(axisY.ToPixel(p.YValues[0], plot));
                        if (float.IsNaN(x) || float.IsNaN(y)) { DrawRun(g, pen, run); continue; }
                        run.Add(new PointF(x, y));
                    }
                    DrawRun(g, pen, run);
                }
            }
            g.ResetClip();
        }

        private static void DrawRun(Graphics g, Pen pen, List<PointF> run)
        {
            if (run.Count > 1) g.DrawLines(pen, run.ToArray());
            run.Clear();
        }

        // Keeps far-off points within what GDI+ can draw; NaN and infinities come back as NaN.
        private static float Clamp(double pixel)
        {
            return double.IsNaN(pixel) || double.IsInfinity(pixel) ? float.NaN : (float)Math.Max(-1e5, Math.Min(1e5, pixel));
        }

        /// <summary>Grid lines and labels at five even steps of the visible range, the axis line and its title.</summary>
        private void DrawAxis(Graphics g, Axis axis, RectangleF plot, Size size)
        {
            // Labels fall at five even steps, not at the rounded intervals the real chart picks
            // from the range.
            double lo = axis.ScaleView.ViewMinimum, hi = axis.ScaleView.ViewMaximum;
            if (double.IsNaN(lo) || double.IsNaN(hi)) return;
            bool isX = axis.AxisName == AxisName.X, right = axis.AxisName == AxisName.Y2;
            string format = string.IsNullOrEmpty(axis.LabelStyle.Format) ? "0.##" : axis.LabelStyle.Format;
            using (var gridPen = NewPen(axis.MajorGrid.LineColor, 1, axis.MajorGrid.LineDashStyle))
            using (var linePen = new Pen(axis.LineColor))
            using (var labelBrush = new SolidBrush(axis.LabelStyle.ForeColor))
            using (var titleBrush = new SolidBrush(axis.TitleForeColor))
            {
                for (int i = 0; i <= 5; i++)
                {
                    double f = i / 5.0;
                    string label = (lo + f * (hi - lo)).ToString(format);
                    var ls = g.MeasureString(label, Font);
                    if (isX)
                    {
                        float px = plot.Left + (float)f * plot.Width;
                        if (axis.MajorGrid.Enabled) g.DrawLine(gridPen, px, plot.Top, px, plot.Bottom);
                        g.DrawString(label, Font, labelBrush, px - ls.Width / 2, plot.Bottom + 2);
                    }
                    else
                    {
                        float py = plot.Bottom - (float)f * plot.Height;
                        if (axis.MajorGrid.Enabled) g.DrawLine(gridPen, plot.Left, py, plot.Right, py);
                        g.DrawString(label, Font, labelBrush, right ? plot.Right + 2 : plot.Left - ls.Width - 2, py - ls.Height / 2);
                    }
                }

                var ts = g.MeasureString(axis.Title, Font);
                if (isX)
                {
                    g.DrawLine(linePen, plot.Left, plot.Bottom, plot.Right, plot.Bottom);
                    g.DrawString(axis.Title, Font, titleBrush, plot.Left + (plot.Width - ts.Width) / 2, plot.Bottom + ts.Height + 4);
                }
                else
                {
                    float x = right ? plot.Right : plot.Left;
                    g.DrawLine(linePen, x, plot.Top, x, plot.Bottom);
                    // The title reads upward beside the labels, at the chart's outer edge.
                    var state = g.Save();
                    g.TranslateTransform(right ? size.Width - ts.Height - 2 : 2, plot.Top + (plot.Height + ts.Width) / 2);
                    g.RotateTransform(-90);
                    g.DrawString(axis.Title, Font, titleBrush, 0, 0);
                    g.Restore(state);
                }
            }
        }

        private static void DrawSelection(Graphics g, Cursor cursor, Axis axis, RectangleF plot)
        {
            if (double.IsNaN(cursor.SelectionStart) || double.IsNaN(cursor.SelectionEnd)) return;
            float a = Clamp(axis.ToPixel(cursor.SelectionStart, plot)), b = Clamp(axis.ToPixel(cursor.SelectionEnd, plot));
            var band = axis.AxisName == AxisName.X
                ? RectangleF.FromLTRB(Math.Min(a, b), plot.Top, Math.Max(a, b), plot.Bottom)
                : RectangleF.FromLTRB(plot.Left, Math.Min(a, b), plot.Right, Math.Max(a, b));
            using (var brush = new SolidBrush(cursor.SelectionColor)) g.FillRectangle(brush, band);
        }

        private static void DrawAnnotation(Graphics g, Annotation a, RectangleF plot)
        {
            if (a.ClipToChartArea == a.AxisX.Area.Name) g.SetClip(plot);
            if (a is VerticalLineAnnotation line)
            {
                float x = Clamp(a.AxisX.ToPixel(line.X, plot));
                if (!float.IsNaN(x))
                    using (var pen = NewPen(line.LineColor, line.LineWidth, line.LineDashStyle))
                        g.DrawLine(pen, x, plot.Top, x, plot.Bottom);
            }
            else if (a is TextAnnotation text)
            {
                float x = Clamp(a.AxisX.ToPixel(a.AnchorX, plot)), y = Clamp(a.AxisY.ToPixel(a.AnchorY, plot));
                var box = g.MeasureString(text.Text, text.Font);
                if (!a.IsSizeAlwaysRelative)
                {
                    // Width and Height are axis units here; the box grows right and down from the anchor.
                    float w = Math.Abs(Clamp(a.AxisX.ToPixel(a.AnchorX + a.Width, plot)) - x);
                    float h = Math.Abs(Clamp(a.AxisY.ToPixel(a.AnchorY + a.Height, plot)) - y);
                    if (w > 0 && h > 0) box = new SizeF(w, h);
                }
                if (!float.IsNaN(x) && !float.IsNaN(y))
                {
                    var rect = new RectangleF(new PointF(x, y), box);
                    using (var back = new SolidBrush(text.BackColor)) g.FillRectangle(back, rect);
                    using (var fore = new SolidBrush(text.ForeColor)) g.DrawString(text.Text, text.Font, fore, rect);
                }
            }
            g.ResetClip();
        }

        private static Pen NewPen(Color color, int width, ChartDashStyle style)
        {
            return new Pen(color, width)
            {
                DashStyle = style == ChartDashStyle.Dash ? DashStyle.Dash : style == ChartDashStyle.Dot ? DashStyle.Dot : DashStyle.Solid
            };
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            _dragArea = null;
            _dragStart = e.Location;
            if (e.Button != MouseButtons.Left) return;
            foreach (ChartArea area in ChartAreas)
                if ((area.CursorX.IsUserSelectionEnabled || area.CursorY.IsUserSelectionEnabled) &&
                    area.PlotRectangle(ClientSize).Contains(e.Location))
                    _dragArea = area;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragArea != null) Select(_dragArea, e.Location);
            // Handlers move annotations without telling the chart, so every move repaints.
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            var area = _dragArea;
            _dragArea = null;
            // This stub only records the selection and raises the event. The real chart also zooms
            // a Zoomable axis to the selection and raises SelectionRangeChanging while dragging.
            if (area != null && e.Button == MouseButtons.Left)
            {
                Select(area, e.Location);
                if (area.CursorX.IsUserSelectionEnabled)
                    SelectionRangeChanged?.Invoke(this, new CursorEventArgs(area, area.AxisX, area.CursorX.SelectionStart, area.CursorX.SelectionEnd));
                if (area.CursorY.IsUserSelectionEnabled)
                    SelectionRangeChanged?.Invoke(this, new CursorEventArgs(area, area.AxisY, area.CursorY.SelectionStart, area.CursorY.SelectionEnd));
            }
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            Invalidate();
        }

        // The selection runs from the drag's start to the pointer, both held inside the plot.
        private void Select(ChartArea area, Point to)
        {
            var plot = area.PlotRectangle(ClientSize);
            if (area.CursorX.IsUserSelectionEnabled)
            {
                area.CursorX.SelectionStart = area.AxisX.ToValue(Math.Max(plot.Left, Math.Min(plot.Right, _dragStart.X)), plot);
                area.CursorX.SelectionEnd = area.AxisX.ToValue(Math.Max(plot.Left, Math.Min(plot.Right, to.X)), plot);
            }
            if (area.CursorY.IsUserSelectionEnabled)
            {
                area.CursorY.SelectionStart = area.AxisY.ToValue(Math.Max(plot.Top, Math.Min(plot.Bottom, _dragStart.Y)), plot);
                area.CursorY.SelectionEnd = area.AxisY.ToValue(Math.Max(plot.Top, Math.Min(plot.Bottom, to.Y)), plot);
            }
        }
    }
}
