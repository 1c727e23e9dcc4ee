/*
 * Starts the Avalonia desktop app built from App, with platform detection and trace logging, using
 * the classic desktop lifetime.
 */
using Avalonia;
using System;

namespace IrisEngSettings;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
