/*
 * Decodes a text file by its byte order mark, else as strict UTF-8, else as Latin1; Zeilen splits
 * the result into lines.
 */
using System.IO;
using System.Text;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Liest Omsis Textdateien: mit BOM nach dessen Kodierung, sonst UTF-8 und ersatzweise Latin1.
/// </summary>
public static class OmsiText
{
    /// <summary>
    /// Dropping carriage returns lets CRLF and LF files split alike.
    /// </summary>
    public static string[] Zeilen(string pfad) =>
        Lesen(pfad).Replace("\r", "").Split('\n');

    public static string Lesen(string pfad)
    {
        var b = File.ReadAllBytes(pfad);
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        // Strict UTF-8 throws on invalid bytes, so Latin1 files fall back instead of gaining
        // replacement characters.
        try { return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(b); }
        catch (DecoderFallbackException) { return Encoding.Latin1.GetString(b); }
    }
}
