/*
 * Turns a download state into a brush for WPF bindings: Failed and Complete each get their own
 * fixed RGB color, and every other state shares a third.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace MachineManager.Downloader
{
    public class DownloaderStateToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            Brush brush;

            // Unboxing needs the bound value to be a States, and any other type throws
            // InvalidCastException; a new brush is created on each call.
            switch ((States)value)
            {
                case States.Failed:
                    brush = new SolidColorBrush(Color.FromRgb(0xC2, 0x2F, 0x0A));
                    break;
                case States.Complete:
                    brush = new SolidColorBrush(Color.FromRgb(13, 150, 196));
                    break;
                default:
                    brush = new SolidColorBrush(Color.FromRgb(200, 200, 200));
                    break;
            }

            return brush;
        }

        /// <summary>
        /// Supports one-way binding only; converting back always throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
