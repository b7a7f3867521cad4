/*
 * The program's entry point: starts App under the classic desktop lifetime.
 */
using System;
using Avalonia;

namespace PelbeVel;

public static class Startup
{
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
