using System;
using System.ComponentModel;
using System.Diagnostics;
using DorviVex.Launcher.Views;

namespace DorviVex.Launcher.Services
{
	public static class SpielStarter
	{
		/// <summary>
		/// Öffnet eine Internet-Adresse im Erst-Browser des Nutzers.
		/// Nur *http/https* - nichts sonst starten.<br />
		/// Scheitert es (etwa am Standard-Browser), geht eine Meldung raus und die Adresse landet im Mitschnitt.
		/// </summary>
		public static void ImBrowserOeffnen(string url)
		{
			// Blank input does nothing and shows no message.
			if (string.IsNullOrWhiteSpace(url))
				return;
			try
			{
				// Only absolute http and https addresses pass. Relative paths, file: and any other
				// scheme are logged and refused.
				if (!Uri.TryCreate(url, UriKind.Absolute, out var ziel) ||
					(ziel.Scheme != Uri.UriSchemeHttp && ziel.Scheme != Uri.UriSchemeHttps))
				{
					Protokoll.Schreiben("Keine gueltige Web-Adresse, nicht ge" + "oeffnet: " + url);
					MeldungsFenster.Hinweis(null, Sprache.T("Adresse öffnen"),
						Sprache.T("Diese Adresse lässt sich nicht öffnen:") + "\n\n" + url);
					return;
				}
				// UseShellExecute is needed so the URL goes to the system's default handler rather
				// than being run as an executable.
				Process.Start(new ProcessStartInfo { FileName = ziel.AbsoluteUri, UseShellExecute = true });
				Protokoll.Schreiben("Im Browser geoeffnet: " + ziel.AbsoluteUri);
			}
			catch (Exception ex)
			{
				Protokoll.Fehler("Adresse oeffnen (" + url + ")", ex);
				MeldungsFenster.Hinweis(null, "Adresse öffnen",
					"Die Adresse konnte nicht geöffnet werden.\n\n" + ex.Message);
			}
		}
	}

	#region Sprache
	/// <summary>
	/// Sprachwahl von Launcher und Faherlager - die Wahl selbst hält <c>JalbeRo.Loc</c>.<br />
	/// Die Übersetzungen stehen in <c>SpracheTexte.Woerter</c>, je deutschem Satz eine Reihe
	/// für Englisch, Französisch, Spanisch und Portugiesisch. Fehlt ein Eintrag, bleibt der deutsche Satz.
	/// </summary>
	public sealed class Sprache : INotifyPropertyChanged
	{
		public static Sprache Aktuell { get; } = new Sprache();

		/// <summary>
		/// This order sets the switching cycle, with German first.
		/// </summary>
		private static readonly string[] Reihe = { "de", "en", "fr", "es", "pt" };

		public event PropertyChangedEventHandler PropertyChanged;
		private void Melden()
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Lang"));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Kuerzel"));
		}

		/// <summary>Die gewählte Sprache als Kürzel (etwa <c>de</c> oder <c>en</c>).</summary>
		public string Lang => JalbeRo.Loc.Lang;

		/// <summary>Das Sprachkürzel in Großbuchstaben - für die Anzeige am Umschalter.</summary>
		public string Kuerzel => JalbeRo.Loc.Lang.ToUpperInvariant();

		/// <summary>Schaltet einmal weiter. Die Anzeige zieht über <c>JalbeRo.Loc.Changed</c> nach.</summary>
		public static void Umschalten()
		{
			var i = Array.IndexOf<string>(Reihe, JalbeRo.Loc.Lang);
			// An unknown code maps to i = -1 and falls back to "de". After "pt", (4 + 1) % 5 = 0
			// wraps back to "de".
			JalbeRo.Loc.Set(Reihe[(i < 0 ? 0 : i + 1) % Reihe.Length]);
		}

		/// <summary>
		/// The subscription is made once per process, and every change is forwarded through the
		/// single Aktuell instance.
		/// </summary>
		static Sprache()
		{
			// Schaltet der Nutzer an anderer Stelle um, ziehen die Fenster hier mit.
			JalbeRo.Loc.Changed += () => Aktuell.Melden();
		}

		/// <summary>Satz von der Oberfläche in den gewählten Text. Ohne Übersetzung bleibt der deutsche Satz.</summary>
		public static string T(string de)
		{
			// German is not stored in the row, so English is index 0. Any other code returns the
			// input unchanged.
			var index = JalbeRo.Loc.Lang switch
			{
				"en" => 0,
				"fr" => 1,
				"es" => 2,
				"pt" => 3,
				_ => -1
			};
			if (index < 0)
				return de;
			// A missing entry or an empty translation also falls back to the German sentence.
			if (!SpracheTexte.Woerter.TryGetValue(de, out var texte) || texte[index].Length <= 0)
				return de;
			return texte[index];
		}

		/// <summary>Satz mit Einsetzung - übersetzt wie <see cref="T(string)" />, dann <see cref="string.Format(string,object[])" />.</summary>
		public static string T(string de, params object[] werte) => string.Format(T(de), werte);
	}
	#endregion
}
