/*
 * Moving the window of plotted rows is checked through the scroll bar, the window size box, the
 * mouse wheel, drag zoom with its double-click and Reset View undo, and grid row selection. Each
 * test reads the window's start back from the first RPM point, on a 2000-row log with rows 10 ms
 * apart.
 */
using System.Windows.Forms;
using Xunit;

namespace SolvaLin.Tests
{
    public class NavigationTests
    {
        /// <summary>
        /// Seconds times 100 give the row, rounded against floating error: 15.0 s gives row 1500.
        /// </summary>
        private static int FirstPlottedRow(Form form) =>
            (int)System.Math.Round(Ui.Chart(form).Series["RPM"].Points[0].XValue * 100);   // rows are 10 ms apart

        [Fact] // job 7
        public void DraggingTheBarMovesTheRowWindowAndLeavesTheGrid()
        {
            Ui.Run(() =>
            {
                var form = Ui.Start(Ui.Log(2000));
                var bar = Ui.Find<DarkHScrollBar>(form);
                var grid = Ui.Grid(form);
                int selected = grid.SelectedRows[0].Index;
                Assert.True(bar.Visible);

                Ui.Mouse(bar, "MouseDown", 5, bar.Height / 2, MouseButtons.Left);
                Ui.Mouse(bar, "MouseMove", bar.Width / 2, bar.Height / 2, MouseButtons.Left);
                Ui.Mouse(bar, "MouseUp", bar.Width / 2, bar.Height / 2, MouseButtons.Left);

                Assert.InRange(bar.Value, 500, 1000);
                Assert.Equal(bar.Value, FirstPlottedRow(form));
                // Moving the window must not change which grid row is selected.
                Assert.Equal(selected, grid.SelectedRows[0].Index);

                // Clicks on the track right of the thumb move a page each, up to Maximum - LargeChange + 1;
                // the window itself stops at the last full one.
                for (int i = 0; i < 20; i++) Ui.Mouse(bar, "MouseDown", bar.Width - 2, bar.Height / 2, MouseButtons.Left);
                Assert.Equal(1501, bar.Value);
                // With 2000 rows the last full window starts at row 1500, while the bar itself
                // goes one further.
                Assert.Equal(1500, FirstPlottedRow(form));
            });
        }

        [Fact] // job 7: the window box and the wheel
        public void WindowBoxAndWheelMoveTheRows()
        {
            Ui.Run(() =>
            {
                var form = Ui.Start(Ui.Log(2000));
                Ui.Find<NumericUpDown>(form).Value = 100;
                Application.DoEvents();
                var rpm = Ui.Chart(form).Series["RPM"];
                Assert.Equal(100, rpm.Points.Count);

                // One wheel step down, a negative delta, moves the 100-row window by 100 / 40 = 2
                // rows in integer division.
                Ui.Mouse(Ui.Chart(form), "MouseWheel", 50, 50, delta: -SystemInformation.MouseWheelScrollDelta);
                Assert.Equal(100 / 40, FirstPlottedRow(form));
            });
        }

        [Fact] // jobs 8 and 9
        public void DragZoomsDoubleClickAndResetViewClearIt()
        {
            Ui.Run(() =>
            {
                var form = Ui.Start(Ui.Log(2000));
                var chart = Ui.Chart(form);
                var area = Ui.Area(form);
                var bar = Ui.Find<DarkHScrollBar>(form);
                bar.Value = 300;
                Ui.Find<NumericUpDown>(form).Value = 400;   // replots at row 300
                Application.DoEvents();

                // Drag from 3.5 s, 1400 RPM to 5.5 s, 1600 RPM.
                int x1 = Ui.Px(area.AxisX, 3.5), x2 = Ui.Px(area.AxisX, 5.5);
                int y1 = Ui.Px(area.AxisY, 1400), y2 = Ui.Px(area.AxisY, 1600);
                Ui.Mouse(chart, "MouseDown", x1, y1, MouseButtons.Left);
                Ui.Mouse(chart, "MouseMove", x2, y2, MouseButtons.Left);
                Ui.Mouse(chart, "MouseUp", x2, y2, MouseButtons.Left);
                // The drag's pixels map back to 3.5 to 5.5 s within one decimal and to 1400 to
                // 1600 RPM within 5, which allows for pixel rounding.
                Assert.Equal(3.5, area.AxisX.ScaleView.ViewMinimum, 1);
                Assert.Equal(5.5, area.AxisX.ScaleView.ViewMaximum, 1);
                Assert.InRange(area.AxisY.ScaleView.ViewMinimum, 1395, 1405);
                Assert.InRange(area.AxisY.ScaleView.ViewMaximum, 1595, 1605);

                Ui.Raise(chart, "DoubleClick", System.EventArgs.Empty);
                Assert.False(area.AxisX.ScaleView.IsZoomed || area.AxisY.ScaleView.IsZoomed);
                // Undoing the zoom leaves the row window where it was, at 300, while Reset View
                // below also moves it back to row 0.
                Assert.Equal(300, FirstPlottedRow(form));

                area.AxisX.ScaleView.Zoom(4, 5);
                Ui.Find<Button>(form, b => b.Text == "Reset View").PerformClick();
                Assert.False(area.AxisX.ScaleView.IsZoomed);
                Assert.Equal(0, FirstPlottedRow(form));
            });
        }

        [Fact] // job 12
        public void GridRowCentresTheRowWindow()
        {
            Ui.Run(() =>
            {
                var form = Ui.Start(Ui.Log(2000));
                var grid = Ui.Grid(form);
                grid.CurrentCell = grid[0, 1500];
                Application.DoEvents();
                // Both centring asserts fit the row minus 250: row 1500 gives 1250 and row 300
                // gives 50.
                Assert.Equal(1250, FirstPlottedRow(form));

                Ui.Raise(grid, "CellDoubleClick", new DataGridViewCellEventArgs(0, 300));
                Assert.Equal(50, FirstPlottedRow(form));
            });
        }
    }
}
