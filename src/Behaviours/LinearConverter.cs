using System;
using System.Globalization;
using System.Windows.Data;

namespace MapRouter.Behaviours
{
    /// <summary>
    /// Turns a number into value * Factor + Offset, of the binding's target type: socket numbers
    /// and counts into pixels of the routing map, 0-based socket numbers into 1-based ones.
    /// </summary>
    public class LinearConverter : IValueConverter
    {
        public double Factor { get; set; } = 1;
        public double Offset { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Convert.ChangeType(System.Convert.ToDouble(value) * Factor + Offset, targetType, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
