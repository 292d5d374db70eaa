namespace DorviVex.Launcher.Services;

using System.IO;

using JalbeRo;

/// <summary>
///   Die Chrono-Schritte einer Karte: ein Schritt übersteuert ab seinem
///   Startdatum die Fahrplandateien der Grundkarte. Der Starter rechnet
///   aus, welche Fassung an einem Tag gilt.
/// </summary>
public static class Chrono
{
	/// <summary>
	///   Die Schritte der Karte, jeder mit seinem <c>[startdate]</c> und,
	///   falls vorhanden, seinem <c>[enddate]</c>. Je Ordner einmal gelesen.
	/// </summary>
	public static List<Schritt> Schritte(string karteOrdner)
	{
		// The OMSI folder is looked up on every call, before the stored results are checked.
		var omsi = PluginInstaller.FindOmsiDir();

		if (omsi.Length ==0 ||karteOrdner.Length ==0)
			return new();

		var chrono = Path.Combine(omsi, "maps", karteOrdner, "Chrono");

		// Only the dictionary access is locked. Two callers may read the same folder at once, and
		// the later one's list is the one stored.
		lock (_merker)
		{
			if (_merker.TryGetValue(chrono, out var hat))
				return hat;
		}

		var liste = new List<Schritt>();

		try
		{
			if (Directory.Exists(chrono))
			{
				foreach (var schritt in Directory.EnumerateDirectories(chrono))
				{
					var cfg = Path.Combine(schritt, "Chrono.cfg");
					var ab = Startdatum(cfg);

					// A step without a valid start date is left out entirely.
					if (ab.HasValue)
						liste.Add(new Schritt(schritt, ab.Value, Datum(cfg, "[enddate]")));
				}
			}
		}
		catch (Exception ex)
		{
			Protokoll.Schreiben($"Chrono lesen: {ex.Message}");
		}

		// Den Stand stets in der richtigen Reihenfolge: von der ersten
		// bis zur letzten Übersteuerung.
		liste.Sort((a, b) => a.Ab.CompareTo(b.Ab));

		lock (_merker)
			_merker[chrono] = liste;

		return liste;
	}

	// Die Schritte eines Kartenordners, je Lauf einmal gelesen.
	private static readonly Dictionary<string, List<Chrono.Schritt>> _merker =
		new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	///   Die Startzeit eines Chrono-Schritts (<c>[startdate]</c>).
	/// </summary>
	internal static DateTime? Startdatum(string cfg) => Datum(cfg, "[startdate]");

	/// <summary>
	///   Das Datum in der Zeile hinter <paramref name="marke"/>, als
	///   <c>YYYYMMDD</c>; sonst <c>null</c>.
	/// </summary>
	internal static DateTime? Datum(string cfg, string marke)
	{
		try
		{
			if (!File.Exists(cfg))
				return null;

			var zeilen = OmsiText.Zeilen(cfg);

			for (var stelle = 0; stelle < zeilen.Length - 1; stelle++)
			{
				if (!zeilen[stelle].Trim().Equals(marke, StringComparison.OrdinalIgnoreCase))
					continue;

				var wert = zeilen[stelle + 1].Trim();

				// "20240315" gives day 15 of month 3. The range checks let 31 pass for any month.
				// A day that does not exist makes DateTime throw, and the catch below turns that
				// into null.
				if (wert.Length == 8 &&
				    int.TryParse(wert[..4], out var j) &&
				    int.TryParse(wert[4..6], out var m) &&
				    int.TryParse(wert[6..], out var t) &&
				    j >= 1900 && m is >= 1 and <= 12 && t is >= 1 and <= 31)
					return new DateTime(j, m, t);

				// Only the first occurrence of the marker counts, even if its value is invalid.
				return null;
			}
		}
		catch
		{
		}

		return null;
	}

