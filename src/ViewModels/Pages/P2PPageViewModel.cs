using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MinecraftConnectTool.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace MinecraftConnectTool.ViewModels.Pages;

/// <summary>
/// The P2P page: opens or joins a room through the P2P core. The settings are read once, when the
/// page is made ("设置将在重启后生效").
/// </summary>
public partial class P2PPageViewModel : ViewModelBase
{
    /// <summary>The line the core prints each time the room's members change, before a JSON array.</summary>
    private const string PlayersPrefix = "PLAYERS ";

    private readonly P2PCore _core = new();
    private readonly string _corePath;
    private readonly List<string> _options = new();
    private readonly int _codeMode;
    private readonly string _customCode;
    private readonly int? _customPort;

    public P2PPageViewModel()
    {
        // The default core sits in a "core" folder beside the program; only Windows uses the .exe
        // name.
        string defaultCore = Path.Combine(AppContext.BaseDirectory, "core", OperatingSystem.IsWindows() ? "p2p-core.exe" : "p2p-core");
        _corePath = SettingsService.Get("P2PCorePath", defaultCore);
        // Each call both returns the flag and, when it is on, appends its switch to _options, so
        // the switches keep this order.
        IsMulticastEnabled = ReadOption("EnableMulticast", "--multicast");
        IsDataSavingEnabled = ReadOption("EnableDataSaving", "--data-saving");
        IsCompatibleModeEnabled = ReadOption("EnableCompatibleMode", "--compatible");
        IsP2POptimized = ReadOption("EnableP2POptimize", "--p2p-optimize");

        _codeMode = InviteSettings.CodeUpdateMode;
        _customCode = InviteSettings.CustomCode;
        IsCustomCodeEnabled = InviteSettings.IsCustomCodeInForce;
        IsCustomPortEnabled = InviteSettings.IsCustomPortInForce;
        // A null port means JoinRoom picks a free loopback port on every join.
        _customPort = IsCustomPortEnabled ? InviteSettings.CustomPort : null;
        RoomCode = SettingsService.Get("LastPermanentCode", "");

        // Core events are posted to the UI thread because the handlers change bound properties and
        // the Players collection.
        _core.LineReceived += line => Dispatcher.UIThread.Post(() => OnCoreLine(line));
        _core.Exited += code => Dispatcher.UIThread.Post(() => OnCoreExited(code));
        Log("欢迎使用P2P模式！开启房间后把提示码发给朋友，朋友输入提示码和目标端口即可加入");
    }

    public event EventHandler? LogTextChanged;

    public event EventHandler? OpenPlayerManagerRequested;

    [ObservableProperty] private string _roomCode = "";
    [ObservableProperty] private string _targetPort = "";
    [ObservableProperty] private string _logText = "";
    [ObservableProperty] private string _alertText = "";
    [ObservableProperty] private bool _isAlertVisible;
    [ObservableProperty] private double _progressValue;
    [ObservableProperty] private bool _isProgressVisible;
    [ObservableProperty] private bool _isStatusBadgeVisible;
    [ObservableProperty] private string _statusBadgeText = "";
    [ObservableProperty] private BadgeState _statusBadgeState;
    [ObservableProperty] private bool _isPlayerListConnected;

    public bool IsMulticastEnabled { get; }
    public bool IsDataSavingEnabled { get; }
    public bool IsCompatibleModeEnabled { get; }
    public bool IsP2POptimized { get; }
    public bool IsCustomCodeEnabled { get; }
    public bool IsCustomPortEnabled { get; }
    public bool UseLegacyMode { get; set; }

    /// <summary>The room's members, as the running core last reported them.</summary>
    public ObservableCollection<ETPlayerItem> Players { get; } = new();

    /// <summary>
    /// Raised on every appended log line, since Log replaces the whole string each time.
    /// </summary>
    partial void OnLogTextChanged(string value) => LogTextChanged?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void OpenRoom()
    {
        string code = InviteSettings.NextHintCode(_codeMode, _customCode);
        // The alert with the hint code appears only when the core actually started.
        if (StartCore(new[] { "host", "--code", code, "--name", Environment.UserName }))
        {
            ShowAlert(code);
        }
    }

    [RelayCommand]
    private void JoinRoom()
    {
        string code = RoomCode.Trim();
        if (code.Length == 0)
        {
            Log("请先输入提示码");
            return;
        }
        // Rejects non-numbers and ports outside 1-65535 before any core is started.
        if (!int.TryParse(TargetPort.Trim(), out int targetPort) || targetPort < 1 || targetPort > 65535)
        {
            Log("目标端口必须是1-65535之间的数字（房主游戏的端口）");
            return;
        }
        // Codes with the permanent mark are remembered; the constructor puts the last one back
        // into RoomCode.
        if (code.EndsWith(InviteSettings.PermanentMark))
        {
            SettingsService.Set("LastPermanentCode", code);
        }
        int localPort = _customPort ?? FreePort();
        if (StartCore(new[] { "join", "--code", code, "--name", Environment.UserName,
                "--target-port", targetPort.ToString(), "--local-port", localPort.ToString() }))
        {
            // Friends point their game at this local address; the core forwards it to the host's
            // target port.
            ShowAlert($"127.0.0.1:{localPort}");
        }
    }

