/*
 * Shows one panel at a time in PanelHost, starting with the cloud announcement. Closing the
 * announcement closes the window, while the analyze command swaps in an analysis panel built from
 * the log and server boxes.
 */
using System.Windows;
using System.Windows.Input;
using MinecraftConnectTool.ViewModels;
using MinecraftConnectTool.Views.Pages;

namespace WpfExample;

/// <summary>Shows the cloud announcement, and opens the AI log analysis through a RelayCommand.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        AnalyzeCommand = new RelayCommand(OpenAnalyzePanel, () => !string.IsNullOrWhiteSpace(ServerBox.Text));
        // AnalyzeCommand is assigned first because the property raises no change notice, so
        // bindings reading this DataContext see it.
        DataContext = this;
        ShowAnnouncement();
    }

    public ICommand AnalyzeCommand { get; }

    private void ShowAnnouncement()
    {
        var panel = new CloudAnnouncementPanel("example");
        panel.CloseRequested += (_, _) => Close();
        PanelHost.Content = panel;
    }

    private void OpenAnalyzePanel()
    {
        var panel = new AiAnalyzePanel(LogBox.Text, "WPF示例", ServerBox.Text, 120);
        // Closing analysis builds a new announcement panel rather than closing the window.
        panel.CloseRequested += (_, _) => ShowAnnouncement();
        PanelHost.Content = panel;
    }
}
