using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SelteZa.Controls
{
    public class CustomShape : Shape
    {
        public double CornerSize { get; set; } = 10;

        protected override Geometry DefiningGeometry
        {
            get 
            {
                // Stroke width is removed and offsets are half-stroke so the outline stays inside
                // the bounds. Neither goes below zero, as before the first layout, when the actual
                // size is still zero.
                var width = Math.Max(0, ActualWidth - StrokeThickness);
                var height = Math.Max(0, ActualHeight - StrokeThickness);

                // A third of the shorter side, rounded down: 100×60 gives 19. The top-left and
                // bottom-right corners are cut by this amount.
                var padding = Math.Max(0, Math.Floor(Math.Min(width, height) * 0.33));

                // Invariant numbers, as Geometry.Parse reads them in any culture.
                return Geometry.Parse(string.Format(CultureInfo.InvariantCulture,
                    "M {0},{1} h {3} v {4} l -{2},{2} h -{3} v -{4} Z", 
                    padding + StrokeThickness / 2,  // Move right by padding
                    StrokeThickness / 2,
                    padding,
                    width - padding,                // Width - top left padding
                    height - padding));             // Height - bottom right padding
            }
        }
    }
}
