// Stand-in for the Microsoft chart control (System.Windows.Forms.DataVisualization.Charting),
// written from SolvaLin's calls only: Mono's own copy of that assembly is an empty shell.
// This file: annotations, placed in the value space of their axes.
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public abstract class Annotation : ChartNamedElement
    {
        public Axis AxisX { get; set; }
        public Axis AxisY { get; set; }
        /// <summary>Name of the area whose plot clips the annotation.</summary>
        public string ClipToChartArea { get; set; } = "NotSet";
        public bool Visible { get; set; } = true;
        public Color LineColor { get; set; } = Color.Black;
        public int LineWidth { get; set; } = 1;
        public ChartDashStyle LineDashStyle { get; set; } = ChartDashStyle.Solid;
        public Color BackColor { get; set; } = Color.Empty;
        public Color ForeColor { get; set; } = Color.Black;
        public Font Font { get; set; } = new Font(FontFamily.GenericSansSerif, 8f);
        public ContentAlignment Alignment { get; set; } = ContentAlignment.MiddleCenter;
        /// <summary>False: Width and Height are in axis units; true: the text's own size is used.</summary>
        public bool IsSizeAlwaysRelative { get; set; } = true;
        public double X { get; set; } = double.NaN;
        public double AnchorX { get; set; } = double.NaN;
        public double AnchorY { get; set; } = double.NaN;
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
    }

    public class TextAnnotation : Annotation
    {
        public string Text { get; set; } = "";
    }

    /// <summary>A line at X across the plot of its axes' area.</summary>
    public class VerticalLineAnnotation : Annotation
    {
        public bool IsInfinitive { get; set; }
    }
}