	/// <summary>
	///   Alle Fassungen einer Fahrplandatei: die der Grundkarte (ab
	///   <see cref="DateTime.MinValue"/>) und die jedes Chrono-Schritts,
	///   der sie liefert, sortiert nach ihrem Beginn. Ist
	///   <paramref name="an"/> gesetzt, fallen Schritte weg, die vor dem
	///   Tag enden.
	/// </summary>
	public static List<(DateTime Ab, string Ziel, DateTime? Bis)> Fassungen(string karteOrdner, string ttlDatei,
		DateTime? an = null)
	{
		var stand = new List<(DateTime Ab, string Ziel, DateTime? Bis)>();
		var name = Path.GetFileName(ttlDatei ?? "");

		if (name.Length ==0 ||karteOrdner.Length ==0)
			return stand;

		try
		{
			var omsi = PluginInstaller.FindOmsiDir();

			if (omsi.Length ==0)
				return stand;

			// Die Grundkarte gilt vor jeder Übersteuerung.
			var grund = Path.Combine(omsi, "maps", karteOrdner, "TTData", name);

			// MinValue makes the base map sort before every step.
			if (File.Exists(grund))
				stand.Add((DateTime.MinValue, grund, null));

			// Schritte, die vor dem Tag schon enden, zählen nicht.
			foreach (var schritt in Schritte(karteOrdner))
			{
				// Steps without an end date, and steps ending on the day itself, stay in.
				if (an is { } heute &&
				    (schritt.Bis?.Date is { } bis && bis < heute.Date))
					continue;

				string datei = Path.Combine(schritt.Ordner, "TTData", name);

				if (File.Exists(datei))
					stand.Add((schritt.Ab, datei, schritt.Bis));
			}
		}
		catch (Exception ex)
		{
			Protokoll.Schreiben($"Chrono-Fassungen: {ex.Message}");
		}

		stand.Sort((a, b) => a.Ab.CompareTo(b.Ab));

		return stand;
	}

	/// <summary>
	///   Die Datei, die an einem Tag gilt: die Fassung mit dem spätesten
	///   Beginn, der nicht nach dem Tag liegt; leer, falls keine.
	/// </summary>
	public static string Fassung(string karteOrdner, string ttlDatei, DateTime tag)
	{
		var datei = "";

		foreach (var stand in Fassungen(karteOrdner, ttlDatei, tag))
		{
			// The list is sorted, so the last version that has started by the day wins. An empty
			// result means there is no version at all.
			if (stand.Ab.Date <= tag.Date)
				datei = stand.Ziel;
		}

		return datei;
	}

	/// <summary>
	///   Ab welchem Datum ein Chrono-Schritt die Datei ersetzt: der
	///   <c>[startdate]</c> des ersten Schritts, der sie liefert; sonst
	///   <c>null</c>.
	/// </summary>
	public static DateTime? ErsetztAb(string karteOrdner, string ttlDatei)
	{
		var name = Path.GetFileName(ttlDatei ?? "");

		if (name.Length ==0)
			return null;

		// The steps come sorted by start, so this gives the earliest step that supplies the file.
		foreach (var schritt in Schritte(karteOrdner))
		{
			try
			{
				// A step that cannot be checked is skipped instead of ending the search.
				if (File.Exists(Path.Combine(schritt.Ordner, "TTData", name)))
					return schritt.Ab;
			}
			catch
			{
				// weiter zum nächsten Schritt
			}
		}

		return null;
	}

	/// <summary>
	///   Das Datum für einen Fahrplan: liegt der gewünschte Tag auf oder
	///   nach <paramref name="ersetztAb"/>, rastet es auf den letzten Tag
	///   davor ein, der auf denselben Wochentag fällt; die Uhrzeit bleibt.
	///   Sonst bleibt der Wunsch.
	/// </summary>
	/// <param name="wunsch">
	///   Das vom Aufrufer gewünschte Datum.
	/// </param>
	/// <param name="ersetztAb">
	///   Ab wann eine Chrono-Änderung den Fahrplan ersetzt,
	///   oder <c>null</c>, falls keine.
	/// </param>
	internal static DateTime DatumFuerFahrplan(DateTime wunsch, DateTime? ersetztAb)
	{
		if (ersetztAb is { } neu && wunsch.Date >= neu.Date)
		{
			// Example: the change starts on a Wednesday and a Monday is wanted. The search starts
			// on Tuesday and settles on the Monday two days before the change. At most seven steps
			// are needed.
			var tag = neu.Date.AddDays(-1);

			// Vom Tag vor der Änderung zurück bis zum gewünschten Wochentag.
			for (int i = 0; i < 7 && tag.DayOfWeek != wunsch.DayOfWeek; i++)
				tag = tag.AddDays(-1);

			return tag.Add(wunsch.TimeOfDay);
		}

		return wunsch;
	}

	/// <summary>
	///   Ein Stand einer Fahrplandatei: ab wann er gilt und ob er die
	///   gesuchte Linie enthält.
	/// </summary>
	/// <param name="Ab">
	///   Der <c>[startdate]</c> des Chrono-Schritts, der die Datei liefert,
	///   oder <see cref="DateTime.MinValue"/> für die Grundkarte.
	/// </param>
	/// <param name="Hat">
	///   Ob die Datei dieses Stands die Linie enthält.
	/// </param>
	/// <param name="Bis">
	///   Das <c>[enddate]</c> des Chrono-Schritts, falls er eins hat.
	/// </param>
	internal readonly record struct Fassungsstand(DateTime Ab, bool Hat, DateTime? Bis = null);

