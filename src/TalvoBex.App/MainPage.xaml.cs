/*
 * Hosts the Blazor web view and, once that view has initialized, automatically allows microphone
 * requests from the embedded WebView2 page and stores that choice in the profile. Requests for any
 * other permission kind are not touched, so they keep whatever state WebView2 assigned.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Maui.Controls;
using Microsoft.Web.WebView2.Core;

namespace TalvoBex.App;

public partial class MainPage : ContentPage
{
    public MainPage()
    {
        InitializeComponent();

        blazorWebView.BlazorWebViewInitialized += (_, e) =>
        {
            // Das Gerätemikrofon freigeben, sobald die WebView2-Umgebung lebt.
            e.WebView.CoreWebView2.PermissionRequested += (_, args) =>
            {
                if (args.PermissionKind == CoreWebView2PermissionKind.Microphone)
                {
                    args.State = CoreWebView2PermissionState.Allow;
                    args.SavesInProfile = true;     // merkt sich die Entscheidung im Profil
                }
            };
        };
    }
}
