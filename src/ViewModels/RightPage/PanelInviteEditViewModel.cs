/*
 * Mirrors InviteSettings into bindable properties for the invite panel. LoadSettings copies the
 * saved values in. The mode and port-toggle change handlers write back at once, while the code and
 * port reach InviteSettings only through their Save commands after validation. Every path that
 * changes a setting ends in UpdateBadges, which reads InviteSettings again to show whether the
 * custom code and the fixed port are in force.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MinecraftConnectTool.Services;
using System.Collections.Generic;

namespace MinecraftConnectTool.ViewModels.RightPage;

/// <summary>
/// The invite settings panel: how the host's hint code is renewed, the custom code, and the
/// joiner's fixed port. Everything is saved to the settings file; the P2P page reads it when made.
/// </summary>
public partial class PanelInviteEditViewModel : ViewModelBase
{
    private const int MinCodeLength = 8;
    private static readonly IBrush BadgeOn = new SolidColorBrush(Color.Parse("#2E7D32"));
    private static readonly IBrush BadgeOff = new SolidColorBrush(Color.Parse("#9E9E9E"));

    /// <summary>
    /// True only inside LoadSettings, so the change handlers that fire while saved values are
    /// copied in neither write them back nor refresh the badges halfway through.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// The list position is the mode number itself: the index is written to
    /// InviteSettings.CodeUpdateMode and compared with InviteSettings.Custom, so this order must
    /// match those constants.
    /// </summary>
    public IReadOnlyList<string> CodeUpdateOptions { get; } = new[] { "每次启动", "每天", "永久", "自定义" };

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomCodeInputVisible))]
    private int _selectedCodeUpdateIndex;

    public bool IsCustomCodeInputVisible => SelectedCodeUpdateIndex == InviteSettings.Custom;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSaveCodeButtonVisible))]
    private string _customCode = "";

    public bool IsSaveCodeButtonVisible => CustomCode != InviteSettings.CustomCode;

    [ObservableProperty] private string _customCodeStatusText = "";
    [ObservableProperty] private bool _isCustomCodeStatusVisible;
    [ObservableProperty] private string _hostBadgeText = "";
    [ObservableProperty] private IBrush _hostBadgeColor = BadgeOff;
    [ObservableProperty] private bool _isHostHelpVisible;

    [ObservableProperty] private bool _useCustomPort;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSavePortButtonVisible))]
    private string _customPort = "";

    /// <summary>
    /// Compares with the saved port as text, so with no saved port an empty field keeps Save
    /// hidden.
    /// </summary>
    public bool IsSavePortButtonVisible => CustomPort != SavedPortText();

    [ObservableProperty] private string _customPortStatusText = "";
    [ObservableProperty] private bool _isCustomPortStatusVisible;
    [ObservableProperty] private string _playerBadgeText = "";
    [ObservableProperty] private IBrush _playerBadgeColor = BadgeOff;
    [ObservableProperty] private bool _isPlayerHelpVisible;

    public void LoadSettings()
    {
        _loading = true;
        SelectedCodeUpdateIndex = InviteSettings.CodeUpdateMode;
        CustomCode = InviteSettings.CustomCode;
        UseCustomPort = InviteSettings.UseCustomPort;
        CustomPort = SavedPortText();
        _loading = false;
        // Cleared after loading so an error left from an earlier visit is not shown again.
        IsCustomCodeStatusVisible = false;
        IsCustomPortStatusVisible = false;
        UpdateBadges();
    }

    partial void OnSelectedCodeUpdateIndexChanged(int value)
    {
        // A negative index, such as no selection, is ignored so no out-of-range mode is saved.
        if (_loading || value < 0) return;
        InviteSettings.CodeUpdateMode = value;
        UpdateBadges();
    }

    partial void OnUseCustomPortChanged(bool value)
    {
        if (_loading) return;
        InviteSettings.UseCustomPort = value;
        UpdateBadges();
    }

    [RelayCommand]
    private void SaveCustomCode()
    {
        string code = CustomCode.Trim();
        // Length is checked on the trimmed text before the mark is added: "ABCD1234" (8) is saved
        // as "ABCD1234FO", while "ABC1234" (7) is refused and nothing is written.
        if (code.Length < MinCodeLength)
        {
            CustomCodeStatusText = $"提示码至少需要{MinCodeLength}位";
            IsCustomCodeStatusVisible = true;
            return;
        }
        // A code already ending in the mark is kept as it is, so saving twice never doubles it.
        if (!code.EndsWith(InviteSettings.PermanentMark))
        {
            code += InviteSettings.PermanentMark;
        }
        InviteSettings.CustomCode = code;
        CustomCode = code;
        // Raised by hand because the CustomCode setter raises nothing when the field already held
        // the final text, yet the saved code it is compared with has changed.
        OnPropertyChanged(nameof(IsSaveCodeButtonVisible));
        IsCustomCodeStatusVisible = false;
        UpdateBadges();
    }

    [RelayCommand]
    private void SaveCustomPort()
    {
        // With default styles TryParse also accepts surrounding spaces and a sign, so "+25565"
        // passes and is stored and shown as "25565", while "0" and "70000" are refused.
        if (!int.TryParse(CustomPort.Trim(), out int port) || port < 1 || port > 65535)
        {
            CustomPortStatusText = "端口必须是1-65535之间的数字";
            IsCustomPortStatusVisible = true;
            return;
        }
        InviteSettings.CustomPort = port;
        CustomPort = port.ToString();
        // Needed for the same reason as in SaveCustomCode: the setter is silent when the text did
        // not change.
        OnPropertyChanged(nameof(IsSavePortButtonVisible));
        IsCustomPortStatusVisible = false;
        UpdateBadges();
    }

    [RelayCommand]
    private void ToggleHostHelp() => IsHostHelpVisible = !IsHostHelpVisible;

    [RelayCommand]
    private void TogglePlayerHelp() => IsPlayerHelpVisible = !IsPlayerHelpVisible;

    private static string SavedPortText()
    {
        int port = InviteSettings.CustomPort;
        // Zero or less counts as no saved port and shows as an empty field.
        return port > 0 ? port.ToString() : "";
    }

    private void UpdateBadges()
    {
        // The in-force rules live in InviteSettings. These badges only mirror them, so they are
        // refreshed after every change that could alter them.
        bool code = InviteSettings.IsCustomCodeInForce;
        HostBadgeText = code ? "自定义提示码已启用" : "自定义提示码未启用";
        HostBadgeColor = code ? BadgeOn : BadgeOff;
        bool port = InviteSettings.IsCustomPortInForce;
        PlayerBadgeText = port ? "端口固定已启用" : "端口固定未启用";
        PlayerBadgeColor = port ? BadgeOn : BadgeOff;
    }
}
