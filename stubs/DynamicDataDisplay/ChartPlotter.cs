// Stand-in for the DynamicDataDisplay chart library (a renderer): only the types and members that
// the client calls. The plotter keeps its children and its visible rectangle; it draws nothing.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Research.DynamicDataDisplay.DataSources;

namespace Microsoft.Research.DynamicDataDisplay
{
    public class Viewport2D
    {
        public Rect Visible { get; set; } = new Rect(0, 0, 1, 1);
    }

    public class LineGraph
    {
        public LineGraph(ObservableDataSource<Point> dataSource)
        {
        }
    }

    public class ChartPlotter : Control
    {
        public ChartPlotter()
        {
            Viewport = new Viewport2D();
            Children = new ObservableCollection<object>();
        }

        public Viewport2D Viewport { get; private set; }

        public ObservableCollection<object> Children { get; private set; }

        /// <summary>Nothing is drawn, so there is nothing to fit.</summary>
        public void FitToView()
        {
        }
    }
}

namespace Microsoft.Research.DynamicDataDisplay.Charts
{
    internal static class NamespaceHolder { }
}

namespace Microsoft.Research.DynamicDataDisplay.Charts.Axes
{
    public class LabelTickInfo<T>
    {
    }
}

namespace Microsoft.Research.DynamicDataDisplay.ViewportRestrictions
{
    internal static class NamespaceHolder { }
}

namespace Microsoft.Research.DynamicDataDisplay.DataSources
{
    /// <summary>
    /// Items kept in an observable collection.
    /// </summary>
    public class ObservableDataSource<T>
    {
        public ObservableDataSource()
        {
            Collection = new ObservableCollection<T>();
        }

        public ObservableCollection<T> Collection { get; private set; }

        public void SetXYMapping(Func<T, Point> mapping)
        {
        }
    }
}
