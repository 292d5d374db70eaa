using System.Windows;
using System.Windows.Media;
using JalbeRo;
using DorviVex.Launcher.Services;
using static DorviVex.Launcher.Services.CompanyClient;

namespace DorviVex.Launcher.Views;

/// <summary>
/// Das Tagesziel, und die Serie, an der es haengt.
/// </summary>
public partial class ZielFenster : Window
{
    /// <summary>Tagesmerker fuer die Einmalmeldung.</summary>
    public const string Merker = "tagesziel_gezeigt";

    /// <summary>Wurde der Singleplayer angefragt? Der Aufrufer entscheidet dann
    /// ueber den Dienst.</summary>
    public bool ZumDienst { get; private set; }

    public ZielFenster(TagesZielStand stand)
    {
        InitializeComponent();
        var z = stand.Ziel;

        TxtTitel.Text = Servertexte.T(z.Titel);
        TxtText.Text = Servertexte.T(z.Text);
        TxtLohn.Text = Euro(z.Cent);
        TxtStand.Text = z.Geschafft
            ? Sprache.T("Heute schon geschafft - die Prämie ist gutgeschrieben.")
            : Sprache.T("{0} von {1} {2}", z.Ist, z.Soll, Servertexte.T(z.Einheit));

        // Without a series the streak shows 0 and the line below stays empty.
        var wochen = stand.Serie?.Tage ?? 0;
        TxtSerie.Text = wochen.ToString();
        TxtSerieWort.Text = wochen == 1 ? Sprache.T("Tag am Stück") : Sprache.T("Tage am Stück");
        // One open day reads as "drive today"; any other count names the days left.
        TxtSerieUnten.Text = stand.Serie is { } s
            ? s.Offen == 1
                ? Sprache.T("Heute noch fahren: {0} · {1}",
                    Servertexte.T(s.NaechsterTitel), Belohnung(s.NaechsteCent, s.NaechsteXp))
                : Sprache.T("Noch {0} Tage bis „{1}“ · {2}", s.Offen,
                    Servertexte.T(s.NaechsterTitel), Belohnung(s.NaechsteCent, s.NaechsteXp))
            : "";

        var akzent = (Brush)FindResource("Accent");
        var grau = (Brush)FindResource("CoGrauRand");
        var blass = (Brush)FindResource("FgMuted");
        ListeKette.ItemsSource = KetteAnzeige(stand.Kette)
            .Select(k => new ZielTag(
                k.Kurz,
                k.Da ? "✓" : "",
                k.Da ? akzent : grau,
                k.Da ? Brushes.White : blass,
                k.Heute ? new Thickness(2) : new Thickness(0)))
            .ToList();

        // Die Balkenbreite wird gesetzt, sobald die Zeile eine Breite hat.
        var prozent = Math.Clamp(z.Fortschritt, 0, 100);
        // At construction the row has no width yet, so the bar is sized in SizeChanged; at 40 % of
        // a 440 px row it is 176 px wide.
        ZeileBalken.SizeChanged += (_, e) =>
        {
            if (e.NewSize.Width > 0) { Balken.Width = e.NewSize.Width * prozent / 100.0; }
        };
    }

    private void Schliessen(object? _, RoutedEventArgs? e) => Close();

    private void ZumSingleplayer(object? _, RoutedEventArgs? e)
    {
        ZumDienst = true;
        Close();
    }

    /// <summary>
    /// Cents are shown in the current culture, e.g. 1250 gives "12,50 €" under German settings.
    /// </summary>
    private static string Euro(long cent) =>
        (cent / 100.0).ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " €";

    /// <summary>Die Prämie – Geld, Erfahrung oder beides. Ein Teil,
    /// der 0 ist, wird weggelassen.</summary>
    private static string Belohnung(long cent, long xp) => (cent, xp) switch
    {
        (> 0, > 0) => $"{Euro(cent)} + {xp} XP",
        (> 0, _) => Euro(cent),
        (_, > 0) => $"{xp} XP",
        _ => "",
    };

    /// <summary>
    /// Fällig - darf sich ungefragt melden? Nur mit Konto, mit Ziel und wenn
    /// heute noch nicht gezeigt.
    /// </summary>
    public static bool Faellig(string konto, TagesZielStand? stand, bool schonHeute) =>
        konto.Length > 0 && stand?.Ziel is not null && !schonHeute;

    /// <summary>Anzeigen, wenn heute noch offen und das Konto angemeldet ist.
    /// Ein Fehlgriff schweigt.</summary>
    public static async Task<bool> ZeigenWennFaelligAsync(Window? besitzer)
    {
        try
        {
            // Without a login or key the server is not asked at all.
            var konto = Hosting.AngemeldetAls ?? "";
            if (konto.Length == 0 || Hosting.Schluessel.Length == 0) { return false; }
            if (Einmalmeldung.SchonHeute(Merker, konto)) { return false; }

            // Checking again after the await keeps the flag from being set when no goal came back.
            var stand = await CompanyClient.TagesZielAsync();
            // Den Merker erst, wenn es faellig *ist*.
            if (!Faellig(konto, stand, Einmalmeldung.SchonHeute(Merker, konto))) { return false; }
            // Setting the flag before showing means a crash inside the window still keeps it from
            // reappearing today.
            Einmalmeldung.MerkenHeute(Merker, konto);

            var fenster = new ZielFenster(stand) { Owner = besitzer };
            fenster.ShowDialog();
            return fenster.ZumDienst;
        }
        catch { return false; }
    }

    /// <summary>Die Werte einer Kettenkachel (nicht als Tupel: XAML bindet
    /// nur Eigenschaften, nicht Item1).</summary>
    public sealed record ZielTag(string Kurz, string Zeichen, Brush Grund, Brush Schrift,
        Thickness Rahmen);
}
