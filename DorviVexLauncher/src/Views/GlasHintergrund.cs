using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using DorviVex.Launcher.Services;
using Brushes = System.Windows.Media.Brushes;
using PixelFormats = System.Windows.Media.PixelFormats;
using RenderOptions = System.Windows.Media.RenderOptions;

namespace DorviVex.Launcher.Views;

/// <summary>
///     Hintergrundbild ueber das ganze Fenster, darueber ein Schleier (Ressourcen <c>Bg</c> /
///     <c>GlasSchleier</c>). Neben dem scharfen Bild wird eine unscharfe Fassung geladen, die die
///     <see cref="GlasFlaeche">Glasflaechen</see> passgenau an dieser Flaeche ausgerichtet zeichnen.
///     Fehlt das Bild, bleibt der dunkle Fensterhintergrund.
/// </summary>
public sealed class GlasHintergrund : Grid
{
	static System.Windows.Media.Imaging.BitmapSource _scharf, _unscharf;
	static bool _versucht;

	public GlasHintergrund()
	{
		// Purely decorative, so it never takes clicks or focus from the content above it.
		IsHitTestVisible = false;
		Focusable = false;
		SetResourceReference(BackgroundProperty, "Bg");
		// The images load once per process; every instance shares the same frozen bitmaps.
		Laden();
		if (_scharf != null)
		{
			var bild = new Image { Source = _scharf, Stretch = Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
			RenderOptions.SetBitmapScalingMode(bild, BitmapScalingMode.LowQuality);
			Children.Add(bild);
		}
		var schleier = new Rectangle();
		schleier.SetResourceReference(Shape.FillProperty, "GlasSchleier");
		Children.Add(schleier);
	}

	/// <summary>
	/// Unscharfe Fassung fuer die Glasflaechen – nur, wenn auch das scharfe Bild geladen ist.
	/// </summary>
	internal System.Windows.Media.ImageSource Unscharf => _scharf == null ? null : _unscharf;

	/// <summary>
	/// Rechteck, das das Bild (fuellend, zentriert) in dieser Flaeche einnimmt
	/// </summary>
	internal Rect BildRechteck()
	{
		var b = ActualWidth;
		var h = ActualHeight;
		if (_scharf == null || b <= 0 || h <= 0) return Rect.Empty;
		var bw = _scharf.PixelWidth;
		var bh = _scharf.PixelHeight;
		// Cover scaling: the larger factor fills the area and crops the overflow, e.g. a 1920x1080
		// image in 800x800 scales by 0.741 to 1422x800 and starts at x = -311.
		var s = Math.Max(b / bw, h / bh);
		var w = bw * s;
		var hh = bh * s;
		return new Rect((b - w) / 2, (h - hh) / 2, w, hh);
	}

	/// <summary>
	/// Sucht den Hintergrund zu einem Element: erst die Vorfahren im Visual-Baum hinauf, sonst unterhalb der Wurzel.
	/// </summary>
	internal static GlasHintergrund Fuer(DependencyObject d)
	{
		DependencyObject zuletzt = d;
		// Only visuals have visual parents; any other node ends the walk upward.
		for (var q = d; q != null; q = q is Visual || q is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(q) : null)
		{
			if (q is GlasHintergrund g) return g;
			zuletzt = q;
		}
		// Kein Vorfahr: unter der obersten Wurzel wenige Ebenen tief suchen
		return Suchen(zuletzt, 0);
	}

	static GlasHintergrund Suchen(DependencyObject d, int tiefe)
	{
		if (d is GlasHintergrund g) return g;
		// Depth is capped at five levels to keep the search cheap; deeper backgrounds are not
		// found.
		if (tiefe > 4 || d is not Visual) return null;
		var n = VisualTreeHelper.GetChildrenCount(d);
		for (var i = 0; i < n; i++) if (Suchen(VisualTreeHelper.GetChild(d, i), tiefe + 1) is { } h) return h;
		return null;
	}

	static void Laden()
	{
		if (_versucht) return;
		// Set before loading so a missing or broken file is not retried for every new instance.
		_versucht = true;
		_scharf = Datei("bremen-nacht-scharf.jpg");
		_unscharf = Datei("bremen-nacht.jpg");
	}

	static BitmapSource Datei(string name)
	{
		var pfad = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Hintergrund", name);
		try
		{
			if (!File.Exists(pfad))
			{
				Protokoll.Schreiben($"Hintergrund: {name} fehlt ({pfad}) - der Hintergrund bleibt dunkel.");
				return null;
			}

			var b = new BitmapImage();
			using (var s = File.OpenRead(pfad))
			{
				b.BeginInit();
				// OnLoad reads the whole stream during EndInit, so the file is released when the
				// using block closes it.
				b.CacheOption = BitmapCacheOption.OnLoad; // Datei danach freigeben
				b.StreamSource = s;
				b.EndInit();
			}

			// Frozen bitmaps can be shared across all instances and the static fields.
			b.Freeze();
			Protokoll.Schreiben($"Hintergrund: {name} geladen ({b.PixelWidth} x {b.PixelHeight}, {pfad}).");
			return b;
		}
		catch (Exception e)
		{
			Protokoll.Schreiben($"Hintergrund: {name} nicht lesbar ({pfad}): {e.GetType().Name} {e.Message}");
			return null;
		}
	}
}
