/*
 * Holds one player's row: MachineId, Role, Loss, NatType and Vendor are plain auto-properties,
 * while Name, Ip, Ping and ConnectionType go through the base class's SetProperty, so only those
 * four report changes when reassigned.
 */
namespace MinecraftConnectTool.ViewModels.Pages
{
    public class ETPlayerItem : ViewModelBase
    {
        private string _name;
        public string MachineId { get; set; }
        public string Role { get; set; }
        public string Name { get => _name; set => SetProperty(ref _name, value); }
        private string _ip;
        public string Ip { get => _ip; set => SetProperty(ref _ip, value); }
        private string _ping;
        public string Ping { get => _ping; set => SetProperty(ref _ping, value); }
        private string _connectionType;
        public string ConnectionType { get => _connectionType; set => SetProperty(ref _connectionType, value); }
        public string Loss { get; set; }
        public string NatType { get; set; }
        public string Vendor { get; set; }
    }
}
