namespace JalbeRo;

/// <summary>
/// Schaltet den Funkspruch zu einem Anlass von selbst an, solange er für
/// genau diesen Anlass nicht von Hand weggedrückt wurde.
/// </summary>
sealed class FunkWecker
{
    /// <summary>Wurde der Funkspruch von selbst angeschaltet?</summary>
    public bool VonSelbstAuf { get; private set; }

    /// <summary>
    /// Holds the occasion for which the message was dismissed; an empty string means no occasion is
    /// remembered.
    /// </summary>
    private string _weggedrueckt = "";

    /// <param name="funkAn">Ist der Funkspruch gerade an?</param>
    /// <param name="anlass">Der aktuelle Anlass, oder "" ohne Anlass</param>
    /// <returns>Soll der Funkspruch an sein?</returns>
    public bool Schritt(bool funkAn, string anlass)
    {
        // Kein Anlass: was von selbst aufging, geht wieder zu.
        if (anlass.Length == 0)
        {
            // Leaving all occasions clears the dismissal, so the same occasion returning later
            // opens the message again.
            _weggedrueckt = "";
            if (VonSelbstAuf)
            {
                // Only a message that opened by itself is closed here; one switched on by hand
                // stays on.
                VonSelbstAuf = false;
                return false;
            }
            return funkAn;
        }

        // Ausgeschaltet und nicht für diesen Anlass weggedrückt: von selbst an.
        if (!funkAn && anlass != _weggedrueckt)
        {
            VonSelbstAuf = true;
            return true;
        }
        return funkAn;
    }

    /// <summary>Die Taste schaltet um und merkt sich, zu welchem Anlass weggedrückt wurde.</summary>
    public bool F6(bool funkAn, string anlass)
    {
        // Any key press counts as a manual action, so an empty occasion can no longer close the
        // message later.
        VonSelbstAuf = false;
        if (funkAn)
        {
            _weggedrueckt = anlass;
            return false;
        }
        // Von Hand wieder an: nichts mehr als weggedrückt merken.
        _weggedrueckt = "";
        return true;
    }
}
