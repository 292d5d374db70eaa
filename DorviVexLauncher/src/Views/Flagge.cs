/*
 * Builds small framed flag graphics for language codes as WPF elements. Bauen picks a builder by
 * code; each builder fills a Grid with stripes or shapes and hands it to Rahmen, which alone sets
 * the final size. Colours are hex strings turned into new brushes by P.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DorviVex.Launcher.Views;

internal static class Flagge
{
    /// <summary>
    /// The switch maps five language codes to builders. Any other code falls through the discard
    /// arm, null included, to a three-band horizontal flag. The default size is 22 by 14.
    /// </summary>
    internal static FrameworkElement Bauen(string lang, double breite = 22, double hoehe = 14)
    {
        return lang switch
        {
            "en" => Britisch(breite, hoehe),
            "fr" => Senkrecht(breite, hoehe, "#0055A4", "#FFFFFF", "#EF4135"),
            "es" => Spanisch(breite, hoehe),
            "pt" => Brasilianisch(breite, hoehe),
            _ => Waagerecht(breite, hoehe, "#141414", "#DD0000", "#FFCE00"),
        };
    }

    /// <summary>
    /// Fixed Width and Height force the child grid to that size, so the stripe grids need no sizes
    /// of their own.
    /// </summary>
    private static Border Rahmen(double b, double h, UIElement inhalt)
    {
        var r = new Border
        {
            Width = b, Height = h,
            CornerRadius = new CornerRadius(2),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(64, 128, 128, 128)),
            SnapsToDevicePixels = true,
            Child = inhalt,
        };
        return r;
    }

    /// <summary>
    /// ColorConverter throws if a string cannot be parsed. Each call makes a separate brush.
    /// </summary>
    private static SolidColorBrush P(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    private static Border Waagerecht(double b, double h, string o, string m, string u)
    {
        // Row definitions default to one star each, so the bands split the height equally: 14
        // gives about 4.67 per band.
        var g = new Grid();
        g.RowDefinitions.Add(new RowDefinition());
        g.RowDefinitions.Add(new RowDefinition());
        g.RowDefinitions.Add(new RowDefinition());
        string[] farben = [o, m, u];
        for (int i = 0; i < 3; i++)
        {
            var bahn = new Rectangle { Fill = P(farben[i]) };
            Grid.SetRow(bahn, i);
            g.Children.Add(bahn);
        }
        return Rahmen(b, h, g);
    }

    private static Border Senkrecht(double b, double h, string l, string m, string r)
    {
        var g = new Grid();
        for (int i = 0; i < 3; i++) g.ColumnDefinitions.Add(new ColumnDefinition());
        string[] farben = [l, m, r];
        for (int i = 0; i < 3; i++)
        {
            var bahn = new Rectangle { Fill = P(farben[i]) };
            Grid.SetColumn(bahn, i);
            g.Children.Add(bahn);
        }
        return Rahmen(b, h, g);
    }

    private static Border Spanisch(double b, double h)
    {
        var g = new Grid();
        // Star weights of 1:2:1 make the middle band twice as tall: at a height of 14 the bands
        // are 3.5, 7 and 3.5.
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        string[] farben = ["#AA151B", "#F1BF00", "#AA151B"];
        for (int i = 0; i < 3; i++)
        {
            var bahn = new Rectangle { Fill = P(farben[i]) };
            Grid.SetRow(bahn, i);
            g.Children.Add(bahn);
        }
        return Rahmen(b, h, g);
    }

    private static Border Brasilianisch(double b, double h)
    {
        var g = new Grid { ClipToBounds = true, Background = P("#009B3A") };
        // The diamond's half-extents are 44% of each side: 9.68 across and 6.16 down at 22 by 14.
        // Its points are measured from the grid's top-left corner.
        double raute = b * 0.44, rauteH = h * 0.44;
        var gelb = new Polygon
        {
            Fill = P("#FEDF00"),
            Points = new PointCollection
            {
                new Point(b / 2, h / 2 - rauteH),
                new Point(b / 2 + raute, h / 2),
                new Point(b / 2, h / 2 + rauteH),
                new Point(b / 2 - raute, h / 2),
            },
        };
        g.Children.Add(gelb);
        // Alignment centres the circle instead of coordinates. Its diameter comes from the height
        // alone, 6.44 at a height of 14.
        var kreis = new Ellipse
        {
            Fill = P("#002776"),
            Width = h * 0.46, Height = h * 0.46,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        g.Children.Add(kreis);
        return Rahmen(b, h, g);
    }

    private static Border Britisch(double b, double h)
    {
        var g = new Grid { ClipToBounds = true, Background = P("#012169") };
        // Later children paint over earlier ones, so each wide white stroke must come before its
        // narrower red one. ClipToBounds trims stroke ends that go past the corners.
        void Strich(double x1, double y1, double x2, double y2, string farbe, double dicke)
        {
            g.Children.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = P(farbe), StrokeThickness = dicke });
        }
        // At a height of 14 the strokes are 4.2 and 1.68 thick on the diagonals and 4.76 and 2.8
        // on the cross.
        Strich(0, 0, b, h, "#FFFFFF", h * 0.30);
        Strich(b, 0, 0, h, "#FFFFFF", h * 0.30);
        Strich(0, 0, b, h, "#C8102E", h * 0.12);
        Strich(b, 0, 0, h, "#C8102E", h * 0.12);
        Strich(b / 2, 0, b / 2, h, "#FFFFFF", h * 0.34);
        Strich(0, h / 2, b, h / 2, "#FFFFFF", h * 0.34);
        Strich(b / 2, 0, b / 2, h, "#C8102E", h * 0.20);
        Strich(0, h / 2, b, h / 2, "#C8102E", h * 0.20);
        return Rahmen(b, h, g);
    }
}
