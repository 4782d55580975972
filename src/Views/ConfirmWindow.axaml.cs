/*
 * A modal yes/no dialog: ShowAsync sets the heading, message and button labels, then waits for it
 * to close over the owner window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Threading.Tasks;

namespace JallaRel.Views;

public partial class ConfirmWindow : Window
{
    public ConfirmWindow()
    {
        InitializeComponent();
        WindowShortcuts.EnableStandardShortcuts(this);
    }

    public static async Task<bool> ShowAsync(Window owner, string heading, string message, string confirmText = "OK", string cancelText = "Cancel")
    {
        var dialog = new ConfirmWindow
        {
            HeadingText = { Text = heading },
            MessageText = { Text = message },
        };
        dialog.ConfirmButton.Content = confirmText;
        dialog.CancelButton.Content = cancelText;
        // The awaited result is whatever the click handlers pass to Close: true for confirm, false
        // for cancel.
        return await dialog.ShowDialog<bool>(owner);
    }

    private void OnConfirmClicked(object? sender, RoutedEventArgs e) => Close(true);
    private void OnCancelClicked(object? sender, RoutedEventArgs e) => Close(false);
}
