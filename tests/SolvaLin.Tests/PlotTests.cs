/*
 * Plotting is checked from the outside on several fronts. These are the x axis title and time in
 * seconds, which axis each series uses, and the right axis limits for ordinary, flat and all-NaN
 * data. They also cover replotting against another x column, and which y columns start checked,
 * are saved in settings.json and are restored for a file on the next start.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;

namespace SolvaLin.Tests
{
    public class PlotTests
    {
        [Fact] // job 4
        public void PlotsTimeInSecondsRpmLeftAndOthersRightWithHeadroom()
        {
            Ui.Run(() =>
            {
                var form = Ui.Start(Ui.Log(200));
                var chart = Ui.Chart(form);
                var area = Ui.Area(form);

                Assert.Equal("Time (s)", area.AxisX.Title);
                // The log's time is in ms, so row 1 at 10 ms plots at 0.01 s.
                Assert.Equal(0.01, chart.Series["RPM"].Points[1].XValue, 9);
                Assert.Equal(AxisType.Primary, chart.Series["RPM"].YAxisType);
                Assert.Equal(AxisType.Secondary, chart.Series["Throttle"].YAxisType);
                // Throttle and Knock Retard span 0..99 on the right axis: 10% more each side.
                Assert.Equal(-9.9, area.AxisY2.Minimum, 6);
                // Ten percent of the 99 span is 9.9, giving -9.9 and 99 + 9.9 = 108.9.
                Assert.Equal(108.9, area.AxisY2.Maximum, 6);
            });
        }

        [Fact] // job 4: a flat right axis, and one with no number at all
        public void RightAxisFitsFlatAndEmptySeries()
        {
            Ui.Run(() =>
            {
                var form = Ui.Start(Ui.Csv("Time,RPM,Manifold\n0,1000,0.2\n1,1100,0.2\n"));
                var axis = Ui.Area(form).AxisY2;
                // A flat 0.2 has no span, and the asserts expect it widened by 1 on each side:
                // -0.8 to 1.2.
                Assert.Equal(-0.8, axis.Minimum, 6);
                Assert.Equal(1.2, axis.Maximum, 6);

                Ui.OpenLog(form, Ui.Csv("Time,RPM,Manifold\n0,1000,NaN\n1,1100,NaN\n"));
                // With no number at all, the axis falls back to -1 to 1.
                Assert.Equal(-1, axis.Minimum);
                Assert.Equal(1, axis.Maximum);
            });
        }

        [Fact] // job 5
        public void ChoosingXReplotsAgainstThatColumn()
        {
            Ui.Run(() =>
            {
                var form = Ui.Start(Ui.Log(50));
                var x = Ui.Find<ComboBox>(form);
                x.SelectedItem = "Coolant";
                Application.DoEvents();

                Assert.Equal("Coolant", Ui.Area(form).AxisX.Title);
                // Coolant is 90 on every row of Log, so the first point's x is 90.
                Assert.Equal(90, Ui.Chart(form).Series["RPM"].Points[0].XValue);
            });
        }

        [Fact] // job 6
        public void CheckedSeriesAreSavedAndRestoredElseFavourites()
        {
            Ui.Run(() =>
            {
                var form = Ui.Start(Ui.Log(20));
                var y = Ui.Find<CheckedListBox>(form);
                for (int i = 0; i < y.Items.Count; i++) y.SetItemChecked(i, (string)y.Items[i] == "Coolant");
                // Pump lets the replot and the settings write run before the asserts.
                Ui.Pump();
                Assert.Equal(new[] { "Coolant" }, Ui.Chart(form).Series.Cast<Series>().Select(s => s.Name));
                Assert.Contains("\"lastCheckedY\":[\"Coolant\"]", File.ReadAllText(Ui.SettingsJson));

                // The next start restores it for a file that has it...
                var next = Ui.Start(Ui.Log(20));
                // Run clears settings.json only when the test starts, so this second form reads
                // what the first one wrote.
                Assert.Equal(new[] { "Coolant" }, Ui.Find<CheckedListBox>(next).CheckedItems.Cast<string>());
                // ...and checks the favourites for one that hasn't.
                Ui.OpenLog(next, Ui.Csv("Time,RPM,Throttle Plate,G/s,Lambda\n0,1000,5,3,1\n1,1100,6,4,1\n"));
                // Lambda stays unchecked here, so only the favourite names are checked.
                Assert.Equal(new[] { "RPM", "Throttle Plate", "G/s" }, Ui.Find<CheckedListBox>(next).CheckedItems.Cast<string>());

                // A name with units in brackets comes back, and so do the names after it.
                var units = Ui.Csv("Time,RPM,Boost [psi],AFR\n0,1000,5,14\n1,1100,6,13\n");
                Ui.OpenLog(next, units);
                y = Ui.Find<CheckedListBox>(next);
                for (int i = 0; i < y.Items.Count; i++) y.SetItemChecked(i, (string)y.Items[i] != "RPM");
                Ui.Pump();
                Assert.Equal(new[] { "Boost [psi]", "AFR" }, Ui.Find<CheckedListBox>(Ui.Start(units)).CheckedItems.Cast<string>());
            });
        }
    }
}
