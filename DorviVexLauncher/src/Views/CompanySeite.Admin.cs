/*
 * Shows a driver's duty plan for one day and the admin area for operators, logos and tenders.
 * PostfachGewaehlt keeps only the current user's orders and hands them to PlanZeigen, which fills
 * the plan card. PlanAlsPng then renders that card to a file named after the remembered _planTag.
 * AdminAufbauen fills the admin counters and lists from one AdminStand, then fetches logo images
 * in the background and swaps them into the rows one at a time. Tender data from the server or
 * from ProbeAusschreibungen goes through AusschreibungenZeigen, which fills both the driver list
 * and the admin list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using DorviVex.Launcher.Services;

namespace DorviVex.Launcher.Views
{
    public partial class CompanySeite : UserControl
    {
        // ---------- Plan ----------
        private void PlanZeigen(string tag, List<CompanyClient.Auftrag> meine)
        {
            // Ordinal comparison sorts by character code, so start times order correctly only when
            // written alike, e.g. "08:15" before "14:00".
            var tagAuftraege = meine.Where(a => a.Tag == tag).OrderBy(a => a.Von, StringComparer.Ordinal).ToList();
            // An empty day only hides the card and leaves the previous lists bound.
            if (tagAuftraege.Count == 0) { KartePlan.Visibility = Visibility.Collapsed; return; }
            string von = Beginn(tagAuftraege);
            string bis = Ende(tagAuftraege);
            TxtPlanHerkunft.Text = Sprache.T("Von Disposition · {0}", _stand?.Betrieb?.Name ?? "");
            TxtPlanTitel.Text = Sprache.T("Dienstplan {0}", Datum(tag));
            TxtPlanFahrer.Text = Sprache.T("Fahrer {0}", _stand?.Nutzer ?? "");
            // Empty values show as a dash. The card counter counts distinct non-empty Karte
            // values, e.g. maps "A", "A" and "" give 1.
            ListePlanZahlen.ItemsSource = new List<Kennzahl>
            {
                new Kennzahl(von.Length > 0 ? von : "–", Sprache.T("DIENSTBEGINN"), "", "", Visibility.Collapsed),
                new Kennzahl(bis.Length > 0 ? bis : "–", Sprache.T("DIENSTENDE"), "", "", Visibility.Collapsed),
                new Kennzahl(Dauer(von, bis) is { Length: >0 } d ? d : "–", Sprache.T("DAUER"), "", "", Visibility.Collapsed),
                new Kennzahl(tagAuftraege.Count.ToString(), Sprache.T("FAHRTEN"), "", "", Visibility.Collapsed),
                new Kennzahl(tagAuftraege.Select(x => x.Karte).Where(k => k.Length > 0).Distinct().Count().ToString(), Sprache.T("KARTEN"), "", "", Visibility.Collapsed),
            };
            // An order with Von "08:00" and Bis "09:10" gives "08:00–09:10". A missing Bis gives
            // just "08:00". With neither Start nor Ziel the route falls back to the circulation
            // label, and a missing side shows as "?". The vehicle text stays empty when Fahrzeug
            // is 0 or less.
            ListePlanFahrten.ItemsSource = tagAuftraege.Select(a => new PlanFahrt(
                a.Von.Length > 0 ? a.Von + (a.Bis.Length > 0 ? "–" + a.Bis : "") : "–",
                a.Linie.Length > 0 ? a.Linie : "–",
                a.Start.Length > 0 || a.Ziel.Length > 0 ? (a.Start.Length > 0 ? a.Start : "?") + " → " + (a.Ziel.Length > 0 ? a.Ziel : "?") : Sprache.T("Umlauf {0}", a.Umlauf),
                a.Karte + (a.Umlauf.Length > 0 ? " · " + Sprache.T("Umlauf {0}", a.Umlauf) : ""),
                a.Fahrzeug > 0 ? Sprache.T("Wagen {0}", a.Fahrzeug) : "")).ToList();
            // The card is made visible only after all lists are filled.
            KartePlan.Visibility = Visibility.Visible;
        }

        private void PostfachGewaehlt(object sender, RoutedEventArgs e)
        {
            // The clicked element's Tag carries the day key, and senders without a string Tag are
            // ignored.
            if ((sender as FrameworkElement)?.Tag is not string tag) return;
            // Remembered so the PNG export names its file after the day being shown.
            _planTag = tag;
            var alle = _stand?.Betrieb?.Auftraege ?? new();
            string ich = _stand?.Nutzer ?? "";
            // The driver name matches without regard to case. Without a loaded state the list is
            // empty and the card gets hidden.
            PlanZeigen(tag, alle.Where(a => string.Equals(a.Fahrer, ich, StringComparison.OrdinalIgnoreCase)).ToList());
        }

        private void PlanAlsPng(object sender, RoutedEventArgs e)
        {
            // There is nothing to export while the card is hidden or has no laid-out size yet.
            if (KartePlan.Visibility != Visibility.Visible) return;
            double b = KartePlan.ActualWidth, h = KartePlan.ActualHeight;
            if (b < 1 || h < 1) return;

            var dialog = new SaveFileDialog
            {
                Filter = "PNG|*.png",
                DefaultExt = ".png",
                FileName = Dateiname(Sprache.T("Dienstplan {0}", Datum(_planTag)) + " " + _stand?.Nutzer) + ".png",
            };
            if (dialog.ShowDialog() != true) return;

            try
            {
                KnopfPlanPng.Visibility = Visibility.Hidden; // die Schaltfläche gehört nicht aufs Bild
                // Forces a layout pass so the hidden button is applied before rendering. Hidden
                // rather than Collapsed keeps its space, so the card keeps the measured size b ×
                // h.
                KartePlan.UpdateLayout();
                // Twice the size at 192 DPI gives a sharp image at the same visual size. For
                // example, 400.3 × 250 units become 801 × 500 pixels.
                var bild = new RenderTargetBitmap((int)Math.Ceiling(b * 2), (int)Math.Ceiling(h * 2), 192, 192, PixelFormats.Pbgra32);
                bild.Render(KartePlan);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bild));
                // File.Create replaces an existing file of that name.
                using (var file = File.Create(dialog.FileName)) encoder.Save(file);
                Melden(Sprache.T("Gespeichert: {0}", dialog.FileName));
            }
            catch (Exception ex)
            {
                Melden(Sprache.T("Bild konnte nicht gespeichert werden: {0}", ex.Message), ok: false);
            }
            finally
            {
                // Runs on success and on failure alike, so the button always comes back.
                KnopfPlanPng.Visibility = Visibility.Visible;
            }
        }

        private static string Dateiname(string satz)
        {
            var roh = new System.Text.StringBuilder(satz.Length);
            char[] verboten = Path.GetInvalidFileNameChars();
            // Each character that is invalid in file names becomes '-', e.g. "a:b" gives "a-b".
            foreach (var c in satz.Trim()) roh.Append(Array.IndexOf(verboten, c) >= 0 ? '-' : c);
            return roh.ToString();
        }

        // ---------- Administration ----------
        private void AdminAufbauen(CompanyClient.AdminStand stand)
        {
            var betriebe = stand.Betriebe ?? [];
            // Only the exact status "beantragt" counts as an open request, here and in the tab
            // caption.
            int offen = betriebe.Count(x => x.Status == "beantragt");
            TxtAdminUnten.Text = Sprache.T("Company-Betriebe verwalten und freischalten · {0} offen", Zahlwort(offen, Sprache.T("Antrag"), Sprache.T("Anträge")));

            ListeAdminZahlen.ItemsSource = new List<Kennzahl>
            {
                new Kennzahl(betriebe.Count(x => x.Status == "aktiv").ToString(), Sprache.T("BETRIEBE AKTIV"), "", "", Visibility.Collapsed),
                new Kennzahl(offen.ToString(), Sprache.T("ANTRÄGE OFFEN"), "", "", Visibility.Collapsed),
                new Kennzahl(stand.Mitglieder.ToString(), Sprache.T("MITGLIEDER GESAMT"), "", "", Visibility.Collapsed),
                new Kennzahl(stand.Fahrzeuge.ToString(), Sprache.T("FAHRZEUGE GESAMT"), "", "", Visibility.Collapsed),
                new Kennzahl(betriebe.Count(x => x.LogoStatus == "wartet").ToString(), Sprache.T("LOGOS OFFEN"), "", "", Visibility.Collapsed),
            };
            ListeAdmin.ItemsSource = betriebe.Select(x => new AdminZeile(
                x.Id,
                x.Kuerzel.Length > 0 ? x.Kuerzel : "–",
                x.Name,
                Sprache.T("{0} · {1} · {2} Mitglieder · {3} Fahrzeuge · {4} Gebiete · {5}", x.Inhaber, Datum(x.Gestellt), x.Mitglieder, x.Fahrzeuge, x.Gebiete, Geld(x.KasseCent)),
                // Was ein Inhaber über seinen Betrieb eingereicht hat, muss der Mod sehen – welche Zeile dazu gezeigt wird, richtet sich nach dem Zustand.
                (x.NeuerName.Length > 0 ? Sprache.T("Umbenennung beantragt: „{0} · {1}“ ({2})", x.NeuesKuerzel, x.NeuerName, Datum(x.UmbenennungGestellt))
                    : x.Status == "beantragt" ? x.Beschreibung : x.Grund)
                + (x.NeueBeschreibung.Length > 0 ? ((x.NeuerName.Length > 0 || (x.Status == "beantragt" ? x.Beschreibung : x.Grund).Length > 0) ? "\n" : "") + Sprache.T("Beschreibung eingereicht ({0}): {1}", Datum(x.BeschreibungGestellt), x.NeueBeschreibung) : ""),
                x.NeuerName.Length > 0 || x.NeueBeschreibung.Length > 0 || (x.Status == "beantragt" ? x.Beschreibung : x.Grund).Length > 0 ? Visibility.Visible : Visibility.Collapsed,
                x.Status switch
                {
                    "aktiv" => Ok(Sprache.T("aktiv")),
                    "beantragt" => Warn(Sprache.T("wartet")),
                    "gesperrt" => Aus(Sprache.T("gesperrt")),
                    _ => Aus(Sprache.T("abgelehnt")),
                },
                x.Status == "beantragt" ? Visibility.Visible : Visibility.Collapsed,
                x.Status is "aktiv" or "gesperrt" ? Visibility.Visible : Visibility.Collapsed,
                x.Status == "gesperrt" ? Sprache.T("Entsperren") : Sprache.T("Sperren"),
                x.NeuerName.Length > 0 ? Visibility.Visible : Visibility.Collapsed,
                x.NeueBeschreibung.Length > 0 ? Visibility.Visible : Visibility.Collapsed)).ToList();

            // Every operator with any logo status is listed. Waiting logos come first, then the
            // newest submissions by ordinal order of the timestamp text.
            var mitLogo = betriebe.Where(b => b.LogoStatus.Length > 0).ToList();
            int wartenLogo = mitLogo.Count(b => b.LogoStatus == "wartet");
            ReiterAdminBetriebe.Content = Sprache.T("Betriebe · {0}", offen);
            ReiterAdminLogos.Content = Sprache.T("Logos · {0}", wartenLogo);
            TxtKeineLogos.Visibility = mitLogo.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ListeAdminLogos.ItemsSource = mitLogo.OrderBy(b => b.LogoStatus == "wartet" ? 0 : 1).ThenByDescending(b => b.LogoEingereicht, StringComparer.Ordinal)
                .Select(b => new AdminLogoZeile(
                    b.Id,
                    (b.Kuerzel.Length > 0 ? b.Kuerzel + " · " : "") + b.Name,
                    Sprache.T("Inhaber {0} · eingereicht {1}", b.Inhaber, DatumZeit(b.LogoEingereicht).Replace("\n", " ")),
                    b.LogoStatus switch { "frei" => Ok(Sprache.T("freigegeben")), "wartet" => Warn(Sprache.T("wartet")), _ => Aus(Sprache.T("abgelehnt")) },
                    b.LogoStatus == "wartet" ? Visibility.Visible : Visibility.Collapsed,
                    Schachbrett(), null)).ToList();
            // Started without waiting. The rows update later as images come in.
            _ = AdminLogosHolenAsync(mitLogo.Select(b => b.Id).ToList());
            AbschnittAdmin.Visibility = Visibility.Visible;
        }

        private async Task AdminLogosHolenAsync(List<long> ids)
        {
            foreach (long id in ids)
            {
                // Fetches one logo after another, and ids without bytes are skipped.
                var bytes = await CompanyClient.LogoBildAsync(id);
                if (bytes is null) continue;
                // The row is looked up by id in the list bound at that moment. A list rebuilt by a
                // later AdminAufbauen call still receives images for matching ids.
                if (ListeAdminLogos.ItemsSource is not List<AdminLogoZeile> zeilen) return;
                int stelle = zeilen.FindIndex(z => z.Id == id);
                if (stelle >= 0)
                {
                    // The with-expression makes a changed copy of the row. A plain List raises no
                    // change events, so clearing and rebinding ItemsSource makes the control read
                    // the rows again.
                    zeilen[stelle] = zeilen[stelle] with { Bild = AusBytes(bytes) };
                    ListeAdminLogos.ItemsSource = null;
                    ListeAdminLogos.ItemsSource = zeilen;
                }
            }
        }

        private void AdminReiterGewechselt(object sender, RoutedEventArgs e)
        {
            // The handler can run during loading, before these fields are assigned.
            if (KarteAdminLogos is null || KarteAdminAusschreibungen is null) return;
            bool logos = ReiterAdminLogos.IsChecked == true;
            bool ausschreibungen = ReiterAdminAusschreibungen.IsChecked == true;
            // The operator card is the default whenever neither other tab is checked.
            KarteAdminBetriebe.Visibility = !logos && !ausschreibungen ? Visibility.Visible : Visibility.Collapsed;
            KarteAdminLogos.Visibility = logos ? Visibility.Visible : Visibility.Collapsed;
            KarteAdminAusschreibungen.Visibility = ausschreibungen ? Visibility.Visible : Visibility.Collapsed;
            // Tenders are reloaded each time that tab is chosen.
            if (ausschreibungen) _ = AusschreibungenLadenAsync();
        }

        private async Task AusschreibungenLadenAsync()
        {
            var stand = await CompanyClient.AusschreibungenAsync();
            AusschreibungenZeigen(stand);
        }

        /// <summary>
        /// Displays a given tender object directly, without any server call.
        /// </summary>
        internal void ProbeAusschreibungen(CompanyClient.Ausschreibungen a) => AusschreibungenZeigen(a);

        private void AusschreibungenZeigen(CompanyClient.Ausschreibungen a)
        {
            // A null result leaves every list and text as it was.
            if (a is null) return;
            var liste = a.Liste ?? new List<CompanyClient.Ausschreibung>();
            KarteAusschreibungen.Visibility = liste.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            var b = a.MeineBewertung;
            // Below the minimum number of trips, a different sentence explains why satisfaction
            // does not count yet, e.g. 4 of at least 10 trips.
            TxtAusBewertung.Text = b is null ? ""
                : b.Fahrten < b.MinFahrten
                    ? Sprache.T("Deine Bewertung heute: {0} – nur {1} von mindestens {2} Fahrten in 30 Tagen, die Zufriedenheit zählt deshalb noch nicht.", b.Bewertung, b.Fahrten, b.MinFahrten)
                    : Sprache.T("Deine Bewertung heute: {0} (Zufriedenheit {1} %, Flotte {2} %, {3} Fahrten in 30 Tagen).", b.Bewertung, b.Zufrieden, b.Flotte, b.Fahrten);
            // The button caption follows whether the user has applied. The button appears only for
            // open tenders when the response allows applying.
            ListeAusschreibungen.ItemsSource = liste.Select(x => new AusZeile(x.Id, AusschreibungTitel(x), AusschreibungText(x), BewerberText(x),
                (x.Bewerber?.Count ?? 0) > 0 ? Visibility.Visible : Visibility.Collapsed, AusschreibungPlakette(x),
                x.Beworben ? Sprache.T("Bewerbung zurückziehen") : Sprache.T("Bewerben"),
                x.Status == "offen" && a.DarfBewerben ? Visibility.Visible : Visibility.Collapsed)).ToList();
            // Admins see the same rows, but with a withdraw caption that shows for every open
            // tender.
            if (ListeAdminAusschreibungen is not null)
            {
                ListeAdminAusschreibungen.ItemsSource = liste.Select(x => new AusZeile(x.Id, AusschreibungTitel(x), AusschreibungText(x), BewerberText(x),
                    (x.Bewerber?.Count ?? 0) > 0 ? Visibility.Visible : Visibility.Collapsed, AusschreibungPlakette(x), Sprache.T("Zurückziehen"),
                    x.Status == "offen" ? Visibility.Visible : Visibility.Collapsed)).ToList();
                var v = a.Vorgaben;
                TxtAusVorgaben.Text = v is null ? ""
                    : Sprache.T("Leer gelassen gilt: {0} % Zuschlag, {1} Tage Frist, {2} Tage Saison. Alle Betriebe mit Fahrtgebiet auf der Karte bekommen eine Meldung.", v.Zuschlag, v.FristTage, v.SaisonTage);
            }
        }

        private async void AusschreibungBewerben(object sender, RoutedEventArgs e)
        {
            long id = Nummer(sender);
            // The direction is read back from the caption set above, so the two translated texts
            // must match exactly.
            bool zurueck = (sender as Button)?.Content as string == Sprache.T("Bewerbung zurückziehen");
            var ergebnis = await CompanyClient.AusschreibungBewerbenAsync(id, zurueck);
            if (ergebnis.Ok) Melden(zurueck ? Sprache.T("Bewerbung zurückgezogen.") : Sprache.T("Beworben – entschieden wird nach der Frist nach Bewertung."));
            else if (ergebnis.KeinZugang) Melden(Sprache.T("Für Company brauchst du die Erweiterung JalbeRo: Company."), ok: false);
            else Melden(ergebnis.Fehler, ok: false);
            // The list is reloaded after success and after failure.
            await AusschreibungenLadenAsync();
        }

        private async void AusschreibungAnlegen(object sender, RoutedEventArgs e)
        {
            // An empty or non-numeric field leaves the value at 0.
            long.TryParse(FeldAusZuschlag.Text.Trim(), out long zuschlag);
            long.TryParse(FeldAusFrist.Text.Trim(), out long frist);
            long.TryParse(FeldAusSaison.Text.Trim(), out long saison);
            var ergebnis = await CompanyClient.AusschreibungAnlegenAsync(FeldAusKarte.Text.Trim(), FeldAusLinie.Text.Trim(), FeldAusText.Text.Trim(), zuschlag, frist, saison, FeldAusHauptlinie.IsChecked == true);
            // On success only the line, text and main-line checkbox are cleared. The map and the
            // numbers stay for the next tender.
            if (ergebnis.Ok) { Melden(Sprache.T("Ausgeschrieben.")); FeldAusLinie.Clear(); FeldAusText.Clear(); FeldAusHauptlinie.IsChecked = false; }
            else Melden(ergebnis.Fehler, ok: false);
            await AusschreibungenLadenAsync();
        }
    }
}
