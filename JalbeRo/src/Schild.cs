using System;
using System.Drawing;

namespace JalbeRo;

/// <summary>
/// Die Schilder ueber den Fahrgaesten: Weltpunkte auf die Spielflaeche
/// abbilden und den Kasten fuer das Schild dort unterbringen.
/// </summary>
static class Schild
{
	/// Zwei Matrizen hintereinander (Zeile mal Spalte, je 4x4 als 16 Floats).
	internal static float[] Mal(float[] a, float[] b)
	{
		// Row-major 4x4 product, r[z,sp] = sum of a[z,i]*b[i,sp]; with row vectors, a is applied
		// first, so view times projection stays in that order.
		var r = new float[16];
		for (var z = 0; z < 4; z++)
			for (var sp = 0; sp < 4; sp++)
			{
				var summe = 0.0f;
				for (var i = 0; i < 4; i++)
					summe += a[z * 4 + i] * b[i * 4 + sp];
				r[z * 4 + sp] = summe;
			}
		return r;
	}


   /// Ort in der Welt -> Bild in Pixeln (Ursprung oben links, y nach unten),
   /// mit dem Produkt aus Sicht- und Projektionsmatrix der Kamera.
   /// Der dritte Wert ist die Tiefe.
   /// Null, wenn der Punkt nicht vor der Kamera liegt oder
   /// neben dem Bild - das Schild gaebe sonst ein Zerrbild ab.
   internal static (float X, float Y, float W)? AufDenSchirm(float wx, float wy, float wz, float[] sichtMalProj, int breite, int hoehe)
	{
		var v = sichtMalProj;
		// Row-vector convention: the point (wx,wy,wz,1) multiplies the columns, so the translation
		// sits in v[12..14]; the z column is never read.
		var cx = wx * v[0] + wy * v[4] + wz * v[8] + v[12];
		var cy = wx * v[1] + wy * v[5] + wz * v[9] + v[13];
		var cw = wx * v[3] + wy * v[7] + wz * v[11] + v[15];

		// Die y-Achse zeigt nach oben, der Bildschirm nach unten.
		if (cw <= 1e-4f) return null;
		var ndcX = cx / cw;
		var ndcY = cy / cw;
		// The 1.2 margin lets points slightly beyond the edge still count, so a label near the
		// border does not flicker away.
		if (ndcX < -1.2f || ndcX > 1.2f || ndcY < -1.2f || ndcY > 1.2f)
			return null;
		// NDC -1..1 maps to 0..breite; y is flipped, e.g. ndcY 1 gives 0 (top) and -1 gives hoehe.
		return ((ndcX * 0.5f + 0.5f) * breite, (0.5f - ndcY * 0.5f) * hoehe, cw);
	}


	/// Kachel plus Ort in der Kachel -> Ort relativ zur Mittelkachel.
	/// X und Z haben je ihre eigene Kachelgroesse, die Hoehe bleibt.
	internal static (float X, float Y, float Z) Zeichenraum(
		int gx, int gy,
		float px, float py, float pz,
		int mitteGx, int mitteGy,
		float kx, float kz)
   {
		// Example with kx = kz = 300: tile (12,20) against centre (10,20) and local x 150 gives
		// 2*300+150 = 750.
		return
			((gx - mitteGx) * kx + px,
			py,
			(gy - mitteGy) * kz + pz);
	}


	/// Die Mitte auf dem Schild, der Punkt darunter als Unterkante -
	/// an den Raendern in die Flaeche geschoben, oben notfalls unter den Punkt.
	/// Null, wenn der Punkt ausserhalb des Bildes liegt.
   internal static System.Drawing.Point? Kasten(float fx, float fy, System.Drawing.Rectangle flaeche, System.Drawing.Size groesse)
	{
		// Only fractions 0..1 of the area give a label; projected points in the 1.2 margin are
		// dropped here.
		if (fx < 0.0f || fx > 1.0f || fy < 0.0f || fy > 1.0f)
			return null;
		var cx = flaeche.X + (int)Math.Round(fx * flaeche.Width);
		var u = flaeche.Y + (int)Math.Round(fy * flaeche.Height);
		var x = cx - groesse.Width / 2;
		var y = u - groesse.Height;
		// Not enough room above: the label hangs below the point instead of clipping at the top.
		if (y < flaeche.Y)
			y = u;

		// Horizontal clamping: first the left edge, then the right; if the label is wider than the
		// area, the right edge wins.
		if (x < flaeche.X)
			x = flaeche.X;
		if (x + groesse.Width > flaeche.Right)
			x = flaeche.Right - groesse.Width;
		if (y + groesse.Height > flaeche.Bottom)
			y = flaeche.Bottom - groesse.Height;

		// Applied last so that the top edge wins over the bottom one when the label is taller than
		// the area.
		if (y < flaeche.Y)
			y = flaeche.Y;

		return new Point(x, y);
	}


