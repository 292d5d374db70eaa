using System.Collections.Concurrent;
using System.Globalization;

namespace JalbeRo;

/// <summary>
/// Ordnet die aktuelle Fahrt anhand ihres Namens den Einträgen der OpenOmsi-Fahrplandateien zu.
/// Gelesen werden die <c>.ttl</c>-Dateien (Umläufe mit <c>[newtour]</c> und <c>[addtrip]</c>) sowie
/// die <c>.ttp</c>-Dateien der Fahrten in <c>&lt;Karte&gt;/TTData/</c>.
/// </summary>
public static class OpenOmsiFahrplan
{
	/// <summary>
	/// Linienindex einer Zuordnung, für die die Fahrt in keinem Umlauf des Fahrplans gefunden wurde
	/// und nur über ihre Nummer bekannt ist
	/// </summary>
	public const int NurUeberHalte = 100000;

	/// <summary>
	/// TTData der Karte, in der das Fahrzeug fährt: der Ordner <c>TTData</c> neben dem Kartenpfad
	/// (relativ zum OMSI-Ordner, sofern nicht absolut). Gibt es dort keinen, wird der Kartenordner
	/// über den Kartennamen gesucht; ohne TTData-Ordner ist das Ergebnis leer
	/// </summary>
	public static string TtData(string omsi, string kartenPfad, string karte)
	{
		try
		{
			if (kartenPfad.Length > 0)
			{
				// The map path names a file, so its folder is used. Without an OMSI folder the
				// path is used as it is.
				string ordner = Path.GetDirectoryName(Path.IsPathRooted(kartenPfad) || omsi.Length == 0 ? kartenPfad : Path.Combine(omsi, kartenPfad));
				if (ordner != null && Directory.Exists(Path.Combine(ordner, "TTData"))) return Path.Combine(ordner, "TTData");
			}
		}
		catch { }
		// Invalid paths and a missing TTData both end up in the lookup by map name.
		string stand = Fahrweg.KartenOrdner(omsi, karte);
		return stand.Length > 0 && Directory.Exists(Path.Combine(stand, "TTData")) ? Path.Combine(stand, "TTData") : "";
	}

	/// <summary>
	/// Das Ergebnis der Zuordnung: Index der Linie (.ttl), des Umlaufs (<c>[newtour]</c>) und der
	/// Fahrt darin, die Trip-ID (Index der <c>.ttp</c>-Datei), der Dateiname der Linie ohne Endung
	/// sowie die Liniennummer aus der <c>.ttp</c> der Fahrt
	/// </summary>
	public readonly record struct Zuordnung(int Linie, int Umlauf, int Fahrt, int Trip, string Datei, string? LinieNr = null)
	{
		/// <summary>
		/// Linie, Umlauf und Fahrt sind gesetzt
		/// </summary>
		public bool Gefunden => Linie >= 0 && Umlauf >= 0 && Fahrt >= 0;

		public static readonly Zuordnung Keine = new(-1, -1, -1, -1, "");
	}

	/// <summary>
	/// Die gelesenen Fahrplandateien je TTData-Ordner
	/// </summary>
	private static readonly ConcurrentDictionary<string, Karte> _karten = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Die Liniennummer je TTData-Ordner und Fahrtname
	/// </summary>
	private static readonly ConcurrentDictionary<string, string?> _linien = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Zuordnung der aktuellen Fahrt anhand ihres Namens zu den Einträgen der Fahrplandateien.
	/// Wird sie in keinem Umlauf gefunden, aber ist ihre Nummer bekannt, wird die Liniennummer in
	/// den TTData-Ordnern unter <c>Chrono</c> gesucht
	/// </summary>
	public static Zuordnung Zuordnen(OpenOmsiStand s, string omsi)
	{
		if (!s.Dienst) return Zuordnung.Keine;
		string ttdata = TtData(omsi, s.KartePfad, s.Karte);
		Zuordnung eigene = Finden(ttdata, s.Linie, s.Umlauf, s.FahrtName, s.Abfahrt);
		// With no known trip number (below 1), the empty result from Finden is returned unchanged.
		if (eigene.Gefunden || s.Fahrt < 1) return eigene;
		string? linie = null;
		// The first Chrono folder whose .ttp has a section ends the search. An empty string also
		// counts, since only null continues.
		foreach (string chrono in ChronoTtData(ttdata))
			if ((linie = LinieDerFahrt(chrono, s.FahrtName)) != null) break;
		// The one-based trip number becomes a zero-based index. Umlauf 0 and NurUeberHalte mark an
		// entry that was not found in any tour.
		return new Zuordnung(NurUeberHalte, 0, s.Fahrt - 1, -1, "", linie);
	}

