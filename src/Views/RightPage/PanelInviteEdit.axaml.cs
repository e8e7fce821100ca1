/*
 * A settings panel that creates its own view model, loads its settings each time Loaded fires, and
 * raises CloseRequested when the back button is clicked, so the host decides how to close it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;

namespace MinecraftConnectTool.Views.RightPage;

public partial class PanelInviteEdit : UserControl
{
    public event EventHandler? CloseRequested;

    public PanelInviteEdit()
    {
        InitializeComponent();

        // 设置 ViewModel
        DataContext = new ViewModels.RightPage.PanelInviteEditViewModel();

        // 加载设置
        Loaded += OnLoaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // 绑定返回按钮
        var backButton = this.FindControl<Button>("BackButton");
        // Without a control named BackButton, this panel never raises CloseRequested.
        if (backButton != null)
        {
            // Removed first, so a panel loaded again keeps one handler.
            backButton.Click -= OnBackClick;
            backButton.Click += OnBackClick;
        }

        // 加载设置
        if (DataContext is ViewModels.RightPage.PanelInviteEditViewModel viewModel)
        {
            viewModel.LoadSettings();
        }
    }

    /// <summary>
    /// Null-conditional invoke, so a click with no subscribers does nothing.
    /// </summary>
    private void OnBackClick(object? sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);
}
