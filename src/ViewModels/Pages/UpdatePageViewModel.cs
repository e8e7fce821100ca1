using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using MinecraftConnectTool.Services;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace MinecraftConnectTool.ViewModels.Pages;

/// <summary>
/// The update page: reads the update document of the channel from the update address of the
/// settings file, and downloads the package it names beside the program.
/// </summary>
public partial class UpdatePageViewModel : ViewModelBase
{
    /// <summary>
    /// One client is shared by every request; with ResponseHeadersRead the 10-second timeout covers
    /// getting the headers, not reading the body.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private bool _checkedOnce;
    private Uri? _downloadUri;

    public UpdatePageViewModel()
    {
        // Any stored channel other than "beta" counts as stable.
        IsBeta = SettingsService.Get("UpdateChannel", "stable") == "beta";
    }

    public string CurrentVersion { get; } = App.Version;

    [ObservableProperty] private string _cloudVersion = "未检查";
    [ObservableProperty] private string _updateLogContent = "";
    [ObservableProperty] private bool _canUpdate;
    [ObservableProperty] private double _progressValue;
    [ObservableProperty] private bool _isProgressVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UpdateChannel), nameof(UpdateChannelIcon), nameof(BetaTipTitle), nameof(BetaTipContent))]
    private bool _isBeta;

    public string UpdateChannel => IsBeta ? "测试版" : "正式版";

    public MaterialIconKind UpdateChannelIcon => IsBeta ? MaterialIconKind.Flask : MaterialIconKind.ShieldCheck;

    public string BetaTipTitle => IsBeta ? "当前为测试版通道" : "当前为正式版通道";

    public string BetaTipContent => IsBeta
        ? "测试版抢先提供新功能，可能不稳定"
        : "正式版只提供经过测试的稳定版本";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UpdateButtonText), nameof(UpdateButtonIcon))]
    private bool _hasNewUpdate;

    public string UpdateButtonText => HasNewUpdate ? "立即更新" : "已是最新版本";

    public MaterialIconKind UpdateButtonIcon => HasNewUpdate ? MaterialIconKind.Download : MaterialIconKind.CheckCircle;

    /// <summary>The debug button shows only when the settings file's debug flag is on.</summary>
    public bool IsDebugVisible { get; } = SettingsService.Get("Debug", false);

    /// <summary>Checks once, on the first load only.</summary>
    public void OnPageLoaded()
    {
        // Later loads of the page never check again; the check button still can.
        if (_checkedOnce) return;
        _checkedOnce = true;
        CheckUpdateCommand.Execute(null);
    }

    [RelayCommand]
    private async Task CheckUpdateAsync()
    {
        CloudVersion = "检查中...";
        try
        {
            string address = SettingsService.Get("UpdateAddress", "https://api.connecttool.example/update");
            // Trailing slashes are trimmed first, so ".../update/" and ".../update" both give
            // ".../update/stable.json".
            var documentUri = new Uri(address.TrimEnd('/') + (IsBeta ? "/beta.json" : "/stable.json"));
            var document = JObject.Parse(await Http.GetStringAsync(documentUri));
            // A document without a version ends up in the catch below and shows 获取失败.
            string version = document.Value<string>("version") ?? throw new FormatException("更新文档中没有版本号");
            string? download = document.Value<string>("download");
            CloudVersion = version;
            UpdateLogContent = document.Value<string>("changelog") ?? "";
            HasNewUpdate = IsNewer(version, CurrentVersion);
            // A relative download address is taken from the document's own address.
            _downloadUri = string.IsNullOrEmpty(download) ? null : new Uri(documentUri, download);
        }
        catch (Exception ex)
        {
            CloudVersion = "获取失败";
            UpdateLogContent = "获取更新信息失败: " + ex.Message;
            HasNewUpdate = false;
            _downloadUri = null;
        }
        // The update button is enabled only when there is both a newer version and a download
        // address.
        CanUpdate = HasNewUpdate && _downloadUri != null;
    }

    [RelayCommand]
    private async Task UpdateNowAsync()
    {
        if (_downloadUri == null) return;
        // The file is named after the last path segment, e.g. ".../pkg/tool-2.0.zip" gives
        // tool-2.0.zip, and File.Create overwrites any file of that name.
        string target = Path.Combine(AppContext.BaseDirectory, Path.GetFileName(_downloadUri.LocalPath));
        // Disabled during the download so a second click cannot start a parallel download to the
        // same file.
        CanUpdate = false;
        ProgressValue = 0;
        IsProgressVisible = true;
        try
        {
            using var response = await Http.GetAsync(_downloadUri, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            // Null when the server sends no Content-Length; progress then stays at 0 until it
            // jumps to 100 at the end.
            long? total = response.Content.Headers.ContentLength;
            await using (var source = await response.Content.ReadAsStreamAsync())
            await using (var file = File.Create(target))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    // Example: 40960 of 163840 bytes gives 25.
                    if (total > 0) ProgressValue = done * 100.0 / total.Value;
                }
            }
            ProgressValue = 100;
            UpdateLogContent = $"更新包已下载到: {target}";
        }
        catch (Exception ex)
        {
            IsProgressVisible = false;
            UpdateLogContent = "下载失败: " + ex.Message;
        }
        // The same rule as after a check re-enables the button, whether the download succeeded or
        // failed.
        CanUpdate = HasNewUpdate && _downloadUri != null;
    }

    /// <summary>Switches between 正式版 and 测试版, saves the channel and checks again.</summary>
    [RelayCommand]
    private Task DebugActionAsync()
    {
        // The channel is saved before the check, so the new channel also holds after a restart.
        IsBeta = !IsBeta;
        SettingsService.Set("UpdateChannel", IsBeta ? "beta" : "stable");
        return CheckUpdateAsync();
    }

    /// <summary>Compares versions part by part as numbers; a missing part counts as 0.</summary>
    public static bool IsNewer(string version, string current)
    {
        string[] a = version.Split('.'), b = current.Split('.');
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int x = i < a.Length && int.TryParse(a[i], out int pa) ? pa : 0;
            int y = i < b.Length && int.TryParse(b[i], out int pb) ? pb : 0;
            if (x != y) return x > y;
        }
        return false;
    }
}
