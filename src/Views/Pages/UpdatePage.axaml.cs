/*
 * Avalonia page that creates its own view model, sets it as the binding data context, and notifies
 * it when the page loads.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using MinecraftConnectTool.ViewModels.Pages;

namespace MinecraftConnectTool.Views.Pages
{
    public partial class UpdatePage : UserControl
    {
        private readonly UpdatePageViewModel _viewModel;

        public UpdatePage()
        {
            InitializeComponent();
            _viewModel = new UpdatePageViewModel();
            DataContext = _viewModel;
            // Defers page-load work to the Loaded event rather than the constructor.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            _viewModel?.OnPageLoaded();
        }
    }
}
