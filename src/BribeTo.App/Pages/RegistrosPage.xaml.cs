/*
 * Loads the page's XAML, then binds it to a RegistrosViewModel resolved from the app's service
 * container.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Controls;
using BribeTo.Presentation;

namespace BribeTo.App.Pages;

public sealed partial class RegistrosPage : Page
{
    public RegistrosPage()
    {
        InitializeComponent();
        DataContext = App.Services.GetRequiredService<RegistrosViewModel>();
    }
}