	/// <summary>
	/// Die TTData-Ordner unter <c>&lt;Karte&gt;/Chrono/*</c>
	/// </summary>
	private static IEnumerable<string> ChronoTtData(string ttdata)
	{
		string? karte = ttdata.Length > 0 ? Path.GetDirectoryName(ttdata) : null;
		string chrono = karte != null ? Path.Combine(karte, "Chrono") : "";
		string[] linien;
		try { linien = chrono.Length > 0 && Directory.Exists(chrono) ? Directory.GetDirectories(chrono) : []; }
		catch { linien = []; }
		foreach (string linie in linien)
		{
			string td = Path.Combine(linie, "TTData");
			if (Directory.Exists(td)) yield return td;
		}
	}

	/// <summary>
	/// Sucht die Fahrt im Umlauf gleichen Namens, zuerst in der eigenen Linie, dann in den übrigen.
	/// Kommt sie mehrfach vor, gilt der Eintrag, dessen Beginn der Abfahrt am nächsten liegt
	/// </summary>
	public static Zuordnung Finden(string ttdata, string linie, string umlauf, string fahrtName, double abfahrtSek)
	{
		if (ttdata.Length == 0 || umlauf.Length == 0 || fahrtName.Length == 0) return Zuordnung.Keine;
		Karte karte;
		// If Laden throws, nothing is stored, and the next call tries again.
		try { karte = _karten.GetOrAdd(ttdata, Laden); }
		catch { return Zuordnung.Keine; }
		// The ordering is stable, so the own line comes first and the others keep file order. The
		// indices still refer to the unsorted list.
		foreach (int linieIdx in Enumerable.Range(0, karte.Linien.Count)
			.OrderBy(i => string.Equals(karte.Linien[i].Name, linie, StringComparison.OrdinalIgnoreCase) ? 0 : 1))
		{
			var touren = karte.Linien[linieIdx].Touren;
			int umlaufIdx = -1, fahrtIdx = -1;
			double best = double.MaxValue;
			for (int ui = 0; ui < touren.Count; ui++)
			{
				if (!string.Equals(touren[ui].Name, umlauf, StringComparison.OrdinalIgnoreCase)) continue;
				var fahrten = touren[ui].Fahrten;
				for (int fi = 0; fi < fahrten.Count; fi++)
					if (string.Equals(fahrten[fi].Trip, fahrtName, StringComparison.OrdinalIgnoreCase))
					{
						// The start times in the .ttl are in minutes and the departure is in
						// seconds, so 12.5 min becomes 750 s.
						double d = Abstand(fahrten[fi].BeginnMin * 60, abfahrtSek);
						// With a strict comparison, the earliest entry in file order wins when two
						// entries are equally close.
						if (d < best) { best = d; umlaufIdx = ui; fahrtIdx = fi; }
					}
			}
			if (umlaufIdx >= 0)
			{
				int trip = karte.Trips.TryGetValue(fahrtName, out int tipId) ? tipId : -1;
				return new Zuordnung(linieIdx, umlaufIdx, fahrtIdx, trip, karte.Linien[linieIdx].Name, LinieDerFahrt(ttdata, fahrtName));
			}
		}
		return Zuordnung.Keine;
	}

