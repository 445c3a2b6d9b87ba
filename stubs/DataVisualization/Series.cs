// Stand-in for the Microsoft chart control (System.Windows.Forms.DataVisualization.Charting),
// written from SolvaLin's calls only: Mono's own copy of that assembly is an empty shell.
// This file: named elements and their collections, series and data points.
using System.Collections.ObjectModel;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum SeriesChartType { FastLine }

    public enum AxisType { Primary, Secondary }

    public abstract class ChartNamedElement
    {
        public string Name { get; set; } = "";
        internal Chart Chart { get; set; }
    }

    /// <summary>Areas, series and annotations of one chart; any change repaints it.</summary>
    public class ChartNamedElementCollection<T> : Collection<T> where T : ChartNamedElement
    {
        private readonly Chart _chart;

        internal ChartNamedElementCollection(Chart chart) { _chart = chart; }

        public T this[string name]
        {
            get
            {
                int i = IndexOf(name);
                if (i < 0) throw new ArgumentException("No element named '" + name + "'.", nameof(name));
                return this[i];
            }
        }

        public int IndexOf(string name)
        {
            for (int i = 0; i < Count; i++)
                if (this[i].Name == name) return i;
            return -1;
        }

        protected override void InsertItem(int index, T item)
        {
            item.Chart = _chart;
            base.InsertItem(index, item);
            _chart.Invalidate();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            _chart.Invalidate();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            _chart.Invalidate();
        }
    }

    public class DataPoint
    {
        public double XValue { get; set; }
        public double[] YValues { get; set; }
    }

    public class DataPointCollection : Collection<DataPoint>
    {
        public void AddXY(double xValue, double yValue)
        {
            Add(new DataPoint { XValue = xValue, YValues = new[] { yValue } });
        }
    }

    public class Series : ChartNamedElement
    {
        private string _chartArea = "";

        public Series(string name) { Name = name; }

        public SeriesChartType ChartType { get; set; }
        public int BorderWidth { get; set; } = 1;
        public AxisType YAxisType { get; set; }
        public Color Color { get; set; }
        public DataPointCollection Points { get; } = new DataPointCollection();

        /// <summary>The area the series is drawn in; the chart's first area when none is named.</summary>
        public string ChartArea
        {
            get
            {
                if (_chartArea.Length == 0 && Chart != null && Chart.ChartAreas.Count > 0)
                    return Chart.ChartAreas[0].Name;
                return _chartArea;
            }
            set { _chartArea = value ?? ""; }
        }
    }
}
