using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace JalbeRo;

/// <summary>
/// Wo die Spielflaeche liegt und ob das Spiel gerade vorn ist.
/// Gesucht wird hoechstens einmal pro Sekunde; unter den sichtbaren Fenstern
/// der Spielprozesse gilt das mit der groessten Flaeche.
/// </summary>
static class Omsifenster
{
	private static IntPtr _fenster = IntPtr.Zero;
	private static DateTime _naechsteSuche = DateTime.MinValue;
	private static uint _pid;


	[DllImport("user32.dll")]
	private static extern bool GetClientRect(IntPtr hWnd, out Rect r);


	[DllImport("user32.dll")]
	private static extern bool ClientToScreen(IntPtr hWnd, ref Punkt p);


	[DllImport("user32.dll")]
	private static extern IntPtr GetForegroundWindow();


	[DllImport("user32.dll")]
	private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);


	[DllImport("user32.dll")]
	private static extern bool IsWindowVisible(IntPtr hWnd);


	[DllImport("user32.dll")]
	private static extern bool EnumWindows(EnumProc rueck, IntPtr wert);


	private delegate bool EnumProc(IntPtr hWnd, IntPtr wert);

	[StructLayout(LayoutKind.Sequential)]
	private struct Rect { public int L, T, R, B; }

	[StructLayout(LayoutKind.Sequential)]
	private struct Punkt { public int X, Y; }


	private static IntPtr Fenster()
	{
		// The handle is reused for at most a second; an empty result triggers a fresh search on
		// every call.
		if (_fenster != IntPtr.Zero && DateTime.UtcNow < _naechsteSuche)
			return _fenster;
		_naechsteSuche = DateTime.UtcNow.AddSeconds(1.0);
		// Reset before searching so an exception or a missing window leaves no stale handle.
		_fenster = IntPtr.Zero;
		_pid = 0;
		try
		{
			var kandidaten = new System.Collections.Generic.HashSet<uint>();
			// Every Process is disposed; only the id is kept for comparison.
			foreach (var p in Process.GetProcesses())
				using (p)
					if (IstSpielName(p.ProcessName))
						kandidaten.Add((uint)p.Id);
			if (kandidaten.Count == 0) return IntPtr.Zero;

			IntPtr bestes = IntPtr.Zero;
			uint bestesPid = 0;
			long groesstes = 0;
			EnumWindows((h, _) =>
			{
				if (!IsWindowVisible(h)) return true;
				GetWindowThreadProcessId(h, out var pid);
				if (!kandidaten.Contains(pid)) return true;
				if (!GetClientRect(h, out var r)) return true;
				long flaeche = (long)(r.R - r.L) * (r.B - r.T);
				// Strictly greater: with equal area, the first window enumerated stays.
				if (flaeche <= groesstes) return true;
				groesstes = flaeche;
				bestes = h;
				bestesPid = pid;
				return true;
			}, IntPtr.Zero);
			_fenster = bestes;
			// No visible window found: the pid of any game process is still kept so Spielflaeche
			// and Vorn know the game is running.
			_pid = bestesPid != 0 ? bestesPid : kandidaten.First();
		}
		catch { _fenster = IntPtr.Zero; _pid = 0; }
		return _fenster;
	}


	/// Ein Spielprozess enthaelt "omsi" im Namen, der Launcher zaehlt nicht.
	internal static bool IstSpielName(string name)
   => name.Contains("omsi", StringComparison.OrdinalIgnoreCase)
		&& !name.Contains("launcher", StringComparison.OrdinalIgnoreCase);


	internal static bool Gefunden => _fenster != IntPtr.Zero;


	internal static IntPtr Handle => _fenster;


	/// Die Spielflaeche in Bildschirmkoordinaten, leer wenn nichts Brauchbares da ist.
	internal static Rectangle Spielflaeche()
	{
		var h = Fenster();
		if (h == IntPtr.Zero)
		{
			// Kein Fenster gefunden, aber das Spiel laeuft: der Hauptbildschirm.
			return _pid != 0 && Screen.PrimaryScreen is { } s ? s.Bounds : Rectangle.Empty;
		}
			
		try
		{
			if (!GetClientRect(h, out var r)) return Rectangle.Empty;
			// The client area's top-left converted to screen coordinates, so borders and title bar
			// are excluded.
			var punkt = new Punkt { X = r.L, Y = r.T };
			if (!ClientToScreen(h, ref punkt)) return Rectangle.Empty;
			var breite = r.R - r.L;
			var hoehe = r.B - r.T;
			// Tiny windows, such as a minimized one, give no usable area.
			if (breite < 200 || hoehe < 200) return Rectangle.Empty;
			return new Rectangle(punkt.X, punkt.Y, breite, hoehe);
		}
		catch { return Rectangle.Empty; }
	}


	/// Ob ein Fenster des Spiels im Vordergrund ist.
	internal static bool Vorn()
	{
		Fenster();
		if (_pid == 0) return false;
		try
		{
			var v = GetForegroundWindow();
			if (v == IntPtr.Zero) return false;
			GetWindowThreadProcessId(v, out var pid);
			if (pid == _pid) return true;
			// A foreground window from another game process also counts; a vanished pid makes this
			// throw and return false.
			using var proz = Process.GetProcessById((int)pid);
			if (!IstSpielName(proz.ProcessName)) return false;
			// Ein anderes Fenster des Spiels ist vorn: beim naechsten Mal neu suchen.
			_naechsteSuche = DateTime.MinValue;
			return true;
		}
		catch { return false; }
	}
}
