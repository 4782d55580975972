using Avalonia;
using Velopack;

namespace JallaRel;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // First, so Velopack's install and update hooks run before any window opens.
        VelopackApp.Build().Run();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
