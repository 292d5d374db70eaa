namespace DorviVex.Launcher.Services;

using System.IO;

using JalbeRo;

/// <summary>
///   Die Busse, die OMSI installiert hat.
/// 
///   Die Fahrzeuge lesen sich aus den <c>.bus</c>-Dateien der
///   Fahrzeugordner. Nicht in die Liste kommen Fahrzeuge, die vorne
///   angekuppelt werden (Anhänger), und KI-Fahrzeuge, die sich am
///   Kürzel „ai” oder „ki” im Namen zu erkennen geben.
/// </summary>
public static class Busse
{
	/// <summary>
	///   Die Grundausstattung als Solobus, in der Reihenfolge, in der
	///   <see cref="Ersatz"/> sie im Fundus sucht.
	/// </summary>
	internal static readonly (string Ordner, string Datei)[] GrundspielSolo =
	[
		("MAN_NL_NG", "MAN_EN92_main.bus"),
		("MAN_NL_NG", "MAN_EN92_main_EUR.bus"),
	];

	/// <summary>
	///   Die Grundausstattung als Gelenkbus, in der Reihenfolge, in der
	///   <see cref="Ersatz"/> sie im Fundus sucht.
	/// </summary>
	internal static readonly (string Ordner, string Datei)[] GrundspielGelenk =
	[
		("MAN_NL_NG", "MAN_GN92_main.bus"),
		("MAN_NL_NG", "MAN_GN92_main_EUR.bus"),
	];

	/// <summary>
	/// The result of Liste shared by all callers; null means the folders have not been read yet,
	/// and only Vergessen resets it.
	/// </summary>
	private static List<Bus>? _gemerkt;

	/// <summary>
	///   Das zuletzt gemerkte Verzeichnis ist vergessen, das nächste
	///   <see cref="Liste"/> durchsucht den Fundus erneut (nach einer
	///   Installation, die ihren Bus eingetragen hat).
	/// </summary>
	public static void Vergessen() => _gemerkt = null;

	/// <summary>
	///   Alle Fahrzeuge des Fundus, je <c>.bus</c>-Datei eines. Sortiert
	///   nach Hersteller und Typ; Fahrzeuge ohne Plätze bleiben sichtbar.
	/// </summary>
	public static List<Bus> Liste()
	{
		// Callers get this same list instance on every call until Vergessen runs.
		if (_gemerkt is not null)
			return _gemerkt;

		var liste = new List<Bus>();

		// A failure partway through keeps the buses collected so far. That partial list is still
		// sorted and kept.
		try
		{
			var omsiDir = PluginInstaller.FindOmsiDir();
			// With no OMSI folder the path stays empty, and Directory.Exists("") is false, so the
			// list stays empty.
			var vehicles = omsiDir.Length > 0 ? Path.Combine(omsiDir, "Vehicles") : "";

			if (Directory.Exists(vehicles))
			{
				foreach (var ordner in Directory.EnumerateDirectories(vehicles))
				{
					// SicherLesen returns no files for a folder that cannot be listed, so one bad
					// folder does not end the whole scan.
					foreach (var datei in SicherLesen(ordner, "*.bus"))
					{
						var bus = Lesen(ordner, datei);

						if (bus is not null)
							liste.Add(bus);
					}
				}
			}
		}
		catch (Exception ex)
		{
			Protokoll.Schreiben($"Busse lesen: {ex.Message}");
		}

		// Hersteller und Typ, ohne Groß/Klein: die Fundus-Ordner
		// schreiben den Hersteller mal so, mal so
		liste.Sort((x, y) =>
		{
			var h = string.Compare(x.Hersteller, y.Hersteller, StringComparison.CurrentCultureIgnoreCase);

			return h != 0 ? h : string.Compare(x.Typ, y.Typ, StringComparison.CurrentCultureIgnoreCase);
		});

		// This is stored even when empty or partial, so the folders are not read again until
		// Vergessen runs.
		_gemerkt = liste;

		return liste;
	}

	/// <summary>
	///   Erkennt KI-Fahrzeuge am Namen: das Kürzel „ai” oder „ki” zählt
	///   nur freistehend, also weder direkt vor noch direkt hinter einem
	///   Buchstaben oder einer Ziffer (<c>bus_solo_ki_10_EN92</c>).
	/// </summary>
	/// <param name="name">Ordnername, Dateiname oder Anzeigename.</param>
	internal static bool IstKiFahrzeug(string name)
	{
		var n = name ?? "";

		foreach (var kennung in new[] { "ai", "ki" })
		{
			var stelle = 0;

			// A hit that touches a letter or digit is skipped by the length of the abbreviation.
			// For example, "main" holds "ai" after an "m", so "MAN_EN92_main" does not count as
			// AI.
			while ((stelle = n.IndexOf(kennung, stelle, StringComparison.OrdinalIgnoreCase)) >= 0)
			{
				// Zählt nur freistehend: das Kürzel darf weder vor noch
				// hinter einem Buchstaben oder einer Ziffer stehen. Das
				// Trennzeichen ist beliebig (_ - . , Leerzeichen).
				var vorne = stelle == 0 || !char.IsLetterOrDigit(n[stelle - 1]);
				// The end of the name counts as a boundary, just like a separator.
				var hinten = stelle + kennung.Length >= n.Length || !char.IsLetterOrDigit(n[stelle + kennung.Length]);

				if (vorne && hinten)
					return true;

				stelle += kennung.Length;
			}
		}

		return false;
	}

