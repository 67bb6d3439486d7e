/*
 * Converts a boolean binding value into one of two settable Visibility values, Visible for true
 * and Collapsed for false by default, and converts back by comparing with the true setting.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace AddinUpdater.Converters
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public Visibility True { get; set; }
        public Visibility False { get; set; }

        public BoolToVisibilityConverter()
        {
            True = Visibility.Visible;
            False = Visibility.Collapsed;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return IsTrue(value) ? True : False;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a value equal to True converts back to true, so Hidden gives false with the
            // defaults.
            return (Visibility) value == True;
        }

        /// <summary>
        /// Subclasses can override this to accept other inputs; the base unboxing cast throws on
        /// null or a non-bool value.
        /// </summary>
        protected virtual bool IsTrue(object value)
        {
            return (bool) value;
        }
    }
}
