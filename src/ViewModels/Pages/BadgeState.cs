namespace MinecraftConnectTool.ViewModels.Pages;

/// <summary>The state of the P2P page's status badge.</summary>
public enum BadgeState
{
    Starting,
    Running,
    Error,
}
