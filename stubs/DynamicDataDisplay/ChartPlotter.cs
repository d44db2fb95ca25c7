// Stand-in for the DynamicDataDisplay chart library (not served by any registry here): only the
// members that the program calls, drawing its line graphs with plain WPF.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.DataSources;

[assembly: XmlnsDefinition("http://research.microsoft.com/DynamicDataDisplay/1.0", "Microsoft.Research.DynamicDataDisplay")]

namespace Microsoft.Research.DynamicDataDisplay
{
    /// <summary>
    /// Chart area that draws its line graphs, mapping the Visible data rectangle onto its own size.
    /// </summary>
    public class ChartPlotter : FrameworkElement
    {
        private Rect visible = new Rect(0, 0, 1, 1);
        private bool legendVisible = true;

        public ChartPlotter()
        {
            Children.CollectionChanged += (sender, e) => InvalidateVisual();
        }

        public ObservableCollection<LineGraph> Children { get; } = new ObservableCollection<LineGraph>();

        public Rect Visible
        {
            get { return visible; }
            set { visible = value; InvalidateVisual(); }
        }

        public bool LegendVisible
        {
            get { return legendVisible; }
            set { legendVisible = value; InvalidateVisual(); }
        }

        /// <summary>
        /// Makes Visible the bounds of all points of the graphs; without points it stays as it is.
        /// </summary>
        public void FitToView()
        {
            Rect bounds = Rect.Empty;
            foreach (LineGraph graph in Children)
            {
                foreach (Point point in graph.DataSource.GetPoints()) bounds.Union(point);
            }
            if (!bounds.IsEmpty) Visible = bounds;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Rect area = new Rect(RenderSize);
            drawingContext.DrawRectangle(Brushes.White, new Pen(Brushes.Gray, 1), area);
            drawingContext.PushClip(new RectangleGeometry(area));
            foreach (LineGraph graph in Children) graph.Render(drawingContext, visible, RenderSize);
            if (legendVisible)
            {
                double top = 4;
                foreach (LineGraph graph in Children)
                {
                    FormattedText text = new FormattedText(graph.Description, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                        new Typeface("Segoe UI"), 12, new SolidColorBrush(graph.Color), VisualTreeHelper.GetDpi(this).PixelsPerDip);
                    drawingContext.DrawText(text, new Point(RenderSize.Width - text.Width - 4, top));
                    top += text.Height;
                }
            }
            drawingContext.Pop();
        }
    }

    /// <summary>
    /// The points of a data source drawn as one polyline of a colour and thickness.
    /// </summary>
    public class LineGraph
    {
        public LineGraph(IPointDataSource dataSource, Color color, double thickness, string description)
        {
            DataSource = dataSource;
            Color = color;
            Thickness = thickness;
            Description = description;
        }

        public IPointDataSource DataSource { get; }
        public Color Color { get; }
        public double Thickness { get; }
        public string Description { get; }

        internal void Render(DrawingContext drawingContext, Rect visible, Size size)
        {
            // A rectangle without area maps no point onto the plotter.
            if (!(visible.Width > 0 && visible.Height > 0)) return;
            // Data x grows to the right and data y upwards, so y is flipped onto the screen.
            Point[] points = DataSource.GetPoints().Select(p => new Point(
                (p.X - visible.X) / visible.Width * size.Width,
                size.Height - (p.Y - visible.Y) / visible.Height * size.Height)).ToArray();
            if (points.Length < 2) return;
            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                context.BeginFigure(points[0], false, false);
                context.PolyLineTo(points.Skip(1).ToArray(), true, false);
            }
            drawingContext.DrawGeometry(null, new Pen(new SolidColorBrush(Color), Thickness), geometry);
        }
    }

    public static class ChartPlotterExtensions
    {
        public static LineGraph AddLineGraph(this ChartPlotter plotter, IPointDataSource dataSource, Color color, double thickness, string description)
        {
            LineGraph graph = new LineGraph(dataSource, color, thickness, description);
            plotter.Children.Add(graph);
            return graph;
        }
    }
}