	/// <summary>
	/// Die Liniennummer aus dem <c>[trip]</c>-Abschnitt der <c>.ttp</c>-Datei der Fahrt (dritte Zeile);
	/// null, wenn es die Datei nicht gibt oder sie nicht gelesen werden kann
	/// </summary>
	public static string? LinieDerFahrt(string ttdata, string fahrtName) => _linien.GetOrAdd(ttdata + "|" + fahrtName, _ =>
	{
		try
		{
			string datei = Path.Combine(ttdata, fahrtName + ".ttp");
			if (!File.Exists(datei)) return null;
			string[] in_ = HalteDatei.Zeilen(datei);
			for (int i = 0; i < in_.Length; i++)
				if (!string.Equals(in_[i], "[trip]", StringComparison.OrdinalIgnoreCase)) continue;
				else
				{
					var fahrt = new List<string>();
					for (int j = i + 1; j < in_.Length; j++)
					{
						if (in_[j].StartsWith('[') && in_[j].EndsWith(']')) break;
						// A line of three or more dots also ends the section.
						if (in_[j].Length >= 3 && in_[j].All(c => c == '.')) break;
						fahrt.Add(in_[j]);
					}
					// Only the third line of the section is used. A shorter section gives an empty
					// string, not null.
					return fahrt.Count > 2 ? fahrt[2] : "";
				}
			return "";
		}
		catch { return null; }
	});
	private static double Abstand(double a, double b)
	{
		// An entry without a readable start time counts as an exact match. Because line 126 uses a
		// strict comparison, the first such entry then wins.
		if (double.IsNaN(a) || double.IsNaN(b)) return 0;
		// Both times are taken modulo one day, and the shorter way around the clock counts. For
		// 86000 s and 400 s that is min(85600, 800) = 800.
		double d = Math.Abs(((a % 86400) + 86400) % 86400 - ((b % 86400) + 86400) % 86400);
		return Math.Min(d, 86400 - d);
	}

	/// <summary>
	/// Die gelesenen Fahrplandateien aller Karten verwerfen (Kartenwechsel)
	/// </summary>
	public static void Vergessen()
	{
		// Both caches are keyed by the TTData folder, so they are cleared together.
		_karten.Clear();
		_linien.Clear();
	}

	/// <summary>
	/// <c>[newtour]</c> mit Namen, <c>[addtrip]</c> mit der Fahrt (Feld 1) und ihrem Beginn in Minuten (Feld 3)
	/// </summary>
	private sealed record Eintrag(string Trip, double BeginnMin);
	private sealed record Tour(string Name, List<Eintrag> Fahrten);
	private sealed record Linie(string Name, List<Tour> Touren);
	private sealed record Karte(List<Linie> Linien, Dictionary<string, int> Trips);

	private static Karte Laden(string ttdata)
	{
		// Sorting by lower-case name with ordinal comparison keeps the line indices independent of
		// file system order.
		var ttl = Directory.GetFiles(ttdata, "*.ttl").OrderBy(p => Path.GetFileName(p).ToLowerInvariant(), StringComparer.Ordinal).ToList();
		var linien = new List<Linie>();
		foreach (string pfad in ttl)
		{
			var touren = new List<Tour>();
			Tour? aktuell = null;
			string[] z = HalteDatei.Zeilen(pfad);
			for (int i = 0; i < z.Length; i++)
			{
				// An [addtrip] before the first [newtour] is ignored.
				if (string.Equals(z[i], "[newtour]", StringComparison.OrdinalIgnoreCase))
				{
					aktuell = new Tour(Wert(z, i, 1), []);
					touren.Add(aktuell);
				}
				else if (string.Equals(z[i], "[addtrip]", StringComparison.OrdinalIgnoreCase) && aktuell is not null)
				{
					string trip = Wert(z, i, 1);
					// A missing or unreadable start time gives NaN.
					double beginn = double.TryParse(Wert(z, i, 3), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : double.NaN;
					aktuell.Fahrten.Add(new Eintrag(trip, beginn));
				}
			}
			linien.Add(new Linie(Path.GetFileNameWithoutExtension(pfad), touren));
		}
		// Trip-IDs: Index der .ttp-Dateien, nach Dateiname sortiert
		var trips = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		int tid = 0;
		// Trip IDs depend on this same sorted order, so adding a .ttp file shifts the IDs of all
		// files that sort after it.
		foreach (string pfad in Directory.GetFiles(ttdata, "*.ttp").OrderBy(p => Path.GetFileName(p).ToLowerInvariant(), StringComparer.Ordinal))
		{
			trips[Path.GetFileNameWithoutExtension(pfad)] = tid++;
		}
		return new Karte(linien, trips);
	}

	/// <summary>
	/// Returns the k-th non-empty line after line n, stopping at the next section header. If there
	/// is none, the result is an empty string.
	/// </summary>
	private static string Wert(string[] z, int n, int k)
	{
		int feld = 0;
		for (int i = n + 1; i < z.Length; i++)
		{
			if (z[i].StartsWith('[') && z[i].EndsWith(']')) break;
			if (z[i].Length == 0) continue;
			if (++feld == k) return z[i];
		}
		return "";
	}
}
