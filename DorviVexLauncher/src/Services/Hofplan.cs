using System;
using System.Collections.Generic;
using System.IO;

namespace DorviVex.Launcher.Services
{
    /// <summary>
    /// Die Geometrie der vier Stufen des Betriebshofs.
    ///
    /// Zwei verschiedene Fragen bekommen zwei verschiedene Antworten:
    ///
    /// 1. WELCHES BILD zeigt das Fenster? - `Bild()` ist das gezeichnete Hofbild,
    ///    `BildEcht()` das echte Rendering aus der Draufsicht, sofern es im Ordner des
    ///    Launchers liegt (`HatDraufsicht()`); sein Seitenverhaeltnis liefert `SeitenverhaeltnisEcht()`.
    ///
    /// 2. WO liegen die Buchten? - `Buchten()`. Jeder Block wird gleichmaessig in seine
    ///    Buchten geteilt.
    ///
    /// Massstab ist METER, Null oben links. `AufLeinwand()` rechnet Gelaendekoordinaten
    /// der Draufsicht auf die Leinwand um.
    /// </summary>
    public static class Hofplan
    {
        /// <summary>
        /// Returns height divided by width, switching between stage two and stage three.
        /// </summary>
        public static double Seitenverhaeltnis(int stufe)
        {
            // 4:3 bis Stufe zwei, 3:2 ab drei.
            return stufe < 3 ? 3.0 / 4.0 : 0.667; // h/b
        }

        /// <summary>Das echte Rendering der Stufe (Draufsicht).</summary>
        public static string BildEcht(int stufe)
        {
            // The stage is clamped to 1..4, so any other value maps to the first or last stage's
            // file.
            return $"Assets/Hof/hof_s{Math.Max(1, Math.Min(4, stufe))}.jpg";
        }

        /// <summary>Ob es fuer die Stufe eine Draufsicht gibt und ihr Bild im Ordner des Launchers liegt.</summary>
        public static bool HatDraufsicht(int stufe)
        {
            // Both conditions are needed. The geometry must be known, and the rendered file must
            // actually exist beside the launcher.
            return Draufsicht.ContainsKey(Math.Max(1, Math.Min(4, stufe)))
                && File.Exists(Path.Combine(AppContext.BaseDirectory, BildEcht(stufe)));
        }

        /// <summary>Seitenverhaeltnis (h/b) des echten Bildes der Stufe.</summary>
        public static double SeitenverhaeltnisEcht(int stufe)
        {
            // Clamping keeps the lookup inside keys 1..4, which all exist, so the lookup never
            // misses. For stage 2: 1521 / 1600 ≈ 0.95.
            var a = Draufsicht[Math.Max(1, Math.Min(4, stufe))];
            // Math.Max guards against a zero width dividing to infinity.
            return (double)a.Hoehe / Math.Max(1, a.Breite);
        }

        /// <summary>Wo ein Rechteck des Gelaendes (Meter) auf der Leinwand liegt - Leinwand 1000 Einheiten breit, Null oben links.</summary>
        public static (double Left, double Top, double Breite, double Laenge) AufLeinwand(int stufe, double x, double z, double breite, double laenge)
        {
            var a = Draufsicht[Math.Max(1, Math.Min(4, stufe))];
            // Canvas units per metre. For width 1600 px at 10 px/m: 1000 / 1600 * 10 = 6.25. A 4 m
            // bay becomes 25 units.
            var fensterbreite = 1000.0 / Math.Max(1, a.Breite) * a.Ppm;
            // Terrain Z grows upward while the canvas grows downward, so top is ZMax minus z. The
            // point (-141, 87.9) lands at (0, 0).
            return ((x - a.XMin) * fensterbreite,
                    (a.ZMax - z) * fensterbreite,
                    breite * fensterbreite,
                    laenge * fensterbreite);
        }

        /// <summary>Die gezeichnete Hofbild-Datei der Stufe.</summary>
        public static string Bild(int stufe)
        {
            return $"Assets/Hof/stufe{Math.Max(1, Math.Min(4, stufe))}.png";
        }

