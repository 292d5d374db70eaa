using System;
using System.Diagnostics;
using System.IO;

namespace JalbeRo;

/// <summary>
/// Prueft, ob die 32-Bit-Laufzeit .NET 6 vorhanden ist, und spielt sie
/// sonst still aus dem mitgelieferten Installer ein.
/// </summary>
public static class RuntimeInstaller
{
	public static bool HasNet6X86()
	{
		try
		{
			// Only the 32-bit install under Program Files (x86) counts; a 64-bit runtime does not
			// satisfy the check.
			var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "dotnet", "shared", "Microsoft.NETCore.App");
			if (!Directory.Exists(root)) return false;
			foreach (var dir in Directory.GetDirectories(root))
			{
				// Any version folder starting with "6." counts, whatever the patch level.
				if (Path.GetFileName(dir).StartsWith("6.")) return true;
			}
			return false;
		}
		catch { return false; }
	}


	/// Prueft und spielt im Zweifel still ein. Fehlt der mitgelieferte
	/// Installer neben dem Programm, wird das nur gemeldet.
	public static string EnsureInstalled()
	{
		if (HasNet6X86()) return "vorhanden";
		var inst = Path.Combine(AppContext.BaseDirectory, "dotnet-runtime-6.0-win-x86.exe");
		if (!File.Exists(inst)) return "Installer fehlt";
		try
		{
			// /passive shows progress without prompts; /norestart stops the installer from
			// rebooting on its own.
			var p = new ProcessStartInfo(inst, "/install /passive /norestart") { UseShellExecute = true };
			Process.Start(p)?.WaitForExit();
			// Checked again afterwards, since the exit code is not read.
			return HasNet6X86() ? "installiert" : "unklar";
		}
		catch (Exception ex) { return "fehlgeschlagen: " + ex.Message; }
	}
}
