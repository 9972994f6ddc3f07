using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using TalvoBex.Ui;

namespace TalvoBex.Ui
{
    /// <summary>
    /// Holds the shared usings for the component folder; the empty Execute renders nothing.
    /// </summary>
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