        /// <summary>
        /// Die Buchten des Hofes: jeder Block wird gleichmaessig in N Buchten geteilt,
        /// fortlaufend nummeriert. Ist `hoechstens` groesser null, endet die Liste dort.
        /// </summary>
        public static List<Bucht> Buchten(int stufe, long hoechstens = 0)
        {
            var a = new List<Bucht>();
            // An unknown stage yields an empty list rather than an exception.
            if (!Bloecke.TryGetValue(Math.Max(1, Math.Min(4, stufe)), out var b)) return a;
            foreach (var e in b)
            {
                // Blocks without bays are skipped, which also avoids dividing by zero.
                if (e.N <= 0) continue;
                // Pitch of one bay. For stage 1's first block: 23.62 / 5 = 4.724 m.
                var f = e.W / e.N;
                for (var g = 0; g < e.N; g++)
                {
                    // The limit is checked before adding, so the list holds exactly `hoechstens`
                    // bays once it is reached.
                    if (hoechstens > 0 && a.Count >= hoechstens) return a;
                    // Numbers run on across blocks, starting at 1. Each bay is drawn 0.12 m
                    // narrower than its pitch to leave a gap, but never narrower than 0.2 m (4.724
                    // gives 4.604).
                    a.Add(new Bucht(a.Count + 1, e.X + g * f, e.Y, Math.Max(0.2, f - 0.12), e.H));
                }
            }
            return a;
        }

        /// <summary>
        /// Die Draufsicht je Stufe: linke und obere Bildkante im Gelaende (Meter),
        /// Bildpunkte je Meter und Bildgroesse.
        /// </summary>
        private static readonly Dictionary<int, Ausschnitt> Draufsicht = new()
        {
            { 1, new Ausschnitt(-141.0, 87.9, 10.0, 1600, 933) },
            { 2, new Ausschnitt(-141.0, 87.9, 10.0, 1600, 1521) },
            { 3, new Ausschnitt(-141.0, 87.9, 10.0, 1600, 1521) },
            { 4, new Ausschnitt(-141.0, 87.9, 10.0, 1600, 1569) },
        };

        /// <summary>
        /// Per stage: the blocks' top-left position, width and depth in metres, and the number of
        /// bays in each. Block order sets bay numbering.
        /// </summary>
        private static readonly Dictionary<int, Block[]> Bloecke = new()
        {
            { 1, new[] { new Block(18.63, 32.61, 23.62, 13.06, 5), new Block(57.58, 32.38, 23.80, 13.54, 5) } },
            { 2, new[]
              {
                  new Block(17.38, 27.63, 25.40, 10.57, 8),
                  new Block(56.60, 27.63, 26.11, 11.05, 8),
                  new Block(19.34, 47.10, 22.19, 11.28, 5),
                  new Block(58.38, 47.70, 22.28, 10.57, 5),
              } },
            { 3, new[]
              {
                  new Block(14.26, 28.93, 29.23, 11.22, 13),
                  new Block(14.08, 46.16, 29.50, 11.22, 13),
                  new Block(56.51, 29.07, 27.72, 10.95, 13),
                  new Block(56.68, 46.16, 27.99, 11.09, 13),
              } },
            { 4, new[]
              {
                  new Block(16.67, 26.40, 28.34, 6.81, 14),
                  new Block(16.67, 38.42, 28.25, 7.35, 14),
                  new Block(16.58, 50.30, 28.52, 7.21, 14),
                  new Block(55.08, 26.40, 28.88, 7.61, 14),
                  new Block(54.99, 38.42, 28.70, 7.48, 14),
                  new Block(55.08, 50.44, 29.06, 6.95, 14),
              } },
        };

        public readonly record struct Block(double X, double Y, double W, double H, int N);

        public readonly record struct Bucht(int Nr, double X, double Y, double W, double H);

        /// <summary>Ein Ausschnitt des Hofgelaendes (Draufsicht).</summary>
        /// <param name="XMin">Bildkante links (Gelaende, Meter).</param>
        /// <param name="ZMax">Bildkante oben (Gelaende, Meter).</param>
        public readonly record struct Ausschnitt(double XMin, double ZMax, double Ppm, int Breite, int Hoehe);
    }
}
