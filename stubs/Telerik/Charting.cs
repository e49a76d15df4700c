// Stand-in for the Telerik chart library (assembly Telerik.Windows.Controls.Charting): the chart's
// data only, as MainPage sets it; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Telerik.Windows.Controls
{
    public class RadChart
    {
        public Charting.ChartDefaultView DefaultView { get; } = new Charting.ChartDefaultView();
    }
}

namespace Telerik.Windows.Controls.Charting
{
    public class ChartDefaultView
    {
        public ChartArea ChartArea { get; } = new ChartArea();
        public ChartLegend ChartLegend { get; } = new ChartLegend();
    }

    public class ChartLegend
    {
    }

    public class ChartArea
    {
        public Axis AxisX { get; } = new Axis();
        public Axis AxisY { get; } = new Axis();
        public bool EnableAnimations { get; set; }
        public List<DataSeries> DataSeries { get; } = new List<DataSeries>();
    }

    public class Axis
    {
        public bool IsDateTime { get; set; }
        public string DefaultLabelFormat { get; set; }
    }

    public class DataSeries : Collection<DataPoint>
    {
        public LineSeriesDefinition Definition { get; set; }
        public string LegendLabel { get; set; }
    }

    public class LineSeriesDefinition
    {
        public bool ShowItemLabels { get; set; }
        public EmptyPointBehavior EmptyPointBehavior { get; set; }
        public bool ShowItemToolTips { get; set; }
        public bool ShowPointMarks { get; set; }
    }

    public enum EmptyPointBehavior
    {
        ShowAsBlankSpace
    }

    public class DataPoint
    {
        public DataPoint(DateTime x)
        {
            X = x;
        }

        public DateTime X { get; }
        public double YValue { get; set; }
        public bool IsEmpty { get; set; }
    }
}
