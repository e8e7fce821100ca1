/*
 * Smoke-tests the main window. Each navigation entry shows its page, the invite panel opens and
 * closes, and each view's icons draw. Every resource key named in the views' XAML must resolve.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Material.Icons.Avalonia;
using MinecraftConnectTool.Views;
using MinecraftConnectTool.Views.Pages;
using MinecraftConnectTool.Views.RightPage;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace MinecraftConnectTool.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void MainWindowOpensEachPageAndTheInvitePanelWithTheirIconsAndResources()
    {
        // Points at a local port with no server, so the update page's check makes no outside
        // request.
        TestEnvironment.ResetSettings(("UpdateAddress", "http://127.0.0.1:9"));
        var window = new MainWindow();
        window.Show();
        var nav = window.FindControl<ListBox>("NavList")!;
        var pageHost = window.FindControl<ContentControl>("PageHost")!;
        var expected = new[] { typeof(P2PPage), typeof(OptimizePage), typeof(UpdatePage) };
        for (int i = 0; i < expected.Length; i++)
        {
            // Setting the index fires OnNavSelectionChanged, which puts the kept page instance for
            // that index into PageHost.
            nav.SelectedIndex = i;
            TestEnvironment.WaitUntil(() => pageHost.Content is Control { IsLoaded: true });
            Assert.IsType(expected[i], pageHost.Content);
            AssertIconsDrawn((Control)pageHost.Content!);
        }

        window.FindControl<Button>("InviteButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var rightPanel = window.FindControl<ContentControl>("RightPanel")!;
        TestEnvironment.WaitUntil(() => rightPanel.Content is PanelInviteEdit { IsLoaded: true });
        var invite = (PanelInviteEdit)rightPanel.Content!;
        AssertIconsDrawn(invite);
        invite.FindControl<Button>("BackButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The back click is expected to reach MainWindow's CloseRightPanel through CloseRequested,
        // which clears this content.
        Assert.Null(rightPanel.Content);

        // Every resource key the views look up is in the App's resources.
        var keys = Directory.GetFiles(Path.Combine(TestEnvironment.RepoRoot, "src"), "*.axaml", SearchOption.AllDirectories)
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"\{(?:Dynamic|Static)Resource (\w+)\}"))
            .Select(m => m.Groups[1].Value)
            .Distinct()
            .ToList();
        // Guards against the pattern matching nothing, which would let the check below pass
        // without testing anything. Keys with characters other than letters, digits or underscores
        // are not found by it.
        Assert.NotEmpty(keys);
        Assert.All(keys, key => Assert.True(Application.Current!.TryFindResource(key, out _), key));
        window.Close();
    }

    /// <summary>An icon without its template's visuals draws nothing; the icon styles give them.</summary>
    private static void AssertIconsDrawn(Control view)
    {
        var icons = view.GetVisualDescendants().OfType<MaterialIcon>().Where(i => i.IsEffectivelyVisible).ToList();
        Assert.NotEmpty(icons);
        // Visual children appear only once each icon's template is applied, which can take further
        // UI jobs after the view loads.
        TestEnvironment.WaitUntil(() => icons.All(icon => icon.GetVisualChildren().Any()));
    }
}
