/*
 * Renders a brand badge from the injected chat service's Marke: an image when its Zeichen path is
 * non-empty, otherwise a span showing its Kuerzel, with Gross adding the "gross" class to either.
 */
using TalvoBex.Ui.Dienste;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TalvoBex.Ui.Teile
{
    public class Plakette : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Dienst.Marke.Zeichen.Length > 0)
            {
                // Each branch uses its own sequence numbers (0–3 versus 4–6), so the renderer's
                // diff treats the image and the span as distinct elements.
                builder.OpenElement(0, "img");
                // With Gross true this yields "marke zeichen gross".
                builder.AddAttribute(1, "class", "marke zeichen " + (Gross ? "gross" : ""));
                // Zeichen is a path relative to the TalvoBex.Ui library's static content folder.
                builder.AddAttribute(2, "src", "_content/TalvoBex.Ui/" + Dienst.Marke.Zeichen);
                builder.AddAttribute(3, "alt", Dienst.Marke.Name);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(4, "span");
                builder.AddAttribute(5, "class", "marke " + (Gross ? "gross" : ""));
                builder.AddContent(6, Dienst.Marke.Kuerzel);
                builder.CloseElement();
            }
        }

        [Parameter]
        public bool Gross { get; set; }

        /// <summary>
        /// Marke is read afresh on every render, so a re-render shows its current values.
        /// </summary>
        [Inject]
        private ChatDienst Dienst { get; set; } = default!;
    }
}
