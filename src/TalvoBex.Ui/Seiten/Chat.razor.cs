/*
 * Renders the whole chat page as a hand-built Blazor render tree and turns clicks, key presses and
 * file picks into calls on the injected ChatDienst and DokumentDienst. Rendering has two modes:
 * while the service reports access as refused (Dienst.Freigegeben is false), only the e-mail and
 * code form is drawn; otherwise a sidebar of conversations, a header, optional dialogs, the
 * message history and the input footer are drawn. Event handlers change this component's fields or
 * the service's state, and a later render shows the result. Re-renders are also triggered from
 * outside: by the service's Geaendert event, and by a 250 ms timer that redraws only while a
 * request runs. Browser-side work goes through JavaScript helpers: remembered settings, clipboard,
 * dictation and scrolling. Dispose detaches both triggers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TalvoBex.Core;
using TalvoBex.Ui.Dienste;
using TalvoBex.Ui.Teile;
using Microsoft.JSInterop;

namespace TalvoBex.Ui.Seiten;

#nullable disable warnings

/// <summary>
/// Served at the root route. Each fragment method opens and closes its own elements with fixed
/// sequence-number ranges, so the renderer can diff repeated renders position by position: frame 0
/// and the 100s for the list, 200s for main, 300s for the header, 400s for dialogs, 500 to 850 for
/// the history, 1000s for input and 3000s for the unlock form.
/// </summary>
[Route("/")]
public class Chat : ComponentBase, IDisposable
{
    /// <summary>
    /// Holds conversations, models, attachments, quotas, access state and the running request; most
    /// rendering reads straight from it.
    /// </summary>
    [Inject] private ChatDienst Dienst { get; set; } = null!;
    [Inject] private IJSRuntime Js { get; set; } = null!;
    /// <summary>
    /// Turns an answer's text or a generated image into a downloadable document; used only by the
    /// save buttons.
    /// </summary>
    [Inject] private DokumentDienst Dokumente { get; set; } = null!;

    /// <summary>
    /// Storage key under which the sidebar's open or closed state is remembered as "1" or "0",
    /// written by ListeUmschalten and read once after the first render.
    /// </summary>
    private const string ListeSchluessel = "talvobex.liste";

    /// <summary>
    /// Two-way bound to the main textarea; Senden empties it before the request is awaited, so the
    /// field clears at once.
    /// </summary>
    private string Frage = "";
    private string Suchbegriff = "";
    private bool ListeOffen = true;
    /// <summary>
    /// Guards the one-time read of remembered settings in OnAfterRenderAsync.
    /// </summary>
    private bool ListeGeladen;
    private ElementReference VerlaufBereich;
    private ElementReference Eingabefeld;
    /// <summary>
    /// Created at the end of OnInitializedAsync, so it stays null if initialisation fails earlier;
    /// Dispose tolerates that.
    /// </summary>
    private Timer _ticker;
    /// <summary>
    /// Whether the history was scrolled to its end when the last idle render happened; while a
    /// request runs, auto-scrolling follows only when this is true. It starts true, so the first
    /// answer scrolls along.
    /// </summary>
    private bool WarAmEnde = true;

    /// <summary>
    /// Dictation has three states: idle (both flags false), recording (Diktiert) and transcribing
    /// (Erkennt); DiktatUmschalten moves between them.
    /// </summary>
    private bool Diktiert;
    /// <summary>
    /// Local error line; shown only when the service's own Fehler is null.
    /// </summary>
    private string Fehlermeldung;
    private bool Erkennt;
    /// <summary>
    /// Set while an attachment is read or a document or image is saved; it disables every save
    /// button meanwhile.
    /// </summary>
    private bool Speichert;
    private bool HilfeOffen;
    private bool EinstellungenOffen;
    /// <summary>
    /// Unlock form stage: false shows the e-mail step, true the code step.
    /// </summary>
    private bool FreiCodeOffen;
    /// <summary>
    /// Set while an unlock request is in flight; it disables the unlock inputs and buttons and
    /// changes their captions.
    /// </summary>
    private bool FreiLaeuft;
    private string FreiFehler;
    private string FreiEmail = "";
    private string FreiCode = "";

    // Assistenten-Dialog.
    private bool AssistentOffen;
    /// <summary>
    /// Null means the assistant dialog is still asking for the wish; non-null means the follow-up
    /// questions are shown with their chosen options.
    /// </summary>
    private Assistentfragen Fragen;
    private string Wunsch = "";

    /// <summary>
    /// Was die angehängte Datei hergibt, mit Vorschlägen, was sich damit machen lässt.
    /// </summary>
    private Dateiideen Ideen;

    /// <summary>
    /// The answer whose copy button shows the confirmation; compared by reference, so only that one
    /// post changes its caption.
    /// </summary>
    private Beitrag Kopiert;
    /// <summary>
    /// The answer whose critique panel is open; null means no panel is open.
    /// </summary>
    private Beitrag KritikAn;
    private string Kritik = "";
    /// <summary>
    /// The improved-question suggestion for KritikAn; while null, the panel shows the critique text
    /// field instead.
    /// </summary>
    private Formulierungshilfe Rat;

    // Modus: eine Antwort als Text oder ein Bild?
    private bool Bildmodus;
    private bool PresetsOffen;
    /// <summary>
    /// Preset tab: "g" selects the business group and any other value the personal group; the tab
    /// buttons set only "g" or "p".
    /// </summary>
    private string PresetGruppe = "g";
    /// <summary>
    /// Note from the last chosen preset; Senden clears it when an image is requested.
    /// </summary>
    private string PresetHinweis;

    private bool Transparent;
    private string Format = "quadrat";
    private string Qualitaet = "auto";
    /// <summary>
    /// Initialised through the field, so the property setter, which overwrites Format and
    /// Transparent, does not run at construction and those two keep their own initial values.
    /// </summary>
    private string _stilName = Bildstil.Alle[0].Name;
    /// <summary>
    /// Own images for image generation, as raw bytes with the picked file name. VorlageWaehlen
    /// keeps at most eight, and Senden hands a copy to the service and then empties the list.
    /// </summary>
    private readonly List<(byte[] Daten, string Name)> Vorlagen = new();
    /// <summary>
    /// Cache from image file name to a data URL, filled by BildQuelle, so each generated image is
    /// read from disk once per component instance.
    /// </summary>
    private readonly Dictionary<string, string> _bilder = new();
    /// <summary>
    /// File names of images currently shown enlarged; Umschalten toggles membership.
    /// </summary>
    private readonly HashSet<string> Gross = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Compared with false rather than negated, because Freigegeben is nullable: null, meaning
        // not yet checked, still draws the main layout, and only an explicit refusal shows the
        // unlock form.
        if (Dienst.Freigegeben == false)
        {
            FreischaltungZeichnen(builder);
            return;
        }

        // The inline style carries the brand colours as CSS variables (see Farben), so all styling
        // below can refer to them.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rahmen");
        builder.AddAttribute(2, "style", Farben);
        ListeZeichnen(builder);
        builder.OpenElement(200, "main");
        builder.AddAttribute(201, "class", "haupt");
        KopfZeichnen(builder);

        // Both callbacks of the recording dialog only re-render; whether it stays open depends on
        // Dienst.AufnahmeOffen, which this component does not change.
        if (Dienst.AufnahmeOffen)
        {
            builder.OpenComponent<Aufnahme>(400);
            builder.AddComponentParameter(401, "Pflicht", Dienst.AufnahmePflicht);
            builder.AddComponentParameter(402, "Fertig", EventCallback.Factory.Create(this, StateHasChanged));
            builder.AddComponentParameter(403, "Verschoben", EventCallback.Factory.Create(this, StateHasChanged));
            builder.CloseComponent();
        }

        if (EinstellungenOffen)
        {
            builder.OpenComponent<Einstellungen>(404);
            // Closing the settings dialog only clears the flag; the next render leaves the
            // component out.
            builder.AddComponentParameter(405, "Zu", EventCallback.Factory.Create(this, () => EinstellungenOffen = false));
            builder.CloseComponent();
        }

        if (HilfeOffen)
        {
            builder.OpenComponent<Hilfe>(406);
            builder.AddComponentParameter(407, "Name", Dienst.Marke.Name);
            builder.AddComponentParameter(408, "Zu", EventCallback.Factory.Create(this, () => HilfeOffen = false));
            builder.CloseComponent();
        }

        VerlaufZeichnen(builder);
        EingabeZeichnen(builder);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Emits a two-way binding. The value attribute goes at sequenz and the event binder at sequenz
    /// + 1, so every caller leaves the following number unused (for example 3023 and 3024, then
    /// 3025). SetUpdatesAttributeName tells the renderer that the event changes "value", so its
    /// record of the attribute follows what the user typed and the next diff does not overwrite the
    /// input.
    /// </summary>
    private void Binden(RenderTreeBuilder builder, int sequenz, string ereignis, string wert, Action<string> setzen)
    {
        builder.AddAttribute(sequenz, "value", BindConverter.FormatValue(wert));
        builder.AddAttribute(sequenz + 1, ereignis, EventCallback.Factory.CreateBinder(this, setzen, wert));
        builder.SetUpdatesAttributeName("value");
    }

    /// <summary>
    /// Draws the access form: the brand plaque and name, then either the e-mail step or the code
    /// step, and below them at most one error line.
    /// </summary>
    private void FreischaltungZeichnen(RenderTreeBuilder builder)
    {
        builder.OpenElement(3000, "div");
        builder.AddAttribute(3001, "class", "gesperrt");
        builder.AddAttribute(3002, "style", Farben);
        builder.OpenComponent<Plakette>(3003);
        builder.AddComponentParameter(3004, "Gross", true);
        builder.CloseComponent();
        builder.OpenElement(3005, "h1");
        builder.AddContent(3006, Dienst.Marke.Name);
        builder.CloseElement();

        // Code step: shows the address the code was sent to and a code field bound to FreiCode.
        // Enter or the button confirms.
        if (FreiCodeOffen)
        {
            builder.OpenElement(3010, "p");
            builder.AddAttribute(3011, "class", "hilfe");
            builder.AddContent(3012, "Wir haben sechs Ziffern an ");
            builder.OpenElement(3013, "strong");
            builder.AddContent(3014, FreiEmail);
            builder.CloseElement();
            builder.AddContent(3015, " geschickt. Sie gelten zehn Minuten. Nichts angekommen? Bitte auch im Spam-Ordner nachsehen.");
            builder.CloseElement();

            builder.OpenElement(3016, "input");
            builder.AddAttribute(3017, "class", "freifeld codefeld");
            builder.AddAttribute(3018, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, FreiTasteCode));
            builder.AddAttribute(3019, "inputmode", "numeric");
            // The field accepts up to seven characters, while confirming needs at least six once
            // the input is trimmed; for example " 123456" gives six characters after trimming and
            // is accepted.
            builder.AddAttribute(3020, "maxlength", "7");
            builder.AddAttribute(3021, "placeholder", "000000");
            builder.AddAttribute(3022, "disabled", FreiLaeuft);
            Binden(builder, 3023, "oninput", FreiCode, wert => FreiCode = wert);
            builder.CloseElement();

            builder.OpenElement(3025, "button");
            builder.AddAttribute(3026, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FreiBestaetigen));
            builder.AddAttribute(3027, "disabled", FreiLaeuft || FreiCode.Trim().Length < 6);
            // The caption depends on the mode: public installations say "Anmelden", others
            // "Freischalten".
            builder.AddContent(3028, FreiLaeuft ? "Einen Moment …" : Dienst.Oeffentlich ? "Anmelden" : "Freischalten");
            builder.CloseElement();

            builder.OpenElement(3029, "button");
            builder.AddAttribute(3030, "class", "leise");
            // Going back to the e-mail step keeps FreiEmail and FreiCode as they are; a new code
            // request clears FreiCode.
            builder.AddAttribute(3031, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FreiCodeOffen = false));
            builder.AddAttribute(3032, "disabled", FreiLaeuft);
            builder.AddContent(3033, "Andere Adresse");
            builder.CloseElement();
        }
        else
        {
            // The intro text differs by mode: the public mode mentions a daily quota, the other
            // mode asks for a work address.
            if (Dienst.Oeffentlich)
            {
                builder.AddMarkupContent(3040, "<p class=\"hilfe\">Registrieren Sie sich einmalig mit Ihrer E-Mail-Adresse. Ein Kennwort brauchen Sie nicht — Sie bekommen sechs Ziffern zugeschickt und tippen die ein. Die Nutzung ist kostenlos, mit einem täglichen Kontingent.</p>");
            }
            else
            {
                builder.AddMarkupContent(3041, "<p class=\"hilfe\">Bitte melden Sie sich einmalig mit Ihrer dienstlichen E-Mail-Adresse an. Ein Kennwort brauchen Sie nicht — Sie bekommen sechs Ziffern zugeschickt und tippen die ein.</p>");
            }

            builder.OpenElement(3042, "input");
            builder.AddAttribute(3043, "class", "freifeld");
            builder.AddAttribute(3044, "type", "email");
            builder.AddAttribute(3045, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, FreiTasteEmail));
            builder.AddAttribute(3046, "placeholder", Dienst.Oeffentlich ? "ihre.adresse@beispiel.de" : "vorname.nachname@firma.de");
            builder.AddAttribute(3047, "disabled", FreiLaeuft);
            Binden(builder, 3048, "oninput", FreiEmail, wert => FreiEmail = wert);
            builder.CloseElement();

            // Only the public mode shows the terms checkbox. It is bound to Dienst.Einverstanden
            // through a boolean binder, and SetUpdatesAttributeName("checked") keeps the
            // renderer's view of the box in step with clicks.
            if (Dienst.Oeffentlich)
            {
                builder.OpenElement(3050, "label");
                builder.AddAttribute(3051, "class", "zustimmung");
                builder.OpenElement(3052, "input");
                builder.AddAttribute(3053, "type", "checkbox");
                builder.AddAttribute(3054, "disabled", FreiLaeuft);
                builder.AddAttribute(3055, "checked", BindConverter.FormatValue(Dienst.Einverstanden));
                builder.AddAttribute(3056, "onchange", EventCallback.Factory.CreateBinder(this, wert => Dienst.Einverstanden = wert, Dienst.Einverstanden));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.OpenElement(3057, "span");
                builder.AddContent(3058, "Ich stimme den ");
                builder.OpenElement(3059, "a");
                builder.AddAttribute(3060, "href", Dienst.Nutzung);
                builder.AddAttribute(3061, "target", "_blank");
                builder.AddContent(3062, "Nutzungsbedingungen");
                builder.CloseElement();
                builder.AddContent(3063, " zu und habe den ");
                builder.OpenElement(3064, "a");
                builder.AddAttribute(3065, "href", Dienst.Datenschutz);
                builder.AddAttribute(3066, "target", "_blank");
                builder.AddContent(3067, "Datenschutzhinweis");
                builder.CloseElement();
                builder.AddContent(3068, " gelesen.");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(3070, "button");
            builder.AddAttribute(3071, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FreiCodeAnfordern));
            // The request button needs a non-blank address and, in public mode, consent; it is
            // disabled while a request runs.
            builder.AddAttribute(3072, "disabled", FreiLaeuft || string.IsNullOrWhiteSpace(FreiEmail)
                                                   || (Dienst.Oeffentlich && !Dienst.Einverstanden));
            builder.AddContent(3073, FreiLaeuft ? "Wird verschickt …"
                                    : Dienst.Oeffentlich ? "Registrieren" : "Code anfordern");
            builder.CloseElement();
        }

        // The form's own error takes priority. The service's Freigabegrund is shown only when
        // there is no such error and only in the e-mail step.
        if (FreiFehler is { Length: > 0 } fehler)
        {
            builder.OpenElement(3080, "p");
            builder.AddAttribute(3081, "class", "grund");
            builder.AddContent(3082, fehler);
            builder.CloseElement();
        }
        else if (Dienst.Freigabegrund is { Length: > 0 } grund && !FreiCodeOffen)
        {
            builder.OpenElement(3083, "p");
            builder.AddAttribute(3084, "class", "grund");
            builder.AddContent(3085, grund);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the sidebar: buttons for a new chat and a new image chat, the search box, then one
    /// entry per conversation that Dienst.Suchen returns for the current search text. The CSS class
    /// "offen" or "zu" lets the stylesheet show or hide it.
    /// </summary>
    private void ListeZeichnen(RenderTreeBuilder builder)
    {
        builder.OpenElement(100, "aside");
        builder.AddAttribute(101, "class", "liste " + (ListeOffen ? "offen" : "zu"));
        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "listenkopf");
        builder.OpenElement(104, "button");
        builder.AddAttribute(105, "class", "neu");
        builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Neu));
        builder.AddContent(107, "Neue Unterhaltung");
        builder.CloseElement();
        builder.OpenElement(108, "button");
        builder.AddAttribute(109, "class", "neu bild");
        builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BildStarten));
        builder.AddAttribute(111, "title", "Neue Unterhaltung, in der aus Ihrer Beschreibung ein Bild wird");
        builder.AddContent(112, "Bild erzeugen");
        builder.CloseElement();
        builder.OpenElement(113, "input");
        builder.AddAttribute(114, "class", "suche");
        builder.AddAttribute(115, "placeholder", "Suchen …");
        Binden(builder, 116, "oninput", Suchbegriff, wert => Suchbegriff = wert);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "eintraege");
        // Each entry's click handler captures its own loop variable u, so clicking opens exactly
        // that conversation.
        foreach (var u in Dienst.Suchen(Suchbegriff))
        {
            builder.OpenElement(122, "div");
            // The entry is marked active by reference identity with the service's current
            // conversation.
            builder.AddAttribute(123, "class", "eintrag " + (ReferenceEquals(u, Dienst.Aktuell) ? "aktiv" : ""));
            builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Oeffnen(u)));
            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "class", "eintragtitel");
            builder.AddContent(127, u.Titel);
            builder.CloseElement();
            builder.OpenElement(128, "div");
            builder.AddAttribute(129, "class", "eintragfuss");
            builder.OpenElement(130, "span");
            // Day, month and time without a year, for example "07.03. 14:05".
            builder.AddContent(131, u.Geaendert.ToString("dd.MM. HH:mm"));
            builder.CloseElement();
            // The cost appears only when the conversation has cost anything; zero-cost
            // conversations show just the date.
            if (u.SummeEuro > 0)
            {
                builder.OpenElement(132, "span");
                builder.AddContent(133, Cent(u.SummeEuro));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(134, "button");
            builder.AddAttribute(135, "class", "weg");
            builder.AddAttribute(136, "title", "Löschen");
            // The delete button stops the click from propagating, otherwise the enclosing entry's
            // onclick would also open the conversation being deleted.
            builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Dienst.Loeschen(u)));
            builder.AddEventStopPropagationAttribute(138, "onclick", true);
            builder.AddContent(139, "×");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Searches a second time with the same term only to decide whether the "nothing yet" note
        // is shown.
        if (!Dienst.Suchen(Suchbegriff).Any())
        {
            builder.AddMarkupContent(140, "<p class=\"leer\">Noch nichts vorhanden.</p>");
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the header: sidebar toggle, plaque, brand and conversation title, anonymisation
    /// switch, quota badge, model picker, and the settings and help buttons.
    /// </summary>
    private void KopfZeichnen(RenderTreeBuilder builder)
    {
        builder.OpenElement(300, "header");
        builder.AddAttribute(301, "class", "kopf");
        builder.OpenElement(302, "button");
        builder.AddAttribute(303, "class", "klapp");
        builder.AddAttribute(304, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ListeUmschalten));
        builder.AddAttribute(305, "title", ListeOffen ? "Gespräche ausblenden" : "Gespräche einblenden");
        builder.AddContent(306, "☰");
        builder.CloseElement();
        builder.OpenComponent<Plakette>(307);
        builder.CloseComponent();
        builder.OpenElement(308, "div");
        builder.AddAttribute(309, "class", "kopftitel");
        builder.OpenElement(310, "strong");
        builder.AddContent(311, Dienst.Marke.Name);
        builder.CloseElement();
        builder.OpenElement(312, "span");
        builder.AddContent(313, Dienst.Aktuell?.Titel);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(314, "label");
        builder.AddAttribute(315, "class", "haken kopfhaken");
        builder.AddAttribute(316, "title", AnonHinweis);
        builder.OpenElement(317, "input");
        builder.AddAttribute(318, "type", "checkbox");
        // The box shows as ticked whenever anonymisation is forced or required, whatever the
        // user's own choice is. It is locked in those two cases and in image mode, where the
        // user's choice is shown but cannot be changed.
        builder.AddAttribute(319, "checked", Dienst.AnonErzwungen || Dienst.AnonPflicht || Dienst.Anonymisieren);
        builder.AddAttribute(320, "disabled", Dienst.AnonErzwungen || Dienst.AnonPflicht || Bildmodus);
        // For a checkbox, the change event's Value is a bool; a missing value is treated as
        // unticked.
        builder.AddAttribute(321, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => Dienst.Anonymisieren = (bool)(e.Value ?? false)));
        builder.CloseElement();
        builder.AddMarkupContent(322, "<span>Anonymisiert senden</span>");
        builder.CloseElement();

        // Hidden when there is no quota information or no limit applies (see KontingentAnzeige);
        // the "knapp" class marks a quota at 80% or more used.
        if (KontingentAnzeige is { } kontingent)
        {
            builder.OpenElement(323, "span");
            builder.AddAttribute(324, "class", "kontingent " + (kontingent.Knapp ? "knapp" : ""));
            builder.AddAttribute(325, "title", kontingent.Hinweis);
            builder.AddContent(326, kontingent.Knopf);
            builder.CloseElement();
        }

        builder.OpenElement(330, "select");
        // Once the conversation has posts, the model is locked (ModellFest); the title then
        // explains that a new conversation is needed to change it.
        builder.AddAttribute(331, "disabled", ModellFest);
        builder.AddAttribute(332, "title", ModellFest
            ? "Innerhalb einer Unterhaltung bleibt das Modell gleich. Für ein anderes Modell bitte eine neue Unterhaltung beginnen."
            : "Wer antwortet");
        // Two-way bound to Dienst.Modell on change; the options list every entry of Dienst.Modelle
        // by value and display name.
        Binden(builder, 333, "onchange", Dienst.Modell, wert => Dienst.Modell = wert);
        foreach (var modell in Dienst.Modelle)
        {
            builder.OpenElement(335, "option");
            builder.AddAttribute(336, "value", modell.Wert);
            builder.AddContent(337, modell.Name);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(340, "button");
        builder.AddAttribute(341, "class", "frage");
        builder.AddAttribute(342, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EinstellungenOffen = true));
        builder.AddAttribute(343, "title", "Einstellungen — Profil, Modell, Schriftgröße");
        builder.AddContent(344, "⚙");
        builder.CloseElement();
        builder.OpenElement(345, "button");
        builder.AddAttribute(346, "class", "frage");
        builder.AddAttribute(347, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HilfeOffen = true));
        builder.AddAttribute(348, "title", "Anleitung — was die Anwendung kann und welches Modell wann passt");
        builder.AddContent(349, "?");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the scrollable history: the welcome block or the posts, then, while a request runs,
    /// its progress steps and an abort button, and finally warnings and at most one error. Its
    /// element reference is captured for the scroll helpers in OnAfterRenderAsync.
    /// </summary>
    private void VerlaufZeichnen(RenderTreeBuilder builder)
    {
        builder.OpenElement(500, "div");
        builder.AddAttribute(501, "class", "verlauf");
        builder.AddElementReferenceCapture(502, bereich => VerlaufBereich = bereich);

        // With no conversation or an empty one, a welcome is shown whose text depends on whether
        // image mode is active.
        if (Dienst.Aktuell is null || Dienst.Aktuell.Beitraege.Count == 0)
        {
            builder.OpenElement(503, "div");
            builder.AddAttribute(504, "class", "willkommen");
            builder.OpenComponent<Plakette>(505);
            builder.AddComponentParameter(506, "Gross", true);
            builder.CloseComponent();
            builder.OpenElement(507, "h1");
            builder.AddContent(508, Dienst.Marke.Name);
            builder.CloseElement();
            if (Bildmodus)
            {
                builder.AddMarkupContent(509, "<p>Beschreiben Sie, was auf dem Bild zu sehen sein soll — Motiv, Umgebung, Stimmung. Je genauer, desto besser das Ergebnis.</p>");
            }
            else
            {
                builder.AddMarkupContent(510, "<p>Fragen, Texte, Auswertungen, Recherche — stellen Sie einfach Ihre Frage.</p>");
            }
            builder.CloseElement();
        }
        else
        {
            foreach (var b in Dienst.Aktuell.Beitraege)
            {
                BeitragZeichnen(builder, b);
            }
        }

        // Progress steps appear only while a request runs and the list is not empty; the 250 ms
        // ticker redraws meanwhile, so running durations keep counting.
        if (Dienst.Schritte.Count > 0 && Dienst.Laeuft)
        {
            builder.OpenElement(800, "div");
            builder.AddAttribute(801, "class", "schritte");
            foreach (var schritt in Dienst.Schritte)
            {
                builder.OpenElement(802, "div");
                // A step with no end time counts as still running: it gets the "laeuft" class and
                // an empty marker, while finished steps get a check mark.
                builder.AddAttribute(803, "class", "schritt " + (schritt.Ende is null ? "laeuft" : ""));
                builder.OpenElement(804, "span");
                builder.AddAttribute(805, "class", "marker");
                builder.AddContent(806, schritt.Ende is null ? "" : "✓");
                builder.CloseElement();
                builder.OpenElement(807, "span");
                builder.AddContent(808, schritt.Beschriftung);
                builder.CloseElement();
                builder.OpenElement(809, "span");
                builder.AddAttribute(810, "class", "zeit");
                builder.AddContent(811, Dauer(schritt));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(812, "button");
            builder.AddAttribute(813, "class", "abbruch");
            builder.AddAttribute(814, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Dienst.Abbrechen));
            builder.AddContent(815, "Abbrechen");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Without the model only the rule-based replacement ran.
        if (Dienst.AnonInfo is { } anon && !anon.ModellGenutzt)
        {
            builder.OpenElement(820, "div");
            builder.AddAttribute(821, "class", "warnung");
            builder.AddContent(822, $"Achtung: nur {anon.Ersetzungen} Angaben nach festen Regeln ersetzt — die Namenserkennung war nicht erreichbar. Namen und Firmen können im gesendeten Text gestanden haben.");
            builder.CloseElement();
        }

        // The newer-version notice can be dismissed; FassungshinweisWeg lives on the service, so
        // it stays hidden for as long as that service instance keeps the flag.
        if (Dienst.NeuereFassung is { Length: > 0 } neuere && !Dienst.FassungshinweisWeg)
        {
            builder.OpenElement(830, "div");
            builder.AddAttribute(831, "class", "warnung neuefassung");
            builder.OpenElement(832, "span");
            builder.AddContent(833, $"Es gibt eine neuere Fassung von {Dienst.Marke.Name} ({neuere}, Sie haben {Dienst.Marke.Fassung}). Sie wird über die Softwareverteilung eingespielt — meist über Nacht. Bleibt der Hinweis tagelang stehen, sagen Sie bitte der IT Bescheid.");
            builder.CloseElement();
            builder.OpenElement(834, "button");
            builder.AddAttribute(835, "type", "button");
            builder.AddAttribute(836, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Dienst.FassungshinweisWeg = true));
            builder.AddAttribute(837, "title", "Für diesmal ausblenden");
            builder.AddContent(838, "×");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Even with access granted, a non-empty Freigabegrund is shown here as a warning.
        if (Dienst.Freigegeben == true && Dienst.Freigabegrund.Length > 0)
        {
            builder.OpenElement(840, "div");
            builder.AddAttribute(841, "class", "warnung");
            builder.AddContent(842, Dienst.Freigabegrund);
            builder.CloseElement();
        }

        // The service's error wins over the local one; only one error line is ever shown.
        if ((Dienst.Fehler ?? Fehlermeldung) is { } fehler)
        {
            builder.OpenElement(850, "div");
            builder.AddAttribute(851, "class", "fehler");
            builder.AddContent(852, fehler);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Draws one post. The role string becomes a CSS class. Attachment names come first, then the
    /// bubble with an image and/or text. Answers get action buttons, and other posts get a plain
    /// cost line.
    /// </summary>
    private void BeitragZeichnen(RenderTreeBuilder builder, Beitrag b)
    {
        builder.OpenElement(600, "div");
        builder.AddAttribute(601, "class", "beitrag " + b.Rolle);
        if (b.Anhaenge.Count > 0)
        {
            builder.OpenElement(602, "div");
            builder.AddAttribute(603, "class", "anhangliste");
            foreach (var a in b.Anhaenge)
            {
                builder.OpenElement(604, "span");
                builder.AddAttribute(605, "class", "anhang");
                builder.AddContent(606, a);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(607, "div");
        builder.AddAttribute(608, "class", "blase");
        // A click toggles the image between normal and full size by file name; the source is a
        // cached data URL from BildQuelle.
        if (b.BildDatei is { } bild)
        {
            builder.OpenElement(609, "img");
            builder.AddAttribute(610, "class", "erzeugt " + (Gross.Contains(bild) ? "gross" : ""));
            builder.AddAttribute(611, "src", BildQuelle(bild));
            builder.AddAttribute(612, "alt", "Bild");
            builder.AddAttribute(613, "title", Gross.Contains(bild) ? "Klicken zum Verkleinern" : "Klicken für volle Größe");
            builder.AddAttribute(614, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Umschalten(bild)));
            builder.CloseElement();
        }
        if (!string.IsNullOrWhiteSpace(b.Text))
        {
            // Only answers are rendered as Markdown. User text is shown literally and passed
            // through Sichtbar, so file contents added to the sent text do not appear.
            if (b.Rolle == "assistant")
            {
                builder.AddContent(615, Markdown.Umwandeln(b.Text));
            }
            else
            {
                builder.OpenElement(616, "p");
                builder.AddContent(617, Sichtbar(b.Text));
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        // An answer with an image gets only the image save button and its origin line; the
        // document buttons are offered only for text answers.
        if (b.Rolle == "assistant" && b.BildDatei is { } bilddatei)
        {
            builder.OpenElement(620, "div");
            builder.AddAttribute(621, "class", "ausgaben");
            builder.OpenElement(622, "button");
            builder.AddAttribute(623, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BildSpeichern(bilddatei)));
            builder.AddAttribute(624, "disabled", Speichert);
            builder.AddContent(625, "Bild speichern");
            builder.CloseElement();
            builder.OpenElement(626, "span");
            builder.AddAttribute(627, "class", "kosten");
            builder.AddContent(628, Herkunft(b));
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (b.Rolle == "assistant" && !string.IsNullOrWhiteSpace(b.Text))
        {
            builder.OpenElement(630, "div");
            builder.AddAttribute(631, "class", "ausgaben");
            builder.OpenElement(632, "button");
            builder.AddAttribute(633, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Speichern(b, "pdf")));
            builder.AddAttribute(634, "disabled", Speichert);
            builder.AddContent(635, "Als PDF");
            builder.CloseElement();
            builder.OpenElement(636, "button");
            builder.AddAttribute(637, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Speichern(b, "docx")));
            builder.AddAttribute(638, "disabled", Speichert);
            builder.AddContent(639, "Als Word");
            builder.CloseElement();
            // The spreadsheet export is offered only when DokumentDienst.HatTabelle finds a table
            // in the answer.
            if (DokumentDienst.HatTabelle(b.Text))
            {
                builder.OpenElement(640, "button");
                builder.AddAttribute(641, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Speichern(b, "xlsx")));
                builder.AddAttribute(642, "disabled", Speichert);
                builder.AddContent(643, "Als Excel");
                builder.CloseElement();
            }
            builder.OpenElement(644, "button");
            builder.AddAttribute(645, "class", "kopieren " + (ReferenceEquals(Kopiert, b) ? "fertig" : ""));
            builder.AddAttribute(646, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Kopieren(b)));
            builder.AddAttribute(647, "title", "Die Antwort formatiert in die Zwischenablage legen — in Word und Outlook bleiben Fettschrift und Aufzählungen erhalten");
            builder.AddContent(648, ReferenceEquals(Kopiert, b) ? "Kopiert ✓" : "Kopieren");
            builder.CloseElement();
            builder.OpenElement(649, "span");
            builder.AddAttribute(650, "class", "daumen");
            builder.OpenElement(651, "button");
            builder.AddAttribute(652, "class", b.Bewertung == 1 ? "an" : "");
            // A thumbs-up rates directly; a thumbs-down goes through KritikOeffnen, which rates
            // and then opens the critique panel.
            builder.AddAttribute(653, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Dienst.BewertenAsync(b, 1)));
            builder.AddAttribute(654, "title", "Die Antwort war brauchbar");
            builder.AddMarkupContent(655, "&#128077;");
            builder.CloseElement();
            builder.OpenElement(656, "button");
            builder.AddAttribute(657, "class", b.Bewertung == -1 ? "an" : "");
            builder.AddAttribute(658, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => KritikOeffnen(b)));
            builder.AddAttribute(659, "title", "Die Antwort war nicht brauchbar — wir schauen uns die Frage an");
            builder.AddMarkupContent(660, "&#128078;");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(661, "span");
            builder.AddAttribute(662, "class", "kosten");
            builder.AddContent(663, Herkunft(b));
            builder.CloseElement();
            builder.CloseElement();

            // The critique panel belongs to the single answer referenced by KritikAn. Its first
            // stage asks what went wrong; once Rat is set, it shows the suggested question, an
            // optional Markdown explanation and a button to take the suggestion over.
            if (ReferenceEquals(KritikAn, b))
            {
                builder.OpenElement(670, "div");
                builder.AddAttribute(671, "class", "beratung");
                if (Rat is null)
                {
                    builder.AddMarkupContent(672, "<label for=\"kritik\">Was hat nicht gepasst?</label>");
                    builder.OpenElement(673, "textarea");
                    builder.AddAttribute(674, "id", "kritik");
                    builder.AddAttribute(675, "rows", "2");
                    builder.AddAttribute(676, "placeholder", "Zum Beispiel: zu lang, falscher Ton, am Thema vorbei, hat nur zurückgefragt …");
                    builder.AddAttribute(677, "disabled", Dienst.BeratungLaeuft);
                    Binden(builder, 678, "oninput", Kritik, wert => Kritik = wert);
                    builder.CloseElement();
                    builder.OpenElement(680, "div");
                    builder.AddAttribute(681, "class", "beratungsknoepfe");
                    builder.OpenElement(682, "button");
                    builder.AddAttribute(683, "class", "haupt");
                    builder.AddAttribute(684, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RatHolen(b)));
                    // Asking for a suggestion needs non-blank critique text and no consultation
                    // already running.
                    builder.AddAttribute(685, "disabled", Dienst.BeratungLaeuft || string.IsNullOrWhiteSpace(Kritik));
                    builder.AddContent(686, Dienst.BeratungLaeuft ? "Einen Moment …" : "Bessere Frage vorschlagen");
                    builder.CloseElement();
                    builder.OpenElement(687, "button");
                    builder.AddAttribute(688, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, KritikSchliessen));
                    builder.AddAttribute(689, "disabled", Dienst.BeratungLaeuft);
                    builder.AddContent(690, "Abbrechen");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(691, "<label>So hätten Sie besser gefragt</label>");
                    builder.OpenElement(692, "div");
                    builder.AddAttribute(693, "class", "vorschlag");
                    builder.AddContent(694, Rat.Vorschlag);
                    builder.CloseElement();
                    builder.OpenElement(695, "div");
                    builder.AddAttribute(696, "class", "beratungsknoepfe");
                    builder.OpenElement(697, "button");
                    builder.AddAttribute(698, "class", "haupt");
                    builder.AddAttribute(699, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, VorschlagUebernehmen));
                    builder.AddContent(700, "In das Eingabefeld übernehmen");
                    builder.CloseElement();
                    builder.OpenElement(701, "button");
                    builder.AddAttribute(702, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, KritikSchliessen));
                    builder.AddContent(703, "Schließen");
                    builder.CloseElement();
                    builder.CloseElement();
                    if (Rat.Begruendung.Length > 0)
                    {
                        builder.OpenElement(704, "div");
                        builder.AddAttribute(705, "class", "begruendung");
                        builder.AddContent(706, Markdown.Umwandeln(Rat.Begruendung));
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            }
        }
        else if (b.Euro is > 0)
        {
            builder.OpenElement(710, "div");
            builder.AddAttribute(711, "class", "kosten");
            builder.AddContent(712, Cent(b.Euro!.Value));
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the footer. From top to bottom: the file-ideas panel, the question assistant, image
    /// presets, own-image thumbnails, the preset note, the dictation bar, the input row, the tool
    /// row and the pending attachments. Every part except the input row and the tool row appears
    /// only when its own state calls for it.
    /// </summary>
    private void EingabeZeichnen(RenderTreeBuilder builder)
    {
        builder.OpenElement(1000, "footer");
        builder.AddAttribute(1001, "class", "eingabe");

        // File ideas come from AnhangWaehlen. Each suggestion button sends its prompt at once
        // through IdeeNehmen; "Ausblenden" only sets Ideen to null.
        if (Ideen is { } ideen)
        {
            builder.OpenElement(1010, "div");
            builder.AddAttribute(1011, "class", "assistent");
            builder.OpenElement(1012, "div");
            builder.AddAttribute(1013, "class", "erkannt");
            builder.AddMarkupContent(1014, "<strong>Das habe ich in der Datei gefunden</strong>");
            builder.OpenElement(1015, "p");
            builder.AddContent(1016, ideen.Erkannt);
            builder.CloseElement();
            builder.CloseElement();
            if (ideen.Vorschlaege.Count > 0)
            {
                builder.AddMarkupContent(1017, "<p class=\"anleitung\">Klicken Sie an, was Sie damit machen möchten:</p>");
                builder.OpenElement(1018, "div");
                builder.AddAttribute(1019, "class", "ideen");
                foreach (var v in ideen.Vorschlaege)
                {
                    builder.OpenElement(1020, "button");
                    builder.AddAttribute(1021, "class", "idee");
                    builder.AddAttribute(1022, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => IdeeNehmen(v)));
                    builder.AddAttribute(1023, "disabled", Dienst.Laeuft);
                    builder.OpenElement(1024, "span");
                    builder.AddAttribute(1025, "class", "titel");
                    builder.AddContent(1026, v.Titel);
                    builder.CloseElement();
                    builder.OpenElement(1027, "span");
                    builder.AddAttribute(1028, "class", "was");
                    builder.AddContent(1029, v.Prompt);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(1030, "<p class=\"anleitung leise\">Oder schreiben Sie unten einfach Ihre eigene Frage.</p>");
            }
            builder.OpenElement(1031, "button");
            builder.AddAttribute(1032, "class", "wegklicken");
            builder.AddAttribute(1033, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ideen = null));
            builder.AddContent(1034, "Ausblenden");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (AssistentOffen)
        {
            builder.OpenElement(1040, "div");
            builder.AddAttribute(1041, "class", "assistent");
            // Assistant, first stage: a free-text wish bound to Wunsch; "Weiter" fetches follow-up
            // questions through RueckfragenHolen.
            if (Fragen is null)
            {
                builder.AddMarkupContent(1042, "<label for=\"wunsch\">Was möchten Sie machen?</label>");
                builder.AddMarkupContent(1043, "<p class=\"anleitung\">Schreiben Sie es ganz einfach in Ihren Worten hin — grob genügt. Ich frage dann nach, was ich noch wissen muss.</p>");
                builder.OpenElement(1044, "textarea");
                builder.AddAttribute(1045, "id", "wunsch");
                builder.AddAttribute(1046, "rows", "2");
                builder.AddAttribute(1047, "placeholder", "Zum Beispiel: Ich muss allen Mitarbeitern die neue Urlaubsregelung mitteilen");
                builder.AddAttribute(1048, "disabled", Dienst.AssistentLaeuft);
                Binden(builder, 1049, "oninput", Wunsch, wert => Wunsch = wert);
                builder.CloseElement();
                builder.OpenElement(1051, "div");
                builder.AddAttribute(1052, "class", "assistentknoepfe");
                builder.OpenElement(1053, "button");
                builder.AddAttribute(1054, "class", "haupt");
                builder.AddAttribute(1055, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RueckfragenHolen));
                builder.AddAttribute(1056, "disabled", Dienst.AssistentLaeuft || string.IsNullOrWhiteSpace(Wunsch));
                builder.AddContent(1057, Dienst.AssistentLaeuft ? "Einen Moment …" : "Weiter");
                builder.CloseElement();
                builder.OpenElement(1058, "button");
                builder.AddAttribute(1059, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AssistentSchliessen));
                builder.AddAttribute(1060, "disabled", Dienst.AssistentLaeuft);
                builder.AddContent(1061, "Abbrechen");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(1062, "div");
                builder.AddAttribute(1063, "class", "erkannt");
                builder.OpenElement(1064, "p");
                builder.AddContent(1065, Fragen.Verstanden);
                builder.CloseElement();
                builder.CloseElement();
                // Assistant, second stage: each follow-up question lists its options. An option is
                // highlighted while it is in Gewaehlt, and "Ist mir egal" clears the selection and
                // is highlighted exactly when nothing is chosen.
                foreach (var rf in Fragen.Fragen)
                {
                    builder.OpenElement(1066, "div");
                    builder.AddAttribute(1067, "class", "rueckfrage");
                    builder.OpenElement(1068, "label");
                    builder.AddContent(1069, rf.Frage);
                    builder.CloseElement();
                    builder.OpenElement(1070, "div");
                    builder.AddAttribute(1071, "class", "antworten");
                    foreach (var o in rf.Optionen)
                    {
                        builder.OpenElement(1072, "button");
                        builder.AddAttribute(1073, "class", "antwort " + (rf.Gewaehlt.Contains(o) ? "an" : ""));
                        builder.AddAttribute(1074, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Waehlen(rf, o)));
                        builder.AddContent(1075, o);
                        builder.CloseElement();
                    }
                    builder.OpenElement(1076, "button");
                    builder.AddAttribute(1077, "class", "antwort egal " + (rf.Gewaehlt.Count == 0 ? "an" : ""));
                    builder.AddAttribute(1078, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => rf.Gewaehlt.Clear()));
                    builder.AddContent(1079, "Ist mir egal");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.AddMarkupContent(1080, "<label class=\"ergebnis\">Das schicke ich dann los</label>");
                builder.OpenElement(1081, "div");
                builder.AddAttribute(1082, "class", "vorschlag");
                // Live preview of the text that will be sent, rebuilt from Wunsch and the current
                // selections on every render.
                builder.AddContent(1083, Zusammengebaut());
                builder.CloseElement();
                builder.OpenElement(1084, "div");
                builder.AddAttribute(1085, "class", "assistentknoepfe");
                builder.OpenElement(1086, "button");
                builder.AddAttribute(1087, "class", "haupt");
                builder.AddAttribute(1088, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AssistentAbschicken));
                builder.AddAttribute(1089, "disabled", Dienst.Laeuft);
                builder.AddContent(1090, "Abschicken");
                builder.CloseElement();
                builder.OpenElement(1091, "button");
                builder.AddAttribute(1092, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AssistentUebernehmen));
                builder.AddContent(1093, "Erst noch selbst anpassen");
                builder.CloseElement();
                builder.OpenElement(1094, "button");
                builder.AddAttribute(1095, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AssistentSchliessen));
                builder.AddContent(1096, "Abbrechen");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The preset panel is shown only in image mode with presets opened.
        if (Bildmodus && PresetsOffen)
        {
            var gruppe = PresetGruppe == "g" ? Bildpresets.Geschaeftlich : Bildpresets.Persoenlich;
            builder.OpenElement(1100, "div");
            builder.AddAttribute(1101, "class", "presets");
            builder.OpenElement(1102, "div");
            builder.AddAttribute(1103, "class", "presetkopf");
            builder.OpenElement(1104, "button");
            builder.AddAttribute(1105, "class", "reiter " + (PresetGruppe == "g" ? "an" : ""));
            builder.AddAttribute(1106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PresetGruppe = "g"));
            builder.AddContent(1107, "Geschäftlich");
            builder.CloseElement();
            builder.OpenElement(1108, "button");
            builder.AddAttribute(1109, "class", "reiter " + (PresetGruppe == "p" ? "an" : ""));
            builder.AddAttribute(1110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PresetGruppe = "p"));
            builder.AddContent(1111, "Persönlich");
            builder.CloseElement();
            builder.AddMarkupContent(1112, "<span class=\"presethinweis\">Die Beispiele zeigen die Machart, nicht das genaue Ergebnis. Bearbeitungen zeichnen Ihr Bild neu — Nebensachen im Hintergrund können sich dabei mit verändern.</span>");
            builder.CloseElement();

            if (Vorlagen.Count == 0)
            {
                // Counts the presets in the current group that need at least one own image; with
                // no own images loaded, all of them are disabled, hence "grey".
                var grau = gruppe.Count(x => x.Vorlagen > 0);
                builder.OpenElement(1113, "div");
                builder.AddAttribute(1114, "class", "brauchtbild");
                builder.OpenElement(1115, "span");
                builder.OpenElement(1116, "strong");
                builder.AddContent(1117, $"{grau} von {gruppe.Count} Vorschlägen arbeiten mit Ihrem eigenen Bild");
                builder.CloseElement();
                builder.AddContent(1118, " und sind deshalb noch grau — etwa ein Foto von Ihnen, von einem Gegenstand oder von einem Raum.");
                builder.CloseElement();
                builder.OpenElement(1119, "label");
                builder.AddAttribute(1120, "class", "schalter waehlen an");
                builder.OpenComponent<InputFile>(1121);
                builder.AddComponentParameter(1122, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, VorlageWaehlen));
                builder.AddComponentParameter(1123, "accept", "image/*");
                builder.AddComponentParameter(1124, "multiple", true);
                builder.CloseComponent();
                builder.AddMarkupContent(1125, "<span>Bild auswählen …</span>");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(1130, "div");
            builder.AddAttribute(1131, "class", "presetgitter");
            foreach (var v in gruppe)
            {
                // A preset is disabled while fewer own images are loaded than it needs; for
                // example a preset needing 2 stays disabled with one image and becomes usable with
                // the second.
                var fehlt = Vorlagen.Count < v.Vorlagen;
                builder.OpenElement(1132, "button");
                builder.AddAttribute(1133, "class", "preset " + (fehlt ? "fehlt" : ""));
                builder.AddAttribute(1134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PresetNehmen(v)));
                builder.AddAttribute(1135, "disabled", fehlt);
                builder.AddAttribute(1136, "title", fehlt
                    ? (v.Vorlagen == 1 ? "Dafür brauchen Sie ein eigenes Bild" : "Dafür brauchen Sie zwei eigene Bilder")
                    : v.Beschreibung);
                builder.OpenElement(1137, "img");
                builder.AddAttribute(1138, "src", v.Beispiel);
                builder.AddAttribute(1139, "alt");
                builder.AddAttribute(1140, "loading", "lazy");
                builder.CloseElement();
                builder.OpenElement(1141, "span");
                builder.AddAttribute(1142, "class", "presettitel");
                builder.AddContent(1143, v.Titel);
                builder.CloseElement();
                builder.OpenElement(1144, "span");
                builder.AddAttribute(1145, "class", "presetzeile");
                builder.AddContent(1146, fehlt
                    ? (v.Vorlagen == 1 ? "braucht ein eigenes Bild" : "braucht zwei eigene Bilder")
                    : v.Beschreibung);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Own images are previewed as data URLs whose MIME type is guessed from the file
        // extension; the "×" removes exactly that entry.
        if (Vorlagen.Count > 0)
        {
            builder.OpenElement(1150, "div");
            builder.AddAttribute(1151, "class", "vorlagen");
            foreach (var v in Vorlagen)
            {
                builder.OpenElement(1152, "span");
                builder.AddAttribute(1153, "class", "vorlagenbild");
                builder.OpenElement(1154, "img");
                builder.AddAttribute(1155, "src", $"data:{MimeFuer(v.Name)};base64,{Convert.ToBase64String(v.Daten)}");
                builder.AddAttribute(1156, "alt", v.Name);
                builder.CloseElement();
                builder.OpenElement(1157, "button");
                builder.AddAttribute(1158, "type", "button");
                builder.AddAttribute(1159, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => VorlageEntfernen(v)));
                builder.AddAttribute(1160, "title", "Entfernen");
                builder.AddContent(1161, "×");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(1162, "span");
            builder.AddAttribute(1163, "class", "vorlagenzahl");
            builder.AddContent(1164, Vorlagen.Count == 1 ? "1 eigenes Bild wird mitgegeben" : $"{Vorlagen.Count} eigene Bilder werden zusammengeführt");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (PresetHinweis is { Length: > 0 } hinweis)
        {
            builder.OpenElement(1170, "div");
            builder.AddAttribute(1171, "class", "warnung");
            builder.AddContent(1172, hinweis);
            builder.CloseElement();
        }

        // The dictation bar shows either the recording state, with level canvas, timer and discard
        // button, or the transcription state.
        if (Diktiert || Erkennt)
        {
            builder.OpenElement(1180, "div");
            builder.AddAttribute(1181, "class", "diktat " + (Diktiert ? "laeuft" : ""));
            if (Diktiert)
            {
                // Plain markup with element ids; DiktatUmschalten calls talvobex.diktatZeichnen
                // only after a render, once these elements exist.
                builder.AddMarkupContent(1182, "<span class=\"punkt\"></span><canvas id=\"pegel\" class=\"pegel\"></canvas><span class=\"uhr\" id=\"diktatzeit\">0:00</span>");
                builder.OpenElement(1183, "button");
                builder.AddAttribute(1184, "type", "button");
                builder.AddAttribute(1185, "class", "weg");
                builder.AddAttribute(1186, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DiktatVerwerfen));
                builder.AddAttribute(1187, "title", "Aufnahme verwerfen");
                builder.AddContent(1188, "×");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(1189, "<span class=\"punkt still\"></span><span>Das Gesprochene wird in Text umgewandelt …</span>");
            }
            builder.CloseElement();
        }

        builder.OpenElement(1200, "div");
        builder.AddAttribute(1201, "class", "zeile");
        // Disabled while a request runs. The element reference is captured so handlers can move
        // focus back after filling the field.
        builder.OpenElement(1202, "textarea");
        builder.AddAttribute(1203, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, Taste));
        builder.AddAttribute(1204, "placeholder", Bildmodus ? "Beschreiben Sie das Bild … (Strg+Eingabe sendet)" : "Ihre Frage … (Strg+Eingabe sendet)");
        builder.AddAttribute(1205, "rows", "2");
        builder.AddAttribute(1206, "disabled", Dienst.Laeuft);
        Binden(builder, 1207, "oninput", Frage, wert => Frage = wert);
        builder.AddElementReferenceCapture(1209, feld => Eingabefeld = feld);
        builder.CloseElement();
        builder.OpenElement(1210, "button");
        builder.AddAttribute(1211, "type", "button");
        builder.AddAttribute(1212, "class", "mikro " + (Diktiert ? "an" : ""));
        builder.AddAttribute(1213, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DiktatUmschalten));
        // The microphone button is locked during a request and during transcription; its icon
        // shows the three dictation states.
        builder.AddAttribute(1214, "disabled", Dienst.Laeuft || Erkennt);
        builder.AddAttribute(1215, "title", Diktiert ? "Aufnahme beenden und einsetzen" : "Sprechen statt tippen");
        builder.AddContent(1216, Erkennt ? "…" : Diktiert ? "◼" : "🎤");
        builder.CloseElement();
        builder.OpenElement(1217, "button");
        builder.AddAttribute(1218, "class", "senden");
        builder.AddAttribute(1219, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Senden));
        builder.AddAttribute(1220, "disabled", Dienst.Laeuft || string.IsNullOrWhiteSpace(Frage));
        builder.AddContent(1221, Bildmodus ? "Erzeugen" : "Senden");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(1230, "div");
        builder.AddAttribute(1231, "class", "werkzeuge");
        // The assistant and file attachments exist only in text mode; in image mode their place is
        // taken by the preset, own-image, style, size, quality and transparency controls.
        if (!Bildmodus)
        {
            builder.OpenElement(1232, "button");
            builder.AddAttribute(1233, "type", "button");
            builder.AddAttribute(1234, "class", "schalter " + (AssistentOffen ? "an" : ""));
            builder.AddAttribute(1235, "aria-pressed", AssistentOffen);
            builder.AddAttribute(1236, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AssistentUmschalten));
            builder.AddAttribute(1237, "title", "Der Assistent fragt nach, bevor etwas losgeschickt wird");
            builder.AddContent(1238, "Assistent");
            builder.CloseElement();
            builder.OpenElement(1239, "label");
            builder.AddAttribute(1240, "class", "schalter waehlen");
            builder.AddAttribute(1241, "title", "PDF, Word, Excel, E-Mail — der Text wird mitgeschickt");
            builder.OpenComponent<InputFile>(1242);
            builder.AddComponentParameter(1243, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, AnhangWaehlen));
            builder.AddComponentParameter(1244, "multiple", true);
            builder.CloseComponent();
            builder.AddMarkupContent(1245, "<span>Datei anhängen</span>");
            builder.CloseElement();
        }
        builder.OpenElement(1250, "button");
        builder.AddAttribute(1251, "type", "button");
        builder.AddAttribute(1252, "class", "schalter " + (Bildmodus ? "an" : ""));
        builder.AddAttribute(1253, "aria-pressed", Bildmodus);
        builder.AddAttribute(1254, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Bildmodus = !Bildmodus));
        builder.AddAttribute(1255, "title", "Statt einer Antwort ein Bild erzeugen lassen");
        builder.AddContent(1256, "Bild erzeugen");
        builder.CloseElement();
        if (Bildmodus)
        {
            builder.OpenElement(1260, "button");
            builder.AddAttribute(1261, "type", "button");
            builder.AddAttribute(1262, "class", "schalter " + (PresetsOffen ? "an" : ""));
            builder.AddAttribute(1263, "aria-pressed", PresetsOffen);
            builder.AddAttribute(1264, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PresetsOffen = !PresetsOffen));
            builder.AddAttribute(1265, "title", "Fertige Vorschläge mit Beispielbildern");
            builder.AddContent(1266, "Vorschläge");
            builder.CloseElement();

            builder.OpenElement(1267, "label");
            builder.AddAttribute(1268, "class", "schalter waehlen");
            builder.AddAttribute(1269, "title", "Eigene Bilder mitgeben — mehrere gehen auch, etwa zwei Porträts");
            builder.OpenComponent<InputFile>(1270);
            builder.AddComponentParameter(1271, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, VorlageWaehlen));
            builder.AddComponentParameter(1272, "accept", "image/*");
            builder.AddComponentParameter(1273, "multiple", true);
            builder.CloseComponent();
            builder.OpenElement(1274, "span");
            builder.AddContent(1275, Vorlagen.Count == 0 ? "Eigenes Bild" : "Noch eins");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(1280, "select");
            builder.AddAttribute(1281, "class", "schalter");
            builder.AddAttribute(1282, "title", "Bildart");
            // Bound through the StilName property, so picking a style also overwrites Format and
            // Transparent with that style's defaults.
            Binden(builder, 1283, "onchange", StilName, wert => StilName = wert);
            foreach (var s in Bildstil.Alle)
            {
                builder.OpenElement(1285, "option");
                builder.AddAttribute(1286, "value", s.Name);
                builder.AddContent(1287, s.Name);
                builder.CloseElement();
            }
            builder.CloseElement();

            // The size picker is hidden while own images are loaded; Format keeps its last value
            // and is still passed to BildErzeugenAsync.
            if (Vorlagen.Count == 0)
            {
                builder.OpenElement(1290, "select");
                builder.AddAttribute(1291, "class", "schalter");
                builder.AddAttribute(1292, "title", "Größe");
                Binden(builder, 1293, "onchange", Format, wert => Format = wert);
                foreach (var (wert, text) in new[]
                {
                    ("quadrat", "1024 × 1024"),
                    ("quadrat-gross", "2048 × 2048"),
                    ("quer", "1536 × 1024 quer"),
                    ("quer-gross", "2048 × 1152 quer"),
                    ("4k-quer", "3840 × 2160 quer (4K)"),
                    ("hoch", "1024 × 1536 hoch"),
                    ("4k-hoch", "2160 × 3840 hoch (4K)"),
                })
                {
                    builder.OpenElement(1295, "option");
                    builder.AddAttribute(1296, "value", wert);
                    builder.AddContent(1297, text);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(1300, "select");
            builder.AddAttribute(1301, "class", "schalter");
            builder.AddAttribute(1302, "title", "Qualität — höher dauert länger");
            Binden(builder, 1303, "onchange", Qualitaet, wert => Qualitaet = wert);
            foreach (var (wert, text) in new[]
            {
                ("auto", "Qualität: automatisch"),
                ("niedrig", "niedrig (schnell)"),
                ("mittel", "mittel"),
                ("hoch", "hoch (langsam)"),
            })
            {
                builder.OpenElement(1305, "option");
                builder.AddAttribute(1306, "value", wert);
                builder.AddContent(1307, text);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(1310, "button");
            builder.AddAttribute(1311, "type", "button");
            builder.AddAttribute(1312, "class", "schalter " + (Transparent ? "an" : ""));
            builder.AddAttribute(1313, "aria-pressed", Transparent);
            builder.AddAttribute(1314, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Transparent = !Transparent));
            builder.AddAttribute(1315, "title", "Freigestellt, ohne Hintergrund — für Symbole");
            builder.AddContent(1316, "durchsichtig");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Attachments waiting to be sent with the next question; scanned ones are flagged for
        // proofreading, and each can be removed by name.
        if (Dienst.Anhaenge.Count > 0)
        {
            builder.OpenElement(1320, "div");
            builder.AddAttribute(1321, "class", "anhangliste offen");
            foreach (var anhang in Dienst.Anhaenge)
            {
                builder.OpenElement(1322, "span");
                builder.AddAttribute(1323, "class", "anhang");
                builder.AddContent(1324, anhang.Name);
                if (anhang.Gescannt)
                {
                    builder.AddMarkupContent(1325, "<em title=\"Aus einem Scan erkannt — bitte gegenlesen\">gescannt</em>");
                }
                builder.OpenElement(1326, "button");
                builder.AddAttribute(1327, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Dienst.AnhangEntfernen(anhang.Name)));
                builder.AddAttribute(1328, "title", "Entfernen");
                builder.AddContent(1329, "×");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// The lifted comparison gives false when there is no current conversation, so the model is
    /// locked only once the conversation has at least one post.
    /// </summary>
    private bool ModellFest => Dienst.Aktuell?.Beitraege.Count > 0;

    /// <summary>
    /// Falls back to the first style when the stored name matches none.
    /// </summary>
    private Bildstil Stil => Bildstil.Alle.FirstOrDefault(s => s.Name == StilName) ?? Bildstil.Alle[0];

    /// <summary>
    /// Builds CSS custom properties from the brand colour: the accent itself, a darker variant from
    /// Farbton.Lesbar against the dark constant with 4.5, and a text colour on the accent, which is
    /// white when Kontrast to white is at least 3.5 and dark otherwise. A second brand colour adds
    /// two more variables.
    /// </summary>
    private string Farben
    {
        get
        {
            var farbe = Dienst.Marke.Farbe;
            var stil = "--akzent:" + farbe
                + ";--akzent-dunkel:" + Farbton.Lesbar(farbe, "#12181F", 4.5)
                + ";--aufAkzent:" + (Farbton.Kontrast(farbe, "#FFFFFF") >= 3.5 ? "#fff" : "#12181f");
            if (!string.IsNullOrWhiteSpace(Dienst.Marke.Farbe2))
            {
                stil += ";--zweitfarbe:" + Dienst.Marke.Farbe2 + ";--markeschrift:" + farbe;
            }
            return stil;
        }
    }

    /// <summary>
    /// Choosing a style resets Format and Transparent to that style's values; for example, after a
    /// style whose Groesse is "quer", Format becomes "quer". Any size or transparency set earlier
    /// is lost, which is why PresetNehmen sets this first.
    /// </summary>
    private string StilName
    {
        get => _stilName;
        set
        {
            _stilName = value;
            Format = Stil.Groesse;
            Transparent = Stil.Transparent;
        }
    }

    /// <summary>
    /// HashSet.Remove returns false when the name was absent; in that case it is added. Each call
    /// therefore flips the image between enlarged and normal.
    /// </summary>
    private void Umschalten(string dateiname)
    {
        if (!Gross.Remove(dateiname))
        {
            Gross.Add(dateiname);
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribing first means service changes made during the awaits below already trigger
        // re-renders.
        Dienst.Geaendert += Aktualisieren;
        // Access is checked only when it is still unknown. A service that already holds an answer
        // is not asked again, and the recording check follows only for granted access.
        if (Dienst.Freigegeben is null)
        {
            await Dienst.FreigabePruefenAsync();
        }
        if (Dienst.Freigegeben == true)
        {
            await Dienst.AufnahmePruefenAsync();
        }
        // Models must be loaded before the defaults are applied, because a remembered model is
        // only taken when it is in Dienst.Modelle.
        await Dienst.ModelleLadenAsync();
        await VoreinstellungenAnwenden();
        // Timer callbacks run off the render thread. Aktualisieren hands the redraw to the
        // dispatcher, and it happens only while a request runs; the first tick comes after 250 ms,
        // then every 250 ms.
        _ticker = new Timer(_ =>
        {
            if (Dienst.Laeuft)
            {
                Aktualisieren();
            }
        }, null, 250, 250);
    }

    /// <summary>
    /// Marshals the re-render onto the component's dispatcher; the returned task is discarded, so
    /// failures are not observed here.
    /// </summary>
    private void Aktualisieren() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// Starts an empty conversation in text mode; reapplying the defaults restores the remembered
    /// model and anonymisation choice.
    /// </summary>
    private async Task Neu()
    {
        Dienst.NeueUnterhaltung();
        Bildmodus = false;
        await VoreinstellungenAnwenden();
    }

    /// <summary>
    /// Starts an image conversation. The model with value "openai" is chosen only when offered, and
    /// after the defaults, so it overrides a remembered model.
    /// </summary>
    private async Task BildStarten()
    {
        Dienst.NeueUnterhaltung();
        await VoreinstellungenAnwenden();
        if (Dienst.Modelle.Any(m => m.Wert == "openai"))
        {
            Dienst.Modell = "openai";
        }
        Bildmodus = true;
        try
        {
            // On a narrow screen the sidebar is collapsed without storing that choice. JavaScript
            // failures here are ignored, and the list simply stays as it was.
            if (await Js.InvokeAsync<bool>("talvobex.schmal"))
            {
                ListeOffen = false;
            }
        }
        catch
        {
        }
        // Yielding lets the new image-mode layout render before focus is moved to the textarea; a
        // focus failure is ignored.
        await Task.Yield();
        try { await Eingabefeld.FocusAsync(); } catch { }
    }

    private void Oeffnen(Unterhaltung u) => Dienst.Oeffnen(u);

    private async Task Senden()
    {
        var text = Frage;
        Frage = "";
        // In image mode the own images are copied before the list is emptied, so the request keeps
        // them while the footer clears at once. The chosen style rewrites the prompt, and the
        // output format is always "png".
        if (Bildmodus)
        {
            var vorlagen = Vorlagen.ToList();
            Vorlagen.Clear();
            PresetHinweis = null;
            await Dienst.BildErzeugenAsync(Stil.Anwenden(text), Format, Qualitaet, Transparent, "png", vorlagen);
        }
        else
        {
            await Dienst.SendenAsync(text);
        }
    }

    /// <summary>
    /// Sends a login code to the trimmed address. On success, the code step opens with an empty
    /// code field; on failure, the exception message becomes the form's error. The busy flag is
    /// cleared in every case.
    /// </summary>
    private async Task FreiCodeAnfordern()
    {
        FreiLaeuft = true;
        FreiFehler = null;
        try
        {
            await Dienst.SteckbriefCodeAsync(FreiEmail.Trim());
            FreiCode = "";
            FreiCodeOffen = true;
        }
        catch (Exception ex)
        {
            FreiFehler = ex.Message;
        }
        finally
        {
            FreiLaeuft = false;
        }
    }

    /// <summary>
    /// Confirms the code, then asks the service for the access state again. When it is now granted,
    /// the next render switches from the unlock form to the chat and the recording check runs. Any
    /// failure shows its message and leaves the code step open.
    /// </summary>
    private async Task FreiBestaetigen()
    {
        FreiLaeuft = true;
        FreiFehler = null;
        try
        {
            await Dienst.SteckbriefBestaetigenAsync(FreiEmail.Trim(), FreiCode.Trim());
            FreiCode = "";
            FreiCodeOffen = false;
            await Dienst.FreigabePruefenAsync();
            if (Dienst.Freigegeben == true)
            {
                await Dienst.AufnahmePruefenAsync();
            }
        }
        catch (Exception ex)
        {
            FreiFehler = ex.Message;
        }
        finally
        {
            FreiLaeuft = false;
        }
    }

    private async Task FreiTasteEmail(KeyboardEventArgs e)
    {
        // Enter in the address field acts like the request button, with the same non-blank rule
        // but without the consent check that disables the button.
        if (e.Key == "Enter" && !string.IsNullOrWhiteSpace(FreiEmail))
        {
            await FreiCodeAnfordern();
        }
    }

    private async Task FreiTasteCode(KeyboardEventArgs e)
    {
        // Enter in the code field acts like the confirm button: at least six characters after
        // trimming.
        if (e.Key == "Enter" && FreiCode.Trim().Length >= 6)
        {
            await FreiBestaetigen();
        }
    }

    /// <summary>
    /// Toggles the assistant; opening always starts at the first stage with the current question
    /// text as the wish.
    /// </summary>
    private void AssistentUmschalten()
    {
        if (AssistentOffen)
        {
            AssistentSchliessen();
            return;
        }
        AssistentOffen = true;
        Fragen = null;
        Wunsch = Frage.Trim();
    }

    private void AssistentSchliessen()
    {
        AssistentOffen = false;
        Fragen = null;
        Wunsch = "";
    }

    /// <summary>
    /// A result with zero follow-up questions skips the second stage: the wish goes into the input
    /// field and the dialog closes. A null result leaves the dialog at the first stage.
    /// </summary>
    private async Task RueckfragenHolen()
    {
        Fragen = await Dienst.RueckfragenAsync(Wunsch.Trim());
        if (Fragen?.Fragen is { Count: 0 })
        {
            Frage = Wunsch.Trim();
            AssistentSchliessen();
            try { await Eingabefeld.FocusAsync(); } catch { }
        }
    }

    /// <summary>
    /// Clicking a chosen option deselects it. Otherwise single-choice questions drop the previous
    /// choice first; for example, with A chosen, clicking B gives [B], and clicking B again gives
    /// [].
    /// </summary>
    private static void Waehlen(Rueckfrage f, string option)
    {
        if (f.Gewaehlt.Contains(option))
        {
            f.Gewaehlt.Remove(option);
            return;
        }
        if (!f.Mehrfach)
        {
            f.Gewaehlt.Clear();
        }
        f.Gewaehlt.Add(option);
    }

    /// <summary>
    /// Builds the final prompt: the trimmed wish, followed by one dash line per question that has
    /// selections, joined by commas. For example, wish "Rundschreiben" with selections [kurz] and
    /// [förmlich, Du] gives "Rundschreiben", a blank line, "Dabei ist mir wichtig:", "- kurz", "-
    /// förmlich, Du". The question texts themselves are not included.
    /// </summary>
    private string Zusammengebaut()
    {
        if (Fragen is null)
        {
            return "";
        }
        var wunsch = Wunsch.Trim();
        var wichtig = Fragen.Fragen
            .Where(f => f.Gewaehlt.Count > 0)
            .Select(f => "- " + string.Join(", ", f.Gewaehlt))
            .ToList();
        return wichtig.Count == 0
            ? wunsch
            : wunsch + "\n\nDabei ist mir wichtig:\n" + string.Join("\n", wichtig);
    }

    private async Task AssistentAbschicken()
    {
        // The text is built before closing, because AssistentSchliessen clears Wunsch and Fragen
        // and Zusammengebaut would then return "".
        var text = Zusammengebaut();
        AssistentSchliessen();
        await Dienst.SendenAsync(text);
    }

    private async Task AssistentUebernehmen()
    {
        // Same order as AssistentAbschicken: compose first, then close. Yielding lets the filled
        // field render before it is focused.
        Frage = Zusammengebaut();
        AssistentSchliessen();
        await Task.Yield();
        try { await Eingabefeld.FocusAsync(); } catch { }
    }

    private async Task IdeeNehmen(Ideenvorschlag v)
    {
        Ideen = null;
        await Dienst.SendenAsync(v.Prompt);
    }

    /// <summary>
    /// Passes both an HTML version (the Markdown of the visible text) and the plain text to the
    /// clipboard helper. A false result or an exception shows an error.
    /// </summary>
    private async Task Kopieren(Beitrag b)
    {
        Fehlermeldung = null;
        try
        {
            var html = Markdown.Umwandeln(Sichtbar(b.Text)).Value ?? "";
            if (!await Js.InvokeAsync<bool>("talvobex.kopieren", html, Sichtbar(b.Text)))
            {
                Fehlermeldung = "Das Kopieren hat nicht geklappt.";
                return;
            }
            Kopiert = b;
            // Renders explicitly, because the handler's automatic render comes only when it
            // completes, and the "Kopiert ✓" caption must appear during the 1.6 s delay.
            StateHasChanged();
            await Task.Delay(1600);
            // The caption is reset only if no other answer has been copied in the meantime.
            if (ReferenceEquals(Kopiert, b))
            {
                Kopiert = null;
            }
        }
        catch (Exception ex)
        {
            Fehlermeldung = "Das Kopieren hat nicht geklappt: " + ex.Message;
        }
    }

    private async Task KritikOeffnen(Beitrag antwort)
    {
        // Rates first and then reads the rating back. Unless the answer ends up at -1, the panel
        // is closed instead of opened.
        await Dienst.BewertenAsync(antwort, -1);
        if (antwort.Bewertung != -1)
        {
            KritikSchliessen();
            return;
        }
        KritikAn = antwort;
        Kritik = "";
        Rat = null;
    }

    private void KritikSchliessen()
    {
        KritikAn = null;
        Kritik = "";
        Rat = null;
    }

    /// <summary>
    /// The suggestion needs the question that led to the answer; without one, the panel just
    /// closes.
    /// </summary>
    private async Task RatHolen(Beitrag antwort)
    {
        var frage = FrageZu(antwort);
        if (frage is null)
        {
            KritikSchliessen();
            return;
        }
        Rat = await Dienst.BeratungAsync(frage, antwort, Kritik.Trim());
    }

    /// <summary>
    /// Walks backwards from the answer to the nearest user post; for example, with posts [user,
    /// assistant, user, assistant], the answer at index 3 yields the post at index 2. When the
    /// answer is not in the list, IndexOf gives -1, the loop starts at -2 and null is returned.
    /// </summary>
    private Beitrag FrageZu(Beitrag antwort)
    {
        var beitraege = Dienst.Aktuell?.Beitraege;
        if (beitraege is null)
        {
            return null;
        }
        for (var i = beitraege.IndexOf(antwort) - 1; i >= 0; i--)
        {
            if (beitraege[i].Rolle == "user")
            {
                return beitraege[i];
            }
        }
        return null;
    }

    private async Task VorschlagUebernehmen()
    {
        Frage = Rat?.Vorschlag ?? "";
        KritikSchliessen();
        await Task.Yield();
        try { await Eingabefeld.FocusAsync(); } catch { }
    }

    /// <summary>
    /// Removes embedded file contents from a post's text with Unterhaltung.OhneDateien and trims
    /// it, for display and copying.
    /// </summary>
    private static string Sichtbar(string text) =>
        Unterhaltung.OhneDateien(text).Trim();

    private async Task AnhangWaehlen(InputFileChangeEventArgs e)
    {
        Speichert = true;
        try
        {
            // Takes at most ten files per pick; GetMultipleFiles throws when more were chosen, and
            // then none are read. Each file may be up to 25 MiB before OpenReadStream fails. An
            // error stops the remaining files, while files already handed to the service stay
            // attached.
            foreach (var datei in e.GetMultipleFiles(10))
            {
                // Each file is copied fully into memory, so the service receives a complete byte
                // array together with the original name.
                using var strom = datei.OpenReadStream(25 * 1024 * 1024);
                using var puffer = new MemoryStream();
                await strom.CopyToAsync(puffer);
                await Dienst.AnhangHinzufuegenAsync(puffer.ToArray(), datei.Name);
            }
        }
        catch (Exception ex)
        {
            Fehlermeldung = "Die Datei ließ sich nicht lesen: " + ex.Message;
        }
        finally
        {
            Speichert = false;
        }

        // File ideas are requested for the largest attachment by the length of its text, even
        // if it was not part of this selection.
        if (Dienst.Anhaenge.Count > 0)
        {
            var groesster = Dienst.Anhaenge.OrderByDescending(a => a.Text.Length).First();
            Ideen = await Dienst.DateiIdeenAsync(groesster.Name, groesster.Text);
        }
    }

    /// <summary>
    /// Chooses the counter matching the current mode: images in image mode, the separate local
    /// counter when the model is "lokal", and otherwise questions. For example, stand.Fragen 33 and
    /// FragenMax 40 give "33/40 heute" and Knapp true, since 33 ≥ 32 (80% of 40).
    /// </summary>
    private (string Knopf, string Hinweis, bool Knapp)? KontingentAnzeige
    {
        get
        {
            if (Dienst.Kontingent is not { } stand)
            {
                return null;
            }
            var (genutzt, erlaubt, was) = Bildmodus
                ? (stand.Bilder, stand.BilderMax, "Bilder")
                : Dienst.Modell == "lokal"
                    ? (stand.Lokal, stand.LokalMax, "Fragen an MIT.KI")
                    : (stand.Fragen, stand.FragenMax, "Fragen");
            // A limit of zero or less hides the badge.
            if (erlaubt <= 0)
            {
                return null;
            }
            var hinweis = $"Heute {genutzt} von {erlaubt} {was} genutzt. Um Mitternacht beginnt es von vorn.";
            // For other text models, the tooltip also names the local model's own quota when that
            // quota has a limit.
            if (!Bildmodus && Dienst.Modell != "lokal" && stand.LokalMax > 0)
            {
                hinweis += $" MIT.KI hat ein eigenes Kontingent ({stand.Lokal} von {stand.LokalMax}).";
            }
            return ($"{genutzt}/{erlaubt} heute", hinweis, genutzt >= erlaubt * 0.8);
        }
    }

    /// <summary>
    /// Tooltip for the anonymisation box, with the same priority as its checked state: forced, then
    /// required by the customer, then the user's free choice.
    /// </summary>
    private string AnonHinweis =>
        Dienst.AnonErzwungen
            ? "Bei MIT.KI nicht nötig: Ihre Eingabe erreicht keinen fremden Anbieter. Ersetzt wird deshalb nichts — es muss auch nichts ersetzt werden."
            : Dienst.AnonPflicht
                ? Dienst.Marke.Kunde + " hat festgelegt, dass immer anonymisiert gesendet wird. Das lässt sich hier nicht abschalten."
                : "Namen und Kennungen vor dem Versand durch Platzhalter ersetzen";

    /// <summary>
    /// Adds own images up to eight in total: GetMultipleFiles throws when more than eight are
    /// picked, in which case nothing is added, and the loop stops once the list holds eight. Each
    /// image may be up to 20 MiB.
    /// </summary>
    private async Task VorlageWaehlen(InputFileChangeEventArgs e)
    {
        try
        {
            foreach (var datei in e.GetMultipleFiles(8))
            {
                if (Vorlagen.Count >= 8)
                {
                    break;
                }
                using var strom = datei.OpenReadStream(20 * 1024 * 1024);
                using var puffer = new MemoryStream();
                await strom.CopyToAsync(puffer);
                Vorlagen.Add((puffer.ToArray(), datei.Name));
            }
        }
        catch (Exception ex)
        {
            Fehlermeldung = "Das Bild ließ sich nicht lesen: " + ex.Message;
        }
    }

    /// <summary>
    /// Tuple equality compares the array by reference and the name, so the entry passed from the
    /// thumbnail loop removes exactly itself.
    /// </summary>
    private void VorlageEntfernen((byte[] Daten, string Name) v) => Vorlagen.Remove(v);

    /// <summary>
    /// Maps the extension case-insensitively; anything else, including no extension, is labelled
    /// PNG.
    /// </summary>
    private static string MimeFuer(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".webp" => "image/webp",
        ".gif" => "image/gif",
        _ => "image/png",
    };

    private async Task PresetNehmen(Bildpreset v)
    {
        // The style is reset to the first entry through the property setter first. That setter
        // overwrites Format and Transparent with that style's values, so the preset's own values
        // are set after it.
        StilName = Bildstil.Alle[0].Name;
        Frage = v.Prompt;
        Transparent = v.Transparent;
        Qualitaet = v.Qualitaet;
        // A preset's size is taken only when it needs no own images; otherwise the size left by
        // the style reset stays, matching the footer, which hides the size picker while own images
        // are loaded.
        if (v.Vorlagen == 0)
        {
            Format = v.Format;
        }
        // The preset's note is shown until the next image request, and the panel closes so the
        // filled prompt can be edited.
        PresetHinweis = v.Hinweis;
        PresetsOffen = false;
        await Task.Yield();
        try { await Eingabefeld.FocusAsync(); } catch { }
    }

    /// <summary>
    /// Reads the generated image from the service's path and hands the bytes to DokumentDienst; the
    /// save buttons stay disabled until this finishes.
    /// </summary>
    private async Task BildSpeichern(string dateiname)
    {
        Speichert = true;
        Fehlermeldung = null;
        try
        {
            var daten = await File.ReadAllBytesAsync(Dienst.BildPfad(dateiname));
            await Dokumente.AlsBildAsync(daten);
        }
        catch (Exception ex)
        {
            Fehlermeldung = "Das Bild ließ sich nicht speichern: " + ex.Message;
        }
        finally
        {
            Speichert = false;
        }
    }

    private async Task Speichern(Beitrag b, string art)
    {
        Speichert = true;
        Fehlermeldung = null;
        try
        {
            // Any kind other than "pdf" or "docx" is exported as a spreadsheet.
            switch (art)
            {
                case "pdf":
                    await Dokumente.AlsPdfAsync(b.Text);
                    break;
                case "docx":
                    await Dokumente.AlsWordAsync(b.Text);
                    break;
                default:
                    await Dokumente.AlsExcelAsync(b.Text);
                    break;
            }
        }
        catch (Exception ex)
        {
            Fehlermeldung = "Das Dokument ließ sich nicht erzeugen: " + ex.Message;
        }
        finally
        {
            Speichert = false;
        }
    }

    /// <summary>
    /// Returns the cached data URL or reads the file once and caches it. A read failure returns ""
    /// without caching, so the next render tries again. The data is always labelled as PNG,
    /// matching the "png" format requested in Senden.
    /// </summary>
    private string BildQuelle(string dateiname)
    {
        if (_bilder.TryGetValue(dateiname, out var quelle))
        {
            return quelle;
        }
        try
        {
            var daten = File.ReadAllBytes(Dienst.BildPfad(dateiname));
            quelle = "data:image/png;base64," + Convert.ToBase64String(daten);
            _bilder[dateiname] = quelle;
            return quelle;
        }
        catch
        {
            return "";
        }
    }

    protected override async Task OnAfterRenderAsync(bool erstesMal)
    {
        // While a request runs, every render scrolls to the end, but only if the user was at the
        // end before. While idle, each render records whether the history is at its end, so a user
        // who scrolled up is not pulled down. If the check fails, the history is assumed to be at
        // its end.
        if (Dienst.Laeuft && WarAmEnde)
        {
            try { await Js.InvokeVoidAsync("talvobex.nachUnten", VerlaufBereich); } catch { }
        }
        else if (!Dienst.Laeuft)
        {
            try
            {
                WarAmEnde = await Js.InvokeAsync<bool>("talvobex.amEnde", VerlaufBereich);
            }
            catch
            {
                WarAmEnde = true;
            }
        }

        // Remembered settings are read once, after the first render, when JavaScript calls can
        // run.
        if (!erstesMal || ListeGeladen)
        {
            return;
        }
        ListeGeladen = true;
        try
        {
            var liste = await Js.InvokeAsync<string>("talvobex.gemerkt", ListeSchluessel);
            // Only "0" and "1" change the sidebar; a missing or unknown value keeps it open.
            if (liste is "0" or "1")
            {
                ListeOffen = liste == "1";
            }

            // The font size saved by Einstellungen is applied in the browser, without changing
            // component state.
            var schrift = await Js.InvokeAsync<string>("talvobex.gemerkt", Einstellungen.SchluesselSchrift);
            if (!string.IsNullOrEmpty(schrift))
            {
                await Js.InvokeVoidAsync("talvobex.schrift", schrift);
            }

            // Renders again so that a restored sidebar state shows; any JavaScript failure leaves
            // the defaults in place.
            StateHasChanged();
        }
        catch
        {
        }
    }

    /// <summary>
    /// The saved defaults of Einstellungen for a new or still empty conversation: after the models
    /// are loaded, so a remembered model can be checked against them, and on every new
    /// conversation. A failure in any single call skips the rest without an error message.
    /// </summary>
    private async Task VoreinstellungenAnwenden()
    {
        try
        {
            var modell = await Js.InvokeAsync<string>("talvobex.gemerkt", Einstellungen.SchluesselModell);
            // A remembered model is applied only when it is still offered and the conversation is
            // empty, so an ongoing conversation keeps its model.
            if (!string.IsNullOrEmpty(modell) && Dienst.Modelle.Any(m => m.Wert == modell)
                && (Dienst.Aktuell is null || Dienst.Aktuell.Beitraege is { Count: 0 }))
            {
                Dienst.Modell = modell;
            }

            // Only the value "an" turns anonymisation on, and not when it is forced; nothing here
            // turns it off.
            if (await Js.InvokeAsync<string>("talvobex.gemerkt", Einstellungen.SchluesselAnon) == "an" && !Dienst.AnonErzwungen)
            {
                Dienst.Anonymisieren = true;
            }
            StateHasChanged();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Flips the sidebar and stores the new state under ListeSchluessel; the flip also stays in
    /// effect when storing fails.
    /// </summary>
    private async Task ListeUmschalten()
    {
        ListeOffen = !ListeOffen;
        try
        {
            await Js.InvokeVoidAsync("talvobex.merken", ListeSchluessel, ListeOffen ? "1" : "0");
        }
        catch
        {
        }
    }

    private async Task DiktatUmschalten()
    {
        Fehlermeldung = null;
        // First click: start recording. A reply starting with "verweigert" means no microphone
        // access; containing "NotAllowed" separates a blocked microphone from a missing one.
        if (!Diktiert)
        {
            var start = await Js.InvokeAsync<string>("talvobex.diktatStart");
            if (start.StartsWith("verweigert"))
            {
                Fehlermeldung = start.Contains("NotAllowed")
                    ? "Das Mikrofon ist gesperrt. Bitte in den Windows-Einstellungen unter Datenschutz und Sicherheit den Zugriff auf das Mikrofon erlauben."
                    : "Es wurde kein Mikrofon gefunden.";
                return;
            }
            Diktiert = true;
            // Renders and yields so the level canvas and timer exist before the drawing helper is
            // started.
            StateHasChanged();
            await Task.Yield();
            try { await Js.InvokeVoidAsync("talvobex.diktatZeichnen"); } catch { }
            return;
        }

        // Second click: stop and transcribe. The recording arrives as base64 text, and empty text
        // means nothing was captured, so nothing is sent.
        Diktiert = false;
        Erkennt = true;
        try
        {
            var aufnahme = await Js.InvokeAsync<string>("talvobex.diktatEnde");
            if (!string.IsNullOrEmpty(aufnahme))
            {
                var text = await Dienst.DiktatAsync(Convert.FromBase64String(aufnahme));
                if (text.Length == 0)
                {
                    Fehlermeldung = "Es war nichts zu verstehen. Bitte noch einmal.";
                }
                else
                {
                    // Appends the transcript to the current question with one space; for example,
                    // "Bitte " and "kurz zusammenfassen" become "Bitte kurz zusammenfassen".
                    Frage = Frage.Length == 0 ? text : Frage.TrimEnd() + " " + text;
                }
            }
        }
        catch (Exception ex)
        {
            Fehlermeldung = ex.Message;
        }
        finally
        {
            // Transcription ends in every case, and focus returns to the input field once the
            // field is enabled again.
            Erkennt = false;
            await Task.Yield();
            try { await Eingabefeld.FocusAsync(); } catch { }
        }
    }

    /// <summary>
    /// Leaves recording without transcribing; the helper is told to stop, and a failure there is
    /// ignored.
    /// </summary>
    private async Task DiktatVerwerfen()
    {
        Diktiert = false;
        try
        {
            await Js.InvokeVoidAsync("talvobex.diktatAbbrechen");
        }
        catch
        {
        }
    }

    private async Task Taste(KeyboardEventArgs e)
    {
        // Only Ctrl+Enter or Cmd+Enter with a non-blank question sends; a plain Enter keeps its
        // default newline.
        if (e.Key == "Enter" && (e.CtrlKey || e.MetaKey) && !string.IsNullOrWhiteSpace(Frage))
        {
            await Senden();
        }
    }

    /// <summary>
    /// Joins model name and cost with " · ". A cost of exactly zero reads "kostenlos", and a
    /// missing cost is left out; for example, "m · 0,012 €" in a culture with a decimal comma.
    /// </summary>
    private static string Herkunft(Beitrag b)
    {
        var teile = new List<string>();
        if (!string.IsNullOrWhiteSpace(b.Modell))
        {
            teile.Add(b.Modell);
        }
        if (b.Euro is { } euro)
        {
            teile.Add(euro > 0 ? Cent(euro) : "kostenlos");
        }
        return string.Join(" · ", teile);
    }

    /// <summary>
    /// Amounts under one cent are shown in cents with two decimals, for example 0.0042 gives "0.42
    /// ct"; others in euros with three decimals, for example 1.5 gives "1.500 €". The decimal
    /// separator follows the current culture.
    /// </summary>
    private static string Cent(decimal euro) =>
        euro < 0.01m ? $"{euro * 100:0.00} ct" : $"{euro:0.000} €";

    /// <summary>
    /// Durations under one second are shown in whole milliseconds, for example 0.35 s gives "350
    /// ms"; longer ones in seconds with one decimal, for example 2.34 s gives "2.3 s".
    /// </summary>
    private static string Dauer(Arbeitsschritt s) =>
        s.Dauer.TotalSeconds < 1 ? $"{s.Dauer.TotalMilliseconds:0} ms" : $"{s.Dauer.TotalSeconds:0.0} s";

    /// <summary>
    /// Unsubscribes so the service no longer calls into this component. The timer may be null if
    /// initialisation did not get that far.
    /// </summary>
    public void Dispose()
    {
        Dienst.Geaendert -= Aktualisieren;
        _ticker?.Dispose();
    }
}
