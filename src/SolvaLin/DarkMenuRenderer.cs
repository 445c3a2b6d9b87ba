/*
 * Gives menus and tool strips a flat dark look. The color table supplies the dark grays that the
 * professional renderer uses. The renderer also overrides item backgrounds, text, separators and
 * borders so it paints those same grays directly.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SolvaLin
{
    /// <summary>
    /// Most surfaces use the dark gray 36,36,36, while borders and the selected item use the
    /// lighter 60,60,60.
    /// </summary>
    internal class DarkColorTable : ProfessionalColorTable
    {
        public override Color MenuBorder { get { return Color.FromArgb(60, 60, 60); } }
        public override Color ToolStripBorder { get { return Color.FromArgb(36, 36, 36); } }
        public override Color ToolStripDropDownBackground { get { return Color.FromArgb(36, 36, 36); } }
        public override Color ToolStripContentPanelGradientBegin { get { return Color.FromArgb(36, 36, 36); } }
        public override Color ToolStripContentPanelGradientEnd { get { return Color.FromArgb(36, 36, 36); } }
        public override Color MenuItemBorder { get { return Color.FromArgb(60, 60, 60); } }
        public override Color MenuItemSelected { get { return Color.FromArgb(60, 60, 60); } }
        public override Color MenuStripGradientBegin { get { return Color.FromArgb(36, 36, 36); } }
        public override Color MenuStripGradientEnd { get { return Color.FromArgb(36, 36, 36); } }
        public override Color ToolStripGradientBegin { get { return Color.FromArgb(36, 36, 36); } }
        public override Color ToolStripGradientMiddle { get { return Color.FromArgb(36, 36, 36); } }
        public override Color ToolStripGradientEnd { get { return Color.FromArgb(36, 36, 36); } }
        public override Color ImageMarginGradientBegin { get { return Color.FromArgb(36, 36, 36); } }
        public override Color ImageMarginGradientEnd { get { return Color.FromArgb(36, 36, 36); } }
    }

    internal class DarkMenuRenderer : ToolStripProfessionalRenderer
    {
        public DarkMenuRenderer() : base(new DarkColorTable())
        {
            // Square corners match the flat rectangles that the overrides below paint.
            this.RoundedEdges = false;
        }

        /// <summary>
        /// Fills the whole item from its own origin, in the hover gray when it is selected and in
        /// the base gray otherwise. The base is not called, so no gradient or highlight from the
        /// color table is drawn here.
        /// </summary>
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            using (var brush = new SolidBrush(e.Item.Selected
                ? Color.FromArgb(60, 60, 60)
                : Color.FromArgb(36, 36, 36)))
            {
                e.Graphics.FillRectangle(brush, new Rectangle(Point.Empty, e.Item.Size));
            }
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // The color is set before the base call so the base draws the text in it, and disabled
            // items get a dimmer gray.
            e.TextColor = e.Item.Enabled ? Color.Gainsboro : Color.DimGray;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            using (var brush = new SolidBrush(Color.FromArgb(36, 36, 36)))
            {
                e.Graphics.FillRectangle(brush, new Rectangle(Point.Empty, e.Item.Size));
            }
            // Draws a one-pixel line across the vertical middle of the content area, inset 4
            // pixels from each side.
            int y = e.Item.ContentRectangle.Top + e.Item.ContentRectangle.Height / 2;
            using (var pen = new Pen(Color.FromArgb(70, 70, 70)))
            {
                e.Graphics.DrawLine(pen,
                    e.Item.ContentRectangle.Left + 4, y,
                    e.Item.ContentRectangle.Right - 4, y);
            }
        }

        /// <summary>
        /// Draws the outline in the background gray, so no frame shows. Width and height are
        /// reduced by one because DrawRectangle also covers the far edge pixel.
        /// </summary>
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using (var pen = new Pen(Color.FromArgb(36, 36, 36)))
            {
                e.Graphics.DrawRectangle(pen,
                    new Rectangle(Point.Empty, new Size(e.ToolStrip.Width - 1, e.ToolStrip.Height - 1)));
            }
        }
    }
}
