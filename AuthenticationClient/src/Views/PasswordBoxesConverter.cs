using System;
using System.Globalization;
using System.Windows.Data;

namespace AuthenticationClient.Views
{
    /// <summary>
    /// Hands several password boxes to a command as one parameter: an object[] in binding order.
    /// </summary>
    public class PasswordBoxesConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return values.Clone();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
