/*
 * Runs a self-test of the overlay's trip list and writes the result as a text table to a file.
 * Laufen builds each booked trip with the Fahrt fixture or directly as a FahrtStand, then hands it
 * to Pruefe together with the expected "when" and "line" texts. Pruefe passes the trip through
 * MainForm.FahrtFuersOverlay, compares both fields, appends one table row and raises the shared
 * failure counter by reference. The summary line depends on that counter, so it is written only
 * after every case has run.
 */
using System.Text;
using static JalbeRo.Backend;

namespace JalbeRo
{
    /// <summary>
    /// Prüft, was der Fahrer in der Fahrtenliste liest.
    ///
    /// Die jüngsten Fahrten heißen "Heute" und "Gestern", ältere tragen ihr
    /// Datum - und eine Fahrt ohne Linienangabe, wie eine Gutschrift, steht
    /// nicht mit einem belanglosen Trennzeichen in der Zeile.
    /// </summary>
    public static class FahrtenProbe
    {
        /// <summary>
        /// Any exception from writing the report is swallowed, so a failed write leaves no file and
        /// nothing is thrown.
        /// </summary>
        public static void Laufen(string datei)
        {
            StringBuilder aus = new StringBuilder();
            aus.AppendLine("Fahrtenliste im Overlay - Selbsttest");
            aus.AppendLine("Aus einer gebuchten Fahrt wird die Zeile, die der Fahrer liest.");
            aus.AppendLine();
            // The column widths 44, 26 and 26 must match the row format in Pruefe, or the table
            // drifts out of line.
            aus.AppendLine($"{"Fall",-44}{"erwartet",-26}{"ist",-26}");
            int schlecht = 0;

            // The dates come from the local clock at run time, so "Heute" and "Gestern" always
            // refer to the day the test runs.
            string heute = DateTime.Today.ToString("yyyy-MM-dd");
            string gestern = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
            // Kept as a DateTime because the expected text is the same date reformatted as day and
            // month, both with a trailing dot.
            DateTime vorgestern = DateTime.Today.AddDays(-2);

            Pruefe("heute gefahren",
                Fahrt(heute), sollWann: "Heute", sollLinie: "1 · Bf Vegesack", aus: aus, ref schlecht);
            Pruefe("gestern gefahren",
                Fahrt(gestern), sollWann: "Gestern", sollLinie: "1 · Bf Vegesack", aus: aus, ref schlecht);
            // Liegt ein anderer Tag, wird weiter das Datum genannt.
            Pruefe("vorgestern - dann als Datum",
                Fahrt(vorgestern.ToString("yyyy-MM-dd")), sollWann: vorgestern.ToString("dd.MM."),
                sollLinie: "1 · Bf Vegesack", aus: aus, ref schlecht);
            // An empty date must stay empty instead of being treated as today.
            Pruefe("ohne Datum - bleibt leer, statt heute zu heissen",
                Fahrt(""), sollWann: "", sollLinie: "1 · Bf Vegesack", aus: aus, ref schlecht);
            Pruefe("ohne Ziel - kein angehaengtes Trennzeichen",
                Fahrt(heute, "1", ""), sollWann: "Heute", sollLinie: "1", aus: aus, ref schlecht);
            Pruefe("ohne Linie - dann das Ziel allein",
                Fahrt(heute, "", "Bf Vegesack"), sollWann: "Heute", sollLinie: "Bf Vegesack", aus: aus, ref schlecht);
            Pruefe("weder Linie noch Ziel - dann wenigstens der Bus",
                Fahrt(heute, "", "", bus: "MB_O530"), sollWann: "Heute", sollLinie: "MB_O530", aus: aus, ref schlecht);
            // With every trip field empty and XP set to 100, the row shows "Gutschrift" and the
            // reason text takes the place of the line.
            Pruefe("ohne Linie, Ziel und Bus: eine Gutschrift",
                new FahrtStand("", "", "", "", "", 0, 0, 100, "Tagesserie · Drei Tage am Stück"),
                sollWann: "Gutschrift", sollLinie: "Tagesserie · Drei Tage am Stück", aus: aus, ref schlecht);
            Pruefe("auch mit Datum bleibt sie eine Gutschrift",
                new FahrtStand(heute, "", "", "", "", 0, 0, 3, "Fahrkartenkontrolle begleitet"),
                sollWann: "Gutschrift", sollLinie: "Fahrkartenkontrolle begleitet", aus: aus, ref schlecht);
            // Fahrt always fills in a reason, so the with-expression clears it afterwards to test
            // the fallback to "Erfahrung".
            FahrtStand ohneGrund = Fahrt(heute, "", "", "", 5);
            ohneGrund = ohneGrund with { Grund = "" };
            Pruefe("ohne Grund steht dort wenigstens Erfahrung",
                ohneGrund,
                sollWann: "Gutschrift", sollLinie: "Erfahrung", aus: aus, ref schlecht);
            // A date that cannot be parsed is expected back unchanged.
            Pruefe("Datum unlesbar - unveraendert stehenlassen",
                Fahrt("kein Datum"), sollWann: "kein Datum", sollLinie: "1 · Bf Vegesack", aus: aus, ref schlecht);

            aus.AppendLine();
            aus.AppendLine(schlecht == 0
                ? "Bestanden: Heute/Gestern stimmen, und fehlende Angaben hinterlassen keine Bruchstuecke."
                : $"DURCHGEFALLEN: {schlecht} Faelle stimmen nicht.");

            try
            {
                File.WriteAllText(datei, aus.ToString());
            }
            catch { }
        }

        private static void Pruefe(string was, FahrtStand ein, string sollWann, string sollLinie, StringBuilder aus, ref int schlecht)
        {
            // Genau das Stueck, das im Overlay gerendert wird.
            OverlayForm.Fahrt echt = MainForm.FahrtFuersOverlay(ein);
            // A case fails if either field differs, and it counts once even when both differ.
            bool stimmt = echt.Wann == sollWann && echt.Linie == sollLinie;
            if (!stimmt) schlecht++;
            // Both expected and actual are joined as "when | line" so they can be compared by eye
            // in the table.
            string soll = sollWann + " | " + sollLinie, ist = echt.Wann + " | " + echt.Linie;
            aus.AppendLine($"{was,-44}{soll,-26}{ist,-26}{(stimmt ? "" : "   FEHLER")}");
        }

        // ------------------------------------------------------------
        //  Fixture: eine gebuchte Fahrt mit veraenderbaren Feldern
        // ------------------------------------------------------------

        internal static FahrtStand Fahrt(string datum, string linie = "1", string ziel = "Bf Vegesack",
            string bus = "MB_O530", long xp = 26)
            => new FahrtStand(datum, "HB_2027", bus, linie, ziel, 6636, 796, xp, "22 min Solldauer");

    }
}
