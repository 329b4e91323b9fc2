// Stand-in for System.Windows.Forms.DataVisualization.Charting, the .NET Framework chart control:
// Mono ships only a stub of it whose collections throw NotImplementedException. This plain
// renderer holds just the members Daily Meds & Vitals calls: chart areas with a date X axis and a
// value Y axis, line and column series with markers, strip lines, legend, titles, hit testing and
// value/pixel conversion. Built in place of the framework assembly on Linux (see the app's project).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum ChartElementType { Nothing, PlottingArea, Axis, DataPoint }
    public enum SeriesChartType { Line, Column }
    public enum MarkerStyle { None, Square, Circle, Triangle }
    public enum ChartValueType { DateTime }

    public class NamedCollection<T> : Collection<T> { }
    public class ChartAreaCollection : NamedCollection<ChartArea> { }
    public class SeriesCollection : NamedCollection<Series>
    {
        // Changing the series repaints the chart, as the framework's chart does; the points and strip
        // lines set before that paint message is handled are drawn with it.
        internal Control Owner;
        protected override void ClearItems() { base.ClearItems(); Owner?.Invalidate(); }
        protected override void InsertItem(int index, Series item) { base.InsertItem(index, item); Owner?.Invalidate(); }
    }
    public class LegendCollection : NamedCollection<Legend> { }
    public class StripLinesCollection : Collection<StripLine> { }
    public class TitleCollection : NamedCollection<Title> { public Title Add(string text) { var title = new Title { Text = text }; Add(title); return title; } }
    public class DataPointCollection : Collection<DataPoint>
    {
        public int AddXY(object x, object y) { Add(new DataPoint(ToDouble(x), ToDouble(y))); return Count - 1; }
        internal static double ToDouble(object value) { return value is DateTime ? ((DateTime)value).ToOADate() : Convert.ToDouble(value, Globalization.CultureInfo.InvariantCulture); }
    }

    public class LabelStyle { public string Format = ""; public Color ForeColor = Color.Black; public Font Font; }
    public class Grid { public Color LineColor = Color.Gray; }
    public class StripLine { public double IntervalOffset, StripWidth; public Color BorderColor = Color.Black; public int BorderWidth = 1; public string Text = ""; }
    public class Title { public string Text = ""; public Color ForeColor = Color.Black; public Font Font; }
    public class Legend { public string Name = ""; public Color BackColor = Color.Transparent, ForeColor = Color.Black; public Font Font; public Legend() { } public Legend(string name) { Name = name; } }

    public class Axis
    {
        public LabelStyle LabelStyle = new LabelStyle();
        public Grid MajorGrid = new Grid();
        public Color LineColor = Color.Black, TitleForeColor = Color.Black;
        public Font TitleFont;
        public bool IsStartedFromZero = true;
        public double Minimum = double.NaN, Maximum = double.NaN, Interval = double.NaN;
        public StripLinesCollection StripLines = new StripLinesCollection();
        internal double Low = 0, High = 1; internal float Start, End; internal bool Vertical;
        /// <summary>Pixel position of a value along this axis, from the last layout.</summary>
        public double ValueToPixelPosition(double value) { return High == Low ? Start : Start + (value - Low) / (High - Low) * (End - Start); }
        public double PixelPositionToValue(double position) { return End == Start ? Low : Low + (position - Start) / (End - Start) * (High - Low); }
    }

    public class ChartArea
    {
        public string Name = "";
        public Axis AxisX = new Axis(), AxisY = new Axis { Vertical = true };
        public Color BackColor = Color.White;
        internal Rectangle Plot;
        public ChartArea() { } public ChartArea(string name) { Name = name; }
    }

    public class DataPoint
    {
        public double XValue; public double[] YValues; public object Tag; public string ToolTip = ""; public bool IsEmpty;
        public DataPoint() { YValues = new double[] { 0 }; }
        public DataPoint(double x, double y) { XValue = x; YValues = new[] { y }; }
    }

    public class Series
    {
        /// <summary>
        /// A new series is a Line in this stub; the framework's Series defaults to Column.
        /// </summary>
        public string Name = "", ChartArea = ""; public SeriesChartType ChartType = SeriesChartType.Line;
        public int BorderWidth = 1, MarkerSize = 5; public MarkerStyle MarkerStyle; public Color Color = Color.SteelBlue; public ChartValueType XValueType;
        public DataPointCollection Points = new DataPointCollection();
        public Series() { } public Series(string name) { Name = name; }
    }

    public class HitTestResult { public ChartElementType ChartElementType; public Series Series; public int PointIndex = -1; public ChartArea ChartArea; public Axis Axis; }
    public class ChartPaintEventArgs : EventArgs { public object ChartElement { get; internal set; } public Graphics Graphics { get; internal set; } }

    public class Chart : Control
    {
        public ChartAreaCollection ChartAreas { get; } = new ChartAreaCollection();
        public SeriesCollection Series { get; } = new SeriesCollection();
        public LegendCollection Legends { get; } = new LegendCollection();
        public TitleCollection Titles { get; } = new TitleCollection();
        public event EventHandler<ChartPaintEventArgs> PostPaint;
        public Chart() { Series.Owner = this; SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true); }

        IEnumerable<Series> In(ChartArea area) { return Series.Where(s => s.ChartArea == area.Name || s.ChartArea == "" && area == ChartAreas.FirstOrDefault()); }

        /// <summary>Divides the client area between titles, legend and chart areas, and scales each axis to its points.</summary>
        void Arrange(Graphics g)
        {
            int top = Titles.Count * (Font.Height + 8) + 4, legend = Legends.Count > 0 && Series.Count > 0 ? Font.Height + 12 : 0;
            int height = Math.Max(1, (ClientSize.Height - top - legend) / Math.Max(1, ChartAreas.Count));
            for (int i = 0; i < ChartAreas.Count; i++)
            {
                var area = ChartAreas[i]; var points = In(area).SelectMany(s => s.Points).Where(p => !p.IsEmpty).ToList();
                Scale(area.AxisX, points.Select(p => p.XValue), false);
                Scale(area.AxisY, points.Select(p => p.YValues[0]), area.AxisY.IsStartedFromZero);
                int left = (int)g.MeasureString(Label(area.AxisY, area.AxisY.High), area.AxisY.LabelStyle.Font ?? Font).Width + 12, bottom = (area.AxisX.LabelStyle.Font ?? Font).Height + 10;
                area.Plot = new Rectangle(left, top + i * height + 6, Math.Max(1, ClientSize.Width - left - 16), Math.Max(1, height - bottom - 12));
                area.AxisX.Start = area.Plot.Left; area.AxisX.End = area.Plot.Right; area.AxisY.Start = area.Plot.Bottom; area.AxisY.End = area.Plot.Top;
            }
        }
        static void Scale(Axis axis, IEnumerable<double> values, bool fromZero)
        {
            var list = values.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToList();
            double low = list.Count == 0 ? 0 : list.Min(), high = list.Count == 0 ? 1 : list.Max();
            if (fromZero) { low = Math.Min(0, low); high = Math.Max(0, high); }
            if (high == low) { low -= 1; high += 1; }
            double pad = (high - low) * 0.05;
            // Axis ends are the data range padded by 5%, or pinned to zero. The framework's
            // automatic scale rounds them to whole intervals instead.
            axis.Low = double.IsNaN(axis.Minimum) ? low - (fromZero && low == 0 ? 0 : pad) : axis.Minimum;
            axis.High = double.IsNaN(axis.Maximum) ? high + pad : axis.Maximum;
        }
        static string Label(Axis axis, double value)
        {
            // Format is used only on the X axis and only as a date pattern, so Y labels always
            // read like 12.5. The framework applies LabelStyle.Format to any axis.
            if (axis.LabelStyle.Format != "" && !axis.Vertical) try { return DateTime.FromOADate(value).ToString(axis.LabelStyle.Format, Globalization.CultureInfo.InvariantCulture); } catch (ArgumentException) { }
            return value.ToString("0.##", Globalization.CultureInfo.InvariantCulture);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; g.Clear(BackColor); Arrange(g);
            int y = 4;
            foreach (var title in Titles) using (var brush = new SolidBrush(title.ForeColor)) { var size = g.MeasureString(title.Text, title.Font ?? Font); g.DrawString(title.Text, title.Font ?? Font, brush, (ClientSize.Width - size.Width) / 2, y); y += Font.Height + 8; }
            foreach (var area in ChartAreas)
            {
                using (var back = new SolidBrush(area.BackColor)) g.FillRectangle(back, area.Plot);
                foreach (var axis in new[] { area.AxisX, area.AxisY })
                {
                    double step = !double.IsNaN(axis.Interval) && axis.Interval > 0 ? axis.Interval : (axis.High - axis.Low) / 5;
                    using (var grid = new Pen(axis.MajorGrid.LineColor)) using (var text = new SolidBrush(axis.LabelStyle.ForeColor))
                        for (double v = axis.Low; step > 0 && v <= axis.High + step / 1000; v += step)
                        {
                            float p = (float)axis.ValueToPixelPosition(v); string label = Label(axis, v); var font = axis.LabelStyle.Font ?? Font;
                            if (axis.Vertical) { g.DrawLine(grid, area.Plot.Left, p, area.Plot.Right, p); g.DrawString(label, font, text, 2, p - font.Height / 2); }
                            else { g.DrawLine(grid, p, area.Plot.Top, p, area.Plot.Bottom); g.DrawString(label, font, text, p - g.MeasureString(label, font).Width / 2, area.Plot.Bottom + 4); }
                        }
                }
                using (var axisPen = new Pen(area.AxisX.LineColor)) { g.DrawLine(axisPen, area.Plot.Left, area.Plot.Bottom, area.Plot.Right, area.Plot.Bottom); g.DrawLine(axisPen, area.Plot.Left, area.Plot.Top, area.Plot.Left, area.Plot.Bottom); }
                var clip = g.Clip; g.SetClip(area.Plot);
                foreach (var series in In(area))
                {
                    var points = series.Points.Where(p => !p.IsEmpty).Select(p => new PointF((float)area.AxisX.ValueToPixelPosition(p.XValue), (float)area.AxisY.ValueToPixelPosition(p.YValues[0]))).ToArray();
                    using (var pen = new Pen(series.Color, series.BorderWidth)) using (var brush = new SolidBrush(series.Color))
                    {
                        // Columns are a fixed 12 pixels wide here; the framework sizes them from
                        // the spacing between points.
                        if (series.ChartType == SeriesChartType.Column) foreach (var p in points) g.FillRectangle(brush, p.X - 6, Math.Min(p.Y, area.Plot.Bottom), 12, Math.Abs(area.Plot.Bottom - p.Y));
                        else
                        {
                            if (series.ChartType == SeriesChartType.Line && points.Length > 1) g.DrawLines(pen, points);
                            float r = Math.Max(2, series.MarkerSize / 2f);
                            foreach (var p in points) if (series.MarkerStyle == MarkerStyle.Square) g.FillRectangle(brush, p.X - r, p.Y - r, 2 * r, 2 * r); else if (series.MarkerStyle == MarkerStyle.Triangle) g.FillPolygon(brush, new[] { new PointF(p.X, p.Y - r), new PointF(p.X + r, p.Y + r), new PointF(p.X - r, p.Y + r) }); else if (series.MarkerStyle != MarkerStyle.None) g.FillEllipse(brush, p.X - r, p.Y - r, 2 * r, 2 * r);
                        }
                    }
                }
                // StripWidth is ignored: each strip line is drawn once as a line at
                // IntervalOffset, whereas the framework fills a band that wide.
                foreach (var strip in area.AxisX.StripLines) using (var pen = new Pen(strip.BorderColor, strip.BorderWidth)) using (var text = new SolidBrush(strip.BorderColor))
                    { float x = (float)area.AxisX.ValueToPixelPosition(strip.IntervalOffset); g.DrawLine(pen, x, area.Plot.Top, x, area.Plot.Bottom); g.DrawString(strip.Text, Font, text, x + 3, area.Plot.Top + 2); }
                g.Clip = clip;
                // PostPaint fires only once per chart area in this stub; the framework raises it
                // for other chart elements as well.
                PostPaint?.Invoke(this, new ChartPaintEventArgs { ChartElement = area, Graphics = g });
            }
            if (Legends.Count > 0)
            {
                // Only the first legend is drawn, and it lists every series; the framework honours
                // each series' IsVisibleInLegend setting.
                float x = 8; var legend = Legends[0];
                foreach (var series in Series) using (var brush = new SolidBrush(series.Color)) using (var text = new SolidBrush(legend.ForeColor))
                    { g.FillRectangle(brush, x, ClientSize.Height - Font.Height - 6, 14, 10); g.DrawString(series.Name, legend.Font ?? Font, text, x + 18, ClientSize.Height - Font.Height - 10); x += 30 + g.MeasureString(series.Name, legend.Font ?? Font).Width; }
            }
            base.OnPaint(e);
        }

        public HitTestResult HitTest(int x, int y) { return HitTest(x, y, ChartElementType.Nothing); }
        /// <summary>The nearest point within its marker (at least 8 pixels), else the plot, axis or nothing under the pixel.</summary>
        public HitTestResult HitTest(int x, int y, ChartElementType requested)
        {
            using (var g = CreateGraphics()) Arrange(g);
            var result = new HitTestResult();
            double best = double.MaxValue;
            foreach (var area in ChartAreas)
                foreach (var series in In(area))
                    for (int i = 0; i < series.Points.Count; i++)
                    {
                        var p = series.Points[i]; if (p.IsEmpty) continue;
                        double dx = area.AxisX.ValueToPixelPosition(p.XValue) - x, dy = area.AxisY.ValueToPixelPosition(p.YValues[0]) - y, d = dx * dx + dy * dy, r = Math.Max(8, series.MarkerSize);
                        if (d <= r * r && d < best) { best = d; result = new HitTestResult { ChartElementType = ChartElementType.DataPoint, Series = series, PointIndex = i, ChartArea = area }; }
                    }
            if (result.Series != null || requested == ChartElementType.DataPoint) return result;
            foreach (var area in ChartAreas)
            {
                if (area.Plot.Contains(x, y)) return new HitTestResult { ChartElementType = ChartElementType.PlottingArea, ChartArea = area };
                if (x >= area.Plot.Left && x <= area.Plot.Right && y > area.Plot.Bottom && y <= area.Plot.Bottom + Font.Height + 12) return new HitTestResult { ChartElementType = ChartElementType.Axis, ChartArea = area, Axis = area.AxisX };
            }
            return result;
        }
    }
}
