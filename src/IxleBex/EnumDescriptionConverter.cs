using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;

namespace IxleBex
{
    /// <summary>
    /// Shows an enum value by the text of its Description attribute, or by its name where it has
    /// none. Only for display: nothing is converted back.
    /// </summary>
    class EnumDescriptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var field = value?.GetType().GetField(value.ToString());
            var description = field == null ? null : Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) as DescriptionAttribute;
            return description?.Description ?? value?.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
