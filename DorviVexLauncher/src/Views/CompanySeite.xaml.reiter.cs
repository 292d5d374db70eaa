// Companys - die gründerrunde. zwei gesichter, eine bedienung:
//   - ALS PROGRAMM (im Launcher) - Betriebe gründen/suchen/einladungen; NACH der
//     aufnahme sind das Betrieb-Programm und das Fahrer-Programm HIER drin. Die
//     beiden anwendungen trennt nur die werkzeugleiste. einladung = ausweis;
//   - ALS FIRMENSEITE (im Browser, /cpw/<wahl>/) - das gleiche im browser.
// Die nachrichten laufen über das Postfach (Mail-Dienst).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using DorviVex.Launcher.Services;
using static DorviVex.Launcher.Services.Karten;

namespace DorviVex.Launcher.Views;

public partial class CompanySeite : UserControl
{
   private async void AusschreibungZurueckziehen(object sender, RoutedEventArgs e)
   {
      var a = await CompanyClient.AusschreibungZurueckziehenAsync(
         Nummer(sender));
      Melden(a.Ok ? Sprache.T("Zurückgezogen.") : a.Fehler, a.Ok);
      // The list is reloaded whether or not the withdrawal worked.
      await AusschreibungenLadenAsync();
   }

   // die Admin-Entscheide - "Logo freigeben/ablehnen".
   private async void AdminLogoFreigeben(object sender, RoutedEventArgs e)
   {
      var a = await CompanyClient.AdminEntscheidAsync(
         Nummer(sender), "logo-freigeben", "");
      await NachAsync(a);
   }

   private async void AdminLogoAblehnen(object sender, RoutedEventArgs e)
   {
      var n = Nummer(sender);
      var begruendung = Eingabe(
         Sprache.T("Warum wird das Logo abgelehnt?"), "");
      // Null means the input was cancelled, so no decision is sent. An empty reason is still sent.
      if (begruendung is null) return;
      var a = await CompanyClient.AdminEntscheidAsync(
         n, "logo-ablehnen", begruendung);
      await NachAsync(a);
   }

   // das Logo des Admin-Tisches bekommt sein Bild.
   internal void ProbeAdminLogo(byte[] png)
   {
      // If the list is not yet a List<AdminLogoZeile>, the image is dropped. Otherwise every row
      // gets the same image, and a fresh list is assigned so the view rebuilds.
      if (ListeAdminLogos.ItemsSource is not List<AdminLogoZeile> zeilen) return;
      var bild = AusBytes(png);
      ListeAdminLogos.ItemsSource = zeilen
         .Select(z => z with { Bild = bild }).ToList();
   }

   internal void ProbeStand(CompanyClient.Stand stand,
      List<CompanyClient.Fremder>? fremde = null)
   {
      _stand = stand;
      // This only fills in a Kasse when none is set yet, so a cash state already loaded is kept.
      _kasse ??= new CompanyClient.Kasse("Chef", 248500, 300, 15, null, null, 0, "", 0, "", 0);
      // A null list becomes empty, so later code can enumerate _fremde without checks.
      _fremde = fremde ?? new List<CompanyClient.Fremder>();
      // Everything is hidden first, so each case below only switches on what it needs.
      Alles(Visibility.Collapsed);
      // den Admin-Zugang gibt der BACKEND frei.
      PhaseAdmin.Visibility = stand.DarfAdmin
         ? Visibility.Visible : Visibility.Collapsed;

      // Einladungen darüber, was es sonst gibt. das hier ist nur
      // der erste eingang - das Postfach ist wo nachrichten zuhause sind.
      var wartend = (stand.Einladungen ?? new()).ToList();
      // The invitation card is left as it was when there are no invitations. It is not hidden
      // here; the Alles call above is relied on for that.
      if (wartend.Count > 0)
      {
         ListeEinladungen.ItemsSource =
            wartend.Select(e => new EinladungZeile(e.Betrieb,
               e.Name, Sprache.T("Eingeladen von {0} als {1}", e.Von, RolleName(e.Rolle)))).ToList();
         KarteEinladungen.Visibility = Visibility.Visible;
      }

      // The order of the cases matters. "beantragt" must come first, since the second pattern also
      // matches it. A null Betrieb or the status "abgelehnt" falls through to the default.
      switch (stand.Betrieb)
      {
         case { Status: "beantragt" } b:
            PhasenZeigen("pruefung");
            AntragZeigen(b);
            break;
         // This covers any status other than "beantragt" and "abgelehnt", including statuses not
         // known here.
         case { Status: not "abgelehnt" } b:
            PhasenZeigen("betrieb");
            BetriebZeigen(b);
            break;
         default:
            // Without DarfAendern only the access card is shown, and no phase is shown.
            if (!stand.DarfAendern)
            {
               // im Feierabend weder gründen noch betreten (Balken steht schon)
               PhasenZeigen(null);
               KarteZugang.Visibility = Visibility.Visible;
            }
            else
            {
               PhasenZeigen("gruendung");
               GruendungAufbauen(stand.Betrieb);   // 3.9.33: Eigner/Status am schild
               FremdeZeigen();
            }
            break;
      }
   }

