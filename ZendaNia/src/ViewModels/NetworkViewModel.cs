/*
 * Shows the device's network state (IP, mask, gateway, DHCP and connection) and its telnet
 * sessions, both read through Hid, and saves edited settings back. Callers poll
 * GetNetworkSettings, which compares the device values with the last snapshot in NetworkInfo. It
 * changes the bound properties only when a field differs, so an unchanged poll leaves the user's
 * edits in place. ClearNetworkSettings blanks the fields and replaces the snapshot. Both commands
 * go through MainViewModel.UpdateAction.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Input;
using ZendaNia.BaseClasses;
using TelraRa;
using Serilog;

namespace ZendaNia.ViewModels
{
  public class NetworkViewModel : NotificationProvider
  {
    private string _ip;

    private string _mask;

    private string _gateway;

    private bool _dhcp;

    private bool _networkConnected;

    private ObservableCollection<string> _telnetSessions;

    /// <summary>
    /// This holds the last values read from the device. It is the baseline GetNetworkSettings
    /// compares against, and the fields the user edits are kept separately.
    /// </summary>
    private NetworkInfo _networkInfo;

    private bool _isActiveView;
    
    public ICommand SaveEthernetSettingsCommand => new CommandHandler(ExecuteSaveEthernetSettingsCommand);
    public ICommand OpenWebPageCommand => new CommandHandler(ExecuteOpenWebPageCommand);

    public bool NetworkStatus
    {
      get => _networkConnected;
      set
      {
        _networkConnected = value;
        OnPropertyChanged("NetworkStatus");
      }
    }

    public string Ip
    {
      get => _ip;
      set
      {
        _ip = value;
        OnPropertyChanged("Ip");
      }
    }

    public string Mask
    {
      get => _mask;
      set
      {
        _mask = value;
        OnPropertyChanged("Mask");
      }
    }

    public string Gateway
    {
      get => _gateway;
      set
      {
        _gateway = value;
        OnPropertyChanged("Gateway");
      }
    }

    public bool DHCP
    {
      get => _dhcp;
      set
      {
        _dhcp = value;
        OnPropertyChanged("DHCP");
      }
    }

    public ObservableCollection<string> TelnetSessions
    {
      get => _telnetSessions;
      set
      {
        _telnetSessions = value;
        OnPropertyChanged("TelnetSessions");
      }
    }

    public MainViewModel MainViewModel { get; }

    public bool IsActiveView
    {
      get => _isActiveView;
      set
      {
        _isActiveView = value;
        OnPropertyChanged("IsActiveView");
      }
    }

    private NetworkInfo NetworkInfo
    {
      get => _networkInfo;
      set
      {
        _networkInfo = value;
        OnPropertyChanged("NetworkInfo");
      }
    }

    public NetworkViewModel(MainViewModel vm)
    {
      MainViewModel = vm;
      NetworkInfo = new NetworkInfo();
    }

    public void ClearNetworkSettings()
    {
      Ip = "";
      Mask = "";
      Gateway = "";
      DHCP = false;
      NetworkStatus = false;
      // A new default instance becomes the comparison baseline for the next GetNetworkSettings
      // call.
      NetworkInfo = new NetworkInfo();
    }

    public void GetNetworkSettings()
    {
      NetworkInfo ni = Hid.GetNetworkSettings();

      // Check if network params were changed
      if (NetworkInfo.IsConnected == ni.IsConnected
          && NetworkInfo.Ip == ni.Ip && NetworkInfo.Mask == ni.Mask
          && NetworkInfo.Gateway == ni.Gateway && NetworkInfo.IsDhcpEnabled == ni.IsDhcpEnabled)
      {
        return;
      }

      // Update data
      NetworkStatus = ni.IsConnected;
      Ip = ni.Ip;
      Mask = ni.Mask;
      Gateway = ni.Gateway;
      DHCP = ni.IsDhcpEnabled;
      // The new snapshot is stored only after the fields are updated, so the next poll compares
      // against what was just shown.
      NetworkInfo = ni;
      Log.Verbose($"[{MethodName(GetType().Name, nameof(GetNetworkSettings))}] Updating network from device, " +
                  $"IP = {Ip}, Mask = {Mask}, Gateway = {Gateway}, DHCP: {DHCP}");
    }

    public void GetTelnetSessions()
    {
      IPEndPoint[] sessions = Hid.GetTelnetStatus();

      // Null endpoints are dropped, and each remaining session is shown as its IPEndPoint string
      // of address and port.
      TelnetSessions = new ObservableCollection<string>(sessions
        .Where(session => session != null)
        .Select(session => session.ToString()));
    }

    private async void ExecuteSaveEthernetSettingsCommand(object param)
    {
      // Only a Yes answer continues; any other result leaves the device unchanged.
      if (MessageBox.Show(Properties.Resources.NetworkViewModel_ExecuteSaveEthernetSettingsCommand_Message
        , Properties.Resources.NetworkViewModel_ExecuteSaveEthernetSettingsCommand_Caption, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
      {
        return;
      }

      string actionDescription = $"IP = {Ip}, Mask = {Mask}, Gateway = {Gateway}, DHCP: {DHCP}";

      await MainViewModel.UpdateAction($"Save Network settings: {actionDescription}",
        () =>
          Hid.SaveNetwork(Ip, Mask, Gateway, DHCP)
      );
    }

    private async void ExecuteOpenWebPageCommand(object param)
    {
      // The page address is built from the current Ip field, which may be an unsaved edit, and is
      // passed to Process.Start inside UpdateAction.
      string uri = $"http://{Ip}";

      await MainViewModel.UpdateAction($"Open web page {uri}",
        () =>
          Process.Start(uri)
      );
    }
  }
}
