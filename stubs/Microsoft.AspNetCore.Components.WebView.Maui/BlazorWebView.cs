// Stellvertreter für Microsoft.AspNetCore.Components.WebView.Maui und die WebView2-Namen, die
// src/TalvoBex.App aufruft. Ohne MAUI-Arbeitslast, WinUI und WebView2 gibt es keine eingebaute
// Webansicht: Plattform.cs stellt die Seite über eine Loopback-Adresse bereit, ein Browser zeigt sie.
using System.Collections.ObjectModel;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Maui.Controls;

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    /// <summary>Die Webansicht der Seite: Gastseite und Wurzelkomponenten, wie sie der XAML angibt.</summary>
    public class BlazorWebView : View
    {
        public string? HostPage { get; set; }

        public ObservableCollection<RootComponent> RootComponents { get; } = [];

        /// <summary>Wird ausgelöst, sobald die Webansicht steht.</summary>
        public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;

        internal void Initialisiert(BlazorWebViewInitializedEventArgs e) => BlazorWebViewInitialized?.Invoke(this, e);
    }

    public class RootComponent
    {
        public string? Selector { get; set; }

        public Type? ComponentType { get; set; }
    }

    public static class BlazorWebViewServiceCollectionExtensions
    {
        /// <summary>Die Dienste, die Blazor in einer Webansicht braucht.</summary>
        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services) => services.AddBlazorWebView();
    }
}

namespace Microsoft.AspNetCore.Components.WebView
{
    public class BlazorWebViewInitializedEventArgs : EventArgs
    {
        public Microsoft.UI.Xaml.Controls.WebView2 WebView { get; init; } = new();
    }
}

namespace Microsoft.UI.Xaml.Controls
{
    /// <summary>Nur der Zugang zum Kern; die Rechte (etwa das Mikrofon) vergibt hier der Browser selbst.</summary>
    public class WebView2
    {
        public Microsoft.Web.WebView2.Core.CoreWebView2 CoreWebView2 { get; } = new();
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        // Der Browser fragt selbst nach, das Ereignis kommt darum nie.
#pragma warning disable CS0067
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
#pragma warning restore CS0067
    }

    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone }

    public enum CoreWebView2PermissionState { Default, Allow }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; init; }

        public CoreWebView2PermissionState State { get; set; }

        public bool SavesInProfile { get; set; }
    }
}
