/*
 * Avalonia window that registers itself with WindowShortcuts and, once opened, calls LoadAsync on
 * its LogsViewModel data context.
 */
using Avalonia.Controls;
using JallaRel.ViewModels;

namespace JallaRel.Views;

public partial class LogsWindow : Window
{
    public LogsWindow()
    {
        InitializeComponent();
        WindowShortcuts.EnableStandardShortcuts(this);

        // Loading waits for Opened, so a DataContext set after construction is still used; any
        // other context type is skipped.
        Opened += async (_, _) =>
        {
            if (DataContext is LogsViewModel vm)
                await vm.LoadAsync();
        };
    }
}
