/*
 * Code-behind for a page with start and stop buttons: each click passes its command word to
 * ServiceLauncher.Run and shows the returned text in StatusText.
 */
namespace BribeTo.App.Pages
{
    public sealed partial class ServicePage : global::Microsoft.UI.Xaml.Controls.Page
    {
        public ServicePage()
        {
            this.InitializeComponent();
        }

        private void Start_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            StatusText.Text = ServiceLauncher.Run("start");
        }
        private void Stop_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            StatusText.Text = ServiceLauncher.Run("stop");
        }
    }
}
