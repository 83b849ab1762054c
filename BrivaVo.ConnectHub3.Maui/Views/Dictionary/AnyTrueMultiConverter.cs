namespace BrivaVo.ConnectHub3.Maui.Views.Dictionary;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using NLog;

/// <summary>
/// This class defines the any true multi converter.
/// </summary>
/// <seealso cref="Microsoft.Maui.Controls.IMultiValueConverter" />
public class AnyTrueMultiConverter : IMultiValueConverter
{
    /// <summary>
    /// Converts the specified values.
    /// </summary>
    /// <param name="values">The values.</param>
    /// <param name="targetType">Type of the target.</param>
    /// <param name="parameter">The parameter.</param>
    /// <param name="culture">The culture.</param>
    /// <returns>The [AnyTrueMultiConverter].</returns>
    public object Convert(object?[]? values, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null values array or a target type that cannot take a bool gives false.
        if ((values == null) || !targetType.IsAssignableFrom(typeof(bool)))
        {
            return false;
        }

        foreach (var value in values)
        {
            // Values that are not bools, null included, are skipped, so one true is enough; an
            // empty array gives false.
            if ((value is bool state) && state)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Converts the back.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <param name="targetTypes">The target types.</param>
    /// <param name="parameter">The parameter.</param>
    /// <param name="culture">The culture.</param>
    /// <returns>The [AnyTrueMultiConverter].</returns>
    public object?[]? ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
    {
        // True is pushed back to every source. False gives an empty array, not null, which is the
        // opposite of AllTrueMultiConverter.
        if ((value is bool state) && !targetTypes.Any(t => !t.IsAssignableFrom(typeof(bool))))
        {
            if (state)
            {
                return targetTypes.Select(t => (object?)true).ToArray();
            }
        }

        return Array.Empty<object>();
    }
}
