/*
 * Adds a key handler to a window so the close shortcut works in any window that calls
 * EnableStandardShortcuts.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace JallaRel.Views;

public static class WindowShortcuts
{
    /// <summary>Ctrl+W (Cmd+W on macOS) closes the window.</summary>
    public static void EnableStandardShortcuts(Window window)
    {
        var modifier = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
        window.KeyDown += (_, e) =>
        {
            // The modifiers must match exactly, so Ctrl+Shift+W, for example, is ignored.
            if (e.Key != Key.W || e.KeyModifiers != modifier) return;
            window.Close();
            e.Handled = true;
        };
    }
}