   // das Postfach - der Mail-Dienst (cpm). Nachrichten, Bestätigungen, Finanzbelege.
   internal void ProbePostfach(CompanyClient.Stand stand)
   {
      _stand = stand;
      _postfachAn = true;
      Alles(Visibility.Collapsed);
      PhasenZeigen(null);
      PostfachAufbauen();
   }

   // der Admin-Tisch - der backend-Zugang (grenzen/technik), aus cpa
   internal void ProbeAdmin(CompanyClient.AdminStand admin)
   {
      _admin = admin;
      _adminAn = true;
      Alles(Visibility.Collapsed);
      PhaseAdmin.Visibility = Visibility.Visible;
      PhasenZeigen(null);
      AdminAufbauen(admin);
   }

   // das software-eigene Profil dauerhaft an - gefahrene Aufträge.
   internal void ProbeGefahreneZeigen()
   {
      // The handler is called directly after checking the button, so the view switches even when
      // the button was already checked.
      KnopfGefahren.IsChecked = true;
      GefahreneUmschalten(KnopfGefahren, new RoutedEventArgs());
   }

   // die Wagenbörse an.
   internal void ProbeMarktZeigen(int sortierung = 0)
   {
      // The market is opened first, so the sort selection below lands on a populated view.
      KnopfMarkt.IsChecked = true;
      MarktUmschalten(KnopfMarkt, new RoutedEventArgs());
      // Index 0 and out-of-range values leave the current sort order untouched.
      if (sortierung > 0 && sortierung < FeldWagenSortierung.Items.Count)
         FeldWagenSortierung.SelectedIndex = sortierung;
   }

   internal void ProbeBuchungSeite(int seite) => BuchungenZeigen(seite);

   internal void ProbeMeldungSeite(int seite) => MeldungenZeigen(seite);

   internal void ProbeWerkstatt(CompanyClient.Werkstatt w) => WerkstattZeigen(w);

   internal void ProbeMeineFahrten(CompanyClient.Profil p, CompanyClient.Kasse k)
   {
      UnterFahrten.IsChecked = true;
      // The other two sub-pages are hidden first, so only one of the three is visible.
      PanelMeineDienste.Visibility = PanelSchadenMelden.Visibility = Visibility.Collapsed;
      PanelMeineFahrten.Visibility = Visibility.Visible;
      MeineFahrtenZeigen(p, k);
   }

   internal void ProbeMeineDienste()
   {
      UnterDienste.IsChecked = true;
      PanelMeineFahrten.Visibility = PanelSchadenMelden.Visibility = Visibility.Collapsed;
      PanelMeineDienste.Visibility = Visibility.Visible;
   }

   internal void ProbeSchadenMelden(CompanyClient.Werkstatt w)
   {
      UnterSchaden.IsChecked = true;
      PanelMeineFahrten.Visibility = PanelMeineDienste.Visibility = Visibility.Collapsed;
      PanelSchadenMelden.Visibility = Visibility.Visible;
      // The report toggle and body are opened before loading, so the data fills a visible form.
      KnopfSchadenMelden.IsChecked = true;
      KoerperSchadenMelden.Visibility = Visibility.Visible;
      WerkstattZeigen(w);
   }

   // Extra-Karten - die Auswahl der lackierung, die historien
   // und die Lackierung anlegen/löschen - als seite im browser (fc-Slots).
   internal void ProbeExtra(CompanyClient.ExtraStand e)
   {
      // The item is added only once. Later calls keep the first item and just select it again.
      if (FeldExtraKarte.Items.Count == 0)
         FeldExtraKarte.Items.Add(new ComboBoxItem
         {
            Content = KarteKlar(e.Karte), Tag = e.Karte,
         });
      FeldExtraKarte.SelectedIndex = 0;
      ExtraZeigen(e);
   }

