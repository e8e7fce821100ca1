using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using MinecraftConnectTool.Services;
using System;
using System.Text;
using System.Threading.Tasks;

namespace MinecraftConnectTool.ViewModels.Pages;

/// <summary>
/// NAT type detection on the network optimisation page, through the STUN servers of the
/// settings file.
/// </summary>
public partial class OptimizePageViewModel : ViewModelBase
{
    private static readonly string[] DefaultBackupServers =
    {
        "stun.l.google.com:19302", "stun1.l.google.com:19302", "stun2.l.google.com:19302",
        "stun.nextcloud.com:3478", "stun.sipgate.net:3478", "stun.ekiga.net:3478",
        "stun.voipbuster.com:3478", "stun.voipstunt.com:3478", "stun.miwifi.com:3478",
        "stun.qq.com:3478", "stun.hitv.com:3478", "stun.chat.bilibili.com:3478",
    };

    [ObservableProperty] private string _natTypeText = "未检测";
    [ObservableProperty] private string _publicIp = "-";
    [ObservableProperty] private string _publicPort = "-";
    [ObservableProperty] private string _p2pSuggestion = "";
    [ObservableProperty] private bool _p2pSuggestionSuccess;
    [ObservableProperty] private bool _p2pSuggestionWarning;
    [ObservableProperty] private bool _p2pSuggestionError;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private string _detailedLog = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DetectButtonText), nameof(DetectButtonIcon))]
    private bool _isDetecting;

    public string DetectButtonText => IsDetecting ? "检测中..." : "开始检测";

    public MaterialIconKind DetectButtonIcon => IsDetecting ? MaterialIconKind.TimerSand : MaterialIconKind.Radar;

    [RelayCommand]
    private async Task DetectNatTypeAsync()
    {
        // Setting this also refreshes the button text and icon through NotifyPropertyChangedFor.
        IsDetecting = true;
        StatusMessage = "";
        // Level 0 clears the previous run's suggestion and all three colour flags before the new
        // run.
        SetSuggestion("", 0);
        var log = new StringBuilder();
        try
        {
            string primary = SettingsService.Get("StunPrimary", "stun.cloudflare.com:3478");
            // DefaultBackupServers is passed as the fallback for when the settings file holds no
            // backup list.
            string[] backups = SettingsService.Get("StunBackups", DefaultBackupServers);
            // Each line the detector reports is collected here and shown only once the run ends.
            var answers = await NatDetector.QueryServersAsync(primary, backups, line => log.AppendLine(line));
            var type = NatDetector.Classify(answers, NatDetector.LocalAddresses());
            // The first answer is shown as the public endpoint; with no answers both fields read
            // "-".
            PublicIp = answers.Count > 0 ? answers[0].Address.ToString() : "-";
            PublicPort = answers.Count > 0 ? answers[0].Port.ToString() : "-";
            // Suggestion levels follow SetSuggestion: 1 success, 2 warning, 3 error.
            switch (type)
            {
                case NatType.Blocked:
                    NatTypeText = "检测失败";
                    StatusMessage = "没有STUN服务器响应：UDP可能被阻止，或无法连接到服务器";
                    SetSuggestion("无法进行P2P联机，请检查网络与防火墙", 3);
                    break;
                case NatType.Open:
                    NatTypeText = "无NAT (公网)";
                    SetSuggestion("公网环境，P2P联机非常容易成功", 1);
                    break;
                case NatType.Cone:
                    NatTypeText = "锥形NAT (Cone NAT)";
                    SetSuggestion("映射与服务器无关，P2P联机通常可以成功", 1);
                    break;
                case NatType.Symmetric:
                    NatTypeText = "对称型NAT (Symmetric NAT)";
                    SetSuggestion("P2P联机很可能失败，建议使用Link模式", 3);
                    break;
                // Covers Undetermined, the one-answer case, and any type without its own branch.
                default:
                    NatTypeText = "无法确定 (仅一个服务器响应)";
                    SetSuggestion("只有一个服务器响应，无法判断NAT类型，P2P联机可以一试", 2);
                    break;
            }
            log.AppendLine($"结论: {NatTypeText}");
        }
        catch (Exception ex)
        {
            NatTypeText = "检测失败";
            StatusMessage = "检测出错: " + ex.Message;
            log.AppendLine(StatusMessage);
        }
        finally
        {
            // Runs even after an exception, so the log always reaches the page and the button
            // returns to 开始检测.
            DetailedLog = log.ToString().TrimEnd();
            IsDetecting = false;
        }
    }

    [RelayCommand]
    private Task CopyLogAsync() => ClipboardService.SetTextAsync(DetailedLog);

    /// <summary>Level 1 success, 2 warning, 3 error, 0 none.</summary>
    private void SetSuggestion(string text, int level)
    {
        P2pSuggestion = text;
        P2pSuggestionSuccess = level == 1;
        P2pSuggestionWarning = level == 2;
        P2pSuggestionError = level == 3;
    }
}
