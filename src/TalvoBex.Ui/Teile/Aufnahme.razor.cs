/*
 * Renders a modal intake questionnaire by hand-building the render tree, and drives it through the
 * Phase state machine held in Schritt. BuildRenderTree reads Schritt to choose both the body and
 * the footer buttons. Each footer handler sets Laeuft while it awaits ChatDienst, then sets or
 * clears Fehler and moves Schritt on. In the question loop, every answered pair is added to Bisher
 * and the whole list is sent again, until the service returns a finished text. The user can edit
 * that text together with the rules in Eigene and save it. The parent learns the outcome only
 * through the Fertig or Verschoben callbacks.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using TalvoBex.Core;
using TalvoBex.Ui.Dienste;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

// Der Fragebogen der Erstaufnahme. Zwei Wege, damit niemand
// gezwungen wird, der es nicht will: kurz vorstellen (vier Fragen) oder
// gründlich einrichten (einmal alles einfügen, danach nur das Fehlende).
namespace TalvoBex.Ui.Teile
{
    /// <summary>
    /// The component has no markup file. All output comes from BuildRenderTree and its helper
    /// methods, so sequence numbers are assigned by hand.
    /// </summary>
    public class Aufnahme : ComponentBase
    {
        /// <summary>
        /// Every server round trip goes through this service: code request and check, question
        /// steps, saving and postponing.
        /// </summary>
        [Inject] ChatDienst Dienst { get; set; } = default!;

        /// <summary>
        /// When true, the "Später" button is replaced by a notice, so the dialog can only be left
        /// by finishing it.
        /// </summary>
        [Parameter] public bool Pflicht { get; set; }
        /// <summary>
        /// Raised after a successful save, or when code confirmation reports that a profile for the
        /// address was taken over.
        /// </summary>
        [Parameter] public EventCallback Fertig { get; set; }
        /// <summary>
        /// Raised only after the service has recorded the postponement.
        /// </summary>
        [Parameter] public EventCallback Verschoben { get; set; }

        enum Phase { Adresse, Code, Wegwahl, Material, Fragen }

        /// <summary>
        /// Starts at the enum default, Adresse, until OnInitialized moves it to Wegwahl before the
        /// first render.
        /// </summary>
        Phase Schritt;
        string? Fehler;
        /// <summary>
        /// While true, inputs and buttons are disabled, and some labels switch to a waiting text.
        /// Every async handler resets it in a finally block.
        /// </summary>
        bool Laeuft;

        /// <summary>
        /// Passed unchanged to AufnahmeFrageAsync. Only "ausfuehrlich" routes through the Material
        /// step.
        /// </summary>
        string Tiefe = "kurz";          // "kurz" oder "ausfuehrlich"
        /// <summary>
        /// Serves two roles: first the pasted material on the Material step, later the editable
        /// rules text that Sichern saves. It can be overwritten by the service's Anleitung.
        /// </summary>
        string Eigene = "";             // bereits vorhandene Schriftstücke
        string Email = "", Code = "";   // Wiedererkennung über den Mandanten
        /// <summary>
        /// The complete question-and-answer history, resent on every request. Its count plus one is
        /// the displayed question number.
        /// </summary>
        readonly System.Collections.Generic.List<(string Frage, string Antwort)> Bisher = new();
        /// <summary>
        /// An empty Frage with an empty Text means a request is pending. A non-empty Text means the
        /// loop has finished. Material is a trimmed snapshot of Eigene taken when leaving the
        /// Material step.
        /// </summary>
        string Frage = "", Beispiel = "", Antwort = "", Text = "", Material = "";

        /// <summary>
        /// Case-insensitive substring test of the pasted text against a fixed list of names. A
        /// match only adds a hint paragraph below the text area.
        /// </summary>
        private bool NenntEinenNamen =>
            new[] { "Claude", "ChatGPT", "GPT", "MIT.KI", "Cohnee" }
                .Any(n => Eigene.Contains(n, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Each code position has its own fixed sequence number, as diffing requires. The helpers
        /// reserve ranges: 13–15 for the error box, 16–36 for path choice, 37–50 for material,
        /// 51–78 for address and code, and 80–113 for questions. The footer uses 114 onwards, and
        /// Knopf uses five numbers per call.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "aufnahmeschatten");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "aufnahme");

            builder.OpenElement(4, "header");
            builder.OpenComponent<Plakette>(5);
            builder.AddComponentParameter(6, "Gross", true);
            builder.CloseComponent();
            builder.AddMarkupContent(7, "\r\n            ");
            builder.AddMarkupContent(8, "<div><strong>Damit ich Ihnen besser helfen kann</strong>\r\n                <span>Ein paar Fragen zu Ihrer Arbeit — zwei Minuten, einmalig.</span></div>");
            builder.CloseElement();
            builder.AddMarkupContent(9, "\r\n\r\n        ");

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "aufnahmeinhalt");
            builder.AddMarkupContent(12, "<div class=\"wichtig\"><strong>Bitte antworten Sie ausführlich.</strong> Je genauer Sie\r\n                hier sind, desto besser passen später alle Antworten zu Ihrer\r\n                Arbeit. Ein, zwei Sätze je Frage sind genau richtig — Stichworte\r\n                bringen wenig. Diese Angaben gehen ab jetzt bei jeder Frage\r\n                automatisch mit, Sie müssen sie also nie wieder erklären.\r\n            </div>");

            if (!string.IsNullOrEmpty(Fehler))
            {
                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "fehler");
                builder.AddContent(15, Fehler);
                builder.CloseElement();
            }

            // The default branch covers Phase.Fragen, the only value without its own case.
            switch (Schritt)
            {
                case Phase.Wegwahl:
                    InhaltWegwahl(builder);
                    break;
                case Phase.Material:
                    InhaltMaterial(builder);
                    break;
                case Phase.Adresse:
                    InhaltAdresse(builder);
                    break;
                case Phase.Code:
                    InhaltCode(builder);
                    break;
                default:
                    InhaltFragen(builder);
                    break;
            }

            builder.CloseElement();
            builder.AddMarkupContent(114, "\r\n\r\n        ");

            builder.OpenElement(115, "footer");
            // The footer switch mirrors the body switch, so each phase gets the matching primary
            // button.
            switch (Schritt)
            {
                case Phase.Wegwahl:
                    Knopf(builder, 116, EventCallback.Factory.Create<MouseEventArgs>(this, WegwahlWeiter), Laeuft, "Weiter");
                    break;
                case Phase.Material:
                    // Both labels trigger the same handler. The label only reflects whether
                    // anything non-blank was pasted, for example "Auswerten" once text is present.
                    Knopf(builder, 121, EventCallback.Factory.Create<MouseEventArgs>(this, MaterialWeiter), Laeuft,
                        Eigene.Trim().Length > 0 ? "Auswerten" : "Ohne, weiter fragen");
                    break;
                case Phase.Adresse:
                    // The button stays disabled while the address is blank. TasteAdresse applies
                    // the same check to the Enter key.
                    Knopf(builder, 126, EventCallback.Factory.Create<MouseEventArgs>(this, CodeAnfordern),
                        Laeuft || string.IsNullOrWhiteSpace(Email), Laeuft ? "Wird verschickt …" : "Code anfordern");
                    builder.AddMarkupContent(131, "\r\n                ");
                    builder.OpenElement(132, "button");
                    builder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OhneAdresse));
                    builder.AddAttribute(134, "disabled", Laeuft);
                    builder.AddContent(135, "Ohne Adresse fortfahren");
                    builder.CloseElement();
                    break;
                case Phase.Code:
                    // Requires at least six characters after trimming. The input allows seven, so
                    // a stray space still fits.
                    Knopf(builder, 136, EventCallback.Factory.Create<MouseEventArgs>(this, CodePruefen),
                        Laeuft || Code.Trim().Length < 6, Laeuft ? "Einen Moment …" : "Bestätigen");
                    builder.AddMarkupContent(141, "\r\n                ");
                    builder.OpenElement(142, "button");
                    // Going back keeps the typed code. CodeAnfordern clears it when a new code is
                    // sent.
                    builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Schritt = Phase.Adresse));
                    builder.AddAttribute(144, "disabled", Laeuft);
                    builder.AddMarkupContent(145, "Zurück");
                    builder.CloseElement();
                    break;
                default:
                    // Once the service has returned the final text, the only primary action is
                    // saving it. Before that, the user can answer or decline the current question.
                    if (!string.IsNullOrEmpty(Text))
                    {
                        Knopf(builder, 146, EventCallback.Factory.Create<MouseEventArgs>(this, Sichern),
                            Laeuft || string.IsNullOrWhiteSpace(Text), Laeuft ? "Einen Moment …" : "Passt so");
                    }
                    else
                    {
                        Knopf(builder, 151, EventCallback.Factory.Create<MouseEventArgs>(this, Weiter),
                            Laeuft || string.IsNullOrWhiteSpace(Antwort), Laeuft ? "Einen Moment …" : "Weiter");
                        builder.AddMarkupContent(156, "\r\n                ");
                        builder.OpenElement(157, "button");
                        builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Weiss));
                        builder.AddAttribute(159, "disabled", Laeuft);
                        builder.AddMarkupContent(160, "Weiß ich nicht");
                        builder.CloseElement();
                    }
                    break;
            }

            builder.AddMarkupContent(161, "<span class=\"platz\"></span>");
            // Pflicht decides whether the user may postpone or must see the notice.
            if (!Pflicht)
            {
                builder.OpenElement(162, "button");
                builder.AddAttribute(163, "class", "leise");
                builder.AddAttribute(164, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Spaeter));
                builder.AddAttribute(165, "disabled", Laeuft);
                builder.AddMarkupContent(166, "Später");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(167, "<span class=\"pflichthinweis\">\r\n                    Das war der dritte Aufschub — jetzt einmal durch, dann ist Ruhe.\r\n                </span>");
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Both cards only set Tiefe and mark the chosen one with "gewaehlt". Moving on happens
        /// through the footer's Weiter button, which calls WegwahlWeiter.
        /// </summary>
        void InhaltWegwahl(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(16, "<label>Wie gut sollen wir Sie kennen?</label>\r\n                ");
            builder.AddMarkupContent(17, "<p class=\"anleitung\">\r\n                    Sie können jederzeit nachlegen — was Sie hier wählen, ist nicht\r\n                    für immer entschieden.\r\n                </p>");
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "wegwahl");

            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "type", "button");
            builder.AddAttribute(22, "class", "wegkarte " + (Tiefe == "kurz" ? "gewaehlt" : ""));
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tiefe = "kurz"));
            builder.AddMarkupContent(24, "<strong>Kurz vorstellen</strong>\r\n                        ");
            builder.AddMarkupContent(25, "<span class=\"nutzen\">Damit Antworten aufhören, allgemein zu sein.</span>\r\n                        ");
            builder.AddMarkupContent(26, "<span class=\"dauer\">Vier Fragen, etwa eine Minute</span>\r\n                        ");
            builder.AddMarkupContent(27, "<ul><li>Wer Sie sind und was Sie tun</li>\r\n                            <li>Mit wem Sie zu tun haben</li>\r\n                            <li>Wie Ihre Texte klingen sollen</li></ul>");
            builder.CloseElement();
            builder.AddMarkupContent(28, "\r\n\r\n                    ");

            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "type", "button");
            builder.AddAttribute(31, "class", "wegkarte " + (Tiefe == "ausfuehrlich" ? "gewaehlt" : ""));
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tiefe = "ausfuehrlich"));
            builder.AddMarkupContent(33, "<strong>Gründlich einrichten</strong>\r\n                        ");
            builder.AddMarkupContent(34, "<span class=\"nutzen\">Damit geschrieben wird, wie Sie schreiben.</span>\r\n                        ");
            builder.AddMarkupContent(35, "<span class=\"dauer\">Fünf Minuten, meist mit Einfügen statt Tippen</span>\r\n                        ");
            builder.AddMarkupContent(36, "<ul><li>Sie fügen ein, was Sie schon haben</li>\r\n                            <li>Wir werten es aus und fragen nur nach Lücken</li>\r\n                            <li>Ihre festen Regeln gelten ab dem ersten Tag</li></ul>");
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// The text area is bound to Eigene through an oninput binding. The character count and the
        /// name hint therefore update with every keystroke.
        /// </summary>
        void InhaltMaterial(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(37, "<label for=\"eigene\">Haben Sie schon etwas Schriftliches?</label>\r\n                ");
            builder.AddMarkupContent(38, "<p class=\"anleitung\">\r\n                    Alles, woran man sieht, wie Sie arbeiten und schreiben: eine\r\n                    Arbeitsanweisung, die Sie schon einmal aufgesetzt haben, eine\r\n                    typische Mail von Ihnen, Ihre Stellenbeschreibung, ein Lebenslauf.\r\n                    Einfügen genügt — wir lesen es und fragen danach nur noch nach dem,\r\n                    was darin fehlt. Haben Sie nichts zur Hand, lassen Sie das Feld leer.\r\n                </p>\r\n                ");
            builder.OpenElement(39, "textarea");
            builder.AddAttribute(40, "id", "eigene");
            builder.AddAttribute(41, "rows", "8");
            builder.AddAttribute(42, "placeholder", "Hier einfügen — oder leer lassen und weiter zu den Fragen.");
            builder.AddAttribute(43, "disabled", Laeuft);
            Bindung(builder, 44, Eigene, v => Eigene = v);
            builder.CloseElement();

            // Shows the raw length, untrimmed: pasting 1200 characters shows "1200 Zeichen".
            if (Eigene.Length > 0)
            {
                builder.OpenElement(46, "p");
                builder.AddAttribute(47, "class", "anleitung");
                builder.AddContent(48, Eigene.Length);
                builder.AddMarkupContent(49, " Zeichen. Davon bleibt nur, was wirklich etwas\r\n                        aussagt — den Rest lassen wir weg, denn der Steckbrief geht\r\n                        bei jeder Frage mit.\r\n                    ");
                builder.CloseElement();
            }
            // The hint is only informational. It does not block moving on and does not change the
            // pasted text.
            if (NenntEinenNamen)
            {
                builder.AddMarkupContent(50, "<p class=\"anleitung\"><strong>Hinweis:</strong> Ihr Text spricht eine bestimmte KI mit\r\n                        Namen an. Antworten kann aber auch eine andere — schreiben Sie\r\n                        besser einfach <em>du</em>.\r\n                    </p>");
            }
        }

        /// <summary>
        /// Address entry. Enter in the field submits through TasteAdresse, using the same blank
        /// check as the button.
        /// </summary>
        void InhaltAdresse(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(51, "<label for=\"email\">Ihre dienstliche E-Mail-Adresse</label>\r\n                ");
            builder.AddMarkupContent(52, "<p class=\"anleitung\">\r\n                    Damit finden wir Ihre Angaben wieder, wenn Sie einmal einen\r\n                    anderen Rechner bekommen. Wir schicken Ihnen gleich einen Code\r\n                    zum Eintippen — ein Kennwort brauchen Sie nicht.\r\n                </p>\r\n                ");
            builder.OpenElement(53, "input");
            builder.AddAttribute(54, "id", "email");
            builder.AddAttribute(55, "type", "email");
            builder.AddAttribute(56, "class", "steckbrieffeld");
            builder.AddAttribute(57, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, TasteAdresse));
            builder.AddAttribute(58, "placeholder", "vorname.nachname@firma.de");
            builder.AddAttribute(59, "disabled", Laeuft);
            Bindung(builder, 60, Email, v => Email = v);
            builder.CloseElement();
        }

        /// <summary>
        /// The paragraph echoes the current Email value back to the user, with the typed address
        /// between the text fragments.
        /// </summary>
        void InhaltCode(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(62, "<label for=\"code\">Der Code aus der E-Mail</label>\r\n                ");
            builder.OpenElement(63, "p");
            builder.AddAttribute(64, "class", "anleitung");
            builder.AddMarkupContent(65, "\r\n                    Wir haben sechs Ziffern an ");
            builder.OpenElement(66, "strong");
            builder.AddContent(67, Email);
            builder.CloseElement();
            builder.AddMarkupContent(68, " geschickt. Sie\r\n                    gelten zehn Minuten. Nichts angekommen? Dann schauen Sie bitte\r\n                    auch im Spam-Ordner nach.\r\n                ");
            builder.CloseElement();
            builder.AddMarkupContent(69, "\r\n                ");
            builder.OpenElement(70, "input");
            builder.AddAttribute(71, "id", "code");
            builder.AddAttribute(72, "class", "steckbrieffeld codefeld");
            builder.AddAttribute(73, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, TasteCode));
            builder.AddAttribute(74, "inputmode", "numeric");
            builder.AddAttribute(75, "maxlength", "7");
            builder.AddAttribute(76, "placeholder", "000000");
            builder.AddAttribute(77, "disabled", Laeuft);
            Bindung(builder, 78, Code, v => Code = v);
            builder.CloseElement();
        }

        /// <summary>
        /// Renders one of three states. With a final text present, it shows the editable result.
        /// With no question yet, it shows a waiting line. Otherwise it shows the current question
        /// with its answer field.
        /// </summary>
        void InhaltFragen(RenderTreeBuilder builder)
        {
            if (!string.IsNullOrEmpty(Text))
            {
                builder.AddMarkupContent(80, "<label for=\"fertig\">Das habe ich mir notiert</label>\r\n                ");
                builder.AddMarkupContent(81, "<p class=\"anleitung\">\r\n                    Genau dieser Text geht künftig bei jeder Frage mit. Ändern Sie,\r\n                    was nicht stimmt.\r\n                </p>\r\n                ");
                builder.OpenElement(82, "textarea");
                builder.AddAttribute(83, "id", "fertig");
                builder.AddAttribute(84, "rows", "7");
                Bindung(builder, 85, Text, v => Text = v);
                builder.CloseElement();

                // The rules field appears only when Eigene holds text. On the short path
                // WegwahlWeiter empties it, so it appears there only if the service supplied an
                // Anleitung.
                if (Eigene.Trim().Length > 0)
                {
                    builder.AddMarkupContent(87, "<label for=\"regeln\">Ihre festen Regeln</label>\r\n                    ");
                    builder.AddMarkupContent(88, "<p class=\"anleitung\">\r\n                        Danach wird für Sie geschrieben — bei allen Modellen.\r\n                        Streichen Sie, was nicht stimmt.\r\n                    </p>\r\n                    ");
                    builder.OpenElement(89, "textarea");
                    builder.AddAttribute(90, "id", "regeln");
                    builder.AddAttribute(91, "rows", "6");
                    Bindung(builder, 92, Eigene, v => Eigene = v);
                    builder.CloseElement();
                }
                return;
            }

            // An empty question with no final text means a request is still pending. A waiting
            // message is shown in place of an empty form.
            if (string.IsNullOrEmpty(Frage))
            {
                builder.AddMarkupContent(113, "<p class=\"anleitung\">Einen Moment …</p>");
                return;
            }

            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "fortschritt");
            builder.AddContent(96, "Frage ");
            // The number is derived from the history: after two answers, Bisher.Count is 2 and the
            // heading reads "Frage 3".
            builder.AddContent(97, Bisher.Count + 1);
            builder.CloseElement();
            builder.AddMarkupContent(98, "\r\n                ");
            builder.OpenElement(99, "label");
            builder.AddAttribute(100, "for", "antwort");
            builder.AddContent(101, Frage);
            builder.CloseElement();
            if (!string.IsNullOrEmpty(Beispiel))
            {
                builder.OpenElement(102, "p");
                builder.AddAttribute(103, "class", "anleitung");
                builder.AddContent(104, Beispiel);
                builder.CloseElement();
            }
            builder.OpenElement(105, "textarea");
            builder.AddAttribute(106, "id", "antwort");
            builder.AddAttribute(107, "rows", "3");
            // Plain Enter keeps its usual effect in a text area. Only Ctrl or Cmd with Enter
            // submits, through Taste.
            builder.AddAttribute(108, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, Taste));
            builder.AddAttribute(109, "disabled", Laeuft);
            builder.AddAttribute(110, "placeholder", "In ein, zwei Sätzen …");
            Bindung(builder, 111, Antwort, v => Antwort = v);
            builder.CloseElement();
        }

        // Hauptknopf im Fuß: belegt die Folgenummern nr bis nr + 4.
        static void Knopf(RenderTreeBuilder builder, int nr, EventCallback<MouseEventArgs> klick, bool gesperrt, string beschriftung)
        {
            builder.OpenElement(nr, "button");
            builder.AddAttribute(nr + 1, "class", "haupt");
            builder.AddAttribute(nr + 2, "onclick", klick);
            builder.AddAttribute(nr + 3, "disabled", gesperrt);
            builder.AddContent(nr + 4, beschriftung);
            builder.CloseElement();
        }

        // Zweiseitige Bindung eines Eingabefelds an "value"/"oninput": belegt nr und nr + 1.
        void Bindung(RenderTreeBuilder builder, int nr, string wert, Action<string> setzen)
        {
            // The value is written as an attribute, and input events update the field through the
            // setter, so state follows every keystroke. SetUpdatesAttributeName marks "value" as
            // changed by that handler, so the renderer treats the browser-side value consistently.
            builder.AddAttribute(nr, "value", BindConverter.FormatValue(wert));
            builder.AddAttribute(nr + 1, "oninput",
                EventCallback.Factory.CreateBinder(this, v => setzen(v!), wert));
            builder.SetUpdatesAttributeName("value");
        }

        /// <summary>
        /// Prefills the address and the pasted material from values the service already holds, then
        /// opens at the path choice.
        /// </summary>
        protected override void OnInitialized()
        {
            Email = Dienst.Email ?? "";
            Schritt = Phase.Wegwahl;
            Eigene = Dienst.Anleitung;
        }

        protected override async Task OnAfterRenderAsync(bool erstesMal)
        {
            // Fetches a first question only on the very first render, and only when the component
            // already sits in the question phase without a question.
            if (erstesMal && Schritt == Phase.Fragen && Frage.Length == 0)
                await Naechste();
        }

        /// <summary>
        /// On success, clears any old code and moves to code entry. On failure, it stays on the
        /// address step with the exception message in Fehler.
        /// </summary>
        async Task CodeAnfordern()
        {
            Laeuft = true; Fehler = null;
            try
            {
                await Dienst.SteckbriefCodeAsync(Email.Trim());
                Code = "";
                Schritt = Phase.Code;
            }
            catch (Exception e) { Fehler = e.Message; }
            finally { Laeuft = false; }
        }

        async Task CodePruefen()
        {
            Laeuft = true; Fehler = null;
            try
            {
                // Both values are trimmed before sending. A result with Uebernommen set ends the
                // dialog at once through Fertig. Otherwise the user starts building a profile from
                // the path choice.
                var annahme = await Dienst.SteckbriefBestaetigenAsync(Email.Trim(), Code.Trim());
                if (annahme.Uebernommen)
                {
                    // Wir haben sein Schriftstück schon — die Wegfrage und die
                    // ganzen Fragen danach überspringen wir.
                    await Fertig.InvokeAsync();
                    return;
                }

                // Kein Steckbrief zu dieser Adresse — der Aufbau beginnt hier.
                Schritt = Phase.Wegwahl;
            }
            catch (Exception e) { Fehler = e.Message; }
            finally { Laeuft = false; }
        }

        /// <summary>
        /// The thorough path only switches to the Material step, without a request. The short path
        /// discards any prefilled text in Eigene and fetches the first question right away.
        /// </summary>
        async Task WegwahlWeiter()
        {
            if (Tiefe == "ausfuehrlich") { Schritt = Phase.Material; return; }
            Eigene = "";
            Schritt = Phase.Fragen;
            await Naechste();
        }

        async Task MaterialWeiter()
        {
            // Only this snapshot is sent with later questions. Edits to Eigene after this point
            // reach the service only through Sichern.
            Material = Eigene.Trim();
            Schritt = Phase.Fragen;
            await Naechste();
        }

        static string Kosten(int zeichen)
        {
            var tokens = zeichen / 4.0;
            var euro = tokens / 1_000_000.0 * 3.0 * 0.92;   // Rechenkurs 0,92 €/USD
            var cent = euro * 100.0;
            return cent < 0.5 ? "unter einem halben Cent" : $"{cent:0.0} Cent";
        }

        /// <summary>
        /// Skips verification but keeps whatever was typed in Email.
        /// </summary>
        void OhneAdresse() => Schritt = Phase.Wegwahl;

        async Task TasteAdresse(KeyboardEventArgs e)
        {
            // Mirrors the disabled rule of the "Code anfordern" button, so Enter cannot send a
            // blank address.
            if (e.Key == "Enter" && !string.IsNullOrWhiteSpace(Email))
                await CodeAnfordern();
        }

        async Task TasteCode(KeyboardEventArgs e)
        {
            // Uses the same six-character threshold as the Bestätigen button.
            if (e.Key == "Enter" && Code.Trim().Length >= 6) await CodePruefen();
        }

        /// <summary>
        /// Central step of the question loop: it sends the history, depth and material, then either
        /// shows the next question or the final text. It clears Fehler first, so callers can read
        /// Fehler afterwards to tell whether this call failed.
        /// </summary>
        async Task Naechste()
        {
            Laeuft = true; Fehler = null;
            try
            {
                var schritt = await Dienst.AufnahmeFrageAsync(Bisher, Tiefe, Material);
                // A finished step clears Frage, so InhaltFragen switches to the result view
                // because Text is now set.
                if (schritt.Fertig)
                {
                    Text = schritt.Text;
                    // Den Auftrag, den der Assistent selbst formuliert hat, übernehmen
                    // wir als Vorschlag für das Feld der festen Regeln.
                    if (schritt.Anleitung.Trim().Length > 0) Eigene = schritt.Anleitung.Trim();
                    Frage = "";
                    return;
                }
                Frage = schritt.Frage;
                Beispiel = schritt.Beispiel;
                // The answer field is cleared only when a new question arrives. After a failure,
                // the previous answer stays in place for a retry.
                Antwort = "";
            }
            catch (Exception e)
            {
                Fehler = "Das hat gerade nicht geklappt: " + e.Message;
                // Without a question yet, the step before is shown again, so its button tries anew.
                if (Frage.Length == 0) Schritt = Tiefe == "ausfuehrlich" ? Phase.Material : Phase.Wegwahl;
            }
            finally { Laeuft = false; }
        }

        async Task Weiter()
        {
            // The answer is appended before the request and taken back if the request fails, so
            // pressing again does not add the same question a second time.
            Bisher.Add((Frage, Antwort.Trim()));
            await Naechste();
            if (Fehler != null) Bisher.RemoveAt(Bisher.Count - 1);
        }

        async Task Weiss()
        {
            // Records a fixed answer text in place of user input. On failure it rolls back the
            // entry, as Weiter does.
            Bisher.Add((Frage, "weiß ich nicht"));
            await Naechste();
            if (Fehler != null) Bisher.RemoveAt(Bisher.Count - 1);
        }

        /// <summary>
        /// Saves the trimmed final text and rules. Fertig is raised only after the save succeeded.
        /// On failure, both texts stay editable and "Passt so" can be pressed again.
        /// </summary>
        async Task Sichern()
        {
            Laeuft = true;
            try
            {
                await Dienst.AufnahmeSichernAsync(Text.Trim(), Eigene.Trim());
                await Fertig.InvokeAsync();
            }
            catch (Exception e)
            {
                Fehler = "Das Speichern hat nicht geklappt: " + e.Message;
            }
            finally { Laeuft = false; }
        }

        async Task Spaeter()
        {
            // Postponement is recorded before the parent is notified. If it throws, Verschoben is
            // not raised and the error is shown instead.
            Laeuft = true; Fehler = null;
            try
            {
                // If this call throws, the parent is not told, and the dialog stays open with the
                // message in Fehler.
                await Dienst.AufnahmeVerschiebenAsync();
                await Verschoben.InvokeAsync();
            }
            catch (Exception e)
            {
                Fehler = "Das Verschieben hat nicht geklappt: " + e.Message;
            }
            finally { Laeuft = false; }
        }

        /// <summary>
        /// Submits only for a non-blank answer, matching the disabled rule of the Weiter button.
        /// </summary>
        async Task Taste(KeyboardEventArgs e)
        {
            if (e.Key == "Enter" && (e.CtrlKey || e.MetaKey) && !string.IsNullOrWhiteSpace(Antwort))
                await Weiter();
        }
    }
}