	/// <summary>
	///   Der Ersatz der Grundausstattung: das erste Fahrzeug der
	///   Grundausstattung, das im Fundus steht, sonst ein passendes
	///   Fahrzeug des Fundus, bevorzugt eines mit Plätzen.
	/// </summary>
	/// <param name="gelenk">Gelenkbus bei Bedarf.</param>
	/// <param name="alle">
	///   Die Fahrzeugliste. Fehlt sie, wird <see cref="Liste"/> genommen.
	/// </param>
	public static Bus? Ersatz( bool gelenk, IReadOnlyList<Bus>? alle =null)
	{
		// Without a list this uses the result kept by Liste, which may be from an earlier scan.
		alle ??=Liste();

		// Die Grundausstattung gilt Zeile für Zeile.
		var stammliste = gelenk ? GrundspielGelenk : GrundspielSolo;

		for (var stelle =0; stelle <stammliste.Length; stelle++)
		{
			var (ordner, datei) = stammliste[stelle];

			// Folder and file names are compared without regard to case, as they appear on disk.
			var stamm = alle.FirstOrDefault(b =>
				string.Equals(b.Ordner, ordner, StringComparison.OrdinalIgnoreCase) &&
				string.Equals(b.Datei, datei, StringComparison.OrdinalIgnoreCase));

			if (stamm is not null)
				return stamm;
		}

		// Fallback: a bus with a trailer counts as articulated. OrderByDescending is stable, so
		// buses with seats come first in list order. An empty list gives null.
		return alle.Where(b =>(b.Anhaenger.Length >0) ==gelenk)
			.OrderByDescending(b =>b.Plaetze >0)
			.FirstOrDefault();
	}

	/// <summary>
	///   Alle Hersteller im Fundus, ohne Doppel und alphabetisch. Leere
	///   gibt es nicht.
	/// </summary>
	public static List<string> Hersteller() =>
		Liste().Select(b =>b.Hersteller).Where(h =>h.Length >0)
			.Distinct(StringComparer.CurrentCultureIgnoreCase)
			.OrderBy(h =>h, StringComparer.CurrentCultureIgnoreCase)
			.ToList();

	private static IEnumerable<string> SicherLesen(string ordner, string muster)
	{
		try
		{
			return Directory.EnumerateFiles(ordner, muster);
		}
		catch
		{
			return Array.Empty<string>();
		}
	}

