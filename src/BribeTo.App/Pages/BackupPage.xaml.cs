/*
 * Lets the user choose where a backup file is written and restore from an existing one. The chosen
 * save path is stored on BackupViewModel, and a restore asks for the password in a dialog before
 * calling RestoreFrom. Both file pickers are tied to the main window's handle, because desktop
 * WinUI pickers need an owner window.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BribeTo.Presentation;
using WinRT.Interop;

namespace BribeTo.App.Pages;

public sealed partial class BackupPage : Page
{
    /// <summary>
    /// The same extension serves as the save-type choice and as the first open filter.
    /// </summary>
    private const string Extension = ".oebk";
    private readonly BackupViewModel _vm;

    public BackupPage()
    {
        InitializeComponent();
        _vm = App.Services.GetRequiredService<BackupViewModel>();
        DataContext = _vm;
        // This text only describes the rule to the user; nothing in this page checks the password.
        PassRules.Text = "A senha deve ter de 8 a 16 caracteres, com ao menos uma letra maiúscula, uma minúscula e um número.";
    }

    private async void PickSave_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = "bribeto-backup" };
            picker.FileTypeChoices.Add("Backup do O Estagiário", new List<string> { Extension });
            InitializeWithWindow(picker);
            var file = await picker.PickSaveFileAsync();
            // PickSaveFileAsync returns null when the user cancels, which leaves the previous
            // BackupPath unchanged.
            if (file is not null)
            {
                _vm.BackupPath = file.Path;
            }
        }
        catch
        {
        }
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The "*" filter lets the user open files with any extension, not just backup files.
            var picker = new Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { Extension, "*" } };
            InitializeWithWindow(picker);
            var file = await picker.PickSingleFileAsync();
            if (file is null)
            {
                return;
            }

            var input = new PasswordBox { Header = "Senha do backup", PlaceholderText = "Senha usada ao criar este backup" };
            // The dialog is given this page's XamlRoot, which ContentDialog needs in order to be
            // shown.
            var dialog = new ContentDialog
            {
                Title = "Restaurar backup",
                Content = input,
                PrimaryButtonText = "Restaurar",
                CloseButtonText = "Cancelar",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot,
            };

            // Only the primary button restores; Cancel or closing the dialog does nothing.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                _vm.RestoreFrom(file.Path, input.Password);
            }
        }
        catch
        {
        }
    }

    private static void InitializeWithWindow(object picker)
    {
        // Without the owner handle, a picker call in a desktop app fails instead of opening.
        var hwnd = WindowNative.GetWindowHandle(App.Window);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
    }
}
