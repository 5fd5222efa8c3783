/*
 * Main window that sets the UI language from settings and starts device initialization once
 * loaded. It also registers its window handle for Windows device-change notifications on the HID
 * interface class. A message hook turns arrival and removal messages into lowercase device paths
 * for the view model. A selection change in the device list passes the chosen DeviceInfo to the
 * view model.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using ZendaNia.BaseClasses;
using ZendaNia.Properties;
using ZendaNia.ViewModels;
using TelraRa;
using static TelraRa.Hid;
using Serilog;
using WPFLocalizeExtension.Engine;


namespace ZendaNia
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : CustomWindow
    {
        private const uint WINDOW_HALF_HEIGHT = 550;
        private const uint WINDOW_FULL_HEIGHT = 850;

        private readonly MainViewModel _vm;
        private CultureInfo CultureInfo { get; set; }

        public MainWindow()
        {
            InitializeComponent();
            _vm = new MainViewModel();
            DataContext = _vm;
        }

        private void SetAppLanguage()
        {
            var localizeDictionary = LocalizeDictionary.Instance;
            var availableCultures = localizeDictionary.DefaultProvider.AvailableCultures;
            // Matches the stored LCID against the cultures the localization provider offers,
            // falling back to the invariant culture if none matches; the view model then gets the
            // same list and selection for its language picker.
            CultureInfo = availableCultures.FirstOrDefault(c => c.LCID == Settings.Default.Language) ??
                          CultureInfo.InvariantCulture;
            localizeDictionary.Culture = CultureInfo;
            _vm.AvailableCultures = availableCultures;
            _vm.SelectedLanguage = CultureInfo;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The culture is set before InitializeDevices runs, so the language is already chosen
            // when device work starts.
            SetAppLanguage();
            Log.Debug("[" + NotificationProvider.MethodName(GetType().Name) + "] Initialize devices on application start...");
            _vm.InitializeDevices();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The window handle exists only from OnSourceInitialized on, which is why the
            // registration is done here and not in the constructor.
            var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            if (source == null) return;

            // register to receive notifications from windows when the connection state of an HID device changes
            var devBroadcastDeviceInterface = new DevBroadcastDeviceInterface()
            {
                DbccDevicetype = 5
            };
            // The size field must cover the whole marshalled structure before the filter is handed
            // to the registration call.
            devBroadcastDeviceInterface.DbccSize = (uint)Marshal.SizeOf(devBroadcastDeviceInterface);
            devBroadcastDeviceInterface.DbccReserved = 0;
            devBroadcastDeviceInterface.DbccClassguid = Hid.InterfaceClassGuid;

            var notificationFilter = Marshal.AllocHGlobal(Marshal.SizeOf(devBroadcastDeviceInterface));
            Marshal.StructureToPtr(devBroadcastDeviceInterface, notificationFilter, false);
            // Flags 0 sends the notifications to this window's handle, which is why the hook below
            // is added.
            Hid.RegisterDeviceNotification(source.Handle, notificationFilter, 0);
            // The filter is read only during registration, so its buffer is freed at once.
            Marshal.FreeHGlobal(notificationFilter);

            source.AddHook(HwndHandler);
        }

        // ReSharper disable once SuggestBaseTypeForParameter
        private IntPtr HwndHandler(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            // message (msg) WM_DEVICECHANGE (0x0219)
            if (msg == 0x0219) 
            {
                // handle connect DBT_DEVICEARRIVAL (0x0008000) & disconnect DBT_DEVICEREMOVECOMPLETE (0x00008004) messages
                if ((Int32)wparam == 0x00008000 || (Int32)wparam == 0x00008004)
                {
                    // The header is read first so that only device-interface broadcasts are read
                    // as the larger interface structure.
                    var hdr = (DevBroadcastHdr)Marshal.PtrToStructure(lparam, typeof(DevBroadcastHdr));
                    if (hdr.DbchDevicetype == 5) // handle only HID devices - DEVICE_TYPE == DeviceInterface 
                    {
                        var devInter = (DevBroadcastDeviceInterface)Marshal.PtrToStructure(lparam, typeof(DevBroadcastDeviceInterface));
                        // The name's bytes are reread as UTF-16 and lowercased, so arrival and
                        // removal pass the path in the same form.
                        var devPathEncoded = Encoding.Unicode.GetString(Encoding.Default.GetBytes(devInter.DbccName)).ToLower();
                        // Everything from the first null character on is padding of the fixed-size
                        // name field.
                        var nullIndex = devPathEncoded.IndexOf('\0');
                        if (nullIndex >= 0)
                        {
                            // Remove remaining unused buffer
                            devPathEncoded = devPathEncoded.Remove(nullIndex);
                        }
                        if ((Int32)wparam == 0x00008004)
                        {
                            Log.Debug("[" + NotificationProvider.MethodName(GetType().Name) + 
                                      "] Application notified about connected device removal: " + devPathEncoded);
                            
                            _vm.RemoveDevice(devPathEncoded);
                        }
                        else // if (Int32)wparam == DBT_DEVICEARRIVAL
                        {
                            Log.Debug("[" + NotificationProvider.MethodName(GetType().Name) +
                                      "] Application notified about new device connected: " + devPathEncoded);
                            _vm.ProcessConnectedDevicePath(devPathEncoded);
                        }
                    }

                }
            }
            // Leaving handled false lets WPF and the default window procedure still process every
            // message, including WM_DEVICECHANGE.
            handled = false;
            return IntPtr.Zero;
        }

        private void ConnectedDevice_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // AddedItems is empty when the selection is cleared, so a cleared selection calls
            // nothing.
            if (e.AddedItems.Count > 0)
            {
                // Items of other types are ignored, and only a DeviceInfo is passed on to the view
                // model.
                if (e.AddedItems[0] is DeviceInfo deviceInfo)
                {
                    Log.Debug("[" + NotificationProvider.MethodName(GetType().Name) +
                              "] Selected device changed to " + deviceInfo.Serial);
                    _vm.ProcessDevice(deviceInfo);
                }
            }
        }
    }
}
