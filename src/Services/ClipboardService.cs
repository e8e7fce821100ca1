using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using System.Threading.Tasks;

namespace MinecraftConnectTool.Services;

/// <summary>Puts text on the clipboard through the main window's Avalonia clipboard.</summary>
public static class ClipboardService
{
    public static Task SetTextAsync(string text)
    {
        var clipboard = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Clipboard;
        return clipboard?.SetTextAsync(text) ?? Task.CompletedTask;
    }
}
