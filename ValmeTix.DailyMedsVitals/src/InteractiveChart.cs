/*
 * A Windows Forms chart that can take keyboard focus, passes plain Left and Right arrow presses to
 * a caller-supplied callback, and maps a mouse position to the string tag of a plotted point.
 * RecordAt first uses the chart's own hit test and, failing that, searches pixel positions cached
 * during the last paint. Because of this, the fallback only knows points as they were drawn at
 * that paint. ResetHitTargets empties the cache, and PlottedRecords lists every tag in X order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
namespace ValmeTix.DailyMedsVitals {
    internal sealed class InteractiveChart : Chart {
        /// <summary>
        /// Pixel position and tag of each tagged, non-empty point. The PostPaint handler rebuilds
        /// this list and RecordAt searches it.
        /// </summary>
        private readonly List<Tuple<PointF,string>> hitTargets = new List<Tuple<PointF,string>>();
        public int PaintCaptureCount { get; private set; }
        /// <summary>
        /// Called with Keys.Left or Keys.Right only. While it is null, arrow keys go to the base
        /// handler.
        /// </summary>
        public Action<Keys> NavigateGraph;
        /// <summary>
        /// After each chart area is drawn, store the pixel position of every tagged point so
        /// RecordAt can fall back to the nearest one. The list is cleared at the first area, so it
        /// always matches the most recently painted axis scales of every area.
        /// </summary>
        public InteractiveChart() { SetStyle(ControlStyles.Selectable,true); TabStop=true; PostPaint += delegate(object sender,ChartPaintEventArgs e){
                ChartArea area=e.ChartElement as ChartArea; if(area==null) return;
                PaintCaptureCount++; if(area==ChartAreas[0]) hitTargets.Clear();
                foreach(Series series in Series){ if(series.ChartArea!=area.Name)continue;
                    foreach(DataPoint point in series.Points){ string record=point.Tag as string; if(record==null || point.IsEmpty || point.YValues.Length==0)continue;
                        double x=area.AxisX.ValueToPixelPosition(point.XValue); double y=area.AxisY.ValueToPixelPosition(point.YValues[0]);
                        if(!double.IsNaN(x)&&!double.IsNaN(y)&&!double.IsInfinity(x)&&!double.IsInfinity(y)) hitTargets.Add(Tuple.Create(new PointF((float)x,(float)y),record)); }} };
        }
        public void ResetHitTargets(){ hitTargets.Clear(); }
        /// <summary>
        /// A left click gives the chart focus, so the arrow keys that follow reach ProcessCmdKey.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e){ if(e.Button==MouseButtons.Left) Focus(); base.OnMouseDown(e); }
        protected override bool ProcessCmdKey(ref Message msg,Keys keyData){
            Keys key=keyData & Keys.KeyCode;
            // Returning true consumes the key. Shift, Ctrl or Alt with an arrow skips the
            // callback.
            if((keyData & Keys.Modifiers)==Keys.None && (key==Keys.Left||key==Keys.Right) && NavigateGraph!=null){ NavigateGraph(key); return true; }
            return base.ProcessCmdKey(ref msg,keyData);
        }
        public string RecordAt(Point location){
            HitTestResult result=HitTest(location.X,location.Y,ChartElementType.DataPoint);
            if(result.Series!=null && result.PointIndex>=0 && result.PointIndex<result.Series.Points.Count) {
                string id=result.Series.Points[result.PointIndex].Tag as string; if(id!=null)return id; }
            // The search radius is the font height but at least 14 px, compared squared. With
            // Font.Height 9 the radius is 14 and bestDistance is 196, so a target at dx=10, dy=10
            // (200) misses. With no target in range the method returns null.
            double bestDistance=Math.Pow(Math.Max(14,Font.Height),2); string best=null;
            foreach(Tuple<PointF,string> target in hitTargets){ double dx=target.Item1.X-location.X, dy=target.Item1.Y-location.Y;
                // Because the comparison is <=, a later target at the same distance replaces an
                // earlier one.
                double distance=dx*dx+dy*dy; if(distance<=bestDistance){ bestDistance=distance; best=target.Item2; }}
            return best;
        }
        /// <summary>
        /// Tags from all series are merged, ordered by X value, and deduplicated with the first
        /// occurrence kept.
        /// </summary>
        public List<string> PlottedRecords(){ return Series.Cast<Series>().SelectMany(series=>series.Points.Cast<DataPoint>())
            .Where(point=>!point.IsEmpty && point.Tag is string).OrderBy(point=>point.XValue).Select(point=>(string)point.Tag).Distinct().ToList(); }
    }
}
