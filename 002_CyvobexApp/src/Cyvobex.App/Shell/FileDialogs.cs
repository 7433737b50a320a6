using Microsoft.Win32;

namespace Cyvobex.App.Shell;

/// <summary>The system's file pickers.</summary>
public static class FileDialogs
{
    /// <summary>Asks for a folder and browses it.</summary>
    public static void PickAndOpenFolder()
    {
        var dialog = new OpenFolderDialog { InitialDirectory = AppHost.Browser.CurrentFolder ?? "" };
        if (dialog.ShowDialog(AppHost.MainWindow) == true)
            AppHost.Browser.Navigate(dialog.FolderName);
    }
}
