/*
 * Reads the grade, health score and status of every inspection once, when the view is built, and
 * fills in the summary totals and a bar chart of grades. GradeRow builds each chart row. The gold
 * bar's width is bound to the grey track's ActualWidth through FracConverter, so each bar fills
 * its share of the track and resizes with it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;

namespace ValvoDex.Views
{
    public partial class DiagnosticsView : UserControl
    {
        /// <summary>
        /// Projects only the three columns the summary needs, so full inspection entities are not
        /// loaded.
        /// </summary>
        private sealed record Row(double? OverallHealthScore, string? Grade, Models.InspectionStatus Status);

        public DiagnosticsView()
        {
            InitializeComponent();
            using var ctx = App.Services.GetRequiredService<IDbContextFactory<Data.AppDbContext>>().CreateDbContext();
            var rows = ctx.Inspections
                .Select(i => new Row(i.OverallHealthScore, i.Grade, i.Status))
                .ToList();
            TotalInsp.Text = rows.Count.ToString();
            // The average counts only inspections that have a score; for example, scores 80 and 91
            // plus one unscored give 85.5. With no scores it shows a dash instead of calling
            // Average on an empty list.
            var scores = rows.Where(i => i.OverallHealthScore.HasValue).Select(i => i.OverallHealthScore!.Value).ToList();
            AvgScore.Text = scores.Count > 0 ? Math.Round(scores.Average(), 1).ToString() : "—";
            // Status is matched by its enum name as text, so renaming the Certified member would
            // silently make this count zero.
            var certified = rows.Count(i => i.Status.ToString() == "Certified");
            CertifiedCount.Text = certified.ToString();
            string[] grades = { "A+", "A", "B", "C", "D" };
            // The denominator counts any non-empty grade, including ones not in the list above, so
            // the five bars can add up to less than the full width. For example, 4 graded
            // inspections with 1 "A" gives a quarter-width A bar.
            var graded = rows.Count(i => !string.IsNullOrEmpty(i.Grade));
            foreach (var g in grades)
            {
                var cnt = rows.Count(i => i.Grade == g);
                // When nothing is graded, every fraction is 0 rather than a division by zero.
                double frac = graded > 0 ? (double)cnt / graded : 0;
                GradeList.Items.Add(GradeRow(g, cnt, frac));
            }
        }

        private UIElement GradeRow(string grade, int count, double frac)
        {
            var grid = new Grid { Margin = new Thickness(0, 5, 0, 5) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            grid.Children.Add(new TextBlock { Text = grade, Foreground = (Brush)FindResource("WelralinText"), FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            var bg = new Border { Height = 10, CornerRadius = new CornerRadius(5), Background = (Brush)FindResource("WelralinSurfaceAlt"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            var inner = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
            var bar = new Border { Height = 10, CornerRadius = new CornerRadius(5), Background = (Brush)FindResource("WelralinGold"), Width = double.NaN };
            // The binding recomputes the width whenever the track is resized; until layout runs,
            // ActualWidth is 0, so the bar starts empty.
            bar.SetBinding(FrameworkElement.WidthProperty, new System.Windows.Data.Binding("ActualWidth") { Source = bg, Converter = new FracConverter(frac) });
            inner.Children.Add(bar);
            bg.Child = inner;
            Grid.SetColumn(bg, 1);
            grid.Children.Add(bg);
            var tb = new TextBlock { Text = count.ToString(), Foreground = (Brush)FindResource("WelralinMuted"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(tb, 2);
            grid.Children.Add(tb);
            return grid;
        }

        private class FracConverter : System.Windows.Data.IValueConverter
        {
            private readonly double _f;
            public FracConverter(double f) => _f = f;
            /// <summary>
            /// Scales the bound width by the fixed fraction, and returns 0 for any value that is
            /// not a double.
            /// </summary>
            public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c) => value is double w ? w * _f : 0;
            public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => 0.0;
        }
    }
}
