/*
 * Converts a bound number to true when every bit of the parameter mask is set, for example value 7
 * with mask 6 gives true and value 5 gives false.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace WelviVik.Components
{
    public class CheckBitConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var check = short.Parse(parameter.ToString());
            // Both the value and the mask are parsed as short from their text.
            return (short.Parse(value.ToString()) & check) == check;
        }
        
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
