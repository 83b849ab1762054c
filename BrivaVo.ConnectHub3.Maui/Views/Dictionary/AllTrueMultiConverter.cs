namespace BrivaVo.ConnectHub3.Maui.Views.Dictionary;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using NLog;

/// <summary>
/// This class defines the all true multi converter.
/// </summary>
/// <seealso cref="Microsoft.Maui.Controls.IMultiValueConverter" />
public class AllTrueMultiConverter : IMultiValueConverter
{
    /// <summary>
    /// Converts the specified values.
    /// </summary>
    /// <param name="values">The values.</param>
    /// <param name="targetType">Type of the target.</param>
    /// <param name="parameter">The parameter.</param>
    /// <param name="culture">The culture.</param>
    /// <returns>The [AllTrueMultiConverter].</returns>
    public object Convert(object?[]? values, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null values array or a target type that cannot take a bool gives false, not an
        // exception.
        if ((values == null) || !targetType.IsAssignableFrom(typeof(bool)))
        {
            return false;
        }

        // A value that is not a bool, null included, makes the result false. An empty array has
        // nothing to reject, so it gives true.
        foreach (var value in values)
        {
            if ((value is not bool state) || !state)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Converts the back.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <param name="targetTypes">The target types.</param>
    /// <param name="parameter">The parameter.</param>
    /// <param name="culture">The culture.</param>
    /// <returns>The [AllTrueMultiConverter].</returns>
    public object?[]? ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
    {
        // Only true can be pushed back, and it is pushed as true to every source. False, or any
        // target type that cannot take a bool, returns null.
        if ((value is bool state) && !targetTypes.Any(t => !t.IsAssignableFrom(typeof(bool))))
        {
            if (state)
            {
                return targetTypes.Select(t => (object?)true).ToArray();
            }
        }

        return null;
    }
}
