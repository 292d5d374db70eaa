/*
 * Event handlers behind the company page's buttons, check boxes and combo boxes. Each handler
 * checks its local input, asks through Frage before actions that cost money or can't be undone,
 * calls one CompanyClient method and hands the Antwort to NachAsync, mostly with the tab that
 * should stay in view. Row controls carry their key in Tag, read as a string by Text, while Nummer
 * supplies numeric ids. Darf checks a role right locally before actions in rows that look the same
 * for every member. Paging handlers only move the page index; the Zeigen methods clamp it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using DorviVex.Launcher.Services;
using Microsoft.Win32;
using static DorviVex.Launcher.Services.CompanyClient;

namespace DorviVex.Launcher.Views;

// Die Knöpfe der Seite und was sie beim Server auslösen; die Antwort zeigt NachAsync.
public partial class CompanySeite
{
    // Die Aufschriften der Knöpfe, die CompanySeite.xaml mit x:Static liest.
    public static string AufEinloesen => Sprache.T("Einlösen");
    public static string AufGruenden => Sprache.T("Antrag stellen");
    public static string AufAnnehmen => Sprache.T("Annehmen");
    public static string AufAblehnen => Sprache.T("Ablehnen");
    public static string AufAufnehmen => Sprache.T("Aufnehmen");
    public static string AufEinladen => Sprache.T("Einladen");
    public static string AufEntlassen => Sprache.T("Entlassen");
    public static string AufAustreten => Sprache.T("Austreten");
    public static string AufAnbieten => Sprache.T("Anbieten");
    public static string AufZurueckziehen => Sprache.T("Zurückziehen");
    public static string AufStellplatz => Sprache.T("Stellplatz");
    public static string AufAbgeben => Sprache.T("Abgeben");

    /// <summary>
    /// True only when the user confirms; every handler below returns early on false without
    /// contacting the server.
    /// </summary>
    private bool Frage(string text) => MeldungsFenster.Frage(Window.GetWindow(this), "JalbeRo: Company", text);

    /// <summary>
    /// Gives an empty string when the sender isn't a FrameworkElement or its Tag isn't a string, so
    /// handlers never get null.
    /// </summary>
    private static string Text(object sender) => (sender as FrameworkElement)?.Tag as string ?? "";

    // Ein Recht des Angemeldeten im eigenen Betrieb, mit den Standards wie in BetriebZeigen; fehlt es,
    // sagt die Meldezeile das. Für Knöpfe in Zeilen, die für jeden gleich aussehen.
    private bool Darf(string recht, bool auchWerkstatt = false)
    {
        // No loaded company means no right, and in that case no message is shown.
        if (_stand?.Betrieb is not { } b) return false;
        string ich = _stand.Nutzer ?? "";
        // A user not found among the members is treated as a fahrer.
        string rolle = b.Mitglieder?.FirstOrDefault(m => m.Name == ich)?.Rolle ?? "fahrer";
        // The owner match ignores case, while the member lookup above compares names exactly.
        bool inhaber = string.Equals(b.Inhaber, ich, StringComparison.OrdinalIgnoreCase);
        // DarfAendern must be true as well. The last argument is the default passed to Recht: true
        // for the owner and for dispo, and also for werkstatt when auchWerkstatt is set.
        if (_stand.DarfAendern && Recht(b, rolle, inhaber, recht, inhaber || rolle == "dispo" || (auchWerkstatt && rolle == "werkstatt"))) return true;
        // Only the refusal path reports, so callers simply return on false.
        Melden(Sprache.T("Dafür fehlt dir das Recht."), false);
        return false;
    }

    // Ein Betrag in Euro, deutsch geschrieben ("4.250,00 €"), in Cent; null, wenn keiner dasteht.
    private static long? Cent(string text)
    {
        // German notation: dots are thousand separators and dropped, and the comma becomes the
        // decimal point. Example: "4.250,00 €" → "4250.00" → 425000 cents. A dot is always read as
        // a separator, so "12.5" becomes 125 €.
        text = text.Trim().Replace("€", "").Replace(".", "").Replace(" ", "").Replace(",", ".");
        // Zero, negative and unparsable text give null. The cast cuts off digits beyond the cent:
        // "1,999" → 1.999 € → 199.9 → 199 cents.
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var euro) && euro > 0 ? (long)(euro * 100m) : null;
    }

    // --- ohne Betrieb: Zugang, Gründung, Bewerbung, Einladungen ---

    private async void SchluesselEinloesen(object sender, RoutedEventArgs e)
    {
        string code = FeldSchluessel.Text.Trim();
        if (code.Length == 0) { Melden(Sprache.T("Trag zuerst den Zugangsschlüssel ein."), false); return; }
        var a = await CompanyClient.SchluesselEinloesenAsync(code);
        // Cleared only on success, so a mistyped key stays in the field for correction; the same
        // pattern follows every send below.
        if (a.Ok) FeldSchluessel.Clear();
        await NachAsync(a);
    }

    private async void Gruenden(object sender, RoutedEventArgs e)
    {
        string name = FeldName.Text.Trim();
        if (name.Length == 0) { Melden(Sprache.T("Trag zuerst einen Namen für den Betrieb ein."), false); return; }
        if (!Frage(Sprache.T("Den Betrieb „{0}“ beantragen? Die Gründung kostet 10.000 € von deinem Konto.", name))) return;
        var a = await CompanyClient.GruendenAsync(name, FeldKuerzel.Text.Trim(), Gewaehlt(FeldKarte), FeldBeschreibung.Text.Trim());
        await NachAsync(a);
    }

    private async void AntragZurueckziehen(object sender, RoutedEventArgs e)
    {
        if (!Frage(Sprache.T("Den Antrag „{0}“ zurückziehen?", _stand?.Betrieb?.Name ?? ""))) return;
        await NachAsync(await CompanyClient.AntragZurueckAsync());
    }

    // Bewerben bei einem fremden Betrieb mit Wunschrolle und Text, oder die Bewerbung zurückziehen.
    private async void FremdKnopf(object sender, RoutedEventArgs e)
    {
        // A stale id that is no longer in _fremde does nothing.
        long id = Nummer(sender);
        var f = _fremde.FirstOrDefault(x => x.Id == id);
        if (f is null) return;
        // Beworben decides the direction: an existing application is withdrawn, otherwise one is
        // sent. With no role selected (index -1) the first role in Rollen is used.
        var a = f.Beworben ? await CompanyClient.BewerbungZurueckAsync(id)
            : await CompanyClient.BewerbenAsync(id, Rollen[Math.Max(0, FeldWunsch.SelectedIndex)], FeldBewerbungText.Text.Trim());
        // Uses the state from before the call, so the text is cleared after a successful new
        // application but kept after a withdrawal.
        if (a.Ok && !f.Beworben) FeldBewerbungText.Clear();
        await NachAsync(a);
    }

    private async void EinladungAnnehmen(object sender, RoutedEventArgs e) =>
        await NachAsync(await CompanyClient.AnnehmenAsync(Nummer(sender)));

    private async void EinladungAblehnen(object sender, RoutedEventArgs e) =>
        await NachAsync(await CompanyClient.AblehnenAsync(Nummer(sender)));

    // --- Betrieb: Kopf, Mitglieder, Code ---

    private async void WerbendUmschalten(object sender, RoutedEventArgs e)
    {
        var b = _stand?.Betrieb;
        if (b is null) return;
        // Takes the check box state when the sender is one; any other sender flips the current
        // Werbend value.
        bool an = sender is CheckBox schalter ? schalter.IsChecked == true : !b.Werbend;
        await NachAsync(await CompanyClient.WerbendAsync(an));
    }

    private async void Austreten(object sender, RoutedEventArgs e)
    {
        if (!Frage(Sprache.T("Aus dem Betrieb „{0}“ austreten?", _stand?.Betrieb?.Name ?? ""))) return;
        await NachAsync(await CompanyClient.AustretenAsync());
    }

    private async void Einladen(object sender, RoutedEventArgs e)
    {
        string wer = FeldEinladen.Text.Trim();
        if (wer.Length == 0) { Melden(Sprache.T("Trag zuerst den Namen des Spielers ein."), false); return; }
        var a = await CompanyClient.EinladenAsync(wer, Rollen[Math.Max(0, FeldEinladenRolle.SelectedIndex)]);
        if (a.Ok) FeldEinladen.Clear();
        // ReiterMitglieder keeps the members tab in view after the reload.
        await NachAsync(a, ReiterMitglieder);
    }

    private async void Entlassen(object sender, RoutedEventArgs e)
    {
        string wer = Text(sender);
        if (!Frage(Sprache.T("{0} aus dem Betrieb entlassen?", wer))) return;
        await NachAsync(await CompanyClient.EntlassenAsync(wer), ReiterMitglieder);
    }

    // Die Auswahl der Rolle in einer Mitgliederzeile; das erste Setzen beim Aufbau zählt nicht.
    private async void RolleGewechselt(object sender, SelectionChangedEventArgs e)
    {
        // RemovedItems is empty on the first selection while the row is built, so that setting is
        // not sent as a role change. SelectedIndex indexes Rollen, so the combo box items must
        // follow Rollen's order.
        if (sender is not ComboBox box || e.RemovedItems.Count == 0 || box.SelectedIndex < 0) return;
        await NachAsync(await CompanyClient.RolleAsync(Text(sender), Rollen[box.SelectedIndex]), ReiterMitglieder);
    }

    private Task BewerbungEntscheiden(object sender, bool aufnehmen)
    {
        // Die Zeile zeigt den Namen, mit Titel dahinter: "Name · „Titel“".
        string zeile = Text(sender);
        // A row matches when its text equals the name or starts with the name followed by " · „";
        // a missing list counts as empty, and with no match nothing is sent.
        var w = (_stand?.Betrieb?.Bewerbungen ?? new()).FirstOrDefault(x => zeile == x.Name || zeile.StartsWith(x.Name + " · „", StringComparison.Ordinal));
        // Returns a Task instead of being async void, so the two handlers below can await it; the
        // local function captures w and aufnehmen.
        return w is null ? Task.CompletedTask : Entscheiden();

        async Task Entscheiden() => await NachAsync(await CompanyClient.BewerbungAsync(w.Name, w.Wunsch, aufnehmen), ReiterMitglieder);
    }

    private async void BewerbungAufnehmen(object sender, RoutedEventArgs e) => await BewerbungEntscheiden(sender, true);

    private async void BewerbungAblehnen(object sender, RoutedEventArgs e) => await BewerbungEntscheiden(sender, false);

    private void CodeKopieren(object sender, RoutedEventArgs e)
    {
        // Ohne Code steht in TxtCode nur der Hinweis darauf; BtnCodeAus zeigt, ob es einen gibt.
        if (!BtnCodeAus.IsEnabled) return;
        // Clipboard access can throw when another program holds the clipboard; the error is only
        // logged.
        try { Clipboard.SetText(TxtCode.Text); Melden(Sprache.T("Der Beitrittscode ist kopiert.")); }
        catch (Exception ex) { Protokoll.Fehler("Company: Code kopieren", ex); }
    }

    private async void CodeAus(object sender, RoutedEventArgs e) =>
        await NachAsync(await CompanyClient.CodeSetzenAsync("aus"), ReiterMitglieder);

    // --- Stammdaten, Rechte, Logo ---

    private async void StammSpeichern(object sender, RoutedEventArgs e)
    {
        var b = _stand?.Betrieb;
        if (b is null) return;
        // Stays null when neither the seat nor the name changed, and then nothing is reloaded.
        Antwort? a = null;
        string sitz = Gewaehlt(FeldStammSitz);
        // The seat is sent only when a map is selected and differs from the current one, ignoring
        // case.
        if (sitz.Length > 0 && !string.Equals(sitz, b.Karte, StringComparison.OrdinalIgnoreCase))
            a = await CompanyClient.SitzAsync(sitz);
        string name = FeldStammName.Text.Trim(), kuerzel = FeldStammKuerzel.Text.Trim();
        // a?.Ok != false is true when no seat call was made or it succeeded, so a failed seat
        // change skips the rename and its error is shown. Declining the rename question keeps the
        // seat answer.
        if (a?.Ok != false && (name != b.Name || kuerzel != b.Kuerzel)
            && Frage(Sprache.T("Umbenennung in „{0} · {1}“ beantragen? Sie gilt erst, wenn der Admin sie freigibt.", kuerzel.ToUpperInvariant(), name)))
            a = await CompanyClient.UmbenennenAsync(name, kuerzel);
        if (a is null) return;
        // Nach dem Speichern zeigen die Felder wieder, was der Server hält.
        _stammFuellt = false;
        await NachAsync(a, ReiterStamm);
    }

    private async void RegelUmgelegt(object sender, RoutedEventArgs e) =>
        await NachAsync(await CompanyClient.RegelAsync(Text(sender), (sender as CheckBox)?.IsChecked == true), ReiterStamm);

    private async void LohnSetzen(object sender, RoutedEventArgs e)
    {
        // Accepts "25", "25%" or "25 %"; any other text gets a hint and no request.
        if (!long.TryParse(FeldLohn.Text.Trim().TrimEnd('%').Trim(), out long prozent))
        {
            Melden(Sprache.T("Trag den Lohn in Prozent ein."), false);
            return;
        }
        // As in StammSpeichern, lets the reload put the server's value back into the field.
        _stammFuellt = false;
        await NachAsync(await CompanyClient.LohnAsync(prozent), ReiterStamm);
    }

    private async void Aufloesen(object sender, RoutedEventArgs e)
    {
        if (!Frage(Sprache.T("Den Betrieb „{0}“ auflösen? Das lässt sich nicht rückgängig machen.", _stand?.Betrieb?.Name ?? ""))) return;
        await NachAsync(await CompanyClient.AufloesenAsync());
    }

    private async void Uebergeben(object sender, RoutedEventArgs e)
    {
        // Needs a string selection; with nothing chosen only a hint is shown.
        if (FeldNeuerChef.SelectedItem is not string wer) { Melden(Sprache.T("Wähle zuerst, wer den Betrieb übernimmt."), false); return; }
        if (!Frage(Sprache.T("Den Betrieb an {0} übergeben? Du bleibst als Mitglied.", wer))) return;
        await NachAsync(await CompanyClient.UebergebenAsync(wer));
    }

    private async void RechtUmgelegt(object sender, RoutedEventArgs e)
    {
        // The DataContext must be a RechtHaken naming the role and the right; any other sender is
        // ignored.
        if (sender is not CheckBox { DataContext: RechtHaken h } haken) return;
        await NachAsync(await CompanyClient.RechtAsync(h.Rolle, h.Recht, haken.IsChecked == true), ReiterStamm);
    }

    private async void LogoWaehlen(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = Sprache.T("Logo wählen"), Filter = "PNG (*.png)|*.png" };
        // ShowDialog returns bool?, so cancel and close both end here.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        byte[] png;
        try { png = File.ReadAllBytes(dialog.FileName); }
        catch (Exception ex) { LogoFehler(ex.Message); return; }
        // LogoMax is compared in bytes and shown in whole megabytes by integer division, e.g.
        // 2,097,152 bytes reads as 2.
        if (png.Length > LogoMax) { LogoFehler(Sprache.T("Das Bild ist größer als {0} MB.", LogoMax / 1024 / 1024)); return; }
        var a = await CompanyClient.LogoHochladenAsync(png);
        // Failures go to the logo error box instead of NachAsync; KeinZugang picks the
        // missing-extension text over the server's error.
        if (!a.Ok) LogoFehler(a.KeinZugang ? Sprache.T("Für Company brauchst du die Erweiterung JalbeRo: Company.") : a.Fehler);
        else await NachAsync(a, ReiterStamm);
    }

    private void LogoFehler(string text)
    {
        TxtLogoFehler.Text = text;
        KastenLogoFehler.Visibility = Visibility.Visible;
    }

    private async void LogoWeg(object sender, RoutedEventArgs e)
    {
        if (!Frage(Sprache.T("Das Logo entfernen?"))) return;
        await NachAsync(await CompanyClient.LogoEntfernenAsync(), ReiterStamm);
    }

    // --- Marketing und Policen: je Zeile an- oder abschalten ---

    private async void WerbungUmschalten(object sender, RoutedEventArgs e)
    {
        // Tag holds the Art. The request sends the opposite of Laeuft as last loaded, so the
        // button toggles that row's state.
        var w = (_stand?.Betrieb?.Werbung ?? new()).FirstOrDefault(x => x.Art == Text(sender));
        if (w is null) return;
        await NachAsync(await CompanyClient.WerbungAsync(w.Art, !w.Laeuft), ReiterMarketing);
    }

    private async void PoliceUmschalten(object sender, RoutedEventArgs e)
    {
        var p = (_stand?.Betrieb?.Policen ?? new()).FirstOrDefault(x => x.Art == Text(sender));
        if (p is null) return;
        await NachAsync(await CompanyClient.VersicherungAsync(p.Art, !p.Laeuft), ReiterPolicen);
    }

    // --- Höfe und Fahrtgebiete ---

    // Der Knopf unter den Hofstufen baut den Hof am Sitz, der in einer Gebietszeile auf ihrer Karte.
    private async void HofAnlegen(object sender, RoutedEventArgs e)
    {
        var b = _stand?.Betrieb;
        if (b is null) return;
        // An empty Tag marks the button under the yard levels, which builds on the company seat
        // b.Karte.
        string karte = Text(sender) is { Length: > 0 } k ? k : b.Karte;
        // The right is checked after the map is chosen but before the name prompt, so a missing
        // right never opens the input.
        if (!Darf("ausbau")) return;
        // A null result is treated as cancel; the company name is offered as the default.
        string? name = Eingabe(Sprache.T("Name des Betriebshofs auf {0}", KarteKlar(karte)), b.Name);
        if (name is null) return;
        await NachAsync(await CompanyClient.HofAsync(karte, name.Trim()), ReiterHoefe);
    }

    private async void HofPlatz(object sender, RoutedEventArgs e)
    {
        long wagen = Nummer(sender);
        if (!Darf("fuhrpark")) return;
        string? eingabe = Eingabe(Sprache.T("Stellplatz für Wagen {0}", wagen), "");
        if (eingabe is null) return;
        // Non-numeric input is rejected locally, without a request.
        if (!long.TryParse(eingabe.Trim(), out long platz)) { Melden(Sprache.T("Trag die Nummer des Stellplatzes ein."), false); return; }
        await NachAsync(await CompanyClient.HofPlatzAsync(wagen, platz), ReiterHoefe);
    }

    private async void GebietAbgeben(object sender, RoutedEventArgs e)
    {
        string karte = Text(sender);
        if (!Darf("ausbau")) return;
        if (!Frage(Sprache.T("Das Fahrtgebiet {0} abgeben?", KarteKlar(karte)))) return;
        await NachAsync(await CompanyClient.GebietAbgebenAsync(karte), ReiterHoefe);
    }

    private async void GebietKaufen(object sender, RoutedEventArgs e)
    {
        string karte = Text(sender);
        if (!Darf("ausbau")) return;
        // The price in the question comes from Preise.Gebiet, or 0 when no prices are loaded.
        if (!Frage(Sprache.T("Das Fahrtgebiet {0} für {1} kaufen?", KarteKlar(karte), Geld(_stand?.Betrieb?.Preise?.Gebiet ?? 0)))) return;
        await NachAsync(await CompanyClient.GebietAsync(karte), ReiterHoefe);
    }

    // --- Fuhrpark: Gebrauchtmarkt und Pflege ---

    private async Task NachMarktAsync(Antwort a)
    {
        // Reloads the market list only after success, and only after the page reload.
        await NachAsync(a, ReiterFuhrpark);
        if (a.Ok) await MarktLadenAsync();
    }

    private async void MarktAnbieten(object sender, RoutedEventArgs e)
    {
        if (FeldGebrauchtWagen.SelectedItem is not Wagen w) { Melden(Sprache.T("Wähle zuerst einen Wagen."), false); return; }
        // Cent returns null for empty, zero or negative prices, which stops the offer.
        if (Cent(FeldGebrauchtPreis.Text) is not { } cent) { Melden(Sprache.T("Trag zuerst einen Preis in Euro ein."), false); return; }
        var a = await CompanyClient.MarktAnbietenAsync(w.Nummer, cent);
        if (a.Ok) FeldGebrauchtPreis.Clear();
        await NachMarktAsync(a);
    }

    private async void MarktKaufen(object sender, RoutedEventArgs e)
    {
        if (!Frage(Sprache.T("Dieses Fahrzeug kaufen?"))) return;
        await NachMarktAsync(await CompanyClient.MarktKaufenAsync(Nummer(sender)));
    }

    private async void MarktZurueck(object sender, RoutedEventArgs e) =>
        await NachMarktAsync(await CompanyClient.MarktZurueckAsync(Nummer(sender)));

    // Tanken, waschen und reparieren sind je ein Recht; die Inspektion gehört zum Reparieren.
    private async Task PflegenAsync(object sender, string was, string recht)
    {
        // auchWerkstatt gives the werkstatt role the vehicle-care rights by default.
        if (!Darf(recht, auchWerkstatt: true)) return;
        await NachAsync(await CompanyClient.PflegeAsync(Nummer(sender), was), ReiterFuhrpark);
    }

    private async void WagenTanken(object sender, RoutedEventArgs e) => await PflegenAsync(sender, "tanken", "tanken");

    private async void WagenWaschen(object sender, RoutedEventArgs e) => await PflegenAsync(sender, "waschen", "waschen");

    private async void WagenReparieren(object sender, RoutedEventArgs e) => await PflegenAsync(sender, "reparieren", "reparieren");

    /// <summary>
    /// The inspection sends its own action but checks the reparieren right.
    /// </summary>
    private async void WagenInspektion(object sender, RoutedEventArgs e) => await PflegenAsync(sender, "inspektion", "reparieren");

    // Den eigenen Stammwagen aufheben, sonst diesen Wagen als eigenen setzen; danach neu laden wie die Pflege.
    private async void WagenStamm(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not WagenZeile z) return;
        // StammwagenAsync returns a tuple, so its result is wrapped in an Antwort for NachAsync;
        // the negated StammAn turns an existing home vehicle off.
        var (ok, fehler) = await CompanyClient.StammwagenAsync(z.Nummer, !z.StammAn);
        await NachAsync(new CompanyClient.Antwort(ok, fehler), ReiterFuhrpark);
    }

    // --- Blättern: Meldungen und Bilanz ---

    private void MeldungZurueck(object sender, RoutedEventArgs e) => MeldungenZeigen(_meldungSeite - 1);

    private void MeldungWeiter(object sender, RoutedEventArgs e) => MeldungenZeigen(_meldungSeite + 1);

    // Die Bilanz blättert vor in ältere abgeschlossene Wochen und zurück zur jüngsten.
    private void BilanzVor(object sender, RoutedEventArgs e) => BilanzZeigen(_bilanzSeite + 1);

    /// <summary>
    /// BilanzZeigen clamps the page, so pressing past either end stays on the newest or oldest
    /// closed week.
    /// </summary>
    private void BilanzZurueck(object sender, RoutedEventArgs e) => BilanzZeigen(_bilanzSeite - 1);
}
