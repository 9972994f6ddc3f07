/*
 * Checks that choices the user makes persist where they should: the anonymisation flag set before
 * the first question, the local model clearing and then restoring it, stored defaults applied at
 * start and to every new conversation, image templates carrying their format and transparency, and
 * conversation titles taken from the question. Some tests call the service directly and others
 * click through the rendered Chat page.
 */
using Bunit;
using TalvoBex.Core;
using TalvoBex.Ui.Seiten;

namespace TalvoBex.Tests;

/// <summary>Was der Nutzer wählt, bleibt: Haken, Voreinstellungen, Vorlagen, Titel.</summary>
public class VorgabenTests
{
    [Fact]
    public async Task Haken_vor_der_ersten_Frage_geht_mit()
    {
        var u = new Umgebung();
        await u.Dienst.ModelleLadenAsync();
        u.Dienst.Anonymisieren = true;

        // The flag set before the first question must reach the chat request and stay set for the
        // next new conversation.
        await u.Dienst.SendenAsync("Frage an max@firma.de");

        Assert.True(u.Server.Leib("POST api/chat").GetProperty("anonymisieren").GetBoolean());
        Assert.True(u.Dienst.Anonymisieren);
        u.Dienst.NeueUnterhaltung();
        Assert.True(u.Dienst.Anonymisieren);
    }

    [Fact]
    public async Task Nur_lokal_nimmt_den_Haken_und_gibt_ihn_zurueck()
    {
        var u = new Umgebung();
        await u.Dienst.ModelleLadenAsync();
        u.Dienst.NeueUnterhaltung();
        u.Dienst.Anonymisieren = true;

        // The local model turns the flag off, and switching back to another model brings the
        // earlier choice back.
        u.Dienst.Modell = "openai";
        Assert.True(u.Dienst.Anonymisieren);
        u.Dienst.Modell = "lokal";
        Assert.False(u.Dienst.Anonymisieren);
        u.Dienst.Modell = "claude";
        Assert.True(u.Dienst.Anonymisieren);
    }

    [Fact]
    public async Task Voreinstellungen_gelten_nach_dem_Start_und_fuer_jede_neue_Unterhaltung()
    {
        var u = new Umgebung();
        var alt = new Unterhaltung { Titel = "Alte", Anbieter = "claude", Beitraege = { new() { Text = "x" } } };
        u.Speicher.Sichern(alt);
        using var ctx = u.Oberflaeche();
        // Stored defaults come back through talvobex.gemerkt, keyed by model and anonymisation,
        // and must be in effect once the page has started.
        ctx.JSInterop.Setup<string>("talvobex.gemerkt", "talvobex.modell").SetResult("openai");
        ctx.JSInterop.Setup<string>("talvobex.gemerkt", "talvobex.anon").SetResult("an");

        var cut = ctx.Render<Chat>();
        cut.WaitForAssertion(() => Assert.Equal(("openai", true), (u.Dienst.Modell, u.Dienst.Anonymisieren)));

        // Changing model and flag in the header affects only the current conversation; a new one
        // starts again from the defaults.
        cut.Find("header select").Change("claude");
        cut.Find("label.kopfhaken input").Change(false);
        await cut.Find("button.neu").ClickAsync(new());
        Assert.Equal(("openai", true), (u.Dienst.Modell, u.Dienst.Anonymisieren));

        // Eine geöffnete Unterhaltung behält ihr Modell und ihren Haken.
        cut.FindAll(".eintrag").Single(e => e.TextContent.Contains("Alte")).Click();
        // The old conversation was saved with Anbieter claude and no flag, so opening it restores
        // exactly those.
        Assert.Equal(("claude", false), (u.Dienst.Modell, u.Dienst.Anonymisieren));
    }

    [Theory]
    [InlineData("Symbol freigestellt", "quadrat", true)]
    [InlineData("Titelbild für einen Beitrag", "quer", false)]
    public async Task Vorlage_behaelt_Durchsichtigkeit_und_Format(string vorlage, string format, bool durchsichtig)
    {
        var u = new Umgebung();
        u.Server.Wege["POST api/bild"] = _ => Gegenstelle.Json("""{"bild":"iVBORw0KGgo="}""");
        using var ctx = u.Oberflaeche();
        var cut = ctx.Render<Chat>();
        cut.WaitForAssertion(() => Assert.Equal(3, u.Dienst.Modelle.Count));

        await cut.Find("button.neu.bild").ClickAsync(new());
        cut.FindAll("button.schalter").Single(b => b.TextContent == "Vorschläge").Click();
        // Picking a preset by its title sets the image format and transparency sent with the
        // request.
        await cut.FindAll("button.preset").Single(b => b.QuerySelector(".presettitel")!.TextContent == vorlage).ClickAsync(new());
        await cut.Find("button.senden").ClickAsync(new());

        cut.WaitForAssertion(() =>
        {
            var bild = u.Server.Leib("POST api/bild");
            Assert.Equal((format, durchsichtig), (bild.GetProperty("format").GetString(), bild.GetProperty("transparent").GetBoolean()));
        });
    }

    [Fact]
    public async Task Titel_kommt_aus_der_Frage_nicht_aus_dem_Anhang()
    {
        var u = new Umgebung();
        u.Server.Wege["POST api/anhang"] = _ => Gegenstelle.Json("""{"dateiname":"Vertrag.docx","text":"§ 1 Gegenstand"}""");
        // The attachment is added before the first question, so the title could come from either.
        await u.Dienst.AnhangHinzufuegenAsync([1], "Vertrag.docx");

        await u.Dienst.SendenAsync("Was steht in Paragraf 1?");

        Assert.Equal("Was steht in Paragraf 1?", u.Dienst.Aktuell!.Titel);
        // The saved history holds exactly this one conversation, with the question as its title.
        Assert.Equal("Was steht in Paragraf 1?", Assert.Single(u.Speicher.Laden()).Titel);
    }
}
