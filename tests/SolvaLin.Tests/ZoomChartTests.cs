/*
 * Tests for ZoomChart. A helper builds a chart with one area whose X limits are fixed and a
 * parabola series. One test expects inverted limits to be replaced by the data's range after
 * showing and refreshing, and expects a click to take focus from a text box. Another test checks
 * that zooming keeps the point under the cursor and stays within the axis. The last test checks
 * the rectangle and finiteness helpers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;

namespace SolvaLin.Tests
{
    public class ZoomChartTests
    {
        /// <summary>
        /// Builds a 400 by 300 chart whose X axis limits are set as given, with 11 points y = x²
        /// for x from 0 to 10, so the data spans 0 to 10 on X.
        /// </summary>
        private static ZoomChart Chart(double axisMin, double axisMax)
        {
            var chart = new ZoomChart { Width = 400, Height = 300 };
            var area = new ChartArea("main");
            area.AxisX.Minimum = axisMin;
            area.AxisX.Maximum = axisMax;
            chart.ChartAreas.Add(area);
            var line = new Series("line");
            for (int x = 0; x <= 10; x++) line.Points.AddXY(x, x * x);
            chart.Series.Add(line);
            return chart;
        }

        [Fact] // job 17
        public void InvertedAxisIsBackOnAutomaticAfterAMessage()
        {
            Ui.Run(() =>
            {
                // Minimum 8 above maximum 2 is inverted; the asserts expect 0 and 10, the data's X
                // span.
                var chart = Chart(8, 2);
                var form = new Form();
                form.Controls.Add(chart);
                form.Show();
                chart.Refresh();
                Ui.Pump();

                var axis = chart.ChartAreas[0].AxisX;
                Assert.Equal(0, axis.Minimum);
                Assert.Equal(10, axis.Maximum);

                // A click takes the focus from another control: the focus message comes while the
                // click is still being handled.
                var box = new TextBox();
                form.Controls.Add(box);
                box.Focus();
                // 0x0201 is the Win32 left-button-down message; wParam 1 marks the left button and
                // lParam packs y in the high word and x in the low, here (20, 20).
                Ui.Call(chart, "WndProc", Message.Create(chart.Handle, 0x0201, (IntPtr)1, (IntPtr)(20 << 16 | 20)));
                Assert.True(chart.Focused);
            });
        }

        [Fact] // job 17: Shift+wheel's zoom path
        public void ZoomKeepsThePointUnderTheCursorAndClampsToTheAxis()
        {
            var chart = Chart(0, 100);
            var area = chart.ChartAreas[0];
            void Zoom(double at, double factor) =>
                Ui.Call(chart, "ZoomAt", area, area.AxisX, (int)area.AxisX.ValueToPixelPosition(at), chart, factor, true);

            // Range 100 becomes 80; 25 sits a quarter in, so the view is 25 − 0.25·80 = 5 to 85.
            Zoom(25, 0.8);   // 25 stays a quarter of the way in, over 0.8 of the range
            Assert.Equal(5, area.AxisX.ScaleView.ViewMinimum, 3);
            Assert.Equal(85, area.AxisX.ScaleView.ViewMaximum, 3);

            // 5 is the left edge, range 80·1.25 = 100, giving 5 to 105; the expected maximum is
            // the axis maximum 100.
            Zoom(5, 1.25);   // would end at 105
            Assert.Equal(5, area.AxisX.ScaleView.ViewMinimum, 3);
            Assert.Equal(100, area.AxisX.ScaleView.ViewMaximum, 3);
        }

        [Fact] // job 18
        public void HelpersDoAsDocumented()
        {
            // Values are percentages of the rectangle: x 100 + 10%·200 = 120, y 20%·80 = 16, width
            // 50%·200 = 100, height 25%·80 = 20.
            var r = new ElementPosition(10, 20, 50, 25).ToRectangleF(new RectangleF(100, 0, 200, 80));
            Assert.Equal(new RectangleF(120, 16, 100, 20), r);
            Assert.False(double.NaN.IsFinite() || double.PositiveInfinity.IsFinite() || double.NegativeInfinity.IsFinite());
            Assert.True(1.5.IsFinite());
        }
    }
}
