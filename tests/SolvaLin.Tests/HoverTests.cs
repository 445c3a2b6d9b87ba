/*
 * Hovering is driven through the chart's own MouseMove handler at a time value and then read back
 * from the chart's annotations. The expected result is one vertical line at that time and visible
 * text tags for the time and each plotted series, with the grid row selected only while the
 * checkbox allows it. The second test saves the chart as a photo from its context menu, with and
 * without the crosshair, and compares the two images down the crosshair's pixel column.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;

namespace SolvaLin.Tests
{
    public class HoverTests
    {
        /// <summary>
        /// Only visible text annotations count, in collection order; the tests read index 0 as the
        /// time tag and the rest as one tag per series.
        /// </summary>
        private static TextAnnotation[] Tags(Chart chart) =>
            chart.Annotations.OfType<TextAnnotation>().Where(a => a.Visible).ToArray();

        /// <summary>
        /// Single throws unless the chart holds exactly one vertical line annotation, so each call
        /// also checks that hovering never adds a second one.
        /// </summary>
        private static VerticalLineAnnotation Line(Chart chart) => chart.Annotations.OfType<VerticalLineAnnotation>().Single();

        private static void HoverAt(Form form, double seconds)
        {
            var area = Ui.Area(form);
            Ui.Mouse(Ui.Chart(form), "MouseMove", Ui.Px(area.AxisX, seconds), Ui.Px(area.AxisY, 1100));
        }

        [Fact] // jobs 10 and 11
        public void HoverShowsLineAndTagsAndSelectsRowWhenAsked()
        {
            Ui.Run(() =>
            {
                var form = Ui.Start(Ui.Log(300));
                var chart = Ui.Chart(form);
                var grid = Ui.Grid(form);

                // Log rows are 10 ms apart, so 1.0 s is row 100, whose values are RPM 1000 + 100 =
                // 1100, Throttle 100 % 100 = 0 and Knock Retard 100 % 7 = 2.
                HoverAt(form, 1.0);   // row 100
                Assert.True(Line(chart).Visible);
                Assert.Equal(1.0, Line(chart).X, 2);
                Assert.Equal(new[] { "Time = 1", "RPM: 1100", "Throttle: 0", "Knock Retard: 2" }, Tags(chart).Select(t => t.Text));
                Assert.Equal(chart.Series["RPM"].Color, Tags(chart)[1].ForeColor);
                Assert.Equal(chart.Series["Knock Retard"].Color, Tags(chart)[3].ForeColor);
                Assert.Equal(100, grid.SelectedRows[0].Index);

                Ui.Find<CheckBox>(form, c => c.Text == "Hover selects row").Checked = false;
                HoverAt(form, 2.0);
                Assert.Equal("Time = 2", Tags(chart)[0].Text);
                Assert.Equal(100, grid.SelectedRows[0].Index);

                Ui.Raise(chart, "MouseLeave", System.EventArgs.Empty);
                Assert.False(Line(chart).Visible);
                Assert.Empty(Tags(chart));
            });
        }

        [Fact] // job 13
        public void SavePhotoKeepsTheCrosshairAtTwiceTheSize()
        {
            Ui.Run(() =>
            {
                var form = Ui.Start(Ui.Log(300));
                var chart = Ui.Chart(form);
                var menu = (ContextMenuStrip)Ui.Field(form, "_chartMenu");
                Assert.IsType<DarkMenuRenderer>(menu.Renderer);

                string Save(string name)
                {
                    Ui.Mouse(chart, "MouseUp", 300, 100, MouseButtons.Right);
                    var path = Path.Combine(Ui.Home, name);
                    Ui.Answering(Ui.FileAnswer(path), () => menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Save photo").PerformClick());
                    menu.Close();
                    Application.DoEvents();
                    return path;
                }

                HoverAt(form, 1.0);
                // The photo is saved at twice the chart's size, so the crosshair's column in it is
                // twice its pixel on the chart.
                int x = 2 * Ui.Px(Ui.Area(form).AxisX, 1.0);
                var withLine = Save("with.jpg");
                Ui.Raise(chart, "MouseLeave", System.EventArgs.Empty);
                var without = Save("without.jpg");

                using (var a = new Bitmap(withLine))
                using (var b = new Bitmap(without))
                {
                    Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg.Guid, a.RawFormat.Guid);
                    Assert.Equal(new Size(chart.Width * 2, chart.Height * 2), a.Size);
                    int differ = Enumerable.Range(0, a.Height).Count(y =>
                        System.Math.Abs(a.GetPixel(x, y).GetBrightness() - b.GetPixel(x, y).GetBrightness()) > 0.2);
                    Assert.True(differ > a.Height / 3, differ + " pixels differ along the crosshair");
                }
            });
        }
    }
}
