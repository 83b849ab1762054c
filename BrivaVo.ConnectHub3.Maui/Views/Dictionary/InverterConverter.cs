namespace BrivaVo.ConnectHub3.Maui.Views.Dictionary;

using System;
using System.Collections.Generic;
using System.Globalization;
using NLog;

/// <summary>
/// This class defines the inverter converter.
/// </summary>
/// <seealso cref="Microsoft.Maui.Controls.IValueConverter" />
public class InverterConverter : IValueConverter
{
    /// <summary>
    /// Converts the specified value.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <param name="targetType">Type of the target.</param>
    /// <param name="parameter">The parameter.</param>
    /// <param name="culture">The culture.</param>
    /// <returns>The [InverterConverter].</returns>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only bool values are inverted; any other value, null included, gives null in both
        // directions.
        if (value is bool state)
        {
            return !state;
        }

        return null;
    }

    /// <summary>
    /// Converts the back.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <param name="targetType">Type of the target.</param>
    /// <param name="parameter">The parameter.</param>
    /// <param name="culture">The culture.</param>
    /// <returns>The [InverterConverter].</returns>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool state)
        {
            return !state;
        }

        return null;
    }
}
