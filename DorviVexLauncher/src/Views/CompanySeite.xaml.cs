/*
 * Declares only the state of a WPF UserControl partial class; it has no methods, only fields. The
 * private fields hold nullable objects of types under Services, on/off flags, two DispatcherTimer
 * instances, integer counters and offsets, one static Brush and several constants. Apart from the
 * constants, each private field starts at its type's default until something assigns it. The
 * internal fields refer to WPF elements of many kinds, from Grid and Border containers to TextBox,
 * ComboBox, ListBox, RadioButton and ToggleButton inputs, and every one of them is initialised to
 * null! so that it can be declared non-nullable.
 */
using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace DorviVex.Launcher.Views
{
    public partial class CompanySeite : UserControl
    {
        /// <summary>
        /// The ? annotation on these reference fields makes null a legal value, and null is their
        /// starting value. The compiler warns about any dereference that has no null check first,
        /// so code that reads them must handle the unassigned case.
        /// </summary>
        private Services.CompanyClient.Stand? _stand;
        private Services.CompanyClient.Kasse? _kasse;
        private Services.CompanyClient.AdminStand? _admin;
        /// <summary>
        /// Like every bool field here, this one starts as false. The instance therefore begins with
        /// each flag off until code sets it.
        /// </summary>
        private bool _adminAn;
        private bool _postfachAn;
        /// <summary>
        /// A DispatcherTimer raises Tick on the thread of the dispatcher it belongs to, so a Tick
        /// handler can touch the controls below without marshalling. While the timer runs, the
        /// dispatcher keeps a reference to it, and through it to its handlers' targets, until Stop
        /// is called.
        /// </summary>
        private DispatcherTimer? _auffrischen;
        private bool _ladeGerade;
        private bool _stammFuellt;
        /// <summary>
        /// The value is 2 × 1024 × 1024, which is 2^21 and well inside int range. Being const, it
        /// is copied into every expression that uses it at compile time, so changing it needs a
        /// rebuild of each place that uses it.
        /// </summary>
        private const int LogoMax = 2097152;
        /// <summary>
        /// Because this field is static, one Brush is shared by every CompanySeite instance rather
        /// than one per control. It stays null until first assigned, so any reader must allow for
        /// that.
        /// </summary>
        private static Brush? _schach;
        private DispatcherTimer? _antrittUhr;
        /// <summary>
        /// Until assigned, this holds DateTime.MinValue, the DateTime default. Subtracting
        /// DateTime.Now from it would give a large negative TimeSpan rather than zero or an error.
        /// </summary>
        private DateTime _antrittBis;
        /// <summary>
        /// A long field starts at 0 until assigned, so 0 is the value seen before any assignment.
        /// </summary>
        private long _antrittDienst;
        private Services.CompanyClient.Profil? _profil;
        /// <summary>
        /// 2d is a double literal. Multiplying an int by it yields a double, for example 400 * 2d
        /// gives 800.0, which then needs an explicit cast if an int is required.
        /// </summary>
        private const double PngFaktor = 2d;
        private bool _alsProgramm;
        private Services.Ziele.Stand? _ziele;
        private long _hofWagen;
        private Services.CompanyClient.Hof? _hof;
        private Services.CompanyClient.Betrieb? _hofBetrieb;
        /// <summary>
        /// The value 6 is a compile-time constant, inlined wherever it is used.
        /// </summary>
        private const int BuchungenJeSeite = 6;
        /// <summary>
        /// An int field starts at 0. Its value is 0 until some assignment changes it.
        /// </summary>
        private int _buchungSeite;
        /// <summary>
        /// The value 10 is a compile-time constant, inlined wherever it is used, like the other
        /// const fields here.
        /// </summary>
        private const int MeldungenJeSeite = 10;
        private int _meldungSeite;
        private bool _darfVerwalten;
        private bool _umlaufTagGeladen;
        private bool _umlaufZeitGeladen;
        private int _fahrplaeneAusgeblendet;
        private int _stapelNr;
        private Services.CompanyClient.Betrieb? _dispoB;
        private bool _dispoDarf;
        private int _dispoVersatz;
        /// <summary>
        /// As Nullable&lt;DateTime&gt;, this field uses HasValue false as its unset state, which is
        /// also its starting state. Reading .Value while it is null throws
        /// InvalidOperationException, so HasValue or a null check must come first.
        /// </summary>
        private DateTime? _wahlTag;
        /// <summary>
        /// Starts as null. A null string and an empty string are different values here, so a check
        /// for one does not cover the other.
        /// </summary>
        private string? _wahlFahrer;
        /// <summary>
        /// The value 180 is a compile-time int constant, inlined wherever it is used.
        /// </summary>
        private const int StrahlAb = 180;
        private long _kreditId;
        /// <summary>
        /// Like _kreditId above, this long starts at 0 until assigned.
        /// </summary>
        private long _kreditRest;

        /// <summary>
        /// These internal fields can be reached from any type in the same assembly, and none is
        /// readonly, so any of them can be reassigned. The null! initialiser only silences the
        /// compiler's nullable warning; the field really holds null. Reading one before it is
        /// assigned, and then accessing a member, throws NullReferenceException.
        /// </summary>
        internal Grid KopfBereich = null!;
        /// <summary>
        /// ToggleButton comes from System.Windows.Controls.Primitives, which is why that using
        /// directive is present. Its IsChecked is a bool?, so reading it as a plain bool needs a
        /// comparison such as == true.
        /// </summary>
        internal ToggleButton PhaseGruendung = null!;
        internal ToggleButton PhaseGenehmigung = null!;
        internal ToggleButton PhaseBetrieb = null!;
        internal ToggleButton PhaseAdmin = null!;
        internal Border KartaKeinKonto = null!;
        internal Border KarteZugang = null!;
        internal TextBox FeldSchluessel = null!;
        internal Border KarteEinladungen = null!;
        internal ItemsControl ListeEinladungen = null!;
        internal StackPanel AbschnittGruendung = null!;
        internal TextBlock TxtAbgelehnt = null!;
        internal TextBlock TxtBetriebeZahl = null!;
        internal ItemsControl ListeFremde = null!;
        internal ComboBox FeldWunsch = null!;
        internal TextBox FeldBewerbungText = null!;
        internal TextBox FeldName = null!;
        internal TextBox FeldKuerzel = null!;
        internal ComboBox FeldKarte = null!;
        internal TextBox FeldBeschreibung = null!;
        internal ItemsControl ListeSchritte = null!;
        internal TextBlock TxtStartkapital = null!;
        internal Border AbschnittPruefung = null!;
        internal TextBlock TxtPruefName = null!;
        internal TextBlock TxtPruefText = null!;
        internal ItemsControl ListePruefFakten = null!;
        internal Button KnopfZurueckziehen = null!;
        internal StackPanel AbschnittBetrieb = null!;
        internal Border StreifenBetrieb = null!;
        internal TextBlock TxtBetriebKopf = null!;
        internal TextBlock TxtBetriebUnten = null!;
        internal Button KnopfUmbenennen = null!;
        internal Button KnopfBeschreibung = null!;
        internal Button KnopfWerbend = null!;
        internal Button KnopfAustreten = null!;
        internal ItemsControl ListeKennzahlen = null!;
        internal Border LeisteGruppen = null!;
        /// <summary>
        /// WPF treats RadioButtons that share a parent panel, or that share a GroupName, as
        /// mutually exclusive. Checking one unchecks the others in its group.
        /// </summary>
        internal RadioButton GruppeDienst = null!;
        internal RadioButton GruppeBetrieb = null!;
        internal RadioButton GruppeAuswertung = null!;
        internal RadioButton GruppeVerwaltung = null!;
        internal StackPanel LeisteDienst = null!;
        internal RadioButton ReiterUebersicht = null!;
        internal RadioButton ReiterZiele = null!;
        internal RadioButton ReiterKarriere = null!;
        internal RadioButton ReiterFahrer = null!;
        internal StackPanel LeisteBetrieb = null!;
        internal RadioButton ReiterDienste = null!;
        internal RadioButton ReiterLeitstelle = null!;
        internal RadioButton ReiterWerkstatt = null!;
        internal RadioButton ReiterMitglieder = null!;
        internal RadioButton ReiterFuhrpark = null!;
        internal RadioButton ReiterHoefe = null!;
        internal StackPanel LeisteAuswertung = null!;
        internal RadioButton ReiterFinanzen = null!;
        internal RadioButton ReiterAbrechnung = null!;
        internal RadioButton ReiterChronik = null!;
        internal StackPanel LeisteVerwaltung = null!;
        internal RadioButton ReiterStamm = null!;
        internal RadioButton ReiterMarketing = null!;
        internal RadioButton ReiterPolicen = null!;
        internal RadioButton ReiterFreischaltung = null!;
        internal StackPanel PanelZiele = null!;
        internal TextBlock TxtThema = null!;
        internal TextBlock TxtThemaText = null!;
        internal TextBlock TxtWocheRest = null!;
        internal RadioButton UnterZieleMeine = null!;
        internal RadioButton UnterZieleBetrieb = null!;
        internal TextBlock TxtZieleHinweis = null!;
        internal StackPanel PanelZieleMeine = null!;
        internal TextBlock TxtTagesZahl = null!;
        internal ItemsControl ListeTagesziele = null!;
        internal TextBlock TxtMarkenZahl = null!;
        internal ItemsControl ListeMarken = null!;
        internal ItemsControl ListeMarkenGruende = null!;
        internal ItemsControl ListeWochenziele = null!;
        internal ItemsControl ListeHerausforderung = null!;
        internal TextBlock TxtHerausforderung = null!;
        internal StackPanel PanelZieleBetrieb = null!;
        internal ItemsControl ListeBetriebTag = null!;
        internal TextBlock TxtAuftragRest = null!;
        internal ItemsControl ListeBetriebWoche = null!;
        internal TextBlock TxtAuftrag = null!;
        internal StackPanel PanelKarriere = null!;
        internal TextBlock TxtKarrierePunkte = null!;
        internal TextBlock TxtKarriereRang = null!;
        internal TextBlock TxtKarriereNaechst = null!;
        /// <summary>
        /// A ColumnDefinition's Width is a GridLength. Giving two columns star widths divides the
        /// Grid's space in proportion; for example, 3* and 1* give 75% and 25%. Assigning a new
        /// Width at runtime makes the Grid lay out again.
        /// </summary>
        internal ColumnDefinition SpalteKarriereVoll = null!;
        internal ColumnDefinition SpalteKarriereLeer = null!;
        internal ItemsControl ListeKarriere = null!;
        internal TextBlock TxtStufePunkte = null!;
        internal TextBlock TxtStufeName = null!;
        internal TextBlock TxtStufeNaechst = null!;
        internal ColumnDefinition SpalteStufeVoll = null!;
        internal ColumnDefinition SpalteStufeLeer = null!;
        internal StackPanel PanelStufeFehlt = null!;
        internal ItemsControl ListeStufeBedingungen = null!;
        internal TextBlock TxtStufeFrei = null!;
        internal TextBlock TxtStufeNeu = null!;
        internal ItemsControl ListeStufen = null!;
        internal StackPanel PanelStufeVerlauf = null!;
        internal ItemsControl ListeStufeVerlauf = null!;
        internal StackPanel PanelChronik = null!;
        internal TextBlock TxtMonatKopf = null!;
        internal TextBlock TxtMonatStand = null!;
        internal ItemsControl ListeMonat = null!;
        internal TextBlock TxtMeilenZahl = null!;
        internal ItemsControl ListeMeilensteine = null!;
        internal ItemsControl ListeChronik = null!;
        internal TextBlock TxtKeineChronik = null!;
        internal StackPanel PanelAbrechnung = null!;
        internal TextBlock TxtAbrechnungKopf = null!;
        internal TextBlock TxtAbrechnungZeit = null!;
        internal ItemsControl ListeLeistung = null!;
        internal ItemsControl ListePosten = null!;
        internal TextBlock TxtErgebnis = null!;
        internal TextBlock TxtBilanzKopf = null!;
        internal Button KnopfBilanzVor = null!;
        internal TextBlock TxtBilanzZeit = null!;
        internal Button KnopfBilanzZurueck = null!;
        internal ItemsControl ListeBilanzLeistung = null!;
        internal ItemsControl ListeBilanzPosten = null!;
        internal TextBlock TxtBilanzErgebnis = null!;
        internal TextBlock TxtBilanzUnten = null!;
        internal ItemsControl ListeHoehepunkte = null!;
        internal TextBlock TxtKeineHoehepunkte = null!;
        internal ItemsControl ListeVergleich = null!;
        internal StackPanel PanelWerkstatt = null!;
        internal TextBlock TxtWerkstattKopf = null!;
        internal ItemsControl ListeWerkstattZahlen = null!;
        internal TextBlock TxtWerkstattDauern = null!;
        internal ItemsControl ListeSchaeden = null!;
        internal TextBlock TxtKeineSchaeden = null!;
        internal StackPanel PanelFahrer = null!;
        internal Border BandAntritt = null!;
        internal TextBlock TxtAntrittUhr = null!;
        internal TextBlock TxtAntrittWas = null!;
        internal TextBlock TxtAntrittWann = null!;
        internal Button KnopfAntrittAbgeben = null!;
        internal Button KnopfAntrittLaden = null!;
        internal RadioButton UnterFahrten = null!;
        internal RadioButton UnterDienste = null!;
        internal RadioButton UnterSchaden = null!;
        internal StackPanel PanelMeineFahrten = null!;
        internal ItemsControl ListeFahrerZahlen = null!;
        internal ItemsControl ListeVerdienst = null!;
        internal TextBlock TxtVerdienstSumme = null!;
        internal TextBlock TxtKeinVerdienst = null!;
        internal ItemsControl ListeTopLinien = null!;
        internal TextBlock TxtKeineTopLinien = null!;
        internal ItemsControl ListeMeineFahrten = null!;
        internal TextBlock TxtKeineMeineFahrten = null!;
        internal StackPanel PanelSchadenMelden = null!;
        internal ToggleButton KnopfSchadenMelden = null!;
        internal StackPanel KoerperSchadenMelden = null!;
        internal ComboBox FeldSchadenWagen = null!;
        internal ComboBox FeldSchadenDringlich = null!;
        internal ComboBox FeldSchadenArt = null!;
        internal TextBox FeldSchadenText = null!;
        internal Button KnopfSchadenAbsenden = null!;
        internal TextBlock TxtSchadenHinweis = null!;
        internal StackPanel PanelMeineDienste = null!;
        internal TextBlock TxtMeineWoche = null!;
        /// <summary>
        /// A UniformGrid arranges its children in cells of equal size, filling them row by row, so
        /// the order in which children are added decides which cell each one occupies.
        /// </summary>
        internal UniformGrid GridMeineWoche = null!;
        internal TextBlock TxtMeineDiensteZahl = null!;
        internal ItemsControl ListeMeineDienste = null!;
        internal TextBlock TxtKeineMeineDienste = null!;
        internal ItemsControl ListeDienstSumme = null!;
        internal TextBlock TxtDienstSumme = null!;
        internal TextBlock TxtDienstSummeNotiz = null!;
        internal TextBlock TxtExtraKopf = null!;
        internal ComboBox FeldExtraKarte = null!;
        internal ItemsControl ListeExtra = null!;
        internal TextBlock TxtKeineExtra = null!;
        internal StackPanel PanelPolicen = null!;
        internal TextBlock TxtPolicenKopf = null!;
        internal ItemsControl ListePolicen = null!;
        internal ItemsControl ListeSchadensfaelle = null!;
        internal TextBlock TxtKeineFaelle = null!;
        internal StackPanel PanelMarketing = null!;
        internal ItemsControl ListeWerbeZahlen = null!;
        internal TextBlock TxtWerbeKopf = null!;
        internal ItemsControl ListeWerbung = null!;
        internal Border PanelFreischaltung = null!;
        internal FreischaltAnsicht Freischaltung = null!;
        internal Grid PanelUebersicht = null!;
        internal ItemsControl ListeHeute = null!;
        internal TextBlock TxtKeinHeute = null!;
        internal ItemsControl ListeMeldungen = null!;
        internal TextBlock TxtKeineMeldung = null!;
        internal Border MeldungBlaettern = null!;
        internal TextBlock TxtMeldungSeite = null!;
        internal Button KnopfMeldungZurueck = null!;
        internal Button KnopfMeldungWeiter = null!;
        internal Border PanelLogo = null!;
        internal Border MarkeLogo = null!;
        internal TextBlock TxtLogoMarke = null!;
        /// <summary>
        /// Rectangle is fully qualified with System.Windows.Shapes because that namespace is not
        /// among the using directives above. A bare Rectangle would not resolve.
        /// </summary>
        internal System.Windows.Shapes.Rectangle FlaecheSchach = null!;
        internal Image BildLogo = null!;
        internal TextBlock TxtKeinLogo = null!;
        internal Border KastenLogoFehler = null!;
        internal TextBlock TxtLogoFehler = null!;
        internal Button KnopfLogoWaehlen = null!;
        internal Button KnopfLogoWeg = null!;
        internal TextBlock TxtLogoNotiz = null!;
        internal StackPanel PanelAusschreibungen = null!;
        internal Border KarteAusschreibungen = null!;
        internal TextBlock TxtAusBewertung = null!;
        internal ItemsControl ListeAusschreibungen = null!;
        internal Grid PanelStamm = null!;
        internal TextBox FeldStammName = null!;
        internal TextBox FeldStammKuerzel = null!;
        internal ComboBox FeldStammSitz = null!;
        internal Button KnopfStammSpeichern = null!;
        internal TextBlock TxtStammHinweis = null!;
        internal CheckBox SchalterWerbend = null!;
        internal CheckBox SchalterBewerbung = null!;
        internal CheckBox SchalterDienste = null!;
        internal TextBox FeldLohn = null!;
        internal Button KnopfLohn = null!;
        internal TextBlock TxtLohnUnten = null!;
        internal Button KnopfAufloesen = null!;
        internal Button KnopfUebergeben = null!;
        internal ComboBox FeldNeuerChef = null!;
        internal Border PanelRechte = null!;
        internal ItemsControl ListeRechte = null!;
        internal Grid PanelMitglieder = null!;
        internal ItemsControl ListeMitglieder = null!;
        internal Border KarteEinladen = null!;
        internal TextBox FeldEinladen = null!;
        internal ComboBox FeldEinladenRolle = null!;
        internal Border KarteCode = null!;
        internal TextBlock TxtCode = null!;
        internal Button BtnCodeKopieren = null!;
        internal Button BtnCodeAus = null!;
        internal Border KarteBewerbungen = null!;
        internal TextBlock TxtBewerbungenKopf = null!;
        internal ItemsControl ListeBewerbungen = null!;
        internal Border KarteOffeneEinladungen = null!;
        internal ItemsControl ListeOffeneEinladungen = null!;
        internal StackPanel PanelFuhrpark = null!;
        internal Border KarteGebraucht = null!;
        internal StackPanel KoerperAnbieten = null!;
        internal ComboBox FeldGebrauchtWagen = null!;
        internal TextBox FeldGebrauchtPreis = null!;
        internal TextBlock TxtGebrauchtLeer = null!;
        internal ItemsControl ListeGebraucht = null!;
        internal Border KarteMarkt = null!;
        /// <summary>
        /// Unless IsThreeState is set, a click toggles IsChecked between true and false. Code can
        /// still assign null to it directly.
        /// </summary>
        internal ToggleButton KnopfMarkt = null!;
        internal StackPanel KoerperMarkt = null!;
        internal ComboBox FeldHersteller = null!;
        internal StackPanel PanelGebraucht = null!;
        internal ItemsControl ListeTagesangebote = null!;
        internal ItemsControl ListeMarkt = null!;
        internal ComboBox FeldWagenKarte = null!;
        internal TextBox FeldWagenNr = null!;
        internal TextBlock TxtMarktZahl = null!;
        internal TextBlock TxtFuhrparkZahl = null!;
        internal ComboBox FeldWagenSortierung = null!;
        internal ItemsControl ListeWagenGruppen = null!;
        internal TextBlock TxtKeinWagen = null!;
        internal StackPanel PanelHoefe = null!;
        internal TextBlock TxtHofKopf = null!;
        internal ItemsControl ListeHofStufen = null!;
        internal TextBlock TxtHofAusstattung = null!;
        internal Button KnopfHofAnlegen = null!;
        internal Button KnopfHofAusbauen = null!;
        internal TextBlock TxtHofOhnePlatz = null!;
        internal ItemsControl ListeHofWagen = null!;
        internal TextBlock TxtHofHinweis = null!;
        internal TextBlock TxtHofBelegt = null!;
        internal Canvas HofFlaeche = null!;
        internal Image BildHof = null!;
        internal TextBlock TxtHofPlanHinweis = null!;
        internal ItemsControl ListeGebiete = null!;
        internal TextBlock TxtGebietGrenze = null!;
        internal ItemsControl ListeMarktGebiete = null!;
        internal StackPanel PanelDienste = null!;
        internal Grid DispoKopf = null!;
        internal TextBlock TxtWochenplanInfo = null!;
        internal StackPanel DispoNavigation = null!;
        internal RadioButton DispoAnsichtWoche = null!;
        internal RadioButton DispoAnsichtTag = null!;
        internal TextBlock TxtDispoZeitraum = null!;
        internal UniformGrid DispoKacheln = null!;
        internal Border KachelDienst = null!;
        internal TextBlock TxtKachelDienst = null!;
        internal TextBlock TxtKachelDienstUnten = null!;
        internal Border KachelOffen = null!;
        internal TextBlock TxtKachelOffenKopf = null!;
        internal TextBlock TxtKachelOffen = null!;
        internal TextBlock TxtKachelOffenUnten = null!;
        internal Border KachelKonflikt = null!;
        internal TextBlock TxtKachelKonfliktKopf = null!;
        internal TextBlock TxtKachelKonflikt = null!;
        internal TextBlock TxtKachelKonfliktUnten = null!;
        internal Border KachelInstall = null!;
        internal TextBlock TxtKachelInstallKopf = null!;
        internal TextBlock TxtKachelInstall = null!;
        internal TextBlock TxtKachelInstallUnten = null!;
        internal Grid DispoHaupt = null!;
        internal ColumnDefinition DispoSpalteLinks = null!;
        internal ColumnDefinition DispoSpalteLuecke = null!;
        internal ColumnDefinition DispoSpalteRechts = null!;
        internal StackPanel DispoLinks = null!;
        internal Border KarteWochenplan = null!;
        internal Grid GridWochenplan = null!;
        internal WrapPanel WochenplanLegende = null!;
        internal Border KarteTagesplan = null!;
        internal Grid GridTagesplan = null!;
        internal UniformGrid TagesplanHinweise = null!;
        internal Border KarteDienstAnlegen = null!;
        internal TextBlock TxtDienstAnlegenKopf = null!;
        internal TextBlock TxtDispoWahl = null!;
        internal TextBlock TxtDienstEigen = null!;
        internal ComboBox FeldTag = null!;
        internal ComboBox FeldDienstFahrer = null!;
        internal TextBlock TxtDienstInhalt = null!;
        internal ComboBox FeldDienstKarte = null!;
        internal ComboBox FeldFahrplan = null!;
        internal Button BtnEchtzeit = null!;
        internal RadioButton DispoSortBeginn = null!;
        internal RadioButton DispoSortNummer = null!;
        internal CheckBox SchalterUmlaufTag = null!;
        internal CheckBox SchalterUmlaufBelegt = null!;
        /// <summary>
        /// A ListBox exposes SelectedItem for one choice and SelectedItems for several.
        /// SelectedItems only holds more than one entry when SelectionMode is not Single.
        /// </summary>
        internal ListBox FeldUmlauf = null!;
        internal TextBlock TxtUmlaufLeer = null!;
        internal CheckBox SchalterGanzerUmlauf = null!;
        /// <summary>
        /// This is a second ListBox next to FeldUmlauf. Each keeps its own selection, so selecting
        /// in one does not change the other.
        /// </summary>
        internal ListBox FeldEinzelfahrt = null!;
        internal TextBlock TxtFahrtenWahl = null!;
        internal ComboBox FeldDienstWagen = null!;
        internal ComboBox FeldDienstEinstieg = null!;
        internal TextBlock TxtPlanStapelZahl = null!;
        internal TextBlock TxtPlanStapelLeer = null!;
        internal ItemsControl ListePlanStapel = null!;
        internal Button KnopfPlanSpeichern = null!;
        internal TextBlock TxtPlaeneZahl = null!;
        internal TextBlock TxtPlaeneLeer = null!;
        internal Grid PlaeneKopf = null!;
        internal ItemsControl ListePlaene = null!;
        internal TextBlock TxtDienstZahl = null!;
        internal ItemsControl ListeDienste = null!;
        internal ToggleButton KnopfGefahren = null!;
        internal ItemsControl ListeGefahren = null!;
        internal StackPanel PanelFinanzen = null!;
        internal TextBlock TxtEinnahmen = null!;
        internal ItemsControl ListeEinnahmen = null!;
        internal TextBlock TxtKeineEinnahmen = null!;
        internal TextBlock TxtAusgaben = null!;
        internal ItemsControl ListeAusgaben = null!;
        internal TextBlock TxtKeineAusgaben = null!;
        internal TextBlock TxtKasse = null!;
        internal TextBlock TxtPunkt = null!;
        internal TextBlock TxtPunktUnten = null!;
        internal ItemsControl ListePunkt = null!;
        internal Border KarteVerhalten = null!;
        internal StackPanel ListeVerhaltenFahrer = null!;
        internal StackPanel ListeVerhaltenHalte = null!;
        internal TextBlock TxtVerhaltenUnten = null!;
        internal Border KarteStatistik = null!;
        internal StackPanel ListeStatistik = null!;
        internal TextBlock TxtStatistikUnten = null!;
        internal Border KarteKredit = null!;
        internal TextBlock TxtKreditStand = null!;
        internal TextBlock TxtKreditUnten = null!;
        internal TextBox FeldKredit = null!;
        internal ComboBox FeldLaufzeit = null!;
        internal Button KnopfKreditTilgen = null!;
        internal Button KnopfKredit = null!;
        internal Grid PanelLeitstelle = null!;
        internal TextBlock TxtLeitstelle = null!;
        internal ItemsControl ListeOffeneDienste = null!;
        internal TextBlock TxtKeinOffener = null!;
        internal StackPanel AbschnittAdmin = null!;
        internal TextBlock TxtAdminUnten = null!;
        internal ItemsControl ListeAdminZahlen = null!;
        internal RadioButton ReiterAdminBetriebe = null!;
        internal RadioButton ReiterAdminLogos = null!;
        internal RadioButton ReiterAdminAusschreibungen = null!;
        internal Border KarteAdminAusschreibungen = null!;
        internal TextBox FeldAusKarte = null!;
        internal TextBox FeldAusLinie = null!;
        internal TextBox FeldAusZuschlag = null!;
        internal TextBox FeldAusFrist = null!;
        internal TextBox FeldAusSaison = null!;
        internal TextBox FeldAusText = null!;
        internal CheckBox FeldAusHauptlinie = null!;
        internal TextBlock TxtAusVorgaben = null!;
        internal ItemsControl ListeAdminAusschreibungen = null!;
        internal Border KarteAdminBetriebe = null!;
        internal ItemsControl ListeAdmin = null!;
        internal Border KarteAdminLogos = null!;
        internal ItemsControl ListeAdminLogos = null!;
        internal TextBlock TxtKeineLogos = null!;
        internal StackPanel AbschnittPostfach = null!;
        internal TextBlock TxtPostfachUnten = null!;
        /// <summary>
        /// An ItemsControl shows whatever its ItemsSource holds. Assigning a new collection
        /// rebuilds all item containers, while a plain List does not tell the control when items
        /// are added later.
        /// </summary>
        internal ItemsControl ListePostfach = null!;
        internal TextBlock TxtPostfachLeer = null!;
        internal Border KartePlan = null!;
        internal TextBlock TxtPlanHerkunft = null!;
        internal TextBlock TxtPlanTitel = null!;
        internal TextBlock TxtPlanFahrer = null!;
        /// <summary>
        /// A Button raises Click only while it is enabled. Setting IsEnabled to false stops clicks
        /// without removing any handlers.
        /// </summary>
        internal Button KnopfPlanPng = null!;
        internal ItemsControl ListePlanZahlen = null!;
        internal ItemsControl ListePlanFahrten = null!;
        /// <summary>
        /// This is the last of the null! element fields, and the same rule holds for it: it must be
        /// assigned before any member of it is accessed.
        /// </summary>
        internal TextBlock TxtMeldung = null!;
    }
}
