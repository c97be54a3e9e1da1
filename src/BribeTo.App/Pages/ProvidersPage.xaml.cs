/*
 * Fills the provider picker with every AIProviderType value and binds the page to a
 * ProviderConfigViewModel from the app's service container.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Controls;
using BribeTo.Domain;
using BribeTo.Presentation;

namespace BribeTo.App.Pages;

public sealed partial class ProvidersPage : Page
{
    public ProvidersPage()
    {
        InitializeComponent();
        ProviderBox.ItemsSource = Enum.GetValues<AIProviderType>();
        DataContext = App.Services.GetRequiredService<ProviderConfigViewModel>();
    }
}
