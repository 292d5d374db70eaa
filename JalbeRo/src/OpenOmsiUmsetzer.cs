using System.Globalization;

namespace JalbeRo;

/// <summary>Übersetzt OpenOmsis Telemetrie ins Bus-Direkt-Protokoll.</summary>
public static class OpenOmsiUmsetzer
{
    /// <summary>
    /// Builds the shared bus state for one telemetry sample; fields that need an active duty only
    /// get real values when the driver is on duty, a timetable match exists and the run is not
    /// finished, otherwise -1 or empty.
    /// </summary>
    public static BusState ZuBusState(OpenOmsiStand s, OpenOmsiFahrplan.Zuordnung z, string omsi = "")
    {
        // Delay below uses only s.Dienst, so it can still be shown while the timetable match is
        // missing or the run is done.
        var imDienst = s.Dienst && z.Gefunden && !s.Fertig;
        var (qx, qy, qz, qw) = OpenOmsiLanFormat.QuaternionAus(s.Kurs, s.Nick, s.Roll);
        // Example: OpenOmsi stop 3 becomes index 2; 0 or negative means no stop and gives -1.
        var halt  = s.HaltNr > 0 ? s.HaltNr - 1 : -1;   // OpenOmsi zählt von 1; BusDirect erwartet 0-basiert
        var b = new BusState
        {
            X = Num(s.LokalX), Y = Num(s.Hoehe), Z = Num(s.LokalY),
            Gx = s.KachelBekannt ? s.KachelX : 0, Gy = s.KachelBekannt ? s.KachelY : 0,
            Speed = Num(s.Kmh),
            QX = qx, QY = qy, QZ = qz, QW = qw,
            BlinkerL = s.Blinker == "left" ? 1f : s.Blinker == "right" ? 2f : 0f,   // 1 links, 2 rechts — wie beim LAN
            BlinkerR = s.Blinker == "hazard" ? 1f : 0f,                            // Warnblinker
            Brake = (s.Blinker is "left" or "right" or "hazard") && Environment.TickCount64 / 400 % 2 == 0 ? 1f : 0f,
            Headlight = s.Scheinwerfer >= 2 ? 2f : s.Scheinwerfer >= 1 ? 1f : 0f,   // 1 Abblend, 2 Fern
            Interior = s.Scheinwerfer >= 3 ? 1f : 0f,
            // Gang: >0 Vorwärts, 0 Neutral, <0 Rückwärts. NaN = Anzeige ohne Antrieb.
            Abbl = double.IsNaN(s.Gang) ? 0f : s.Gang < 0 ? 0f : s.Gang == 0 ? 1f : 2f,
            Fern = s.Strom == true || s.Motor == true ? 1f : 0f,
            Stand = s.Strom == true || s.Motor == true ? 1f : 0f,
            Eng = s.Motor == true ? (float)(double.IsFinite(s.Drehzahl) && s.Drehzahl > 50 ? s.Drehzahl : 600) : 0f,
            Inj = s.Motor == true ? 1f : 0f,                                     // = Motor, wie in OpenOmsi nicht anders gemeldet
            BrakePedal  = s.BremsLicht > 0.5 ? 1f : 0f,
            ReverseOut  = s.RueckfahrLicht > 0.5 || s.Gang < 0 ? 1f : 0f,        // Gang<0 für Busse ohne Lichtstruktur
            Flags = (s.InnenLicht > 0.5 ? 0x08u : 0u) | (s.Hupe == true ? 0x02u : 0u),   // bit3 Innen, bit1 Hupe
            Door0 = Blatt(s, 0), Door1 = Blatt(s, 1), Door2 = Blatt(s, 2), Door3 = Blatt(s, 3),
            Door4 = Blatt(s, 4), Door5 = Blatt(s, 5), Door6 = Blatt(s, 6), Door7 = Blatt(s, 7),
            Tuer8Gueltig = s.Tueren != null,   // trennt „Bus hat keine Tür 9" von „Neo-Block noch nicht da"
            OpenOmsi = true, NeoOmsi = s.Neo,
            MapName  = s.Karte.Length > 0 ? s.Karte : s.KarteName,
            BusPath  = Buspfad(s.Datei),
            WagenNr = int.TryParse(s.Wagen.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var w) ? w : int.MinValue,
            // Kurskarte & Fahrplan getrennt: im Dienst steht der Umlaufname in der Kurskarte;
            // die Fahrlistendatei ist der Fahrplan.
            Kurs = imDienst ? s.Umlauf : "",
            Fahrplan = imDienst ? Bridge.FahrplanOhneEndung(s.Linie) : "",
            MatrixLinie = SchildLinie(s, z),
            MatrixTerm1 = SchildZiel(s, omsi),
            MatrixTerm2 = "",      // OpenOmsi kennt den zweiten Zielstreifen nicht
            HofName = omsi.Length > 0 ? OpenOmsiKopf.HofName(omsi, Buspfad(s.Datei), s) : "",
            DelaySec  = s.Dienst && !double.IsNaN(s.Verspaetung) ? (int)Math.Round(s.Verspaetung) : int.MinValue,
            SchedLine = imDienst ? z.Linie : -1,
            SchedTour = imDienst ? z.Umlauf : -1,
            SchedTourEntry = imDienst ? z.Fahrt : -1,
            SchedTrip = imDienst ? z.Trip : -1,
            SchedStartDay = imDienst ? 0 : -1,   // im OpenOmsi-Karriereplan steht kein Startdatum
            HaltIndex = imDienst ? halt : -1,
            HalteGesamt = imDienst ? (s.Plan is { Length: > 0 } plan ? plan.Length : s.Halte) : -1,
            // Haltestellen-Erkennung: im Dienst an den echten Stopppunkten, sonst gar nicht — wie in OMSI
            HaltWeitM = imDienst && double.IsFinite(s.Weit) ? (float)s.Weit : -1,
            HaltIDCode = imDienst && s.HaltId > 0 ? (int)s.HaltId : -1,
            HaltGueltig = true,                                                  // Weite/Halt sind echte Telemetrie
            TagSek = double.IsNaN(s.Uhr) ? 0 : (float)(((s.Uhr % 86400) + 86400) % 86400),
            TzMin = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes,
            TzGueltig = true,     // kein reiner Scan‑Wert mehr, sondern Systemwert
            MyHof = -1, RaumCode = "",
            Betrieb = Settings.Get("betrieb", ""),
            VorfallLaeuft = Bridge.VorfallImBus
        };
        // Set after the initializer so this value holds regardless of what the initializer fields
        // imply.
        b.FahrstilGueltig = false;                       // OpenOmsi meldet keine Beschleunigung
        // Pedestrian fields are filled before the light and paint overrides; they leave the bus
        // fields untouched.
        Fuss(ref b, s);
        // The raw light values exist only when a raw block was reported; without it the coarse
        // light fields from the initializer stay.
        if (s.Roh != null)
        {
            NeoOmsi.LichtEintragen(ref b, s, Environment.TickCount64, true);
        }

        // Lack: zuerst aus den bekannten Bussen, sonst aus OpenOmsis Rohwerten.
        if (omsi.Length > 0 && !OpenOmsiLack.Eintragen(ref b, omsi, b.BusPath ?? "",
                                                       OpenOmsiLack.Bekannt(b.BusPath ?? "")))
            NeoOmsi.LackEintragen(ref b, s, omsi);
        // Returned by value; callers that add the articulated rear car must do so on their own
        // copy.
        return b;
    }

