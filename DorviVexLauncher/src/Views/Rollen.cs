using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorviVex.Launcher.Views;

/// <summary>
/// Rad-Weitergabe an einen äußeren Bildlauf: kommt der innere ScrollViewer am Ende (bzw. am
/// Anfang) an, rollt die Seite außen weiter.
/// </summary>
public static class Rollen
{
    public static readonly DependencyProperty WeiterProperty =
        DependencyProperty.RegisterAttached("Weiter", typeof(bool), typeof(Rollen),
            new PropertyMetadata(false, WeiterGeaendert));

    public static void SetWeiter(DependencyObject d, bool wert) => d.SetValue(WeiterProperty, wert);
    public static bool GetWeiter(DependencyObject d) => (bool)d.GetValue(WeiterProperty);

    private static void WeiterGeaendert(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer sv) return;
        // Erst ablösen, dann bei Bedarf neu anhängen.
        sv.PreviewMouseWheel -= Rad;
        if (e.NewValue is bool b && b) sv.PreviewMouseWheel += Rad;
    }

    private static void Rad(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer sv || e.Handled) return;
        // The 0.5 margin absorbs fractional offsets, so a viewer a fraction of a pixel from its
        // end counts as at the end.
        var oben = e.Delta > 0 && sv.VerticalOffset > 0.5;
        var unten = e.Delta < 0 && sv.VerticalOffset < sv.ScrollableHeight - 0.5;
        // While the inner viewer can still move in the wheel's direction, the event is left alone.
        if (oben || unten) return; // der innere Bildlauf ist an der Reihe

        // Am Ende: einmal nach außen weitergeben, der Äußere rollt wie gewohnt.
        e.Handled = true;
        // A viewer without a UIElement parent simply swallows the wheel at its end.
        if (sv.Parent is not UIElement eltern) return;
        eltern.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            { RoutedEvent = UIElement.MouseWheelEvent, Source = sv });
    }
}
