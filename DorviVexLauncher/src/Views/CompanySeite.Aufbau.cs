using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace DorviVex.Launcher.Views;

// Die XAML nennt ihre Steuerelemente nicht mit x:Name (das gäbe zweite Felder neben denen in
// CompanySeite.xaml.cs), sondern mit CompanySeite.Feld; nach dem Laden kommen sie in ihre Felder.
public partial class CompanySeite
{
    public static readonly DependencyProperty FeldProperty =
        DependencyProperty.RegisterAttached("Feld", typeof(string), typeof(CompanySeite), new PropertyMetadata(""));

    public static string GetFeld(DependencyObject d) => (string)d.GetValue(FeldProperty);
    public static void SetFeld(DependencyObject d, string wert) => d.SetValue(FeldProperty, wert);

    protected override void OnInitialized(EventArgs e)
    {
        FelderSetzen(this);
        base.OnInitialized(e);
    }

    // Der logische Baum von oben nach unten; Spalten eines Grids stehen nicht darin.
    private void FelderSetzen(DependencyObject d)
    {
        string name = GetFeld(d);
        if (name.Length > 0)
            typeof(CompanySeite).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(this, d);
        if (d is Grid g)
            foreach (var spalte in g.ColumnDefinitions) FelderSetzen(spalte);
        foreach (var kind in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>())
            if (kind is not ColumnDefinition) FelderSetzen(kind);
    }
}
