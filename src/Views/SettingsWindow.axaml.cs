/*
 * Avalonia window that loads its XAML markup, then enables standard shortcuts on itself.
 */
using Avalonia.Controls;

namespace JallaRel.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        WindowShortcuts.EnableStandardShortcuts(this);
    }
}
