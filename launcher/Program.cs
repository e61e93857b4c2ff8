// A's start: the Avalonia app on the platform's backend with the classic desktop lifetime.
using Avalonia;

static class Program
{
    [STAThread]
    static void Main(string[] args) =>
        AppBuilder.Configure<WarioLauncher.UI.App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
}
