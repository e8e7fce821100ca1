/*
 * Loads the page's XAML, then binds it to a new OptimizePageViewModel.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MinecraftConnectTool.ViewModels.Pages;

namespace MinecraftConnectTool.Views.Pages;

public partial class OptimizePage : UserControl
{
    public OptimizePage()
    {
        InitializeComponent();
        // Each page instance gets its own view model, assigned after the markup loads.
        DataContext = new OptimizePageViewModel();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
