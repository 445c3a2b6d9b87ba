using System;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace SolvaLin.Examples
{
    /// <summary>
    /// A tall ZoomChart in a scrolling panel: Shift+wheel zooms X around the cursor, a plain wheel
    /// scrolls the panel (that hand-off needs Windows' user32.dll).
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();

            var chart = new ZoomChart { Dock = DockStyle.Top, Height = 900 };
            // Wheel zoom works only on an axis with fixed limits (or already zoomed).
            var area = new ChartArea("main");
            area.AxisX.Minimum = 0;
            area.AxisX.Maximum = 20;
            chart.ChartAreas.Add(area);

            var wave = new Series("wave") { ChartType = SeriesChartType.FastLine };
            for (double x = 0; x <= 20; x += 0.05)
                wave.Points.AddXY(x, Math.Sin(3 * x) * Math.Exp(-x / 8));
            chart.Series.Add(wave);

            var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            panel.Controls.Add(chart);
            var form = new Form { Text = "ZoomChart example", Width = 900, Height = 600 };
            form.Controls.Add(panel);
            Application.Run(form);
        }
    }
}
