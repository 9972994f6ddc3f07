using TalvoBex.Ui.Dienste;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace TalvoBex.Ui.Teile;

public partial class Einstellungen : ComponentBase
{
    [Parameter] public EventCallback Zu { get; set; }
    [Inject] private IJSRuntime Js { get; set; } = default!;
    [Inject] private ChatDienst Dienst { get; set; } = default!;

    private string Meldung;

    // Was beim nächsten Senden mitgeht — und was die Zusammensetzung kostet.
    private string Steckbrief = "";
    private string Anleitung = "";
    private bool CodeOffen;
    private string MailMeldung;
    private bool Laeuft;

    // Voreinstellungen fürs nächste Gespräch: die KI und der Schutz.
    private string StandardModell = "claude";
    private string StandardAnon = "aus";
    /// <summary>Ob die eigene Anleitung eine bestimmte KI mit Namen anspricht —
    /// der Text geht an jede der KIs, darum wird davor gewarnt.</summary>
    private bool NenntEinenNamen =>
        new[] { "Claude", "ChatGPT", "GPT", "MIT.KI", "Cohnee" }
            .Any(n => Anleitung.Contains(n, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Was die Zusammensetzung auf den Tag hochgerechnet kostet — bei rund
    /// zwanzig Fragen am Tag, beim teuersten Anbieter.
    /// </summary>
    private static string TagesKosten(TalvoBex.Core.Aufwand a) =>
        Cent(a.Kosten.Where(k => !k.Kostenlos).Select(k => k.Cent)
            .DefaultIfEmpty(0).Max() * 20);

    /// <summary>Cent hinschreiben.</summary>
    private static string Cent(decimal cent)
    {
        // Any amount below one hundredth of a cent is shown as text, not as "0,00 Cent". Amounts
        // of 100 cents or more switch to euros, so 250 becomes "2,50 Euro". Replacing "." with ","
        // gives the German decimal sign.
        if (cent < 0.01m) return "unter 0,01 Cent";
        if (cent < 1) return Math.Round(cent, 2).ToString("0.00").Replace(".", ",") + " Cent";
        if (cent < 100) return Math.Round(cent, 1).ToString("0.0").Replace(".", ",") + " Cent";
        return Math.Round(cent / 100, 2).ToString("0.00").Replace(".", ",") + " Euro";
    }

    public const string SchluesselModell = "talvobex.modell";
    public const string SchluesselAnon = "talvobex.anon";
    public const string SchluesselSchrift = "talvobex.schrift";
    /// <summary>Vier Stufen, weil das Werkzeug an unterschiedlich gut
    /// bedienten Arbeitsplätzen läuft. Im Browser gespeichert, nicht in der
    /// Anwendung; sie ist pro Gerät, nicht pro Leserin.</summary>
    private string Schrift = "14";
    private TalvoBex.Core.Aufwand Aufwand;
    private bool AbmeldenFragen;
    private string Email = "";
    private string Code = "";

    private IReadOnlyList<TalvoBex.Core.Beobachtung> Gelernt = Array.Empty<TalvoBex.Core.Beobachtung>();

    protected override async Task OnInitializedAsync()
    {
        Steckbrief = Dienst.Steckbrief;
        Anleitung = Dienst.Anleitung;
        // Errors are swallowed on purpose, so the panel still opens. In that case Gelernt stays
        // empty and Aufwand stays null, and the markup shows "Wird berechnet …".
        try { Gelernt = await Dienst.GelerntAsync(); } catch { }
        try { Aufwand = await Dienst.AufwandAsync(); } catch { }
        // Gemerkte Voreinstellungen holen, sonst die der Anwendung.
        StandardModell = await Gemerkt(SchluesselModell) ?? Dienst.Modell;
        StandardAnon = await Gemerkt(SchluesselAnon) ?? "aus";
        Schrift = await Gemerkt(SchluesselSchrift) ?? "14";
    }

    /// <summary>Den im Browser gemerkten Wert holen — null, wenn keiner da ist
    /// oder der Aufruf scheitert.</summary>
    private async Task<string> Gemerkt(string name)
    {
        try
        {
            var v = await Js.InvokeAsync<string>("talvobex.gemerkt", name);
            return string.IsNullOrEmpty(v) ? null : v;
        }
        catch { return null; }
    }

    private async Task Sichern()
    {
        // IMMER im Browser merken — für künftige Fenster und fürs Neuladen.
        try
        {
            await Js.InvokeVoidAsync("talvobex.merken", SchluesselModell, StandardModell);
            await Js.InvokeVoidAsync("talvobex.merken", SchluesselAnon, StandardAnon);
        }
        catch { }

        // Auf die LAUFENDE Unterhaltung nur anwenden, solange keine da ist oder
        // sie noch leer ist. Ein laufendes Gespräch behält sein Modell. Und
        // Anonymisierung nur, wenn der Pflichtschutz nicht schon gilt.
        if (Dienst.Aktuell is null or { Beitraege: { Count: 0 } })
        {
            Dienst.Modell = StandardModell;
            // Anonymisation is set only when the user chose "an" and the service does not already
            // enforce it. AnonErzwungen itself is left untouched.
            Dienst.Anonymisieren = StandardAnon == "an" && !Dienst.AnonErzwungen;
        }
    }

    /// <summary>Schriftstufe sofort übernehmen UND merken.</summary>
    private async Task SchriftSetzen()
    {
        try
        {
            await Js.InvokeVoidAsync("talvobex.merken", SchluesselSchrift, Schrift);
            // The font-size key is also used as the name of the JS function that applies the size.
            // Renaming the constant therefore changes both the storage key and the function that
            // is called.
            await Js.InvokeVoidAsync(SchluesselSchrift, Schrift);
        }
        catch { }
    }

    private async Task Verwerfen(long id)
    {
        try
        {
            await Dienst.GelerntVerwerfenAsync(id);
            // Both the list and the cost are read again after discarding. Dropping a learned fact
            // changes what is sent with each question, so the cost figure changes too.
            Gelernt = await Dienst.GelerntAsync();
            Aufwand = await Dienst.AufwandAsync();
        }
        catch (Exception ex) { Meldung = "Das hat nicht geklappt: " + ex.Message; }
    }

    /// <summary>Code an die Adresse schicken.</summary>
    private async Task CodeAnfordern()
    {
        Laeuft = true;
        MailMeldung = null;
        try
        {
            // Email is trimmed before it is sent. CodePruefen trims it the same way, so both calls
            // use the same address.
            await Dienst.SteckbriefCodeAsync(Email.Trim());
            Code = "";
            CodeOffen = true;
        }
        catch (Exception ex) { MailMeldung = ex.Message; }
        finally { Laeuft = false; }
    }

    /// <summary>Code prüfen — und damit bestätigen, dass ihr die Adresse
    /// gehört. Dann gelten die Angaben, die unter dieser Adresse auf anderen
    /// Geräten liegen, auch hier.</summary>
    private async Task CodePruefen()
    {
        Laeuft = true;
        MailMeldung = null;
        try
        {
            var z = await Dienst.SteckbriefBestaetigenAsync(Email.Trim(), Code.Trim());
            CodeOffen = false;
            // Steckbrief is replaced only when stored data for this address was taken over.
            // Otherwise the text already in the field stays as it is.
            if (z.Uebernommen) Steckbrief = Dienst.Steckbrief;
            MailMeldung = z.Uebernommen
                ? "Adresse bestätigt — Ihre bisherigen Angaben wurden übernommen."
                : "Adresse bestätigt.";
        }
        catch (Exception ex) { MailMeldung = ex.Message; }
        finally { Laeuft = false; }
    }

    private async Task SteckbriefSichern()
    {
        Laeuft = true;
        Meldung = null;
        try
        {
            // Die Kostenanzeige muss die des GESPEICHERTEN Textes sein,
            // nicht die des alten.
            await Dienst.AufnahmeSichernAsync(Steckbrief.Trim(), Anleitung.Trim());
            Aufwand = await Dienst.AufwandAsync();
            Meldung = "Übernommen.";
        }
        catch (Exception ex) { Meldung = "Das hat nicht geklappt: " + ex.Message; }
        finally { Laeuft = false; }
    }

    private async Task SteckbriefNeu()
    {
        // Deleting the profile closes the panel straight away; nothing is asked again here.
        await Dienst.SteckbriefLoeschenAsync();
        await Zu.InvokeAsync();   // die Fragen kommen beim nächsten Mal von selbst
    }

    /// <summary>Alle Unterhaltungen auf diesem Gerät löschen. Der Steckbrief
    /// bleibt unberührt — das ist kein Teil der Unterhaltungen.</summary>
    private bool SicherLoeschen;

    private void AllesWeg()
    {
        // The confirmation is reset before deleting. This way the panel goes back to the single
        // button even if AllesLoeschen throws.
        SicherLoeschen = false;
        Dienst.AllesLoeschen();
    }

    private async Task Abmelden()
    {
        await Dienst.AbmeldenAsync();
        await Zu.InvokeAsync();
    }

    private Task Schliessen() => Zu.InvokeAsync();
}
