/*
 * Stand-in for the chart library DynamicDataDisplay: the data sources of its line graphs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Microsoft.Research.DynamicDataDisplay.DataSources
{
    /// <summary>
    /// A sequence of data points.
    /// </summary>
    public interface IPointDataSource
    {
        IEnumerable<Point> GetPoints();
    }

    /// <summary>
    /// Points made from a collection: x and y of each item come from its mappings, 0 where none
    /// is set.
    /// </summary>
    public class EnumerableDataSource<T> : IPointDataSource
    {
        private readonly IEnumerable<T> data;
        private Func<T, double> xMapping;
        private Func<T, double> yMapping;

        public EnumerableDataSource(IEnumerable<T> data)
        {
            this.data = data;
        }

        public void SetXMapping(Func<T, double> mapping)
        {
            xMapping = mapping;
        }

        public void SetYMapping(Func<T, double> mapping)
        {
            yMapping = mapping;
        }

        /// <summary>
        /// Pairs the x of this source's points with the y of other's.
        /// </summary>
        public CompositeDataSource Join(IPointDataSource other)
        {
            return new CompositeDataSource(this, other);
        }

        public IEnumerable<Point> GetPoints()
        {
            foreach (T item in data)
            {
                yield return new Point(xMapping == null ? 0 : xMapping(item), yMapping == null ? 0 : yMapping(item));
            }
        }
    }

    /// <summary>
    /// Points whose nth x comes from the nth point of one source and nth y from the other.
    /// </summary>
    public class CompositeDataSource : IPointDataSource
    {
        private readonly IPointDataSource xSource;
        private readonly IPointDataSource ySource;

        public CompositeDataSource(IPointDataSource xSource, IPointDataSource ySource)
        {
            this.xSource = xSource;
            this.ySource = ySource;
        }

        public IEnumerable<Point> GetPoints()
        {
            return xSource.GetPoints().Zip(ySource.GetPoints(), (x, y) => new Point(x.X, y.Y));
        }
    }

    /// <summary>
    /// Makes data sources of collections of numbers.
    /// </summary>
    public static class DataSourceExtensions
    {
        /// <summary>
        /// A source whose points take their x from the numbers.
        /// </summary>
        public static EnumerableDataSource<T> AsXDataSource<T>(this IEnumerable<T> collection)
        {
            EnumerableDataSource<T> source = new EnumerableDataSource<T>(collection);
            source.SetXMapping(item => Convert.ToDouble(item));
            return source;
        }

        /// <summary>
        /// A source whose points take their y from the numbers.
        /// </summary>
        public static EnumerableDataSource<T> AsYDataSource<T>(this IEnumerable<T> collection)
        {
            EnumerableDataSource<T> source = new EnumerableDataSource<T>(collection);
            source.SetYMapping(item => Convert.ToDouble(item));
            return source;
        }
    }
}
