/*
 * Turns a double share into a star GridLength so a grid splits its space in proportion; binding
 * back leaves the source unchanged.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DorviVex.Launcher.Services;

namespace DorviVex.Launcher.Views;

public class AnteilZuStern : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // Anything that is not a double, including null, counts as 0 and so becomes 0.0001 star.
        var a = value is double d ? d : 0;
        // 0.0001 bleibt im Graphen praktisch unsichtbar
        return new GridLength(Math.Max(0.0001, a), GridUnitType.Star);
    }

    public object ConvertBack(object value, Type t, object p, CultureInfo c)
    {
        return Binding.DoNothing;
    }
}
