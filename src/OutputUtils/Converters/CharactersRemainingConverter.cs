using System;
using System.Globalization;
using System.Windows.Data;

namespace OutputUtils.Converters
{
    class CharactersRemainingConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Number of characters remaining for an output name textbox
            var name = value.ToString();
            // The parameter must be a boxed int; any other type throws an InvalidCastException on
            // this cast.
            var maxNameLength = (int)parameter;
            // Goes negative when the name is longer than the maximum, for example -3 for a
            // 43-character name with a limit of 40.
            return maxNameLength - name.Length; // Number of characters remaining out of max characters allowed
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
