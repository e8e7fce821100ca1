using Avalonia.Controls;
using Avalonia.Interactivity;
using MinecraftConnectTool.ViewModels.Pages;
using MinecraftConnectTool.Views.Pages;
using MinecraftConnectTool.Views.RightPage;
using System;
using System.Threading.Tasks;

namespace MinecraftConnectTool.Views;

public partial class MainWindow : Window
{
    /// <summary>Each page is made once and kept, so a running P2P core and its log outlive a switch.</summary>
    private readonly P2PPage _p2pPage = new();
    private readonly UserControl[] _pages;

    public MainWindow()
    {
        InitializeComponent();
        _pages = new UserControl[] { _p2pPage, new OptimizePage(), new UpdatePage() };
        PageHost.Content = _pages[0];
    }

    /// <summary>Opens the player manager of the P2P page in the right panel area.</summary>
    public Task ShowPanelPlayerManagerAsync()
    {
        var panel = new PanelPlayerManager { DataContext = _p2pPage.DataContext };
        panel.CloseRequested += CloseRightPanel;
        ShowRightPanel(panel);
        return Task.CompletedTask;
    }

    protected override void OnClosed(EventArgs e)
    {
        (_p2pPage.DataContext as P2PPageViewModel)?.StopCore();
        base.OnClosed(e);
    }

    private void OnNavSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged comes once while the XAML loads, before the pages are made.
        if (_pages != null && NavList.SelectedIndex >= 0)
        {
            PageHost.Content = _pages[NavList.SelectedIndex];
        }
    }

    private void OnInviteClick(object? sender, RoutedEventArgs e)
    {
        var panel = new PanelInviteEdit();
        panel.CloseRequested += CloseRightPanel;
        ShowRightPanel(panel);
    }

    private void ShowRightPanel(Control panel)
    {
        RightPanel.Content = panel;
        RightPanelHost.IsVisible = true;
    }

    private void CloseRightPanel(object? sender, EventArgs e)
    {
        RightPanel.Content = null;
        RightPanelHost.IsVisible = false;
    }
}
