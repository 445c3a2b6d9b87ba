/*
 * Starting with a log path fills the grid with every row, plots the default series and titles the
 * window with the file name.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SolvaLin.Tests
{
    public class StartTests
    {
        [Fact] // job 1
        public void StartWithPathLoadsGridChartAndTitle()
        {
            Ui.Run(() =>
            {
                var path = Ui.Log(30);
                var form = Ui.Start(path);

                Assert.Equal(30, Ui.Grid(form).Rows.Count);
                var chart = Ui.Chart(form);
                // OrderBy puts RPM first and keeps the others in collection order; Coolant is in
                // the log but is not plotted.
                Assert.Equal(new[] { "RPM", "Throttle", "Knock Retard" }, chart.Series.Cast<System.Windows.Forms.DataVisualization.Charting.Series>().Select(s => s.Name).OrderBy(n => n != "RPM").ToArray());
                Assert.Equal(30, chart.Series["RPM"].Points.Count);
                Assert.StartsWith("SolvaLin - " + Path.GetFileName(path) + " — created", form.Text);
            });
        }
    }
}
