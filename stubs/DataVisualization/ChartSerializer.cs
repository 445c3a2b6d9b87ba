// Stand-in for the Microsoft chart control (System.Windows.Forms.DataVisualization.Charting),
// written from SolvaLin's calls only: Mono's own copy of that assembly is an empty shell.
// This file: copying a chart through a stream, in a binary layout of the stand-in's own.
using System.Drawing;
using System.IO;
using System.Text;

namespace System.Windows.Forms.DataVisualization.Charting
{
    /// <summary>
    /// Save and Load both run Walk, whose Io helper writes each value and hands it back when saving
    /// or returns the stored value when loading, so both directions visit the fields in the same
    /// order. This enum has only All, unlike the library's SerializationContents, which also has
    /// Default, Data and Appearance.
    /// </summary>
    public enum SerializationContents { All }

    /// <summary>
    /// Save writes the areas, axis settings and zooms, series with their points and annotations;
    /// Load replaces the chart's own with them. One routine walks the chart both ways.
    /// </summary>
    public class ChartSerializer
    {
        private readonly Chart _chart;

        internal ChartSerializer(Chart chart) { _chart = chart; }

        /// <summary>
        /// Content is kept but never read here, unlike the library's serializer, where it chooses
        /// what Save and Load cover.
        /// </summary>
        public SerializationContents Content { get; set; }

        public void Save(Stream stream)
        {
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                Walk(new Io { Writer = writer });
        }

        public void Load(Stream stream)
        {
            _chart.Annotations.Clear();
            _chart.Series.Clear();
            _chart.ChartAreas.Clear();
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
                Walk(new Io { Reader = reader });
        }

        /// <summary>Writes each value and returns it, or, when loading, returns the value read instead.</summary>
        private sealed class Io
        {
            public BinaryWriter Writer;
            public BinaryReader Reader;
            public bool Loading => Reader != null;
            public int I(int v) { if (Loading) return Reader.ReadInt32(); Writer.Write(v); return v; }
            public double D(double v) { if (Loading) return Reader.ReadDouble(); Writer.Write(v); return v; }
            public string S(string v) { if (Loading) return Reader.ReadString(); Writer.Write(v ?? ""); return v; }
            public bool B(bool v) => I(v ? 1 : 0) != 0;
            public Color C(Color v) => Color.FromArgb(I(v.ToArgb()));
        }

        private void Walk(Io io)
        {
            var c = _chart;
            c.BackColor = io.C(c.BackColor);
            c.BorderlineColor = io.C(c.BorderlineColor);
            c.BorderlineDashStyle = (ChartDashStyle)io.I((int)c.BorderlineDashStyle);

            int areas = io.I(c.ChartAreas.Count);
            for (int i = 0; i < areas; i++)
            {
                var area = io.Loading ? new ChartArea(io.S(null)) : c.ChartAreas[i];
                if (io.Loading) c.ChartAreas.Add(area); else io.S(area.Name);
                area.BackColor = io.C(area.BackColor);
                foreach (var p in new[] { area.Position, area.InnerPlotPosition })
                {
                    p.X = (float)io.D(p.X); p.Y = (float)io.D(p.Y);
                    p.Width = (float)io.D(p.Width); p.Height = (float)io.D(p.Height);
                }
                foreach (var axis in area.Axes) WalkAxis(io, axis);
            }

            int series = io.I(c.Series.Count);
            for (int i = 0; i < series; i++)
            {
                var s = io.Loading ? new Series(io.S(null)) : c.Series[i];
                if (io.Loading) c.Series.Add(s); else io.S(s.Name);
                s.ChartArea = io.S(s.ChartArea);
                s.Color = io.C(s.Color);
                s.BorderWidth = io.I(s.BorderWidth);
                s.YAxisType = (AxisType)io.I((int)s.YAxisType);
                int points = io.I(s.Points.Count);
                for (int k = 0; k < points; k++)
                {
                    if (io.Loading) s.Points.AddXY(io.D(0), io.D(0));
                    else { io.D(s.Points[k].XValue); io.D(s.Points[k].YValues[0]); }
                }
            }

            int annotations = io.I(c.Annotations.Count);
            for (int i = 0; i < annotations; i++)
            {
                bool isText = io.B(!io.Loading && c.Annotations[i] is TextAnnotation);
                var a = !io.Loading ? c.Annotations[i] : isText ? new TextAnnotation() : (Annotation)new VerticalLineAnnotation();
                if (io.Loading) c.Annotations.Add(a);
                // Axes are named by their area and their name, to be found again in the copy.
                string areaName = io.S(a.AxisX?.Area.Name);
                var xName = (AxisName)io.I((int)(a.AxisX?.AxisName ?? AxisName.X));
                var yName = (AxisName)io.I((int)(a.AxisY?.AxisName ?? AxisName.Y));
                if (io.Loading && c.ChartAreas.IndexOf(areaName) >= 0)
                {
                    a.AxisX = c.ChartAreas[areaName].Axes[(int)xName];
                    a.AxisY = c.ChartAreas[areaName].Axes[(int)yName];
                }
                a.ClipToChartArea = io.S(a.ClipToChartArea);
                a.Visible = io.B(a.Visible);
                a.LineColor = io.C(a.LineColor);
                a.LineWidth = io.I(a.LineWidth);
                a.LineDashStyle = (ChartDashStyle)io.I((int)a.LineDashStyle);
                a.BackColor = io.C(a.BackColor);
                a.ForeColor = io.C(a.ForeColor);
                string font = io.S(a.Font.Name);
                double size = io.D(a.Font.Size);
                var style = (FontStyle)io.I((int)a.Font.Style);
                if (io.Loading) a.Font = new Font(font, (float)size, style);
                a.IsSizeAlwaysRelative = io.B(a.IsSizeAlwaysRelative);
                a.X = io.D(a.X);
                a.AnchorX = io.D(a.AnchorX);
                a.AnchorY = io.D(a.AnchorY);
                a.Width = io.D(a.Width);
                a.Height = io.D(a.Height);
                if (a is TextAnnotation text) text.Text = io.S(text.Text);
                if (a is VerticalLineAnnotation line) line.IsInfinitive = io.B(line.IsInfinitive);
            }
        }

        private static void WalkAxis(Io io, Axis axis)
        {
            axis.Title = io.S(axis.Title);
            axis.TitleForeColor = io.C(axis.TitleForeColor);
            axis.LineColor = io.C(axis.LineColor);
            axis.Enabled = (AxisEnabled)io.I((int)axis.Enabled);
            // The values set by code travel, not the computed ones, so automatic stays automatic.
            axis.SetMinimum = io.D(axis.SetMinimum);
            axis.SetMaximum = io.D(axis.SetMaximum);
            axis.LabelStyle.Format = io.S(axis.LabelStyle.Format);
            axis.LabelStyle.ForeColor = io.C(axis.LabelStyle.ForeColor);
            axis.MajorGrid.Enabled = io.B(axis.MajorGrid.Enabled);
            axis.MajorGrid.LineColor = io.C(axis.MajorGrid.LineColor);
            axis.MajorGrid.LineDashStyle = (ChartDashStyle)io.I((int)axis.MajorGrid.LineDashStyle);
            bool zoomed = io.B(axis.ScaleView.IsZoomed);
            double from = io.D(axis.ScaleView.ViewMinimum), to = io.D(axis.ScaleView.ViewMaximum);
            if (io.Loading && zoomed) axis.ScaleView.Zoom(from, to);
        }
    }
}