    [RelayCommand]
    private Task CopyInfoAsync() => ClipboardService.SetTextAsync(AlertText);

    [RelayCommand]
    private Task CopyLogAsync() => ClipboardService.SetTextAsync(LogText);

    [RelayCommand]
    private void Debug()
    {
        var block = new StringBuilder();
        block.AppendLine("===== 协助调试 =====");
        block.AppendLine($"程序版本: {App.Version}");
        block.AppendLine($"系统: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})");
        block.AppendLine($".NET: {Environment.Version}");
        block.AppendLine($"核心路径: {_corePath}");
        block.AppendLine($"核心存在: {(File.Exists(_corePath) ? "是" : "否")}");
        block.AppendLine($"核心运行中: {(_core.IsRunning ? "是" : "否")}");
        // Options are joined with spaces; "无" is shown when none are enabled.
        block.Append($"已启用选项: {(_options.Count > 0 ? string.Join(' ', _options) : "无")}");
        Log(block.ToString());
    }

    [RelayCommand]
    private void OpenPlayerManager() => OpenPlayerManagerRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Stops the core this page started; the main window calls it when it closes.</summary>
    public void StopCore() => _core.Stop();

    private bool ReadOption(string key, string option)
    {
        bool enabled = SettingsService.Get(key, false);
        if (enabled) _options.Add(option);
        return enabled;
    }

    private bool StartCore(string[] arguments)
    {
        // Stopping first keeps a single core running; the old member list no longer applies, so it
        // is cleared.
        _core.Stop();
        Players.Clear();
        IsPlayerListConnected = false;
        IsAlertVisible = false;
        SetBadge(BadgeState.Starting, "核心启动中");
        IsProgressVisible = true;
        // Progress reads 30 while starting, 60 once the process is launched, and 100 on the first
        // member list.
        ProgressValue = 30;
        if (!File.Exists(_corePath))
        {
            Fail($"未找到P2P核心: {_corePath}");
            return false;
        }
        try
        {
            // The settings switches always follow the mode arguments.
            _core.Start(_corePath, arguments.Concat(_options));
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            Fail($"P2P核心无法启动: {ex.Message}");
            return false;
        }
        ProgressValue = 60;
        Log($"已启动P2P核心: {string.Join(' ', arguments.Concat(_options))}");
        return true;
    }

    private void OnCoreLine(string line)
    {
        if (!line.StartsWith(PlayersPrefix))
        {
            Log("[核心] " + line);
            return;
        }
        JArray members;
        try
        {
            // A PLAYERS line whose JSON does not parse is logged like any other line and leaves
            // the current list as it is.
            members = JArray.Parse(line[PlayersPrefix.Length..]);
        }
        catch (JsonException)
        {
            Log("[核心] " + line);
            return;
        }
        // Each PLAYERS line carries the full list, so it replaces the old one rather than merging.
        Players.Clear();
        foreach (var member in members)
        {
            Players.Add(new ETPlayerItem
            {
                Name = member.Value<string>("name") ?? "",
                Role = member.Value<string>("role") == "host" ? "房主" : "玩家",
                Ip = member.Value<string>("ip") ?? "",
            });
        }
        Log($"房间成员: {string.Join(", ", Players.Select(p => $"{p.Name}({p.Role})"))}");
        // The first member list is what marks the core as running; later lists only refresh the
        // players.
        if (!IsPlayerListConnected)
        {
            IsPlayerListConnected = true;
            SetBadge(BadgeState.Running, "运行中");
            ProgressValue = 100;
            IsProgressVisible = false;
        }
    }

    /// <summary>
    /// Every exit, including exit code 0, is shown as a failure and clears the room state.
    /// </summary>
    private void OnCoreExited(int exitCode)
    {
        Players.Clear();
        IsPlayerListConnected = false;
        IsAlertVisible = false;
        Fail($"P2P核心已退出 (退出代码 {exitCode})");
    }

    private void Fail(string reason)
    {
        SetBadge(BadgeState.Error, reason);
        IsProgressVisible = false;
        Log(reason);
    }

    private void SetBadge(BadgeState state, string text)
    {
        StatusBadgeState = state;
        StatusBadgeText = text;
        IsStatusBadgeVisible = true;
    }

    private void ShowAlert(string text)
    {
        AlertText = text;
        IsAlertVisible = true;
    }

    private void Log(string message) => LogText += $"[{DateTime.Now:HH:mm:ss}] {message}\n";

    /// <summary>
    /// Port 0 lets the OS pick a free loopback TCP port; the listener stops at once so the core can
    /// bind that port.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
