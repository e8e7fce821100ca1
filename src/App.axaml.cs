using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using MinecraftConnectTool.Views;

namespace MinecraftConnectTool;

public partial class App : Application
{
    /// <summary>The program's version, set once in the project file.</summary>
    public static string Version => typeof(App).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets a main window here; any other lifetime starts
        // without one.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
