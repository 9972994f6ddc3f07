/*
 * Starts the MAUI app with one window that shows MainPage and takes its title from the brand name.
 */
using Microsoft.Maui.Controls;
using TalvoBex.Core;

namespace TalvoBex.App;

public partial class App : Application
{
    public App()
    {
        this.InitializeComponent();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        return new Window(new MainPage()) { Title = MarkeLeser.Lesen().Name };
    }
}
