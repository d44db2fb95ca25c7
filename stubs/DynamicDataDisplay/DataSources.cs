// Stand-in for the DynamicDataDisplay chart library (not served by any registry here): the data
// sources that the program hands to its line graphs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Microsoft.Research.DynamicDataDisplay.DataSources
{
    public interface IPointDataSource
    {
        IEnumerable<Point> GetPoints();
    }

    /// <summary>
    /// Points made from a sequence of items through an X mapping and a Y mapping; an unset mapping gives 0.
    /// </summary>
    public class EnumerableDataSource<T> : IPointDataSource
    {
        private readonly IEnumerable<T> data;
        private Func<T, double> xMapping = item => 0;
        private Func<T, double> yMapping = item => 0;

        public EnumerableDataSource(IEnumerable<T> data)
        {
            this.data = data;
        }

        public void SetXMapping(Func<T, double> mapping) { xMapping = mapping; }

        public void SetYMapping(Func<T, double> mapping) { yMapping = mapping; }

        public IEnumerable<Point> GetPoints()
        {
            return data.Select(item => new Point(xMapping(item), yMapping(item)));
        }
    }

    /// <summary>
    /// Pairs, item by item, the X of the first source with the Y of the second.
    /// </summary>
    public class CompositeDataSource : IPointDataSource
    {
        private readonly IPointDataSource[] sources;

        public CompositeDataSource(params IPointDataSource[] sources)
        {
            this.sources = sources;
        }

        public IEnumerable<Point> GetPoints()
        {
            return sources[0].GetPoints().Zip(sources[1].GetPoints(), (x, y) => new Point(x.X, y.Y));
        }
    }

    public static class DataSourceExtensions
    {
        public static EnumerableDataSource<T> AsXDataSource<T>(this IEnumerable<T> data)
        {
            EnumerableDataSource<T> source = new EnumerableDataSource<T>(data);
            source.SetXMapping(item => Convert.ToDouble(item));
            return source;
        }

        public static EnumerableDataSource<T> AsYDataSource<T>(this IEnumerable<T> data)
        {
            EnumerableDataSource<T> source = new EnumerableDataSource<T>(data);
            source.SetYMapping(item => Convert.ToDouble(item));
            return source;
        }

        public static CompositeDataSource Join(this IPointDataSource xSource, IPointDataSource ySource)
        {
            return new CompositeDataSource(xSource, ySource);
        }
    }
}