	/// <summary>
	///   Eine Fahrzeug-<c>.bus</c>: hinter <c>[friendlyname]</c> stehen
	///   Hersteller, Typ und Anstrich, hinter <c>[passengercabin]</c> die
	///   Datei des Fahrgastraums, hinter <c>[couple_back]</c> der
	///   angehängte Wagen.
	/// </summary>
	private static Bus? Lesen(string ordner, string busdatei)
	{
		try
		{
			var zeilen = OmsiText.Zeilen(busdatei);

			var hersteller = "";
			var typ = "";
			var anstrich = "";
			var kabine = "";
			var koppel = "";
			var anhaengbar = false;

			for (var stelle = 0; stelle < zeilen.Length; stelle++)
			{
				var zeile = zeilen[stelle].Trim();

				// The maker and type need the two lines after the marker. A marker too close to
				// the end of the file is ignored.
				if (zeile == "[friendlyname]" && stelle + 2 < zeilen.Length)
				{
					hersteller = zeilen[stelle + 1].Trim();
					typ = zeilen[stelle + 2].Trim();

					// der Anstrich steht eine Zeile später
					if (stelle + 3 < zeilen.Length)
						anstrich = zeilen[stelle + 3].Trim();
				}
				else if (zeile == "[passengercabin]" && stelle + 1 < zeilen.Length)
				{
					kabine = zeilen[stelle + 1].Trim();
				}
				else if (zeile == "[coupling_front]")
				{
					// Wer vorne angekuppelt wird, ist ein Anhänger, kein
					// eigener Bus.
					anhaengbar = true;
				}
				else if (zeile == "[couple_back]" && stelle + 1 < zeilen.Length)
				{
					koppel = zeilen[stelle + 1].Trim();
				}
			}

			// Trailers are dropped before the AI check, so they never reach the list.
			if (anhaengbar)
				return null;

			// KI-Fahrzeuge verraten sich an Ordner, Hersteller, Typ oder
			// Dateiname.
			if (IstKiFahrzeug(Path.GetFileName(ordner)) || IstKiFahrzeug(hersteller) || IstKiFahrzeug(typ)
				|| IstKiFahrzeug(Path.GetFileNameWithoutExtension(busdatei)))
				return null;

			// With no type given, the file name stands in so that the display is never empty.
			if (typ.Length == 0)
				typ = Path.GetFileNameWithoutExtension(busdatei);

			hersteller = HerstellerAufraeumen(hersteller);
			typ = TypAufraeumen(typ);

			// The seats are counted from the cabin of this file plus, below, the cabin of a
			// trailer coupled at the back.
			var plaetze = Plaetze(ordner, kabine);

			// Ein Gelenkbus zählt den Anhänger mit.
			if (koppel.Length > 0)
				plaetze += AnhaengerPlaetze(ordner, koppel);

			// Only the folder and file names are kept. Ersatz matches the base game entries
			// against them.
			return new Bus(Path.GetFileName(ordner), Path.GetFileName(busdatei), hersteller, typ, anstrich, plaetze,
				koppel);
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	///   Die Plätze der Kabine: jedes <c>[passpos]</c> des
	///   Fahrgastraum-Modells ist eine Position zum Sitzen oder Stehen.
	/// </summary>
	private static int Plaetze(string ordner, string kabinePfad)
	{
		if (kabinePfad.Length == 0)
			return 0;

		try
		{
			// Der Verweis kann Schrägstriche enthalten.
			var datei = Path.Combine(ordner, kabinePfad.Replace('/', '\\'));

			if (!File.Exists(datei))
				return 0;

			// Each marker line is one position. A cabin with three [passpos] lines gives 3.
			return OmsiText.Zeilen(datei).Count(l => l.Trim() == "[passpos]");
		}
		catch
		{
			return 0;
		}
	}

	/// <summary>
	///   Der Hersteller, hinten aufgeräumt: ein angehängtes
	///   <c>Release</c> (<c>SHDB Release</c>) fällt ab.
	/// </summary>
	private static string HerstellerAufraeumen(string h)
	{
		var halt = h.Trim();
		const string marke = " Release";

		if (!halt.EndsWith(marke, StringComparison.OrdinalIgnoreCase))
			return halt;

		// "SHDB Release" becomes "SHDB".
		return halt[..^marke.Length].TrimEnd();
	}

	/// <summary>
	///   Den Typ putzen: ein vorangestelltes <c>ibisplus_</c> fällt ab.
	///   Steht im Namen kein Leerzeichen, werden die Unterstriche zu
	///   Leerzeichen; sonst sind sie Teil des Namens.
	/// </summary>
	private static string TypAufraeumen(string typ)
	{
		var halt = typ.Trim();

		if (halt.StartsWith("ibisplus_", StringComparison.OrdinalIgnoreCase))
			halt = halt[9..];

		if (halt.Length > 0 && halt.IndexOf(' ') < 0)
			halt = halt.Replace('_', ' ');

		return halt.Trim();
	}

	/// <summary>
	///   Die Kabine eines angehängten Fahrzeugs: der Anhänger in fester
	///   Kupplung (<c>couple_back</c>) ist selbst eine <c>.bus</c> mit
	///   <c>[passengercabin]</c>.
	/// </summary>
	private static int AnhaengerPlaetze(string ordner, string datei)
	{
		try
		{
			var pfad = Path.Combine(ordner, datei);

			if (!File.Exists(pfad))
				return 0;

			var zeilen = OmsiText.Zeilen(pfad);

			// The loop stops one line early, so the cabin line after the marker always exists.
			for (var stelle = 0; stelle < zeilen.Length - 1; stelle++)
			{
				if (zeilen[stelle].Trim() == "[passengercabin]")
					return Plaetze(ordner, zeilen[stelle + 1].Trim());
			}

			return 0;
		}
		catch
		{
			return 0;
		}
	}

	/// <summary>
	///   Ein Fahrzeug des Fundus, gelesen aus seiner <c>.bus</c>.
	/// </summary>
	public sealed record Bus(string Ordner, string Datei, string Hersteller, string Typ, string Anstrich, int Plaetze,
		string Anhaenger = "")
	{
		/// <summary>
		/// The key is the folder, so several .bus files in one folder share a key.
		/// </summary>
		public string Schluessel => Ordner;

		public string Anzeige => Hersteller.Length > 0 ? Hersteller + " " + Typ : Typ;

		public override string ToString() => Anzeige;
	}
}