   // Freischaltung / Freigabe-Assistent: die Ansicht im eigenen
   // Reiter - oder auch im Browser (/cpw/frei/...?ansicht=frei).
   internal void ProbeFrei(List<Karte> karten, CompanyClient.KartenStand stand,
      CompanyClient.LinienStand linien,
      Dictionary<string, List<FreischaltAnsicht.LinieAusPlan>> ausPlan,
      string aufgeklappt = "", bool fuerBetrieb = false)
   {
      ProbeReiter(ReiterFreischaltung);
      Freischaltung.ProbeFrei(karten, stand, linien, ausPlan, aufgeklappt, fuerBetrieb);
   }

   internal void ProbeReiter(System.Windows.Controls.Primitives.ToggleButton reiter)
   {
      // The group is checked before the tab, because a tab panel only shows when its group is
      // checked too.
      GruppeZu(reiter).IsChecked = true;
      reiter.IsChecked = true;
      // The change handler is called directly, so panels update even if the tab was already
      // checked.
      ReiterGewechselt(reiter, new RoutedEventArgs());
   }

   // der Schalter

   // der Admin-Kopf - Sonderbereich, der Zugang bleibt
   private async void AdminUmschalten(object sender, RoutedEventArgs e)
   {
      _adminAn = PhaseAdmin.IsChecked == true;
      await LadenAsync();
   }

   // ---------- ALS PROGRAMM: das gesamte Company-Bedienelement als Anwendung ----------

   internal void AlsProgramm(bool an)
   {
      // This does nothing while the header is still null.
      if (KopfBereich is null) return;
      var v = an ? Visibility.Collapsed : Visibility.Visible;
      KopfBereich.Visibility = v;
      LeisteGruppen.Visibility = v;
      _alsProgramm = an;
      // ReiterGewechselt re-runs the layout. In program mode no group bar is shown; the tab bar of
      // the tile's group stays.
      ReiterGewechselt(this, new RoutedEventArgs());
   }

   // die Kacheln der Betriebshalle: die Anwendungsbereiche. gründen = einen
   // Betrieb gründen, suchen = die Betriebe suchen, code = die Einladung,
   // Postfach = das Postfach. Wo eine Kachel hinführt: Gruppe und Reiter.
   internal void Bereich(string kachel)
   {
      if (GruppeDienst is null) return;
      // The flag is read before both flags are cleared. Later code needs to know whether a special
      // area was open.
      var warSonderbereich = _postfachAn || _adminAn;
      _postfachAn = false;
      _adminAn = false;

      switch (kachel)
      {
         // These three tiles return before the tab mapping below, so they never change a group or
         // tab.
         case "gründen" or "suchen" or "code":
            _ = EinstiegAsync(kachel, warSonderbereich);
            return;
         // Postfach und Admin sind Sonderbereiche.
         case var k when string.Equals(k, "Postfach", StringComparison.OrdinalIgnoreCase):
            _postfachAn = true;
            Alles(Visibility.Collapsed);
            PhasenZeigen(null);
            PostfachAufbauen();
            return;
         case var k when string.Equals(k, "Admin", StringComparison.OrdinalIgnoreCase):
            // Without DarfAdmin, or with no stand loaded, nothing is shown. Both flags have
            // already been cleared at this point.
            if (_stand?.DarfAdmin != true) return;
            _adminAn = true;
            Alles(Visibility.Collapsed);
            _ = AdminZeigenAsync();
            return;
      }

      // A null tile is treated as an empty string, and unknown names map to null. The check below
      // then leaves the view unchanged.
      var ziel = (kachel ?? "") switch
      {
         "Übersicht" => (next: GruppeDienst, reiter: ReiterUebersicht),
         "Fahrerbereich" => (next: GruppeDienst, reiter: ReiterFahrer),
         "Disposition" => (next: GruppeBetrieb, reiter: ReiterDienste),
         "Leitstelle" => (next: GruppeBetrieb, reiter: ReiterLeitstelle),
         "Werkstatt" => (next: GruppeBetrieb, reiter: ReiterWerkstatt),
         "Mitglieder" => (next: GruppeBetrieb, reiter: ReiterMitglieder),
         "Fuhrpark" => (next: GruppeBetrieb, reiter: ReiterFuhrpark),
         "Betriebshöfe" => (next: GruppeBetrieb, reiter: ReiterHoefe),
         "Finanzen" => (next: GruppeAuswertung, reiter: ReiterFinanzen),
         "Verwaltung" => (next: GruppeVerwaltung, reiter: ReiterStamm),
         "Marketing" => (next: GruppeVerwaltung, reiter: ReiterMarketing),
         "Versicherungen" => (next: GruppeVerwaltung, reiter: ReiterPolicen),
         _ => (next: null, reiter: null),
      };
      if (ziel.next is null || ziel.reiter is null) return;

      // die gruppe und den reiter der Kachel ankreuzen
      ziel.next.IsChecked = true;
      ziel.reiter.IsChecked = true;
      // einen Sonderbereich (postfach/admin) schließen - sonst bliebe er IM Programm stehen
      if (warSonderbereich)
      {
         // This runs only when leaving Postfach or Admin. Otherwise, checking the toggles is
         // expected to update the view through their own handlers.
         Alles(Visibility.Collapsed);
         ReiterGewechselt(this, new RoutedEventArgs());
         _ = LadenAsync();
      }
   }

