// Stand-in for Ookii.Dialogs.Wpf: the folder picker, handed on to WPF's own
// Microsoft.Win32.OpenFolderDialog.

using System.Windows;
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf;

public class VistaFolderBrowserDialog
{
    public string Description { get; set; } = string.Empty;

    /// <summary>Shows <see cref="Description"/> as the dialog's title.</summary>
    public bool UseDescriptionForTitle { get; set; }

    /// <summary>Kept for callers: the system folder picker always offers "New folder".</summary>
    public bool ShowNewFolderButton { get; set; } = true;

    /// <summary>The folder the dialog opens at, and after OK the folder chosen.</summary>
    public string SelectedPath { get; set; } = string.Empty;

    public bool? ShowDialog(Window? owner)
    {
        var dialog = new OpenFolderDialog { Multiselect = false };
        if (UseDescriptionForTitle && !string.IsNullOrEmpty(Description))
            dialog.Title = Description;
        if (!string.IsNullOrEmpty(SelectedPath))
            dialog.InitialDirectory = SelectedPath;

        var result = owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
        if (result == true)
            SelectedPath = dialog.FolderName;
        return result;
    }
}
