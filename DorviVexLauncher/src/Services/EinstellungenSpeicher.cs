/*
 * Loads and saves Einstellungen as indented JSON in einstellungen.json, inside the Ordner folder
 * under the ApplicationData special folder. Laden never throws. A missing file, a read or parse
 * error, or a JSON null all give fresh defaults. Speichern creates the folder first, logs any
 * failure through Protokoll.Fehler, and reports success as a bool.
 */
using System;
using System.IO;
using System.Text.Json;
using DorviVex.Launcher.Models;

namespace DorviVex.Launcher.Services
{
    public static class EinstellungenSpeicher
    {
        public static string Ordner { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenteRel");
        private static string Datei => Path.Combine(Ordner, "einstellungen.json");

        public static Einstellungen Laden()
        {
            try
            {
                if (File.Exists(Datei))
                    return JsonSerializer.Deserialize<Einstellungen>(File.ReadAllText(Datei)) ?? new Einstellungen();
            }
            catch { }
            return new Einstellungen();
        }

        public static bool Speichern(Einstellungen e)
        {
            try
            {
                Directory.CreateDirectory(Ordner);
                File.WriteAllText(Datei, JsonSerializer.Serialize(e, new JsonSerializerOptions { WriteIndented = true }));
                return true;
            }
            catch (Exception ex)
            {
                Protokoll.Fehler("Einstellungen speichern", ex);
                return false;
            }
        }
    }
}
