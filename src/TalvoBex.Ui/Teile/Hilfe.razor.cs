using TalvoBex.Ui.Dienste;
using Microsoft.AspNetCore.Components;

namespace TalvoBex.Ui.Teile;

public partial class Hilfe
{
    /// <summary>Name der Anwendung, damit die Überschrift zur Marke passt.</summary>
    [Parameter, EditorRequired] public string Name { get; set; } = "";

    /// <summary>Wird beim Schließen aufgerufen — das Zurücklegen der
    /// Anzeige macht der Aufrufer.</summary>
    [Parameter] public EventCallback Zu { get; set; }

    /// <summary>
    /// Sagt, ob die Anwendung öffentlich freigestellt ist. Die meisten Hinweise
    /// gelten für beide Fassungen; nur die Stellen, die die Anmeldung über die
    /// Firma oder das Tageskontingent erklären, wechseln.
    /// </summary>
    [Inject] private ChatDienst Dienst { get; set; } = null!;

    /// <summary>
    /// Bound to both the backdrop and the close button; the inner panel stops click propagation, so
    /// only clicks outside it close. With no Zu bound, this completes without doing anything.
    /// </summary>
    private Task Schliessen() => Zu.InvokeAsync();
}
