using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorviVex.Launcher.Services;

namespace DorviVex.Launcher.Views;

/// <summary>
///     Matte Glasflaeche: ein Border zeichnet sich als Hintergrund genau den Ausschnitt der unscharfen Fassung des
///     <see cref="GlasHintergrund" />-Bildes, der unter ihm liegt, und legt die Toenung aus der Ressource
///     <see cref="ToenungProperty" /> darueber. Die Lage wird je Layout-Durchlauf geprueft und der Pinsel nur bei
///     Aenderung neu gesetzt; ein lokal gesetzter Hintergrund bleibt unberuehrt.
/// </summary>
public static class GlasFlaeche
{
    public static readonly DependencyProperty AnProperty = DependencyProperty.RegisterAttached(
        "An", typeof(bool), typeof(GlasFlaeche), new PropertyMetadata(false, AnGeaendert));

	public static readonly DependencyProperty ToenungProperty = DependencyProperty.RegisterAttached(
		"Toenung", typeof(string), typeof(GlasFlaeche), new PropertyMetadata("GlasKarte"));

	static readonly ConditionalWeakTable<Border, Zustand> Zustaende = new();
	static readonly List<WeakReference<Border>> Alle = new();

	static GlasFlaeche()
	{
		// Nach einem Farbwechsel alle noch lebenden Glasflaechen neu toenen
		Farben.Gewechselt += () =>
		{
			lock (Alle)
			{
				// Drop references to collected Borders first so the list does not grow with every
				// panel ever created.
				Alle.RemoveAll(w => !w.TryGetTarget(out _));
				foreach (var w in Alle)
				{
					if (w.TryGetTarget(out var b) && Zustaende.TryGetValue(b, out var z))
					{
						// Clearing the cached tint defeats the unchanged-check in Aktualisieren,
						// forcing a new brush even when the resource object compares equal.
						z.Tint = null;
						Aktualisieren(b, z);
					}
				}
			}
		};
	}

	public static string GetToenung(DependencyObject d) => (string)d.GetValue(ToenungProperty);

	public static void SetToenung(DependencyObject d, string v) => d.SetValue(ToenungProperty, v);

	public static bool GetAn(DependencyObject d) => (bool)d.GetValue(AnProperty);

	public static void SetAn(DependencyObject d, bool v) => d.SetValue(AnProperty, v);

	/// <summary>
	/// Schaltet die Glasflaeche am Border ein oder aus und haelt die Anmeldung an LayoutUpdated
	/// an Loaded/Unloaded gebunden.
	/// </summary>
	static void AnGeaendert(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is not Border b) return;
		// State lives in a ConditionalWeakTable so it dies with the Border; the static list holds
		// only weak references for the same reason.
		var z = Zustaende.GetValue(b, static _ => new Zustand());
		if ((bool)e.NewValue)
		{
			// Handlers are attached once per Border; toggling An on and off again reuses them
			// instead of stacking duplicate Loaded/Unloaded subscriptions.
			if (z.Handler == null)
			{
				z.Handler = (_, _) => Aktualisieren(b, z);
				b.Loaded += (_, _) => Abonnieren(b, z);
				b.Unloaded += (_, _) => Abbestellen(b, z);
				lock (Alle)
				{
					Alle.Add(new WeakReference<Border>(b));
				}
			}

			Abonnieren(b, z);
		}
		else
		{
			Abbestellen(b, z);
			// Nur eine selbst GESETZTE Flaeche wieder abholen
			if (z.Gesetzt)
			{
				b.ClearValue(Border.BackgroundProperty);
				z.Gesetzt = false;
			}
		}
	}

	/// <summary>
	/// Den <see cref="UIElement.LayoutUpdated" />-Haken nur halten, solange die Glasflaeche am Border angemeldet ist.
	/// </summary>
	static void Abonnieren(Border b, Zustand z)
	{
		// Guards make subscribing idempotent, since both Loaded and AnGeaendert call it.
		if (z.Abonniert || z.Handler == null) return;
		b.LayoutUpdated += z.Handler;
		z.Abonniert = true;
	}

	static void Abbestellen(Border b, Zustand z)
	{
		if (!z.Abonniert || z.Handler == null) return;
		b.LayoutUpdated -= z.Handler;
		z.Abonniert = false;
		// Den Hintergrund beim naechsten Anmelden neu suchen
		z.Hg = null;
	}

	/// <summary>
	/// Richtet den Bildausschnitt am Border aus und setzt den Pinsel nur, wenn sich Lage, Groesse,
	/// Bild oder Toenung geaendert haben.
	/// </summary>
	static void Aktualisieren(Border b, Zustand z)
	{
		try
		{
			if (!z.Geprueft)
			{
				// Checked once before any brush is assigned; afterwards our own brush is itself a
				// local value and would wrongly block every update.
				z.Erlaubt = DependencyPropertyHelper.GetValueSource(b, Border.BackgroundProperty).BaseValueSource != BaseValueSource.Local;
				z.Geprueft = true;
			}

			if (!z.Erlaubt) return;
			var br = b.ActualWidth;
			var bh = b.ActualHeight;
			// Zero-sized or not yet measured panels get no brush; a later layout pass retries.
			if (br < 1 || bh < 1) return;
			var hg = z.Hg ?? (z.Hg = GlasHintergrund.Fuer(b));
			var bild = hg?.Unscharf;
			if (bild == null) return;
			var bb = hg.BildRechteck();
			if (bb.IsEmpty) return;
			// Offset of the panel within the background, e.g. a panel at (40, 60) draws the image
			// shifted by (-40, -60) so the blur lines up with what lies behind it.
			var pos = b.TransformToVisual(hg).Transform(new Point(0, 0));
			var n = new Size(br, bh);
			// Toenung aus der Ressource ueber das Bild legen
			object tint = b.TryFindResource(GetToenung(b));
			// LayoutUpdated fires very often; without this early return every pass would allocate
			// and freeze a new brush.
			if (z.Gesetzt && pos == z.P && n == z.S && bb == z.Bild && tint == z.Tint) return;
			z.P = pos;
			z.S = n;
			z.Bild = bb;
			z.Tint = tint;
			var flaeche = new Rect(n);
			var gruppe = new DrawingGroup { ClipGeometry = new RectangleGeometry(flaeche) };
			gruppe.Children.Add(new ImageDrawing(bild, new Rect(bb.X - pos.X, bb.Y - pos.Y, bb.Width, bb.Height)));
			if (tint is Brush glas) gruppe.Children.Add(new GeometryDrawing(glas, null, new RectangleGeometry(flaeche)));
			var pinsel = new DrawingBrush(gruppe)
			{
				Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top,
				ViewboxUnits = BrushMappingMode.Absolute, Viewbox = flaeche,
				ViewportUnits = BrushMappingMode.Absolute, Viewport = flaeche,
				TileMode = TileMode.None,
			};
			// Freezing lets WPF skip change tracking on the brush.
			if (pinsel.CanFreeze) pinsel.Freeze();
			b.Background = pinsel;
			z.Gesetzt = true;
		}
		catch (InvalidOperationException)
		{
			z.Hg = null;
		}
	}

	sealed class Zustand
	{
		public bool Geprueft, Erlaubt, Gesetzt, Abonniert;

		public GlasHintergrund Hg;
		public Point P;
		public Size S;
		public Rect Bild;
		public object Tint;
		public EventHandler Handler;
	}
}