    // Fußgänger/Reisender: OpenOmsi meldet die Person in Weltkoordinaten, BusDirect erwartet das in
    // busrelativen (LanKabine). Die Positionen werden daher um den Bus-Anker verschoben.
    // Kommt keine Person, bleibt es beim Bus allein.
    static void Fuss(ref BusState b, OpenOmsiStand s)
    {
        // Every coordinate used in the shift must be finite, otherwise the person is not sent at
        // all and ZuFuss stays false.
        if (!s.ZuFuss || !double.IsFinite(s.FussX) || !double.IsFinite(s.FussY)
            || !double.IsFinite(s.WeltX) || !double.IsFinite(s.WeltY)
            || !double.IsFinite(s.LokalX) || !double.IsFinite(s.LokalY)) return;
        b.ZuFuss = true;
        // World offset of the person from the bus, added to the bus's tile-local position; note
        // telemetry Y maps to Z here, as for the bus.
        b.FussX = (float)(s.LokalX + (s.FussX - s.WeltX));
        b.FussZ = (float)(s.LokalY + (s.FussY - s.WeltY));
        b.FussY = (float)(double.IsFinite(s.FussHoehe) ? s.FussHoehe : Num(s.Hoehe));
        // Blickrichtung: fehlt sie, bleibt sie 0.
        b.FussKurs = (float)(double.IsFinite(s.FussKurs) ? s.FussKurs : 0);
        // Laufbewegung: fehlt sie, gilt die Blickrichtung; Tempo auf 0–12 begrenzt.
        b.FussGang  = (float)(double.IsFinite(s.FussGang)  ? s.FussGang  : b.FussKurs);
        // Speed 0–12 keeps out negative or runaway values; missing speed counts as standing.
        b.FussTempo = (float)(double.IsFinite(s.FussTempo) ? Math.Clamp(s.FussTempo, 0, 12) : 0);
    }

