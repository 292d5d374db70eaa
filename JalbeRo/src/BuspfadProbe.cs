/*
 * Runs a fixed table of path cases through Bridge.NormalizeBusPathFuerTest and adds one ok or
 * FEHLER line per case to a shared StringBuilder. The local Pruefe updates the same builder and
 * failure counter as Laufen, so the summary line comes only after every case has been checked. The
 * report is then printed to the console and written to the given file as UTF-8 without a BOM, and
 * the process exits with code 0 if all cases matched or 1 otherwise.
 */
using JalbeRo;
using System;
using System.IO;

namespace JalbeRo;

/// <summary>
/// Selbsttest für die Pfadkürzung im Busanpasser. Rechnet eine feste Tabelle
/// durch, schreibt den Ablauf in die Berichtsdatei und verlässt das Programm.
/// </summary>
public static class BuspfadProbe
{
	public static void Laufen(string bericht)
	{
		var sb      = new System.Text.StringBuilder();
		int schlecht = 0;

		// The comparison is ordinal, so a difference only in letter case counts as a failure. On a
		// mismatch, the input, expected and actual values are added beneath the FEHLER line.
		void Pruefe(string was, string ein, string soll)
		{
			var ist = Bridge.NormalizeBusPathFuerTest(ein);
			bool stimmt = string.Equals(ist, soll, StringComparison.Ordinal);
			if (!stimmt) schlecht++;
			sb.AppendLine((stimmt ? "  ok      " : "  FEHLER  ") + was);
			if (!stimmt)
			{
				sb.AppendLine("          ein:  " + ein);
				sb.AppendLine("          soll: " + soll);
				sb.AppendLine("          ist:  " + ist);
			}
		}

		sb.AppendLine("Buspfade - Selbsttest");
		sb.AppendLine();
		Pruefe("was hinter .bus steht, faellt weg",
			@"vehicles\NEOMAN_Overhaul_V3\MAN_A22_3D.busoff",
			@"vehicles\NEOMAN_Overhaul_V3\MAN_A22_3D.bus");
		Pruefe("ein sauberer Pfad bleibt, wie er ist",
			@"Vehicles\MAN_NL_NG\MAN_EN92_main.bus",
			@"Vehicles\MAN_NL_NG\MAN_EN92_main.bus");
		Pruefe("ein Ordner mit 'bus' im Namen bleibt unangetastet",
			@"vehicles\Citybus 530 Facelift by Kajosoft\12b_o530leu_e3_1-2_d3.bus",
			@"vehicles\Citybus 530 Facelift by Kajosoft\12b_o530leu_e3_1-2_d3.bus");
		Pruefe("Dateinamen mit Leerzeichen bleiben ganz",
			@"vehicles\MB_O530_Facelift\18M Voith 3D Main.bus",
			@"vehicles\MB_O530_Facelift\18M Voith 3D Main.bus");
		Pruefe("der volle Weg wird auf Vehicles gekuerzt",
			@"C:\OMSI 2\Vehicles\MAN_NL_NG\MAN_EN92_main.bus",
			@"Vehicles\MAN_NL_NG\MAN_EN92_main.bus");
		Pruefe("Schraegstriche werden zu Rueckstrichen",
			@"C:/OMSI 2/Vehicles/MAN_NL_NG/MAN_EN92_main.bus",
			@"Vehicles\MAN_NL_NG\MAN_EN92_main.bus");
		Pruefe("beides zusammen: kuerzen UND heilen",
			@"C:\OMSI 2\Vehicles\NEOMAN_Overhaul_V3\MAN_A22_3D.busoff",
			@"Vehicles\NEOMAN_Overhaul_V3\MAN_A22_3D.bus");
		Pruefe("leer bleibt leer", "", "");
		Pruefe("ohne .bus wird nichts abgeschnitten",
			@"Vehicles\MAN_NL_NG\irgendwas", @"Vehicles\MAN_NL_NG\irgendwas");

		sb.AppendLine();
		sb.AppendLine(schlecht == 0 ? "ALLES BESTANDEN" : schlecht + " FEHLER");

		string text = sb.ToString();
		Console.Write(text);

		// Any failure to create the folder or write the file is swallowed, so the console output
		// and the exit code still stand.
		try
		{
			string? ordner = Path.GetDirectoryName(bericht);
			if (!string.IsNullOrEmpty(ordner)) Directory.CreateDirectory(ordner);
			File.WriteAllText(bericht, text, new System.Text.UTF8Encoding(false));
		}
		catch { }

		// This ends the whole process, so Laufen never returns to its caller.
		Environment.Exit(schlecht == 0 ? 0 : 1);
	}
}
