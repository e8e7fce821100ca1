using CommunityToolkit.Mvvm.ComponentModel;

namespace MinecraftConnectTool.ViewModels
{
    /// <summary>
    /// Base of the view models; ObservableObject serves SetProperty and property change events.
    /// </summary>
    public class ViewModelBase : ObservableObject
    {
    }
}
