/*
 * Drives the P2P page through real core processes from stubs/. It has a host and a joiner meet on
 * one code, checks inputs that stop a join before any core starts, and checks the error badge for
 * a missing core or a failed exit.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using MinecraftConnectTool.Services;
using MinecraftConnectTool.ViewModels.Pages;
using MinecraftConnectTool.Views;
using MinecraftConnectTool.Views.Pages;
using MinecraftConnectTool.Views.RightPage;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace MinecraftConnectTool.Tests;

/// <summary>Rooms through the P2P core stand-in of stubs/.</summary>
public class P2PRoomTests
{
    /// <summary>
    /// A page built outside any window; its DataContext is the view model under test.
    /// </summary>
    private static P2PPageViewModel NewPage() => (P2PPageViewModel)new P2PPage().DataContext!;

    [AvaloniaFact]
    public async Task HostAndJoinerOfOneCodeSeeEachOther()
    {
        // Random digits give each run a room no other run holds. The FO ending makes it a
        // permanent code, which a new page fills in again below.
        string code = $"T{Random.Shared.Next(10_000_000):D7}FO";
        TestEnvironment.ResetSettings(("P2PCorePath", TestEnvironment.CoreStandIn),
            ("CodeUpdateMode", InviteSettings.Custom), ("CustomCode", code));
        var window = new MainWindow();
        window.Show();
        // The host must be the page MainWindow built, so the player manager opened later is bound
        // to this same view model.
        var host = (P2PPageViewModel)((P2PPage)window.FindControl<ContentControl>("PageHost")!.Content!).DataContext!;
        var joiner = NewPage();
        try
        {
            host.OpenRoomCommand.Execute(null);
            TestEnvironment.WaitUntil(() => host.IsPlayerListConnected);
            Assert.Equal(code, host.AlertText);
            Assert.True(host.IsAlertVisible);
            Assert.Equal(BadgeState.Running, host.StatusBadgeState);
            Assert.Equal("房主", Assert.Single(host.Players).Role);

            joiner.RoomCode = code;
            joiner.TargetPort = "25565";
            joiner.JoinRoomCommand.Execute(null);
            // Both sides must list two players before the roles are compared, because the lists
            // fill asynchronously.
            TestEnvironment.WaitUntil(() => joiner.Players.Count == 2 && host.Players.Count == 2);
            Assert.Matches(@"^127\.0\.0\.1:\d+$", joiner.AlertText);
            Assert.Equal(BadgeState.Running, joiner.StatusBadgeState);
            Assert.Equal(host.Players.Select(p => p.Role), joiner.Players.Select(p => p.Role));
            // A permanent code is filled in the next time.
            Assert.Equal(code, NewPage().RoomCode);

            await window.ShowPanelPlayerManagerAsync();
            var manager = Assert.IsType<PanelPlayerManager>(window.FindControl<ContentControl>("RightPanel")!.Content);
            Assert.Same(host, manager.DataContext);
        }
        finally
        {
            // The joiner's core is stopped here; closing the window stops the host's core through
            // MainWindow.OnClosed.
            joiner.StopCore();
            window.Close();
        }
    }

    [AvaloniaFact]
    public void JoinWithoutCodeOrWithABadPortStartsNothing()
    {
        TestEnvironment.ResetSettings(("P2PCorePath", TestEnvironment.CoreStandIn));
        var page = NewPage();
        page.TargetPort = "25565";
        // Runs first with no room code, then with a code but port 70000. Each run must stop with a
        // log message before any core is started.
        page.JoinRoomCommand.Execute(null);
        Assert.Contains("请先输入提示码", page.LogText);

        page.RoomCode = "12345678";
        page.TargetPort = "70000";
        page.JoinRoomCommand.Execute(null);
        Assert.Contains("1-65535", page.LogText);
        Assert.False(page.IsStatusBadgeVisible);
        Assert.False(page.IsAlertVisible);
    }

    [AvaloniaFact]
    public void MissingCoreAndACodeNoHostHoldsTurnTheBadgeToAnError()
    {
        TestEnvironment.ResetSettings(("P2PCorePath", "/nonexistent/p2p-core"));
        var missing = NewPage();
        missing.OpenRoomCommand.Execute(null);
        Assert.Equal(BadgeState.Error, missing.StatusBadgeState);
        Assert.Contains("/nonexistent/p2p-core", missing.StatusBadgeText);
        Assert.False(missing.IsAlertVisible);

        TestEnvironment.ResetSettings(("P2PCorePath", TestEnvironment.CoreStandIn));
        var unheld = NewPage();
        // With no FO ending and a random value, no host holds this code, and the core is expected
        // to exit with code 1.
        unheld.RoomCode = $"N{Random.Shared.Next(10_000_000):D7}";
        unheld.TargetPort = "25565";
        unheld.JoinRoomCommand.Execute(null);
        // The error arrives only after the process ends, so the badge is polled rather than
        // checked at once.
        TestEnvironment.WaitUntil(() => unheld.StatusBadgeState == BadgeState.Error);
        Assert.Contains("no host holds", unheld.LogText);
        Assert.Contains("退出代码 1", unheld.StatusBadgeText);
        Assert.False(unheld.IsAlertVisible);
        Assert.False(unheld.IsPlayerListConnected);
    }
}
