// Stand-in for MahApps.Metro's TextBoxHelper (the library is not served by the package registry):
// the Watermark attached property, shown here as the text box's tool tip.
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    public static class TextBoxHelper
    {
        public static readonly DependencyProperty WatermarkProperty = DependencyProperty.RegisterAttached(
            "Watermark", typeof(string), typeof(TextBoxHelper),
            new PropertyMetadata(null, (element, e) => ((FrameworkElement)element).ToolTip = e.NewValue));

        public static string GetWatermark(DependencyObject element)
        {
            return (string)element.GetValue(WatermarkProperty);
        }

        public static void SetWatermark(DependencyObject element, string value)
        {
            element.SetValue(WatermarkProperty, value);
        }
    }
}
