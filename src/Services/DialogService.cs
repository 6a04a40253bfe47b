using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace PhotoOrganizerAI.Services;

/// <summary>
/// The folder picker and the confirmation dialog the views show (MainView's settings relocation).
/// </summary>
public sealed class DialogService
{
    public static DialogService Instance { get; } = new();

    /// <summary>Returns the picked folder, or an empty string when cancelled. The picker cannot start in an arbitrary folder, so initialDir goes unused.</summary>
    public async Task<string> PickFolderAsync(XamlRoot xamlRoot, string? initialDir = null)
    {
        var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary, FileTypeFilter = { "*" } };
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
        var folder = await picker.PickSingleFolderAsync();
        return folder?.Path ?? string.Empty;
    }

    /// <summary>Asks before a destructive step; true only when the primary button is chosen. A dangerous action defaults to Cancel.</summary>
    public async Task<bool> ConfirmDestructiveAsync(string title, string message, string primaryText, XamlRoot xamlRoot, bool isDanger = false)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            PrimaryButtonText = primaryText,
            CloseButtonText = "Cancel",
            DefaultButton = isDanger ? ContentDialogButton.Close : ContentDialogButton.Primary,
            XamlRoot = xamlRoot
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
}
