using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace QuareRio.SELNOVEL.Ribbon
{
    internal static partial class QuareRioRibbon
    {
        /// <summary>
        /// No button art ships, so every image is a placeholder node drawn at the size its name
        /// ends with: "_16.png" gives 16 pixels, any other name 32.
        /// </summary>
        private static ImageSource LoadImage(string fileName)
        {
            int size = fileName.EndsWith("_16.png", StringComparison.OrdinalIgnoreCase) ? 16 : 32;

            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                DrawNode(
                    dc,
                    new System.Windows.Point(size / 2.0, size / 2.0),
                    size * 0.3,
                    size * 0.1,
                    new SolidColorBrush(Color.FromRgb(31, 78, 121)),
                    Brushes.White);
            }

            var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
