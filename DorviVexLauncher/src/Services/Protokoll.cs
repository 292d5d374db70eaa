using System;
using System.IO;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Schreibt, was im Launcher-Programm schiefging, in eine eigene Datei im Speicherordner.
/// </summary>
public static class Protokoll
{
    private const long Hoechstgroesse = 512 * 1024;
    private static readonly object Schloss = new();

    public static string Datei => Path.Combine(EinstellungenSpeicher.Ordner, "launcher-log.txt");

    public static void Schreiben(string text)
    {
        try
        {
            // The lock keeps the size check, the delete and the append from interleaving between
            // threads.
            lock (Schloss)
            {
                Directory.CreateDirectory(EinstellungenSpeicher.Ordner);
                // Once the file exceeds 512 KiB (524288 bytes), it is deleted whole before the
                // next line is written, so older entries are lost.
                if (File.Exists(Datei) && new FileInfo(Datei).Length > Hoechstgroesse)
                    File.Delete(Datei); // das ältere löschen, nicht einsortieren
                File.AppendAllText(Datei, $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss}  {text}{System.Environment.NewLine}");
            }
        }
        catch
        {
            // Protokollieren darf nie das kaputtmachen, was es protokolliert.
        }
    }

    public static void Fehler(string wobei, Exception ex) => Schreiben($"FEHLER bei {wobei}: {ex}");
}
