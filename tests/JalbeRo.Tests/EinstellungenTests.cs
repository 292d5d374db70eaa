/*
 * Checks that Settings writes saved keys to its file, merges separate saves and forgets them
 * again, and that Secret round-trips a password without keeping it in readable form.
 */
using JalbeRo;

namespace JalbeRo.Tests;

public class EinstellungenTests
{
    [Fact]
    public void Gespeichertes_steht_in_der_Datei_und_wird_wieder_gelesen()
    {
        // A fresh suffix keeps these keys apart from real settings and lets Vergessen remove
        // exactly them; once they are gone, a second Vergessen returns false.
        var endung = "_test" + Guid.NewGuid().ToString("N");
        Settings.Save(new() { ["a" + endung] = "eins" });
        Settings.Save(new() { ["b" + endung] = "zwei" });
        try
        {
            Assert.Contains("a" + endung, File.ReadAllText(Settings.Datei));
            Assert.Equal("eins", Settings.Get("a" + endung, "x"));
            Assert.Equal("zwei", Settings.Get("b" + endung, "x"));
            Assert.Equal("vorgabe", Settings.Get("c" + endung, "vorgabe"));
        }
        finally { Settings.Vergessen(endung); }
        Assert.Equal("x", Settings.Get("a" + endung, "x"));
        Assert.False(Settings.Vergessen(endung));
    }

    [Fact]
    public void Secret_gibt_das_Passwort_zurueck_ohne_es_zu_speichern()
    {
        var geschuetzt = Secret.Protect("geheim123");
        Assert.DoesNotContain("geheim123", geschuetzt);
        Assert.Equal("geheim123", Secret.Unprotect(geschuetzt));
    }

    [Theory]
    [InlineData("")]
    [InlineData("kein-base64!")]
    [InlineData("AAAAAAAAAAAAAAAA")]
    public void Secret_unlesbares_gibt_leer(string text) => Assert.Equal("", Secret.Unprotect(text));
}
