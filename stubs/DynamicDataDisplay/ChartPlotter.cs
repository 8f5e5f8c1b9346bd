/*
 * Stand-in for the chart library DynamicDataDisplay: a plotter that draws line graphs, with only
 * the members that the demo application calls.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.DataSources;

[assembly: XmlnsDefinition("http://research.microsoft.com/DynamicDataDisplay/1.0", "Microsoft.Research.DynamicDataDisplay")]

namespace Microsoft.Research.DynamicDataDisplay
{
    /// <summary>
    /// Draws its line graphs, scaled from the data rectangle Visible into the control's area.
    /// </summary>
    public class ChartPlotter : Control
    {
        private Rect visible = new Rect(0, 0, 1, 1);
        private bool legendVisible = true;

        public ChartPlotter()
        {
            Children = new ObservableCollection<LineGraph>();
            Children.CollectionChanged += (sender, e) => InvalidateVisual();
        }

        /// <summary>
        /// The graphs that are drawn; removing one that is not there does nothing.
        /// </summary>
        public ObservableCollection<LineGraph> Children { get; private set; }

        /// <summary>
        /// The rectangle, in data coordinates, that fills the control.
        /// </summary>
        public Rect Visible
        {
            get { return visible; }
            set
            {
                visible = value;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Whether the graphs' descriptions are shown.
        /// </summary>
        public bool LegendVisible
        {
            get { return legendVisible; }
            set
            {
                legendVisible = value;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Adds a line through the points of pointSource, and gives the graph that draws it.
        /// </summary>
        public LineGraph AddLineGraph(CompositeDataSource pointSource, Color lineColor, double lineThickness, string description)
        {
            LineGraph graph = new LineGraph(pointSource, lineColor, lineThickness, description);
            Children.Add(graph);
            return graph;
        }

        /// <summary>
        /// Sets Visible to the bounds of the graphs' points; with no points it stays as it is.
        /// </summary>
        public void FitToView()
        {
            Rect bounds = Rect.Empty;
            foreach (LineGraph graph in Children)
            {
                foreach (Point point in graph.DataSource.GetPoints())
                {
                    bounds.Union(point);
                }
            }
            if (!bounds.IsEmpty)
            {
                Visible = bounds;
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Rect area = new Rect(0, 0, ActualWidth, ActualHeight);
            drawingContext.DrawRectangle(Brushes.White, new Pen(Brushes.Gray, 1), area);
            // A rectangle without width or height has no scale.
            if (visible.Width <= 0 || visible.Height <= 0)
            {
                return;
            }

            drawingContext.PushClip(new RectangleGeometry(area));
            foreach (LineGraph graph in Children)
            {
                StreamGeometry geometry = new StreamGeometry();
                using (StreamGeometryContext context = geometry.Open())
                {
                    bool first = true;
                    foreach (Point point in graph.DataSource.GetPoints())
                    {
                        // Data y grows upwards, screen y downwards.
                        Point screen = new Point((point.X - visible.X) * ActualWidth / visible.Width,
                                                 ActualHeight - (point.Y - visible.Y) * ActualHeight / visible.Height);
                        if (first)
                        {
                            context.BeginFigure(screen, false, false);
                            first = false;
                        }
                        else
                        {
                            context.LineTo(screen, true, false);
                        }
                    }
                }
                geometry.Freeze();
                drawingContext.DrawGeometry(null, new Pen(new SolidColorBrush(graph.LineColor), graph.LineThickness), geometry);
            }
            drawingContext.Pop();

            if (legendVisible)
            {
                double top = 4;
                foreach (LineGraph graph in Children)
                {
                    FormattedText text = new FormattedText(graph.Description, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                                           new Typeface("Segoe UI"), 12, new SolidColorBrush(graph.LineColor),
                                                           VisualTreeHelper.GetDpi(this).PixelsPerDip);
                    drawingContext.DrawText(text, new Point(ActualWidth - text.Width - 4, top));
                    top += text.Height;
                }
            }
        }
    }
}