	/// <summary>
	///   Das Datum für einen Umlauf: enthält der am gewünschten Tag geltende
	///   Stand die Linie nicht, rastet der Tag auf den letzten gleichen
	///   Wochentag vor dem Ende des jüngsten früheren Stands ein, der sie
	///   enthält. Fällt dieser Tag vor den Beginn jenes Stands, oder gibt es
	///   keinen solchen, bleibt der Wunsch.
	/// </summary>
	/// <param name="wunsch">
	///   Der gewünschte Tag.
	/// </param>
	/// <param name="fassungen">
	///   Die Stände der Datei, sortiert nach ihrem Beginn.
	/// </param>
	internal static DateTime DatumFuerUmlauf(DateTime wunsch, IReadOnlyList<Fassungsstand> fassungen)
	{
		if (fassungen == null ||fassungen.Count == 0)
			return wunsch;

		// Der Stand am Tag: der letzte, der an dem Tag schon gilt.
		var stelle = -1;

		for (int i = 0; i < fassungen.Count; i++)
		{
			var s = fassungen[i];

			if (s.Ab.Date <= wunsch.Date && !(s.Bis?.Date < wunsch.Date))
				stelle = i;
		}

		// No version applies yet, or the current one has the line, so there is nothing to move.
		if (stelle < 0 || fassungen[stelle].Hat)
			return wunsch;

		// Von jüngst nach älter der letzte Stand, der die Linie enthält.
		// A step that ended before the day may be younger than the current version, so all are walked.
		for (int i = fassungen.Count - 1; i >= 0; i--)
		{
			if (i != stelle && fassungen[i].Ab.Date <= wunsch.Date && fassungen[i].Hat)
			{
				// The older version that has the line ends where the next version begins, or after its end date.
				var ziel = i + 1 < fassungen.Count && !(fassungen[i].Bis?.AddDays(1) < fassungen[i + 1].Ab) ? fassungen[i + 1].Ab : fassungen[i].Bis!.Value.AddDays(1);
				var rand = ziel.Date.AddDays(-1);

				for (int k = 0; k < 7 && rand.DayOfWeek != wunsch.DayOfWeek; k++)
					rand = rand.AddDays(-1);

				// Nur rasten, wenn der Rand noch in diesen Stand fällt.
				return rand < fassungen[i].Ab.Date ? wunsch : rand.Add(wunsch.TimeOfDay);
			}
		}

		return wunsch;
	}

	/// <summary>
	///   Das Datum für den Umlauf <paramref name="umlauf"/> der Datei
	///   <paramref name="ttlDatei"/>: prüft jede Fassung der Datei auf den
	///   Umlauf und rechnet mit <see cref="DatumFuerUmlauf"/>. Ohne Umlauf
	///   bleibt der Wunsch.
	/// </summary>
	/// <param name="wunsch">
	///   Der gewünschte Tag.
	/// </param>
	/// <param name="ttlDatei">
	///   Der Dateiname der ausgewählten Linie.
	/// </param>
	/// <param name="umlauf">
	///   Der gesuchte Umlauf.
	/// </param>
	public static DateTime DatumFuerFahrplan(DateTime wunsch, string karteOrdner, string ttlDatei, string umlauf)
	{
		var linie = (umlauf ?? "").Trim();

		if (linie.Length == 0)
			return wunsch;

		var stand = new List<Fassungsstand>();

		// Steps that ended before the wanted day stay in, so the day can snap into them.
		foreach (var fassung in Fassungen(karteOrdner, ttlDatei))
			stand.Add(new Fassungsstand(fassung.Ab, Fahrplaene.HatUmlauf(fassung.Ziel, linie), fassung.Bis));

		return DatumFuerUmlauf(wunsch, stand);
	}

	/// <summary>
	///   Ein Chrono-Schritt: ein Ordner der Karte, samt der Zeit, ab der
	///   und bis zu der er gilt.
	/// </summary>
	public sealed record Schritt(string Ordner, DateTime Ab, DateTime? Bis = null)
	{
		/// <summary>
		///   Ob der Schritt am Tag gilt: nicht vor <see cref="Ab"/> und,
		///   falls gesetzt, nicht nach <see cref="Bis"/>.
		/// </summary>
		public bool Gilt(DateTime tag) =>
			Ab.Date <= tag.Date && (Bis is null || tag.Date <= Bis.Value.Date);

		public string Name => Path.GetFileName(Ordner);
	}
}
