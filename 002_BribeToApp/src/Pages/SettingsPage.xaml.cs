using Microsoft.Extensions.DependencyInjection;

namespace BribeTo.App.Pages
{
    public sealed partial class SettingsPage : global::Microsoft.UI.Xaml.Controls.Page
    {
        public SettingsPage()
        {
            this.InitializeComponent();
            this.DataContext = App.Services.GetRequiredService<BribeTo.Presentation.SettingsViewModel>();
            // Set before the user can toggle, but setting IsOn here also raises Toggled, which
            // writes the same value back through SetEnabled.
            AutoCatalog.IsOn = App.Services.GetRequiredService<BribeTo.App.CatalogAutoUpdater>().IsEnabled;
        }
        private void AutoCatalog_Toggled(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (sender is global::Microsoft.UI.Xaml.Controls.ToggleSwitch toggle)
            {
                // Each toggle resolves the updater from the container and persists the new state
                // at once; there is no debounce.
                App.Services.GetRequiredService<BribeTo.App.CatalogAutoUpdater>().SetEnabled(toggle.IsOn);
            }
        }
    }
}
