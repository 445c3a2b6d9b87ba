/*
 * Chart control that takes over mouse-wheel messages. Shift+wheel zooms the X axis of the plot
 * area under the cursor, keeping the cursor's value in place, and a plain wheel is passed on to
 * the parent window. Every other message goes to the base chart, but first any area whose explicit
 * axis limits are equal or reversed is reset to automatic scaling. An InvalidOperationException
 * from base processing is caught and all zoom is reset.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using SolvaLin;

public class ZoomChart : Chart
{
    private const int WM_MOUSEWHEEL = 0x020A;
    private bool _inBaseWndProc;

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    public ZoomChart()
    {
        this.TabStop = true;
        // Taking focus on hover lets the chart receive wheel messages while the pointer is over
        // it, and TabStop makes it focusable.
        this.MouseEnter += (s, e) => this.Focus();

        // Turns off the built-in cursors, range selection and zooming, so the wheel handler below
        // is the only way to zoom; only areas present when the constructor runs are affected.
        foreach (ChartArea ca in this.ChartAreas)
        {
            ca.CursorX.IsUserEnabled = false;
            ca.CursorX.IsUserSelectionEnabled = false;
            ca.AxisX.ScaleView.Zoomable = false;

            ca.CursorY.IsUserEnabled = false;
            ca.CursorY.IsUserSelectionEnabled = false;
            ca.AxisY.ScaleView.Zoomable = false;
        }
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_MOUSEWHEEL)
        {
            if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
            {
                // The wheel delta is the high word of wParam read as a signed short, and a
                // positive value means the wheel turned away from the user.
                int delta = (short)(m.WParam.ToInt64() >> 16 & 0xffff);
                var mouse = this.PointToClient(Control.MousePosition);
                var ca = GetAreaAtPixel(mouse);
                if (ca != null)
                {
                    // Forward turns shrink the visible range to 80 percent and backward turns
                    // widen it by 1.25, so one step each way cancels out.
                    double factor = delta > 0 ? 0.8 : 1.25;
                    ZoomAt(ca, ca.AxisX, mouse.X, this, factor, true);
                }
                m.Result = IntPtr.Zero;
                return;
            }

            var parent = this.Parent;
            // Re-sending the unchanged message lets an enclosing container scroll, while the chart
            // itself does nothing on a plain wheel.
            if (parent != null && parent.IsHandleCreated)
                SendMessage(parent.Handle, WM_MOUSEWHEEL, m.WParam, m.LParam);
            m.Result = IntPtr.Zero;
            return;
        }

        // Guards against re-entry while base processing runs; a nested message arriving then goes
        // straight to base processing, without the axis repair.
        if (_inBaseWndProc)
        {
            base.WndProc(ref m);
            return;
        }

        _inBaseWndProc = true;
        try
        {
            // ВАЖНО: пробуем «починить» оси ДО дефолтной обработки.
            foreach (ChartArea ca in this.ChartAreas)
            {
                // Automatic limits are NaN and any comparison with NaN is false, so only
                // explicitly set limits that are equal or reversed trigger the reset to automatic.
                if (ca.AxisX.Maximum <= ca.AxisX.Minimum ||
                    ca.AxisY.Maximum <= ca.AxisY.Minimum)
                {
                    ca.AxisX.ScaleView.ZoomReset(0);
                    ca.AxisY.ScaleView.ZoomReset(0);

                    ca.AxisX.Minimum = double.NaN;
                    ca.AxisX.Maximum = double.NaN;
                    ca.AxisY.Minimum = double.NaN;
                    ca.AxisY.Maximum = double.NaN;
                }
            }

            base.WndProc(ref m);
        }
        catch (InvalidOperationException)
        {
            // fallback: если осталось битое состояние — аккуратно сбрасываем зум
            foreach (ChartArea ca in this.ChartAreas)
            {
                // The exception is swallowed, and every area's zoom history is cleared so later
                // messages start from the full view.
                ca.AxisX.ScaleView.ZoomReset(0);
                ca.AxisY.ScaleView.ZoomReset(0);
            }
        }
        finally
        {
            _inBaseWndProc = false;
        }
    }

    /// <summary>
    /// Checks every area's axes against the actual data range of its series. If either axis still
    /// lacks valid limits afterwards, both go back to automatic with zoom cleared, and the scale is
    /// then recomputed.
    /// </summary>
    private void SanitizeAxesForBase()
    {
        foreach (ChartArea ca in ChartAreas)
        {
            FixAxis(ca, ca.AxisX, isX: true);
            FixAxis(ca, ca.AxisY, isX: false);

            // последняя страховка
            if (!IsAxisValid(ca.AxisX) || !IsAxisValid(ca.AxisY))
            {
                ca.AxisX.Minimum = ca.AxisX.Maximum = double.NaN;
                ca.AxisY.Minimum = ca.AxisY.Maximum = double.NaN;
                ca.AxisX.ScaleView.ZoomReset(0);
                ca.AxisY.ScaleView.ZoomReset(0);
            }
            ca.RecalculateAxesScale();
        }
    }

    private static bool IsAxisValid(Axis ax) =>
        !double.IsNaN(ax.Minimum) && !double.IsNaN(ax.Maximum) && ax.Maximum > ax.Minimum;

    /// <summary>
    /// An explicit limit that lies wholly outside the data goes back to automatic, for example a
    /// minimum of 50 when the data ends at 40. Limits that are equal or reversed are both dropped,
    /// and a zoomed view that does not lie inside the data is cleared.
    /// </summary>
    private void FixAxis(ChartArea area, Axis ax, bool isX)
    {
        if (!TryGetDataRange(area, isX, out var dmin, out var dmax))
        {
            // нет данных в этой области — откатываем к авто
            ax.Minimum = double.NaN;
            ax.Maximum = double.NaN;
            ax.ScaleView.ZoomReset(0);
            return;
        }

        // если задано вне данных — сбрасываем в NaN (авто)
        if (!double.IsNaN(ax.Minimum) && ax.Minimum > dmax) ax.Minimum = double.NaN;
        if (!double.IsNaN(ax.Maximum) && ax.Maximum < dmin) ax.Maximum = double.NaN;

        // если обе заданы и перепутаны
        if (!double.IsNaN(ax.Minimum) && !double.IsNaN(ax.Maximum) && ax.Maximum <= ax.Minimum)
        {
            ax.Minimum = double.NaN;
            ax.Maximum = double.NaN;
        }

        // если есть зуум — убеждаемся, что вьюпорт лежит в данных
        if (ax.ScaleView.IsZoomed)
        {
            var vmin = ax.ScaleView.ViewMinimum;
            var vmax = ax.ScaleView.ViewMaximum;
            if (vmax <= vmin || vmin < dmin || vmax > dmax)
                ax.ScaleView.ZoomReset(0);
        }
    }

    /// <summary>
    /// Collects the finite X values, or the first Y values, of points in series bound to this area
    /// by name. It returns false when none was found, and the out parameters then keep their
    /// infinities.
    /// </summary>
    private bool TryGetDataRange(ChartArea area, bool isX, out double dmin, out double dmax)
    {
        dmin = double.PositiveInfinity;
        dmax = double.NegativeInfinity;

        foreach (Series s in this.Series)
        {
            if (s.ChartArea != area.Name) continue;
            if (s.Points.Count == 0) continue;

            foreach (DataPoint p in s.Points)
            {
                double v = isX ? p.XValue : (p.YValues.Length > 0 ? p.YValues[0] : double.NaN);
                if (double.IsNaN(v) || double.IsInfinity(v)) continue;
                if (v < dmin) dmin = v;
                if (v > dmax) dmax = v;
            }
        }
        return dmin != double.PositiveInfinity && dmax != double.NegativeInfinity;
    }

    private ChartArea GetAreaAtPixel(Point p)
    {
        foreach (ChartArea ca in this.ChartAreas)
        {
            // Outer is in percent of the chart, and inner is brought into chart percent through
            // outer before being scaled to client pixels. The first area that contains the point
            // is returned.
            var outer = ca.Position.ToRectangleF();
            var inner = ca.InnerPlotPosition.ToRectangleF(outer);
            var area = new RectangleF(
                Width * inner.Left / 100f,
                Height * inner.Top / 100f,
                Width * inner.Width / 100f,
                Height * inner.Height / 100f);
            if (area.Contains(p))
                return ca;
        }
        return null;
    }

    /// <summary>
    /// With onlyIfInside set, a pixel outside the plot area along the zoomed axis leaves the view
    /// unchanged.
    /// </summary>
    private void ZoomAt(ChartArea ca, Axis axis, int pixel, Chart chart, double factor, bool onlyIfInside)
    {
        var outer = ca.Position.ToRectangleF();
        var inner = ca.InnerPlotPosition.ToRectangleF(outer);
        var areaPx = new RectangleF(
            chart.Width * inner.Left / 100f,
            chart.Height * inner.Top / 100f,
            chart.Width * inner.Width / 100f,
            chart.Height * inner.Height / 100f);

        if (onlyIfInside)
        {
            if (axis.AxisName == AxisName.X && (pixel < areaPx.Left || pixel > areaPx.Right)) return;
            if (axis.AxisName == AxisName.Y && (pixel < areaPx.Top || pixel > areaPx.Bottom)) return;
        }

        // The current span is the zoomed view if there is one, else the explicit limits. With
        // automatic (NaN) limits and no zoom, nothing is zoomed.
        double currentMin = axis.ScaleView.IsZoomed ? axis.ScaleView.ViewMinimum : axis.Minimum;
        double currentMax = axis.ScaleView.IsZoomed ? axis.ScaleView.ViewMaximum : axis.Maximum;
        if (double.IsNaN(currentMin) || double.IsNaN(currentMax) || currentMax <= currentMin) return;

        // пиксель → значение
        double pixelValue = PixelToValue(ca, axis, chart, pixel);

        // новый диапазон растягиваем вокруг курсора
        double range = (currentMax - currentMin) * factor;
        // The cursor value keeps its relative place. With a view of 0–100, the cursor at 25 and
        // factor 0.8, the range is 80 and left is 0.25, so the new view is 5 to 85, where 25 is
        // again a quarter of the way in.
        double left = (pixelValue - currentMin) / (currentMax - currentMin);
        double newMin = pixelValue - range * left;
        double newMax = newMin + range;

        // Explicit axis limits clamp the new view; if clamping leaves an empty range, the view
        // stays as it was.
        if (!double.IsNaN(axis.Minimum)) newMin = Math.Max(newMin, axis.Minimum);
        if (!double.IsNaN(axis.Maximum)) newMax = Math.Min(newMax, axis.Maximum);
        if (newMax <= newMin) return;

        axis.ScaleView.Zoom(newMin, newMax);
    }

    /// <summary>
    /// Maps a client pixel to a data value by linear interpolation over the current view. The pixel
    /// is first clamped to the plot area, so pixels outside it give the nearest edge value.
    /// </summary>
    private double PixelToValue(ChartArea ca, Axis axis, Chart chart, int pixel)
    {
        var outer = ca.Position.ToRectangleF();
        var inner = ca.InnerPlotPosition.ToRectangleF(outer);

        float left = chart.Width * inner.Left / 100f;
        float top = chart.Height * inner.Top / 100f;
        float width = chart.Width * inner.Width / 100f;
        float height = chart.Height * inner.Height / 100f;

        if (axis.AxisName == AxisName.X)
        {
            double frac = (pixel - left) / width;
            frac = Math.Max(0, Math.Min(1, frac));
            double min = axis.ScaleView.IsZoomed ? axis.ScaleView.ViewMinimum : axis.Minimum;
            double max = axis.ScaleView.IsZoomed ? axis.ScaleView.ViewMaximum : axis.Maximum;
            if (double.IsNaN(min) || double.IsNaN(max))
            {
                min = axis.Minimum;
                max = axis.Maximum;
            }
            return min + frac * (max - min);
        }
        else
        {
            double frac = (pixel - top) / height;
            frac = Math.Max(0, Math.Min(1, frac));
            // Pixel rows grow downward while Y values grow upward, so the fraction is flipped: the
            // top edge gives the maximum and the bottom edge the minimum.
            frac = 1 - frac; // Y снизу вверх
            double min = axis.ScaleView.IsZoomed ? axis.ScaleView.ViewMinimum : axis.Minimum;
            double max = axis.ScaleView.IsZoomed ? axis.ScaleView.ViewMaximum : axis.Maximum;
            if (double.IsNaN(min) || double.IsNaN(max))
            {
                min = axis.Minimum;
                max = axis.Maximum;
            }
            return min + frac * (max - min);
        }
    }
}
