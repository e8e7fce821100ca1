/*
 * Code-behind for the P2P page that loads its XAML, makes a new view model its DataContext and
 * listens for two view-model events. Log text changes queue a scroll of the log viewer to the
 * bottom, and player-manager requests switch the main window's panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using MinecraftConnectTool.ViewModels.Pages;
using System;

namespace MinecraftConnectTool.Views.Pages
{
    /// <summary>
    /// P2P模式页面后台代码
    /// </summary>
    public partial class P2PPage : UserControl
    {
        #region 字段

        private ScrollViewer? _logScrollViewer;
        private P2PPageViewModel? _viewModel;

        #endregion

        public P2PPage()
        {
            InitializeComponent();
            // The view model is created after InitializeComponent, so the log viewer lookup has
            // already run before any log event can arrive.
            _viewModel = new P2PPageViewModel();
            DataContext = _viewModel;

            // 监听日志变化以自动滚动
            if (_viewModel != null)
            {
                _viewModel.LogTextChanged += OnLogTextChanged;
                _viewModel.OpenPlayerManagerRequested += OnOpenPlayerManagerRequested;
            }
        }
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);

            _logScrollViewer = this.FindControl<ScrollViewer>("LogScrollViewer");
        }

        private void OnLogTextChanged(object? sender, EventArgs e)
        {
            // 在UI线程上滚动到底部
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                _logScrollViewer?.ScrollToEnd();
            });
        }

        private void OnOpenPlayerManagerRequested(object? sender, EventArgs e)
        {
            // The request is ignored unless the app runs with a classic desktop lifetime whose
            // main window is a MainWindow.
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                if (desktop.MainWindow is MainWindow mainWindow)
                {
                    // 切换到玩家管理页面
                    mainWindow.ShowPanelPlayerManagerAsync();
                }
            }
        }
    }
}
