/*
 * Checks map-related readers against the fixture data: the tile and roadmap probes, TTR chains,
 * and the choice and reading of ticket packs by date.
 */
using JalbeRo;

using static JalbeRo.Tests.Testhilfe;

namespace JalbeRo.Tests;

public class KachelTtrTests
{
    [Fact]
    public void KachelProbe_alle_Faelle_stimmen() => Assert.Equal(0, KachelMass.Probe(null));

    // Der OMSI-Ordner sind die ausgedachten Dateien; ohne genannte Karte nimmt die Probe die mit
    // den wenigsten Kacheln, die Ringstadt, und zeichnet sie.
    [Fact]
    public void RoadmapProbe_zeichnet_die_kleinste_Karte()
    {
        Environment.SetEnvironmentVariable("JALBERO_OMSI_DIR", Daten());
        try
        {
            // An empty first argument leaves the map unnamed; Mitschreiben returns the probe's
            // code together with its console text.
            var (code, text) = Mitschreiben(() => RoadmapProbe.Laufen(new[] { "", NeueDatei("roadmap.png") }));
            Assert.True(code == 0, text);
            Assert.Contains("Karte: Ringstadt", text);
            Assert.Contains("4 Wegstuecke", text);
        }
        finally { Environment.SetEnvironmentVariable("JALBERO_OMSI_DIR", null); }
    }

    [Fact]
    public void Ttr_liest_je_Datei_eine_Kette_und_haelt_unlesbare_Eintraege_als_Luecke()
    {
        // Kaputt.ttr and the missing Fehlt.ttr add no chain, so only the two readable files
        // remain, in their given order.
        var ttr = Ttr.Laden(new[] { "Kaputt.ttr", "Linie1.ttr", "Linie2.ttr", "Fehlt.ttr" }
            .Select(d => Daten("maps", "Testkarte", "TTData", d)));

        Assert.NotNull(ttr);
        Assert.Equal(new[] { "Linie1", "Linie2" }, ttr!.Ketten.Select(k => k.Name));
        Assert.Equal(2, ttr.Zahl);
        // Gaps count as entries: the four pieces of Linie1, one of them (0, -1), plus the one of
        // Linie2 give 5.
        Assert.Equal(5, ttr.Eintraege);
        Assert.Equal(new[] { (1001u, 0), (1002u, 1), (0u, -1), (1004u, 0) }, ttr.Ketten[0].Stuecke);
        Assert.Equal(new[] { (2001u, 0) }, ttr.Ketten[1].Stuecke);
    }

    [Fact]
    public void Ttr_ohne_lesbaren_Eintrag_ist_null()
    {
        // A missing file and a file that is no TTR both yield null, not an empty result.
        Assert.Null(Ttr.Laden(new[] { Daten("maps", "Testkarte", "TTData", "Fehlt.ttr") }));
        Assert.Null(Ttr.Laden(new[] { Daten("maps", "Testkarte", "global.cfg") }));
    }

    [Fact]
    public void Ticketpack_waehlt_die_am_Tag_gueltige_Datei()
    {
        var karte = Daten("maps", "Testkarte");
        Assert.Equal("Mark.cfg", Path.GetFileName(Ticketpack.DateiFuer(Daten(), karte, new DateTime(1999, 5, 1))));
        // Die Datei ab 2001-06-01 fehlt: bis 2002 gilt weiter die ohne Beginn.
        Assert.Equal("Mark.cfg", Path.GetFileName(Ticketpack.DateiFuer(Daten(), karte, new DateTime(2001, 12, 31))));
        Assert.Equal("Euro.cfg", Path.GetFileName(Ticketpack.DateiFuer(Daten(), karte, new DateTime(2002, 1, 1, 8, 0, 0))));
        // A map folder that does not exist gives an empty path instead of an exception.
        Assert.Equal("", Ticketpack.DateiFuer(Daten(), Daten("maps", "Fehlt"), DateTime.Now));
    }

    [Fact]
    public void Ticketpack_liest_die_Fahrscheine_in_ihrer_Reihenfolge_und_wiegt_den_Mittelpreis()
    {
        var scheine = Ticketpack.Lesen(Daten("TicketPacks", "Euro.cfg"));

        Assert.Equal(new[] { "Einzelfahrschein", "Kurzstrecke", "Monatskarte", "Tageskarte" }, scheine.Select(f => f.Name));
        Assert.Equal(2.10f, scheine[0].Preis);
        Assert.Equal(0f, scheine[3].Preis);
        // (2,10*0,6 + 1,20*0,3 + 0*0,1) / 1,0; die Monatskarte mit Anteil 0 zaehlt nicht.
        Assert.Equal(1.62f, Ticketpack.Mittelpreis(scheine), 3);
        // A list whose total share is 0 yields a mean of 0.
        Assert.Equal(0f, Ticketpack.Mittelpreis(new List<Fahrschein> { new("Frei", 5f, 0f) }));
        // A missing pack file gives an empty list.
        Assert.Empty(Ticketpack.Lesen(Daten("TicketPacks", "Fehlt.cfg")));
    }
}
