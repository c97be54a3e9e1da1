using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using QRCoder;

namespace BribeTo.App.Pages
{
    public sealed partial class SettingsPage : global::Microsoft.UI.Xaml.Controls.Page
    {
        private readonly BribeTo.Presentation.RemoteAccessViewModel _remote;
        private readonly DispatcherQueueTimer _remoteTimer;

        public SettingsPage()
        {
            this.InitializeComponent();
            this.DataContext = App.Services.GetRequiredService<BribeTo.Presentation.SettingsViewModel>();
            // Set before the user can toggle, but setting IsOn here also raises Toggled, which
            // writes the same value back through SetEnabled.
            AutoCatalog.IsOn = App.Services.GetRequiredService<BribeTo.App.CatalogAutoUpdater>().IsEnabled;
            // Acesso remoto: a seção tem o próprio modelo; o código se renova, então relê a cada 15 s
            // enquanto a página está aberta, e redesenha o QR quando o texto muda.
            _remote = App.Services.GetRequiredService<BribeTo.Presentation.RemoteAccessViewModel>();
            RemoteSection.DataContext = _remote;
            _remote.PropertyChanged += async (_, e) =>
            {
                if (e.PropertyName == nameof(_remote.QrText)) await DrawQrAsync(_remote.QrText);
            };
            _remoteTimer = DispatcherQueue.CreateTimer();
            _remoteTimer.Interval = TimeSpan.FromSeconds(15);
            _remoteTimer.Tick += (_, _) => _remote.RefreshCommand.Execute(null);
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            _remoteTimer.Start();
            // O modelo acabou de ler o estado; daqui em diante o QR segue as mudanças do texto.
            await DrawQrAsync(_remote.QrText);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e) { base.OnNavigatedFrom(e); _remoteTimer.Stop(); }

        /// <summary>O QR do pareamento (o JSON do <c>QrPayload</c>) como PNG; sem código, nada.</summary>
        private async Task DrawQrAsync(string? text)
        {
            if (text is null)
            {
                QrImage.Source = null;
                return;
            }
            var png = new PngByteQRCode(QRCodeGenerator.GenerateQrCode(text, QRCodeGenerator.ECCLevel.M)).GetGraphic(8);
            var image = new BitmapImage();
            using (var stream = new MemoryStream(png))
            {
                await image.SetSourceAsync(stream.AsRandomAccessStream());
            }
            QrImage.Source = image;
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
