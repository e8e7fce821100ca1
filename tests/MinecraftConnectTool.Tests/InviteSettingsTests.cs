/*
 * Checks the invite settings round trip. Values saved through the panel view model come back in a
 * freshly opened panel, and failed validation leaves the settings file byte for byte unchanged.
 * NextHintCode keeps or renews codes according to the mode.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using MinecraftConnectTool.Services;
using MinecraftConnectTool.ViewModels.RightPage;
using MinecraftConnectTool.Views.RightPage;
using System.IO;
using Xunit;

namespace MinecraftConnectTool.Tests;

public class InviteSettingsTests
{
    /// <summary>The panel as the main window opens it: shown, and loaded from the settings file.</summary>
    private static PanelInviteEditViewModel OpenPanel()
    {
        // Shown in a window and pumped until loaded, and only then is its DataContext read back as
        // the view model.
        var panel = new PanelInviteEdit();
        new Window { Content = panel }.Show();
        TestEnvironment.WaitUntil(() => panel.IsLoaded);
        return (PanelInviteEditViewModel)panel.DataContext!;
    }

    [AvaloniaFact]
    public void CustomCodeSavedInThePanelComesBackWithFOAndTheBadgeOn()
    {
        TestEnvironment.ResetSettings();
        var panel = OpenPanel();
        // Setting the index writes the mode at once through the change handler; only the code
        // needs the Save command.
        panel.SelectedCodeUpdateIndex = InviteSettings.Custom;
        Assert.True(panel.IsCustomCodeInputVisible);
        panel.CustomCode = "ABCD1234";
        Assert.True(panel.IsSaveCodeButtonVisible);
        panel.SaveCustomCodeCommand.Execute(null);

        // A second panel reads the settings again, so these checks see what was persisted, not the
        // first view model's state.
        var again = OpenPanel();
        Assert.Equal(InviteSettings.Custom, again.SelectedCodeUpdateIndex);
        Assert.Equal("ABCD1234FO", again.CustomCode);
        Assert.False(again.IsSaveCodeButtonVisible);
        Assert.Equal("自定义提示码已启用", again.HostBadgeText);
    }

    [AvaloniaTheory]
    [InlineData("code", "ABC1234")]
    [InlineData("port", "0")]
    [InlineData("port", "70000")]
    public void InvalidCodeOrPortShowsItsReasonAndLeavesTheFileAsItWas(string field, string text)
    {
        // Custom mode and the port toggle are preset so the rejected saves run with both options
        // turned on.
        TestEnvironment.ResetSettings(("CodeUpdateMode", InviteSettings.Custom), ("UseCustomPort", true));
        string before = File.ReadAllText(SettingsService.FilePath);
        var panel = OpenPanel();
        if (field == "code")
        {
            panel.CustomCode = text;
            panel.SaveCustomCodeCommand.Execute(null);
            Assert.True(panel.IsCustomCodeStatusVisible);
            Assert.Contains("至少", panel.CustomCodeStatusText);
        }
        else
        {
            panel.CustomPort = text;
            panel.SaveCustomPortCommand.Execute(null);
            Assert.True(panel.IsCustomPortStatusVisible);
            Assert.Contains("1-65535", panel.CustomPortStatusText);
            // No port was ever saved, so the fixed-port badge stays off even though the toggle is
            // on.
            Assert.Equal("端口固定未启用", panel.PlayerBadgeText);
        }
        Assert.Equal(before, File.ReadAllText(SettingsService.FilePath));
    }

    [Fact]
    public void PermanentAndDailyCodesRepeatWhileEachStartGivesANewOne()
    {
        TestEnvironment.ResetSettings();
        string permanent = InviteSettings.NextHintCode(InviteSettings.Permanent, "");
        Assert.Matches("^[0-9]{8}FO$", permanent);
        Assert.Equal(permanent, InviteSettings.NextHintCode(InviteSettings.Permanent, ""));
        Assert.Contains(permanent, File.ReadAllText(SettingsService.FilePath));

        string daily = InviteSettings.NextHintCode(InviteSettings.Daily, "");
        Assert.Equal(daily, InviteSettings.NextHintCode(InviteSettings.Daily, ""));

        // Each-start codes are eight digits without the permanent mark, and two calls give
        // different codes.
        string first = InviteSettings.NextHintCode(InviteSettings.EachStart, "");
        string second = InviteSettings.NextHintCode(InviteSettings.EachStart, "");
        Assert.Matches("^[0-9]{8}$", second);
        Assert.NotEqual(first, second);
    }
}
