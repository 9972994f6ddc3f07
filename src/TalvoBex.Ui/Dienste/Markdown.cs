using Markdig;
using Microsoft.AspNetCore.Components;

namespace TalvoBex.Ui.Dienste;

/// <summary>Zeigt die Markdown-Antwort als HTML – mit denselben Erweiterungen, die das Dokumentmodell liest.</summary>
public static class Markdown
{
    // HTML in der Antwort erscheint als Text und wird nie ausgeführt.
    private static readonly MarkdownPipeline Regeln = new MarkdownPipelineBuilder()
        .UsePipeTables()
        .UseGridTables()
        .UseEmphasisExtras()
        .DisableHtml()
        .Build();

    public static MarkupString Umwandeln(string text) => new(Markdig.Markdown.ToHtml(text ?? "", Regeln));
}
