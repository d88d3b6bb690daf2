/*
 * Draws a progress bar 256 pixels wide: a blue bar whose width tracks Value, laid over a thinner
 * light gray baseline.
 */
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace ArcInstaller
{
    internal class DownloadProgressBar : UserControl
    {
        public DownloadProgressBar()
        {
            statusRectangle = new Grid
            {
                Height = 4,
                CornerRadius = new(2),
                MaxWidth = 256,
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = new Windows.UI.Xaml.Media.SolidColorBrush(Colors.Blue),
            };

            // Added first to the grid's children, so the blue bar renders on top of it.
            baselineRectangle = new Grid
            {
                Height = 2,
                Width = 256,
                CornerRadius = new(2),
                Background = new Windows.UI.Xaml.Media.SolidColorBrush(Colors.LightGray),
            };

            Content = new Grid
            {
                Width = 256,
                Children =
                {
                    baselineRectangle,
                    statusRectangle,
                },
            };
        }

        Grid statusRectangle;
        Grid baselineRectangle;

        double _value;
        internal double Value
        {
            get { return _value; }
            set
            {
                // Value is a percentage. For example, 50 gives 256 × 0.5 = 128 pixels, and 100
                // fills the bar.
                statusRectangle.Width = statusRectangle.MaxWidth * (value / 100);
                _value = value;
            }
        }
    }
}
