/*
 * Converts a chart element position, given in percent, into a rectangle, either as the raw
 * percentages or mapped into an outer rectangle.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace SolvaLin
{
    public static class ChartExtensions
    {
        public static RectangleF ToRectangleF(this ElementPosition pos)
        {
            return new RectangleF(pos.X, pos.Y, pos.Width, pos.Height);
        }

        public static RectangleF ToRectangleF(this ElementPosition pos, RectangleF outerPixels)
        {
            // With outerPixels at left 100 and width 400 and pos.X at 10, x is 100 + 400 × 0.1 =
            // 140.
            float x = outerPixels.Left + outerPixels.Width * (pos.X / 100f);
            float y = outerPixels.Top + outerPixels.Height * (pos.Y / 100f);
            float w = outerPixels.Width * (pos.Width / 100f);
            float h = outerPixels.Height * (pos.Height / 100f);
            return new RectangleF(x, y, w, h);
        }
    }
}
