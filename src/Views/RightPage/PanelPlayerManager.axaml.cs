using Avalonia.Controls;
using Avalonia.Interactivity;
using System;

namespace MinecraftConnectTool.Views.RightPage;

/// <summary>The room's members, from the P2P page's view model, which the owner sets as DataContext.</summary>
public partial class PanelPlayerManager : UserControl
{
    /// <summary>Raised by the back button; the owner hides the panel.</summary>
    public event EventHandler? CloseRequested;

    public PanelPlayerManager()
    {
        InitializeComponent();
    }

    private void OnBackClick(object? sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);
}
