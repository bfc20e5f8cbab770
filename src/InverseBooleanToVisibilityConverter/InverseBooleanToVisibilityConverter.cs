/*
 * Maps a bool to Visibility the opposite way from the standard converter: true gives Collapsed,
 * while false, null and any non-bool value give Visible. ConvertBack returns true only for
 * Collapsed, so Hidden and Visible both come back as false.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ImprovedSetup.InverseBooleanToVisibilityConverter
{ 
    public class InverseBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var inverse = false;
            if (value is System.Boolean)
            {
                inverse = (System.Boolean)value;
            }
            else if (value is Nullable<System.Boolean>)
            {
                var nullableBool = (Nullable<System.Boolean>)value;
                inverse = nullableBool.HasValue ? nullableBool.Value : false;
            }

            return inverse ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is System.Windows.Visibility)
            {
                return (System.Windows.Visibility)value == System.Windows.Visibility.Collapsed;
            }

            return false;
        }
    }
}