    /// <summary>
    /// Cockpit display details; unlike ZuBusState most fields depend only on s.Dienst, not on a
    /// timetable match.
    /// </summary>
    public static Bridge.Kopfangaben ZuKopf(OpenOmsiStand s, OpenOmsiFahrplan.Zuordnung z, string omsi = "")
    {
        // Absolute value so reversing also counts as moving for the standstill check.
        var kmh = double.IsNaN(s.Kmh) ? 0 : Math.Abs(s.Kmh);
        var gesamt = double.IsNaN(s.Uhr) ? "" : Bridge.HaltZeitAus((float)s.Uhr);
        // Departure time wins over arrival; at the last stop only arrival exists, so NaN departure
        // falls back to it.
        var take = !double.IsNaN(s.HaltAb) ? s.HaltAb : s.HaltAn;   // an der LETZTEN Haltestelle: nur Abfahrt
        // The stop plan length is preferred over the reported stop count when the plan has
        // entries.
        var gesamtHalte = s.Plan is { Length: > 0 } plan ? plan.Length : s.Halte;

        return new Bridge.Kopfangaben(
            Umlauf:       s.Dienst ? s.Umlauf : "",
            Linie:        Linie(s, z),
            Ziel:        s.Dienst ? s.Ziel : s.ZielSchild,
            VerspaetungSek: s.Dienst && !double.IsNaN(s.Verspaetung) ? (int)Math.Round(s.Verspaetung) : int.MinValue,
            NaechsterHalt: s.Dienst ? s.HaltName : "",
            HaltZeit: s.Dienst && !double.IsNaN(take) ? Bridge.HaltZeitAus((float)take) : "",
            HaltWeit:    s.Dienst ? WeitText(s.Weit) : "",
            Uhrzeit:     gesamt,
            TempInnen: OpenOmsiKopf.TempInnen(s),
            TempAussen: double.IsNaN(s.TempAussen) ? "" : $"{Math.Round(s.TempAussen).ToString("0", CultureInfo.InvariantCulture)} °C",
            PaxNun: s.Fahrgaeste,
            PaxMax: s.Bus ? OpenOmsiKopf.Plaetze(omsi, Buspfad(s.Datei)) : -1,
            HaltIndex: s.Dienst && s.HaltNr > 0 ? s.HaltNr - 1 : -1,
            HalteGesamt: s.Dienst ? gesamtHalte : -1,
            Steht: kmh < 0.5, Haltewunsch: s.Wunsch,
            TuerOffen: s.Tuer || (s.Tueren?.Any(t => t > 0.1f) ?? false),
            HofName: OpenOmsiKopf.HofName(omsi, Buspfad(s.Datei), s),
            BusPfad: Buspfad(s.Datei),
            TempoKmh: (float)kmh,
            HaltWeitM: s.Dienst && !double.IsNaN(s.Weit) ? (float)s.Weit : -1,
            LinieSchild: OpenOmsiKopf.LinieSchild(s),
            ZielSchild: s.ZielSchild);
    }

    // Im Dienst: Liniennummer aus dem Fahrplan, sonst OpenOmsis Linie; frei unterwegs leer.
    static string Linie(OpenOmsiStand s, OpenOmsiFahrplan.Zuordnung z) =>
        s.Dienst ? z.LinieNr ?? s.Linie : "";

    // Matrix-Linie: die Linie aus dem Dienst, sonst das Linienschild.
    public static string SchildLinie(OpenOmsiStand s, OpenOmsiFahrplan.Zuordnung z)
    {
        // A whitespace-only line from the timetable counts as missing and falls through to the
        // line sign.
        var l = Linie(s, z)?.Trim() ?? "";
        return l.Length > 0 ? l : OpenOmsiKopf.LinieSchild(s);
    }

    // Matrix-Ziel: im Dienst das Fahrplanziel, sonst das Zielschild, zuletzt der Zieltext aus dem Hof.
    public static string SchildZiel(OpenOmsiStand s, string omsi)
    {
        // Off duty the timetable destination is ignored even if set.
        var z = (s.Dienst ? s.Ziel : "")?.Trim() ?? "";
        if (z.Length > 0) return z;
        if ((s.ZielSchild ?? "").Trim().Length > 0) return s.ZielSchild.Trim();
        return OpenOmsiKopf.ZielAusHof(omsi, Buspfad(s.Datei), s);
    }

    /// <summary>
    /// Above 100 km, negative or NaN shows nothing; below 1 km rounds to 10 m, e.g. 347 m becomes
    /// 350 m, 1234 m becomes "1.2 km" (decimal separator from the current culture).
    /// </summary>
    static string WeitText(double m)
    {
        if (double.IsNaN(m) || m < 0 || m > 100000) return "";
        return m >= 1000 ? (m / 1000).ToString("0.0") + " km"
                         : ((int)Math.Round(m / 10) * 10) + " m";
    }

    // OpenOmsi liefert "Havel/01.bus", der Katalog arbeitet mit Backslashes und
    // ohne führenden Backslash.
    public static string Buspfad(string datei) => datei.Replace('/', '\\').TrimStart('\\');

    // NaN/±∞ werden zu 0.
    static float Num(double d) => !double.IsNaN(d) && !double.IsInfinity(d) ? (float)d : 0;

    /// <summary>
    /// Doors beyond the reported array, or no array at all, read as closed (0).
    /// </summary>
    static float Blatt(OpenOmsiStand s, int n) => s.Tueren != null && n < s.Tueren.Length ? s.Tueren[n] : 0;

    /// <summary>
    /// Positional arguments must follow the Kopfangaben parameter order; -1 and int.MinValue mean
    /// "no value" as in ZuKopf.
    /// </summary>
    public static readonly Bridge.Kopfangaben LeererKopf = new(
        "", "", "", int.MinValue, "", "", "", "", "", "", -1, -1, -1, -1, false, false, false, "", "", 0, -1, "", "");
}