   // gründen/suchen/code - der große Eingang (s.o.)
   async System.Threading.Tasks.Task EinstiegAsync(string was, bool warSonderbereich)
   {
      if (warSonderbereich) Alles(Visibility.Collapsed);
      // erst den Stand laden, dann zum Ziel der Kachel
      await LadenAsync();
      // The stand is loaded first, so the invitation card's visibility reflects current data
      // before the target is chosen.
      var ziel = was == "gründen" ? FeldName
         : was == "suchen" ? (FrameworkElement)ListeFremde
         : KarteEinladungen;
      // For "code" with no visible invitation, a message takes the place of the target.
      if (was == "code" && KarteEinladungen.Visibility != Visibility.Visible)
      {
         TxtMeldung.Text = Sprache.T("Gerade liegt keine Einladung für dich vor. Eine Einladung schickt dir die Betriebsleitung - sie erscheint dann hier und im Postfach.");
         TxtMeldung.Visibility = Visibility.Visible;
         ziel = TxtMeldung;
      }
      ziel.BringIntoView();
      // Focus is set only for founding. The other targets are just scrolled into view.
      if (was == "gründen") FeldName.Focus();
   }

   // Gruppe/Reiter umschalten.
   // 4 Gruppen, nur die ANGEKREUZTE Gruppe zeigt ihre Reiter;
   // der inhalt blättert nach dem reiter.
   void ReiterGewechselt(object sender, RoutedEventArgs e)
   {
      // This returns while the named elements are still null. The handler can fire before the
      // layout has been built.
      if (PanelUebersicht is null || LeisteVerwaltung is null) return;
      var dienst = GruppeDienst.IsChecked == true;
      var betrieb = GruppeBetrieb.IsChecked == true;
      var auswertung = GruppeAuswertung.IsChecked == true;
      var verwaltung = GruppeVerwaltung.IsChecked == true;

      // die Werkzeugleiste: je Gruppe eine. ALS PROGRAMM gibt es keine Gruppenleiste -
      // jede Kachel kennt hier genau EINEN Bereich, die Reiter reichen: die Leiste
      // der Gruppe bleibt, so erreicht die Kachel auch die übrigen Reiter ihrer Gruppe.
      LeisteDienst.Visibility = dienst ? Visibility.Visible : Visibility.Collapsed;
      LeisteBetrieb.Visibility = betrieb ? Visibility.Visible : Visibility.Collapsed;
      LeisteAuswertung.Visibility = auswertung ? Visibility.Visible : Visibility.Collapsed;
      LeisteVerwaltung.Visibility = verwaltung ? Visibility.Visible : Visibility.Collapsed;

      // Übersicht - der Stand + die Kacheln + die Ziele/Bewerbung
      PanelUebersicht!.Visibility = dienst && ReiterUebersicht!.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
      PanelZiele!.Visibility = dienst && ReiterZiele!.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
      PanelKarriere!.Visibility = dienst && ReiterKarriere!.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
      // Fahrerbereich - die einarbeitungen, die nahmen, der einsatzstand
      PanelFahrer!.Visibility = dienst && ReiterFahrer!.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
      // Disposition - die Sitzung / Kontrolle / Auftragsannahme

      PanelDienste!.Visibility = betrieb && ReiterDienste!.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
      // Leitstelle - der gelegte Plan + die Lücken
      PanelLeitstelle!.Visibility = betrieb && ReiterLeitstelle!.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
      // die Werkstatt - der Schaden-Vierer (die rote Liste)
      PanelWerkstatt!.Visibility = betrieb && ReiterWerkstatt!.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
      PanelMitglieder!.Visibility = betrieb && ReiterMitglieder!.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
      PanelFuhrpark!.Visibility = betrieb && ReiterFuhrpark!.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
      PanelHoefe!.Visibility = betrieb && ReiterHoefe!.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
      // die Finanzen - das Geschäftskonto
      PanelFinanzen!.Visibility = auswertung && ReiterFinanzen!.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
      // die Abrechnung
      PanelAbrechnung!.Visibility = auswertung && ReiterAbrechnung!.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
      PanelChronik!.Visibility = auswertung && ReiterChronik!.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
      PanelStamm!.Visibility = verwaltung && ReiterStamm!.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
      // These three panels always follow the visibility of the Stammdaten panel.
      PanelRechte!.Visibility = PanelStamm.Visibility;      // Rechte, Logo und Ausschreibungen
      PanelLogo!.Visibility = PanelStamm.Visibility;       // stehen mit den Stammdaten
      PanelAusschreibungen!.Visibility = PanelStamm.Visibility;
      PanelMarketing!.Visibility = verwaltung && ReiterMarketing!.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
      PanelPolicen!.Visibility = verwaltung && ReiterPolicen!.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
      PanelFreischaltung!.Visibility = verwaltung && ReiterFreischaltung!.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

      if (betrieb && ReiterWerkstatt!.IsChecked == true) _ = WerkstattLadenAsync();
      if (dienst && ReiterZiele!.IsChecked == true) _ = ZieleLadenAsync();
      // Ziele and Karriere both trigger the same load, so switching between them reloads the
      // goals.
      if (dienst && ReiterKarriere!.IsChecked == true) _ = ZieleLadenAsync();   // die Karriere braucht dieselben Ziele
      if (auswertung && ReiterAbrechnung!.IsChecked == true) _ = AbrechnungLadenAsync();
      if (auswertung && ReiterChronik!.IsChecked == true) _ = ChronikLadenAsync();

      // Exactly one sub-page loads. Schaden wins over Fahrten, and the default loads the extra
      // data.
      if (dienst && ReiterFahrer!.IsChecked == true)
      {
         // der Unter-schalter, DREI seiten: meine Dienste /
         // meine Fahrten / Schaden melden
         PanelMeineDienste!.Visibility = Sicht(UnterDienste);
         PanelMeineFahrten!.Visibility = Sicht(UnterFahrten);
         PanelSchadenMelden!.Visibility = Sicht(UnterSchaden);
         // die gewählte seite lädt ihren Inhalt
         if (UnterSchaden.IsChecked == true) _ = WerkstattLadenAsync();
         else if (UnterFahrten.IsChecked == true) _ = MeineFahrtenLadenAsync();
         else _ = ExtraLadenAsync();
      }
      if (verwaltung && ReiterFreischaltung!.IsChecked == true)
      {
         // FuerBetrieb is set before loading, so the load uses the company view.
         Freischaltung.FuerBetrieb = true;   // die Ansicht für den Betrieb
         // The load runs without being awaited.
         Freischaltung.LadenAsync();
      }
   }

   // Ziele und Karriere: die zwei unter-Reiter umschalten
   void ZieleReiterGewechselt(object sender, RoutedEventArgs e)
   {
      if (PanelZieleMeine is null) return;
      PanelZieleMeine.Visibility = Sicht(UnterZieleMeine);
      PanelZieleBetrieb.Visibility = Sicht(UnterZieleBetrieb);
   }

   // die Ziele laden - der Stand und die Lage.
   async System.Threading.Tasks.Task ZieleLadenAsync()
   {
      var (stand, lage) = await DorviVex.Launcher.Services.Ziele.StandAsync();
      // The stand is kept so other views can reuse it without reloading.
      _ziele = stand;
      ZieleZeigen(stand, lage);
      await TageszielLadenAsync();
   }
}
