using System.Diagnostics;

namespace JallaRel.Services;

/// <summary>Shows a file in the system's file manager.</summary>
public static class FileRevealer
{
    public static void Reveal(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var start = new ProcessStartInfo();
        if (OperatingSystem.IsWindows())
        {
            start.FileName = "explorer.exe";
            start.Arguments = $"/select,\"{path}\"";
        }
        else if (OperatingSystem.IsMacOS())
        {
            start.FileName = "open";
            start.ArgumentList.Add("-R");
            start.ArgumentList.Add(path);
        }
        else
        {
            // xdg-open can't select a file, so the folder holding it is opened.
            start.FileName = "xdg-open";
            start.ArgumentList.Add(Path.GetDirectoryName(path) ?? path);
        }
        Process.Start(start)?.Dispose();
    }
}
