/*
 * Builds the per-device channel attenuation list for the multi-attenuation view from
 * MainViewModel.ConnectedDevices. The list is rebuilt whenever the view becomes active, and on a
 * device change while it is active. InitDevices replaces the collection and numbers devices and
 * channels from 1. It uses each device's stored attenuations, or reads them through Hid when none
 * are stored. IsInitialized becomes true once a device has been added.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using ZendaNia.BaseClasses;
using TelraRa;
using Serilog;

namespace ZendaNia.ViewModels
{
  public class MultiAttenuationsViewModel : NotificationProvider
  {
    private ObservableCollection<DeviceInfoExtended> _connectedDevices;

    private bool _isActiveView;
    public MainViewModel MainViewModel { get; }

    private bool _isInitialized;

    public bool IsActiveView
    {
      get => _isActiveView;
      set
      {
        _isActiveView = value;
        // Activating the view rebuilds the list. Deactivating it only clears IsInitialized and
        // keeps the old collection.
        if (value)
        {
          InitDevices();
        }
        else
        {
          IsInitialized = false;
        }
        OnPropertyChanged(nameof(IsActiveView));
      }
    }

    public ObservableCollection<DeviceInfoExtended> ConnectedDevices
    {
      get => _connectedDevices;
      set
      {
        _connectedDevices = value;
        OnPropertyChanged(nameof(ConnectedDevices));
      }
    }

    public bool IsInitialized
    {
      get => _isInitialized;
      set
      {
        _isInitialized = value;
        OnPropertyChanged(nameof(IsInitialized));
      }
    }
    
    public MultiAttenuationsViewModel(MainViewModel mainViewModel)
    {
      MainViewModel = mainViewModel;
      mainViewModel.DeviceChanged += Vm_DeviceChanged;

    }

    private void Vm_DeviceChanged(object sender, EventArgs e)
    {
      // Device changes are ignored while the view is hidden, because activating it rebuilds the
      // list anyway.
      if (!IsActiveView)
      {
        return;
      }

      IsInitialized = false;
      InitDevices();
    }

    public void InitDevices()
    {
      try
      {
        Log.Debug($"[{MethodName(GetType().Name, nameof(InitDevices))}] Init list of devices...");

        // The collection is replaced rather than cleared. If an exception occurs, it is logged and
        // the devices added before it stay in the list.
        ConnectedDevices = new ObservableCollection<DeviceInfoExtended>();
        int i = 1;

        foreach (var deviceInfo in MainViewModel.ConnectedDevices)
        {
          DeviceInfoExtended d = new DeviceInfoExtended { Index = i++, DeviceInfo = deviceInfo, Channels = new ObservableCollection<Channel>() };

          int j = 1;
          double[] attenuations = deviceInfo.Attenuations ?? Hid.GetAttenuations(deviceInfo);
          foreach (var val in attenuations)
          {
            Channel channel = new Channel { Attenuation = val, ChannelNumber = j++ };
            d.Channels.Add(channel);
          }

          ConnectedDevices.Add(d);
          // This is set inside the loop, so it stays false when there are no connected devices.
          IsInitialized = true;
          Log.Debug($"[{MethodName(GetType().Name, nameof(InitDevices))}] " +
                    $"Device {deviceInfo.Serial} added to list,  Max attenuation: {deviceInfo.MaxAttenuation}, Channels count: {deviceInfo.ChannelsCount}");
        }
      }
      catch (Exception ex)
      {
        Log.Error($"[{MethodName(GetType().Name, nameof(InitDevices))}] [Multi Atten Tab] Init list of devices error");
        Log.Error($"[{MethodName(GetType().Name, nameof(InitDevices))}] Exception: {ex.Message}, inner exception: {ex.InnerException?.Message}");
      }
    }

    /// <summary>
    /// Because of the Conditional attribute, calls to this method are dropped unless TEST is
    /// defined.
    /// </summary>
    [Conditional("TEST")]
    public void InitTestDevices()
    {
      Random rnd = new Random();

      foreach (var deviceInfo in MainViewModel.ConnectedDevices)
      {
        var device = ConnectedDevices.FirstOrDefault(d => d.DeviceInfo == deviceInfo);
        // Devices that are not in the list, or that already have channels, are skipped.
        if (device == null || device.Channels.Count > 0)
        {
          continue;
        }

        int i = 1;
        for (int j = 0; j < deviceInfo.ChannelsCount; j++)
        {
          // Each test value is a random double in the range 0 to 96, excluding 96.
          Channel channel = new Channel { Attenuation = rnd.NextDouble() * 96, ChannelNumber = i++ };
          device.Channels.Add(channel);
        }

        Log.Debug($"[{MethodName(GetType().Name, nameof(InitTestDevices))}] " +
                  $"Device {deviceInfo.Serial} test attenuations created,  result: {string.Join(", ", device.Channels.Select(a => a.Attenuation))}");
      }
    }
  }
}
