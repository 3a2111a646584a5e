/*
 * Binds a device's timing switch flag, 1 on and 0 off, to a check box's IsChecked.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DRATARO
{
    public class TimingEnableConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null && System.Convert.ToInt32(value) == 1;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool enabled && enabled ? 1 : 0;
        }
    }
}
