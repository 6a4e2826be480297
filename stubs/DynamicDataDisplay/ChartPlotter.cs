// Stand-in for the DynamicDataDisplay chart library (a renderer): only the types and members that
// the client calls. The plotter keeps its children and its visible rectangle; it draws nothing.
// A line graph reads its points from a point data source.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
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
        public LineGraph(IPointDataSource dataSource)
        {
            DataSource = dataSource;
        }

        public IPointDataSource DataSource { get; set; }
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

        /// <summary>Sets the visible rectangle to the bounds of every line's points.</summary>
        public void FitToView()
        {
            Point[] points = Children.OfType<LineGraph>()
                .Where(g => g.DataSource != null)
                .SelectMany(g => g.DataSource.GetPoints())
                .ToArray();
            if (points.Length == 0)
                return;
            double minX = points.Min(p => p.X), maxX = points.Max(p => p.X);
            double minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
            Viewport.Visible = new Rect(minX, minY, maxX - minX, maxY - minY);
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
    /// <summary>A source of chart points.</summary>
    public interface IPointDataSource
    {
        IEnumerable<Point> GetPoints();
    }

    /// <summary>
    /// Items kept in an observable collection and turned into chart points by the XY mapping.
    /// </summary>
    public class ObservableDataSource<T> : IPointDataSource
    {
        private Func<T, Point> mapping;

        public ObservableDataSource()
        {
            Collection = new ObservableCollection<T>();
        }

        public ObservableCollection<T> Collection { get; private set; }

        public void SetXYMapping(Func<T, Point> mapping)
        {
            this.mapping = mapping;
        }

        public IEnumerable<Point> GetPoints()
        {
            if (mapping == null)
                throw new InvalidOperationException("No XY mapping is set.");
            return Collection.Select(mapping).ToList();
        }
    }
}