	/// Der Ort des Auges in der Welt, aus Drehung und Verschiebung
	/// der Sichtmatrix zurueckgerechnet.
	internal static (float X, float Y, float Z) AugeAus(float[] v)
	{
		// Eye = -t * R^T, assuming the upper 3x3 is a pure rotation; scaling or shear gives wrong
		// values, as the test with factor 2 shows.
		var ex = -(v[12] * v[0] + v[13] * v[1] + v[14] * v[2]);
		var ey = -(v[12] * v[4] + v[13] * v[5] + v[14] * v[6]);
		var ez = -(v[12] * v[8] + v[13] * v[9] + v[14] * v[10]);
		return (
			ex, ey, ez
		);
	}


	private static string Text((float X, float Y, float W)? p) =>
		p is { } w ? $"{w.X:F0}/{w.Y:F0}" : "nichts";

	/// Die Probe mit eingebauten Zahlen: Projektion, Auge, Kacheln,
	/// Kastenplatz und Schriftgrad. 0, wenn alles besteht, sonst 1.
	internal static int Probe()
	{
		// Counts failed checks; the return value tells the caller whether everything passed.
		var schlecht = 0;

		var mitte = new[] { 1f, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1f };
#pragma warning disable IDE0055 // Gruppen aus je einer Zeile sind Anordnung
		// Test projection: w takes the z distance (column 3), so with x and y factor 1 the field
		// of view is 90 degrees and x/z = 1 lands on the edge.
		var projexperiment = new[]
		{
			1f,       0f,       0f, 0,
			0f,       1f,       0f, 0,
			0f, 0f, 1.0001f, 1f,
			0, 0, -0.10001f,   0,
		};
#pragma warning restore IDE0055
		var sichtMalProj = Mal(mitte, projexperiment);

		// Straight ahead at 10 m: NDC (0,0) must give the middle of the 1000x1000 image.
		pruefe(AufDenSchirm(0, 0, 10, sichtMalProj, 1000, 1000) is { X: var mx, Y: var my }
			&& Math.Abs(mx - 500) < 0.5f && Math.Abs(my - 500) < 0.5f,
			$"geradeaus liegt in der Mitte ({Text(AufDenSchirm(0, 0, 10, sichtMalProj, 1000, 1000))})");
		pruefe(AufDenSchirm(10, 0, 10, sichtMalProj, 1000, 1000) is { X: var rrx }
			&& Math.Abs(rrx - 1000) < 0.5f,
			$"zehn Meter rechts bei zehn Metern Abstand: rechter Rand ({Text(AufDenSchirm(10, 0, 10, sichtMalProj, 1000, 1000))})");
		pruefe(AufDenSchirm(0, 10, 10, sichtMalProj, 1000, 1000) is { Y: var roy }
			&& Math.Abs(roy - 0) < 0.5f,
			$"und zehn Meter darueber: oberer Rand ({Text(AufDenSchirm(0, 10, 10, sichtMalProj, 1000, 1000))})");

		pruefe(AufDenSchirm(0, 0, -10, sichtMalProj, 1000, 1000) is null,
			"hinter der Kamera: nichts");
		// x/z = 10 gives NDC 10, far beyond the 1.2 margin.
		pruefe(AufDenSchirm(100, 0, 10, sichtMalProj, 1000, 1000) is null,
			"weit neben dem Bild: nichts");

		// Die Tiefe ist der Abstand, nicht die zusammengesetzte Zahl.
		{
			var nah = AufDenSchirm(0, 0, 5, sichtMalProj, 1000, 1000);
			var fern = AufDenSchirm(0, 0, 50, sichtMalProj, 1000, 1000);
			// W is clip w, which with this projection equals the z distance.
			pruefe(
				nah != null
				&& fern != null
				&& nah.Value.W < fern.Value.W
				&& Math.Abs(nah.Value.W - 5) < 0.01f,
				$"die Tiefe ist der Abstand in Metern ({nah?.W:F1})");
		}

		// Eine verschobene Kamera: nur die Lage aendert sich.
		var kamHoch = Mal(
			new[] { 1f, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, -10f, 0, 0, 1 },
			projexperiment);
		// View translation -10 in x moves the eye to x = 10, so the point at x = 10 lies straight
		// ahead.
		pruefe(AufDenSchirm(10, 0, 10, kamHoch, 1000, 1000) is { X: var nx }
			&& Math.Abs(nx - 500) < 0.5f,
			$"verschobene Kamera: der Punkt wandert in die Mitte ({Text(AufDenSchirm(10, 0, 10, kamHoch, 1000, 1000))})");

		Console.WriteLine();
		{
			var aug = AugeAus(new[] { 1f, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, -40f, -12f, 7f, 1f });
			pruefe(Math.Abs(aug.X - 40) < 0.01f
				&& Math.Abs(aug.Y - 12) < 0.01f
				&& Math.Abs(aug.Z + 7) < 0.01f,
				$"ohne Drehung: das Auge kommt zurueck ({aug.X:F0}/{aug.Y:F0}/{aug.Z:F0})");
		}
		{
			// Mit Drehung um die Hochachse.
			var drehzeug = new[] { 0f, 0, -1, 0, 0, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 1 };
			const float ga = 40, gb = 12, gz = -7;
			var ds = (float[])drehzeug.Clone();
			// Builds the translation as -eye*R so AugeAus must yield exactly the eye back.
			ds[12] = -(ga * drehzeug[0] + gb * drehzeug[4] + gz * drehzeug[8]);
			ds[13] = -(ga * drehzeug[1] + gb * drehzeug[5] + gz * drehzeug[9]);
			ds[14] = -(ga * drehzeug[2] + gb * drehzeug[6] + gz * drehzeug[10]);
			var aus = AugeAus(ds);
			pruefe(Math.Abs(aus.X - ga) < 0.01f && Math.Abs(aus.Y - gb) < 0.01f
				&& Math.Abs(aus.Z - gz) < 0.01f,
				$"und mit Drehung genauso ({aus.X:F0}/{aus.Y:F0}/{aus.Z:F0})");
		}
		{
			var aug = AugeAus(new[] { 2f, 0, 0, 0, 0, 2f, 0, 0, 0, 0, 2f, 0, -40f, -12f, 7f, 1f });
			pruefe(Math.Abs(aug.X - 40) > 1f,
				$"eine verzerrte Matrix faellt auf ({aug.X:F0} statt 40)");
		}

		Console.WriteLine();
		{
			var mittel = Zeichenraum(10, 20, 150, 2, 150, 10, 20, 300, 300);
			pruefe(Math.Abs(mittel.X - 150) < 0.01f && Math.Abs(mittel.Z - 150) < 0.01f,
				"auf der Mittelkachel gilt der Ort in der Kachel");
			var ost = Zeichenraum(12, 20, 150, 2, 150, 10, 20, 300, 300);
			pruefe(Math.Abs(ost.X - 750) < 0.01f && Math.Abs(ost.Z - 150) < 0.01f,
				$"zwei Kacheln oestlich: 600 m weiter in X, nichts in Z ({ost.X:F0}/{ost.Z:F0})");
			var zurueck = Zeichenraum(10, 17, 150, 2, 150, 10, 20, 300, 300);
			pruefe(Math.Abs(zurueck.X - 150) < 0.01f && Math.Abs(zurueck.Z + 750) < 0.01f,
				$"drei Kacheln zurueck: nichts in X, 900 m weniger in Z ({zurueck.X:F0}/{zurueck.Z:F0})");
			var breit = Zeichenraum(11, 20, 0, 0, 0, 10, 20, 500, 400);
			pruefe(Math.Abs(breit.X - 500) < 0.01f,
				$"die Kachelbreite kommt von aussen ({breit.X:F0})");
			pruefe(Math.Abs(Zeichenraum(10, 21, 0, 0, 0, 10, 20, 500, 400).Z - 400) < 0.01f,
				"und X und Z haben ihre eigene");
			pruefe(Math.Abs(Zeichenraum(10, 20, 0, 7.5f, 0, 10, 20, 300, 300).Y - 7.5f) < 0.01f,
				"die Hoehe wird nicht umgerechnet - Kacheln liegen nebeneinander, nicht uebereinander");
		}

		Console.WriteLine();
		// Kastenplatz: der Punkt ist die Unterkante, oben kein Platz -
		// darunter, an den Raendern eingedrueckt, ausserhalb kein Schild.
		var flaeche = new Rectangle(100, 50, 1000, 800);
		var groesse = new Size(120, 26);
		{
			var mitten = Kasten(0.5f, 0.5f, flaeche, groesse);
			// 100 + 500 - 60 = 540; 50 + 400 - 26 = 424: centred horizontally, lower edge on the
			// point.
			pruefe(mitten is { X: 540, Y: 424 },
				$"mittig darueber: der Punkt ist die Unterkante ({mitten?.X}/{mitten?.Y})");
		}
		{
			var oben = Kasten(0.5f, 0.02f, flaeche, groesse);
			// u is about 66, 66-26 = 40 is above the area's top 50, so the label moves below the
			// point.
			pruefe(oben is { Y: var oy }
				&& oy >= flaeche.Y
				&& oy >= flaeche.Y + (int)(0.02f * flaeche.Height) - 1,
				$"oben kein Platz: das Schild rutscht unter den Punkt ({oben?.Y})");
		}
		{
			var links = Kasten(0.01f, 0.5f, flaeche, groesse);
			pruefe(links is { X: var lx } && lx == flaeche.X,
				$"links angeschnitten: an den Rand geschoben ({links?.X})");
			var rechts = Kasten(0.99f, 0.5f, flaeche, groesse);
			pruefe(rechts is { X: var rx } && rx + groesse.Width == flaeche.Right,
				$"rechts angeschnitten: an den Rand geschoben ({rechts?.X})");
		}
		{
			var nirgends = Kasten(1.4f, 0.5f, flaeche, groesse);
			pruefe(nirgends == null, "ausserhalb des Bildes: kein Schild");
			nirgends = Kasten(-0.2f, 0.5f, flaeche, groesse);
			pruefe(nirgends == null, "und links daneben ebenso");
			var unten = Kasten(0.5f, 0.999f, flaeche, groesse);
			pruefe(unten is { Y: var uy }
				&& uy + groesse.Height <= flaeche.Bottom,
				"am unteren Rand endet es genau im Bild");
		}
		{
			var verschoben = Kasten(0.5f, 0.5f, new Rectangle(300, 200, 1000, 800), groesse);
			// Same fractions with origin (300,200) shift the result by exactly (200,150).
			pruefe(verschoben is { X: 740, Y: 574 },
				"der Ursprung der Spielflaeche zaehlt mit");
		}

		Console.WriteLine();
		// Schrift folgt dem Abstand mit Mass.
		{
			var nah = SchilderLeinwand.Schriftgrad(5f);
			var fern = SchilderLeinwand.Schriftgrad(250f);
			pruefe(nah > fern, $"nah ist groesser als fern ({nah} gegen {fern})");
			// Only the edges are checked; monotonicity is covered above by two values only.
			pruefe(SchilderLeinwand.Schriftgrad(0f) <= 13 && SchilderLeinwand.Schriftgrad(9999f) >= 8,
				"und bleibt zwischen acht und dreizehn Punkten");
		}

		Console.WriteLine();
		Console.WriteLine(schlecht == 0 ? "ALLES BESTANDEN" : schlecht + " FEHLER");

		return schlecht == 0 ? 0 : 1;

		// Local function so that the counter stays in this method and each check is printed right
		// away.
		void pruefe(bool ok, string was)
		{
			if (!ok) schlecht++;
			Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + was);
		}
	}
}
