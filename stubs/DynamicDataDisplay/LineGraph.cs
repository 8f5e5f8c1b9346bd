/*
 * Stand-in for the chart library DynamicDataDisplay: a line graph of a ChartPlotter.
 */
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.DataSources;

namespace Microsoft.Research.DynamicDataDisplay
{
    /// <summary>
    /// A line through the points of a data source, drawn by the ChartPlotter that holds it.
    /// </summary>
    public class LineGraph
    {
        internal LineGraph(CompositeDataSource dataSource, Color lineColor, double lineThickness, string description)
        {
            DataSource = dataSource;
            LineColor = lineColor;
            LineThickness = lineThickness;
            Description = description;
        }

        internal CompositeDataSource DataSource { get; private set; }

        internal Color LineColor { get; private set; }

        internal double LineThickness { get; private set; }

        internal string Description { get; private set; }
    }
}
