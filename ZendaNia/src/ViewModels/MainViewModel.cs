/*
 * Acts as the central view model for multi-channel attenuator devices. It finds devices through
 * the Hid calls, loads the selected device's properties into bindable fields, builds one Odometer
 * per channel and pushes user edits to the hardware. A background loop started by ProcessDevice
 * polls the active tab's data every 250 ms; cancelling the shared source on device switch, plug-in
 * or removal stops it. Polling reads and the writes run through UpdateAction share
 * _waitGetAttenuationsCompleted as a lock, so they never overlap one another. Channel names are
 * saved per serial as JSON in user settings, and a support form posts feedback with an optional
 * zip of the log files.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ZendaNia.BaseClasses;
using ZendaNia.Properties;
using TelraRa;
using Newtonsoft.Json.Linq;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace ZendaNia.ViewModels
{
    /// <summary>
    /// Owns the polling cancellation source, the pause event and the known-device list; the four
    /// child view models built in the constructor each get a reference to this instance.
    /// </summary>
    public class MainViewModel : NotificationProvider
    {
        /// <summary>
        /// One static client is shared by every instance and reused for each plain feedback post,
        /// rather than being created per request.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        private string _labelFeedbackResponseContent;
        private SolidColorBrush _deviceStatusForeground;
        private bool _buttonSendFeedbackIsEnabled;
        private double _saaStepValue;
        private double _saaValueValue;
        private string _deviceStatus;
        private string _deviceModel;
        private string _deviceSerial;
        private string _mfgDate;
        private string _fwDate;
        private string _fwVersion;
        private string _blVersion;
        private double _minStep;
        private double _maxAtten;
        private double _defaultAttenuation;
        private int _frequencyRange;
        private bool _isAnyDevicePresent;
        private bool _useLogger;
        private bool _verboseLogLevel;
        private string _email;
        private string _feedback;
        private ObservableCollection<Odometer> _odometers;
        private ObservableCollection<DeviceInfo> _connectedDevices;
        private DeviceInfo _selectedDevice;
        private bool _allowFrequencyOptimization;
        private bool _isDeviceSupportGroups;
        private bool _isMultipleDeviceDetected;
        private int _channelsCount;
        private string _whatsNewText;
        private bool _attachLogsToSupportRequest;
        private ObservableCollection<CultureInfo> _availableCultures;
        private CultureInfo _selectedLanguage;

        // Localization property
        public ObservableCollection<CultureInfo> AvailableCultures
        {
            get => _availableCultures;
            set
            {
                _availableCultures = value;
                OnPropertyChanged();
            }
        }

        public CultureInfo SelectedLanguage
        {
            get => _selectedLanguage;
            set
            {
                _selectedLanguage = value;
                // Stores the culture's LCID in user settings without calling Save here, raises the
                // change, then switches the WPFLocalizeExtension culture so bound localized
                // strings refresh.
                Settings.Default.Language = value.LCID;
                OnPropertyChanged();
                WPFLocalizeExtension.Engine.LocalizeDictionary.Instance.Culture = value;
            }
        }

        public string DeviceStatus
        {
            get => _deviceStatus;
            set
            {
                _deviceStatus = value;
                OnPropertyChanged();
            }
        }

        public string DeviceModel
        {
            get => _deviceModel;
            set
            {
                _deviceModel = value;
                OnPropertyChanged();
            }
        }

        public string DeviceSerial
        {
            get => _deviceSerial;
            set
            {
                _deviceSerial = value;
                OnPropertyChanged();
            }
        }

        public string ManufactDate
        {
            get => _mfgDate;
            set
            {
                _mfgDate = value;
                OnPropertyChanged();
            }
        }

        public string FirmwareDate
        {
            get => _fwDate;
            set
            {
                _fwDate = value;
                OnPropertyChanged();
            }
        }

        public string FirmwareVersion
        {
            get => _fwVersion;
            set
            {
                _fwVersion = value;
                OnPropertyChanged();
            }
        }

        public string BootloaderVersion
        {
            get => _blVersion;
            set
            {
                _blVersion = value;
                OnPropertyChanged();
            }
        }

        public int ChannelsCount
        {
            get => _channelsCount;
            set
            {
                _channelsCount = value;
                OnPropertyChanged();
            }
        }

        private double AttenuationDivider { get; set; }

        public double MinStep
        {
            get => _minStep;
            set
            {
                _minStep = value;
                OnPropertyChanged();
            }
        }

        public double MaxAttenuation
        {
            get => _maxAtten;
            set
            {
                _maxAtten = value;
                OnPropertyChanged();
            }
        }

        public double DefaultAttenuation
        {
            get => _defaultAttenuation;
            set
            {
                _defaultAttenuation = value;
                OnPropertyChanged();
            }
        }

        public int FrequencyRange
        {
            get => _frequencyRange;
            set
            {
                _frequencyRange = value;
                OnPropertyChanged();
            }
        }

        // Feedback properties
        public string Email
        {
            get => _email;
            set
            {
                _email = value;
                OnPropertyChanged();
            }
        }

        public string Message
        {
            get => _feedback;
            set
            {
                _feedback = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Read from the running App instance on each access; it goes out as the version field of a
        /// feedback post.
        /// </summary>
        public static string ApplicationVersion => ((App)Application.Current).Version;

        public string WhatsNewText
        {
            get => _whatsNewText;
            set
            {
                _whatsNewText = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Used as a lock rather than a signal: it starts signalled, WaitOne takes it and Set
        /// releases it, so one device operation runs at a time. Each taker in this class releases
        /// it after its work, and a missing Set would stall polling and every queued write. It is
        /// public, so code outside this class can take the same lock.
        /// </summary>
        public AutoResetEvent _waitGetAttenuationsCompleted;
        /// <summary>
        /// Paces the polling loop: created unsignalled, so UpdateValues waits out the full 250 ms
        /// timeout unless something signals it. ProcessDevice replaces it on each device switch.
        /// </summary>
        private AutoResetEvent _pauseBetweenGetAttenuations;
        /// <summary>
        /// Cancelled on device switch, plug-in and removal to stop the running UpdateValues loop;
        /// ProcessDevice makes a fresh source before starting the next loop, because a cancelled
        /// source cannot be reset.
        /// </summary>
        private CancellationTokenSource _taskCancellation = new CancellationTokenSource();

        public ObservableCollection<Odometer> Odometers
        {
            get => _odometers;
            set
            {
                _odometers = value;
                OnPropertyChanged();
            }
        }

        public event EventHandler DeviceChanged;

        // Devices
        public ObservableCollection<DeviceInfo> ConnectedDevices
        {
            get => _connectedDevices;
            private set
            {
                _connectedDevices = value;
                OnPropertyChanged();
            }
        }

        public DeviceInfo SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                // The equality guard means reselecting the current device raises no
                // PropertyChanged; RemoveDevice relies on this and raises DeviceChanged itself in
                // that case.
                if (_selectedDevice != value)
                {
                    _selectedDevice = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool ButtonSendFeedbackIsEnabled
        {
            get => _buttonSendFeedbackIsEnabled;
            set
            {
                _buttonSendFeedbackIsEnabled = value;
                OnPropertyChanged();
            }
        }

        public bool IsAnyDevicePresent
        {
            get => _isAnyDevicePresent;
            set
            {
                _isAnyDevicePresent = value;
                OnPropertyChanged();
            }
        }

        public bool IsMultipleDeviceDetected
        {
            get => _isMultipleDeviceDetected;
            set
            {
                _isMultipleDeviceDetected = value;
                OnPropertyChanged();
            }
        }

        public bool IsDeviceSupportGroups
        {
            get => _isDeviceSupportGroups;
            set
            {
                _isDeviceSupportGroups = value;
                OnPropertyChanged();
            }
        }

        public bool AllowFrequencyOptimization
        {
            get => _allowFrequencyOptimization;
            set
            {
                _allowFrequencyOptimization = value;
                OnPropertyChanged();
            }
        }

        public bool UseLogger
        {
            get => _useLogger;
            set
            {
                _useLogger = value;
                OnPropertyChanged();
                // Persists at once with Save followed by Reload. The running logger is not
                // reconfigured by this setter, and IsDebugLevelLogging and IsVerboseLevelLogging
                // keep the values read at construction.
                Settings.Default.UseLogger = value;
                Settings.Default.Save();
                Settings.Default.Reload();
            }
        }

        public bool VerboseLogLevel
        {
            get => _verboseLogLevel;
            set
            {
                _verboseLogLevel = value;
                OnPropertyChanged();
                // Same immediate persistence as UseLogger; CreateLogArchive reads this setting
                // when it rebuilds the logger.
                Settings.Default.VerboseLogLevel = value;
                Settings.Default.Save();
                Settings.Default.Reload();
            }
        }

        public bool AttachLogsToSupportRequest
        {
            get => _attachLogsToSupportRequest;
            set
            {
                _attachLogsToSupportRequest = value;
                OnPropertyChanged();
            }
        }

        public string LabelFeedbackResponseContent
        {
            get => _labelFeedbackResponseContent;
            set
            {
                _labelFeedbackResponseContent = value;
                OnPropertyChanged();
            }
        }

        public SolidColorBrush DeviceStatusForeground
        {
            get => _deviceStatusForeground;
            set
            {
                _deviceStatusForeground = value;
                OnPropertyChanged();
            }
        }

        public double SaaStepValue
        {
            get => _saaStepValue;
            set
            {
                _saaStepValue = value;
                OnPropertyChanged();
            }
        }

        public double SaaValueValue
        {
            get => _saaValueValue;
            set
            {
                _saaValueValue = value;
                OnPropertyChanged();
            }
        }

        // ViewModels
        public HandoverViewModel HandoverViewModel { get; }
        public AttenuationsViewModel AttenuationsViewModel { get; }
        public MultiAttenuationsViewModel MultiAttenuationsViewModel { get; }
        public NetworkViewModel NetworkViewModel { get; }

        /// <summary>
        /// Saved channel names keyed by DeviceSerial; an entry is replaced as a whole, not edited,
        /// when names change.
        /// </summary>
        private ObservableCollection<Device> KnownDevices { get; set; }
        /// <summary>
        /// Cleared when an odometer turns attenuation updates off; while false, the polling loop
        /// skips every read but keeps its 250 ms pacing.
        /// </summary>
        private bool IsUpdateEnabled { get; set; }

        // Commands
        public ICommand SaaCommand => new CommandHandler(ExecuteSaaCommand);

        /// <summary>
        /// Each command property builds a new CommandHandler every time its getter is read, so a
        /// binding gets a fresh instance on each evaluation.
        /// </summary>
        public ICommand SaaCommandMin => new CommandHandler(ExecuteSaaMinCommand);

        public ICommand SaaCommandMax => new CommandHandler(ExecuteSaaMaxCommand);

        public ICommand SetDefaultAttenuationCommand => new CommandHandler(ExecuteSetDefaultAttenuationCommand);

        public ICommand ActivateBootloadCommand => new CommandHandler(ExecuteActivateBootloadCommand);

        public ICommand StartBootloaderCommand => new CommandHandler(ExecuteStartBootloaderCommand);

        public ICommand SendFeedback => new CommandHandler(ExecuteSendFeedbackCommand);

        public ICommand SaveOptimizedFrequencyRangeCommand => new CommandHandler(SaveOptimizedFrequencyRange);

        /// <summary>
        /// Display strings for the frequency optimization choice, with the localized none entry
        /// first; the number sent to the device is FrequencyRange, through
        /// SaveOptimizedFrequencyRange.
        /// </summary>
        public List<string> OptimizeFrequencyRanges { get; } = new List<string>
        {
            Resources.MainViewModel_OptimizeFrequencyRanges_None,
            "50-300",
            "300-500",
            "500-800",
            "800-1250",
            "1250-2150",
            "2150-2400",
            "2400-2495",
            "3657-3692",
            "4900-5000",
            "5035-5250",
            "5250-5340",
            "5480-5710",
            "5720-5925",
            "5945-6425",
            "6425-6525",
            "6525-6865",
            "6865-7125"
            };

        /// <summary>
        /// Both flags are computed once from settings when the instance is built. Later changes to
        /// UseLogger or VerboseLogLevel do not alter them, so verbose-only logging here follows the
        /// start-up settings.
        /// </summary>
        private bool IsDebugLevelLogging { get; } = Settings.Default.UseLogger &&
                                                    !Settings.Default.VerboseLogLevel;

        private bool IsVerboseLevelLogging { get; } = Settings.Default.UseLogger && Settings.Default.VerboseLogLevel;

        #region Constructor
        /// <summary>
        /// Order matters here. The settings-backed flags and collections come first, and known
        /// devices are parsed before any device is processed so InitializeChannelNames can find
        /// saved names. The child view models are built last, so NetworkViewModel is null until the
        /// final line, and CleanAllDevicesInfo must not run before construction ends.
        /// </summary>
        public MainViewModel()
        {
            // Assigning through the setters writes the same values back to settings and saves them
            // once at start-up.
            UseLogger = Settings.Default.UseLogger;
            VerboseLogLevel = Settings.Default.VerboseLogLevel;
            ChannelsCount = 0;
            Odometers = new ObservableCollection<Odometer>();
            ConnectedDevices = new ObservableCollection<DeviceInfo>();
            KnownDevices = new ObservableCollection<Device>();

            GetKnownDevicesFromSettings();

            try
            {
                // A missing or unreadable file leaves WhatsNewText empty and logs the error
                // instead of failing construction.
                WhatsNewText = File.ReadAllText(@"Resources\What's New.txt", Encoding.Default);
            }
            catch (Exception e)
            {
                WhatsNewText = string.Empty;
                Log.Error($@"[{MethodName(GetType().Name)}] Error reading What's New file");
                Log.Error($@"[{MethodName(GetType().Name)}] Exception: {e.Message}, inner exception: {e.InnerException?.Message}");
            }

            // Starting signalled lets the first device operation take the lock without waiting.
            _waitGetAttenuationsCompleted = new AutoResetEvent(true);
            _pauseBetweenGetAttenuations = new AutoResetEvent(false);

            // Defaults in force before any device is processed; ProcessDevice overwrites MinStep
            // and MaxAttenuation with the device's own values.
            MaxAttenuation = 120;
            MinStep = 0.25;
            SaaStepValue = 0.25;
            SaaValueValue = 0;
            ButtonSendFeedbackIsEnabled = true;
            IsUpdateEnabled = true;
            AttachLogsToSupportRequest = true;

            // Each child view model receives this instance, so it can reach this view model's
            // members.
            HandoverViewModel = new HandoverViewModel(this);
            AttenuationsViewModel = new AttenuationsViewModel(this);
            MultiAttenuationsViewModel = new MultiAttenuationsViewModel(this);
            NetworkViewModel = new NetworkViewModel(this);
        }

        /// <summary>
        /// Initialize test values
        /// </summary>
        [Conditional("TEST")]
        private void InitTestValues()
        {
            // Because of the Conditional attribute, calls to this method are removed unless the
            // TEST symbol is defined. It replaces the device list with five fixed fake devices and
            // builds odometers for the first one.
            Log.Debug($@"[{MethodName(GetType().Name)}] Init fake devices and test values...");

            var random = new Random();
            // (random.Next(0, n) / 4 + 1) * 4 yields a multiple of four from 4 up to n. For n =
            // 16, Next returns 0..15, integer division gives 0..3, adding one gives 1..4, and the
            // product is 4, 8, 12 or 16.
            var testDevicesList = new ObservableCollection<DeviceInfo>
            {
                new DeviceInfo
                {
                    Serial = "ASE1-23TY-BC78-9WER",
                    Model = "EDCRFV-TGBYHN",
                    MaxAttenuation = 64,
                    ChannelsCount = (random.Next(0, 16) / 4 + 1) * 4
                },
                new DeviceInfo
                {
                    Serial = "9874-6587-3265-4487",
                    Model = "YHNUJM-5TG6YH",
                    MaxAttenuation = 96,
                    ChannelsCount = (random.Next(0, 32) / 4 + 1) * 4
                },
                new DeviceInfo
                {
                    Serial = "TY78-234U-HJKK-34R5",
                    Model = "QAZIKM-7YG8UB",
                    MaxAttenuation = 120,
                    ChannelsCount = (random.Next(0, 8) / 4 + 1) * 4
                },
                new DeviceInfo
                {
                    Serial = "HJKK-TY78-234U-34R5",
                    Model = "ZIKMQA-8UB7YG",
                    MaxAttenuation = 32,
                    ChannelsCount = (random.Next(0, 64) / 4 + 1) * 4
                },
                new DeviceInfo
                {
                    Serial = "34R5-TY78-234U-HJKK",
                    Model = "YG8QAM-ZIK7UB",
                    MaxAttenuation = 56,
                    ChannelsCount = (random.Next(0, 16) / 4 + 1) * 4
                }
            };

            ConnectedDevices = testDevicesList;
            // SelectedDevice must be set before ChannelsCount is read from it. ChannelsCount in
            // turn must be set before CreateDefaultGroupsArray and InitializeChannelNames, which
            // both size their arrays from it.
            SelectedDevice = ConnectedDevices.First();
            ChannelsCount = SelectedDevice.ChannelsCount;

            var groups = CreateDefaultGroupsArray();
            var channelNames = InitializeChannelNames(SelectedDevice.Serial);
            CreateOdometers(groups, channelNames);
            IsAnyDevicePresent = true;
            IsDeviceSupportGroups = true;
            IsMultipleDeviceDetected = true;
            FrequencyRange = 1;
            AllowFrequencyOptimization = true;

            Log.Debug($@"[{MethodName(GetType().Name)}] Test devices count: {ConnectedDevices.Count}, selected device: {SelectedDevice.Serial}");
            Log.Debug($@"[{MethodName(GetType().Name)}] Selected device: {SelectedDevice.Serial}");
        }

        /// <summary>
        /// Set test values when specific device selected in ComboBox
        /// </summary>
        [Conditional("TEST")]
        private void SetTestValues()
        {
            Log.Debug($@"[{MethodName(GetType().Name)}] Set fake selected device...");

            // Compares by reference against the current selection, so testDevice is null only when
            // SelectedDevice is not in ConnectedDevices; the serial and model then keep their
            // previous values.
            var testDevice = ConnectedDevices.FirstOrDefault(x => x == SelectedDevice);

            ChannelsCount = SelectedDevice.ChannelsCount;

            if (testDevice != null)
            {
                DeviceSerial = testDevice.Serial;
                DeviceModel = testDevice.Model;
            }

            var groups = CreateDefaultGroupsArray();
            var channelNames = InitializeChannelNames(DeviceSerial);
            CreateOdometers(groups, channelNames);
            IsAnyDevicePresent = true;
        }

        /// <summary>
        /// Builds the ungrouped layout, one group per channel numbered from 1. A ChannelsCount of 4
        /// gives [1, 2, 3, 4], and 0 gives an empty array.
        /// </summary>
        private int[] CreateDefaultGroupsArray()
        {
            // Create groups array
            var groups = new List<int>();
            for (var i = 1; i <= ChannelsCount; i++)
            {
                groups.Add(i);
            }
            return groups.ToArray();
        }

        /// <summary>
        /// Create Channel Odometers
        /// </summary>
        public void CreateOdometers(int[] groupsArray, string[] channelNames)
        {
            // Holds the device lock while building and swapping the collection, so a poll in
            // UpdateAttenuations never indexes Odometers mid-replacement. Both arrays need at
            // least ChannelsCount entries; index channel - 1 maps channel 1 to element 0.
            _waitGetAttenuationsCompleted.WaitOne();
            var odometers = new ObservableCollection<Odometer>();
            for (var channel = 1; channel <= ChannelsCount; channel++)
            {
                var odometer = new Odometer(channel, groupsArray[channel - 1], MinStep, MaxAttenuation,
                    DefaultAttenuation, channelNames[channel - 1]);
                // Every odometer is wired to the same handler, which copies changes across its
                // group and writes attenuations to the device.
                odometer.PropertyChanged += Odometer_PropertyChangedAsync;
                odometers.Add(odometer);
            }
            // Replacing the whole collection raises one PropertyChanged for Odometers instead of
            // one event per added item; handlers on the old odometers are not detached here.
            Odometers = odometers;
            _waitGetAttenuationsCompleted.Set();
        }

        /// <summary>
        /// Reaction on changes of property in Odometer Control
        /// </summary>
        private async void Odometer_PropertyChangedAsync(object sender, PropertyChangedEventArgs e)
        {
            // Only odometers with NotifyOnUpdate set are handled. UpdateGroup clears the flag on
            // peers while copying a value, so the copies do not re-enter this handler, echo back
            // across the group or write to the device again.
            var odometer = sender as Odometer;
            if (odometer is { NotifyOnUpdate: true })
            {
                // The three excluded property names are left out of the verbose log; the logged
                // value is read by reflection from the property named in the event.
                if (IsVerboseLevelLogging && (e.PropertyName != "HighlightedGroup") && (e.PropertyName != "AttenuationInput") && (e.PropertyName != "IsAttenuationUpdateEnabled"))
                {
                    Log.Verbose($@"[{MethodName(GetType().Name)}] Odometer property changed: Channel {odometer.Channel}, {e.PropertyName} = {odometer.GetType().GetProperty(e.PropertyName)?.GetValue(odometer, null)}");
                }

                switch (e.PropertyName)
                {
                    case "ChannelName":
                        Log.Debug($@"[{MethodName(GetType().Name)}] Channel {odometer.Channel} renamed: {odometer.ChannelName}");
                        UpdateDeviceChannelNames();
                        break;
                    case "StepValue":
                        // Each case copies the changed value to the other odometers that share
                        // this odometer's Group.
                        UpdateGroup(odometer, groupedOdometer => groupedOdometer.StepValue = odometer.StepValue);
                        break;
                    case "IsAttenuationUpdateEnabled":
                        // One odometer disabling updates pauses the polling loop for all channels
                        // through IsUpdateEnabled, and its group peers take the same flag.
                        IsUpdateEnabled = odometer.IsAttenuationUpdateEnabled;
                        UpdateGroup(odometer,
                            groupedOdometer => groupedOdometer.IsAttenuationUpdateEnabled =
                                odometer.IsAttenuationUpdateEnabled);
                        break;
                    case "AttenuationInput":
                        UpdateGroup(odometer, groupedOdometer => groupedOdometer.AttenuationInput = odometer.AttenuationInput);
                        // Only the odometer that raised the event writes to the device. Its group
                        // peers get the value in the UI alone, because their NotifyOnUpdate is off
                        // while it is copied.
                        if (odometer.IsAttenuationUpdateEnabled) await SetAttenuation(odometer);
                        break;
                    case "HighlightedGroup":
                        UpdateGroup(odometer, groupedOdometer => groupedOdometer.HighlightedGroup = odometer.HighlightedGroup);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Set attenuation value to hardware in async mode
        /// </summary>
        private async Task SetAttenuation(Odometer odometer)
        {
            // Runs on the thread pool through UpdateAction, so the write waits for the device lock
            // and failures are logged there. In verbose mode the write is timed with DateTime.Now,
            // and the elapsed milliseconds are logged.
            await UpdateAction($"Set Attenuation to {odometer.AttenuationInput} for Channel {odometer.Channel}", () =>
            {
                if (IsVerboseLevelLogging)
                {
                    // Measure time for writing attenuation values to device
                    var startTime = DateTime.Now;
                    Hid.SetAttenuation(odometer.Channel, odometer.AttenuationInput);
                    var totalTime = (DateTime.Now - startTime).TotalMilliseconds;
                    Log.Verbose($@"[{MethodName(GetType().Name)}] Spent {totalTime} ms to write attenuation to device.");
                }
                else
                {
                    Hid.SetAttenuation(odometer.Channel, odometer.AttenuationInput);
                }
            });
        }

        /// <summary>
        /// Execute Set Groups command
        /// </summary>
        public async void SetGroups(int[] groups)
        {
            // The group numbers are joined into the action name for the log, e.g. Set Groups to
            // 1,1,2,2.
            await UpdateAction($"Set Groups to {string.Join(",", groups)}", () =>
                Hid.SetGroups(groups));
        }

        /// <summary>
        /// Update Odometer group
        /// </summary>
        private void UpdateGroup(Odometer odometer, Action<Odometer> updateAction)
        {
            // ToList takes a snapshot of the matches before the loop, so the updates cannot
            // disturb the enumeration. The sender is skipped because it already holds the value.
            foreach (var g in Odometers.Where(o => o.Group == odometer.Group).ToList())
            {
                if (g != odometer)
                {
                    // NotifyOnUpdate is off around the update so this change does not re-enter
                    // Odometer_PropertyChangedAsync, and it is switched back on afterwards.
                    g.NotifyOnUpdate = false;
                    updateAction.Invoke(g);
                    g.NotifyOnUpdate = true;
                }
            }
        }

        /// <summary>
        /// Execute any update method in async mode
        /// </summary>
        public Task UpdateAction(string actionName, Action updateAction)
        {
            // Logs actionName, then runs the action on the thread pool after taking the device
            // lock, which is released in finally. Writes therefore queue behind polls and behind
            // each other. Exceptions from the action are caught and logged with the selected
            // serial.
            return Task.Run(() =>
            {
                try
                {
                    Log.Debug($@"[{MethodName(GetType().Name)}] {actionName}");
                    _waitGetAttenuationsCompleted.WaitOne();
                    updateAction.Invoke();
                }
                catch (Exception e)
                {
                    Log.Error($@"[{MethodName(GetType().Name)}] Device {SelectedDevice.Serial}, {actionName} error");
                    Log.Error($@"[{MethodName(GetType().Name)}] Exception: {e.Message}, inner exception: {e.InnerException?.Message}");
                }
                finally
                {
                    _waitGetAttenuationsCompleted.Set();
                }
            });
        }

        /// <summary>
        /// Execute Set All Attenuations button
        /// </summary>
        private async void ExecuteSaaCommand(object param)
        {
            // Sets every odometer's Attenuation and StepValue, then writes one value to all
            // channels in a single device call. The UI values and the device write all happen
            // while the lock is held.
            await UpdateAction($"Set All Attenuations to {SaaValueValue}, Step {SaaStepValue}", () =>
            {
                // Change UI values
                foreach (var o in Odometers)
                {
                    o.Attenuation = SaaValueValue;
                    o.StepValue = SaaStepValue;
                }

                // Change Device values
                Hid.SetAllAttenuations(SaaValueValue);
            });
        }

        /// <summary>
        /// Execute Set Min Attenuation button
        /// </summary>
        private async void ExecuteSaaMinCommand(object param)
        {
            // The minimum is a fixed 0 on any device; the UI and all channels are set together
            // under the lock.
            await UpdateAction("Set Min Attenuation", () =>
            {
                // Change UI values
                foreach (var o in Odometers)
                {
                    o.Attenuation = 0;
                }

                // Change Device values
                Hid.SetAllAttenuations(0);
            });
        }

        /// <summary>
        /// Execute Set Max Attenuation button
        /// </summary>
        private async void ExecuteSaaMaxCommand(object param)
        {
            // Uses MaxAttenuation as last loaded by ProcessDevice, or the constructor or reset
            // default if no device has been processed.
            await UpdateAction("Set Max Attenuation", () =>
            {
                // Change UI values
                foreach (var o in Odometers)
                    o.Attenuation = MaxAttenuation;

                // Change Device values
                Hid.SetAllAttenuations(MaxAttenuation);
            });
        }

        /// <summary>
        /// Execute Set default attenuation button
        /// </summary>
        private async void ExecuteSetDefaultAttenuationCommand(object param)
        {
            // Writes the DefaultAttenuation value currently bound in the UI; it changes no
            // odometer.
            await UpdateAction($"Set Default Attenuation to {DefaultAttenuation}", () =>
                Hid.SetDefaultAttenuation(DefaultAttenuation));
        }

        /// <summary>
        /// Execute Activate Bootload mode button
        /// </summary>
        private void ExecuteActivateBootloadCommand(object o)
        {
            // Asks for confirmation first; any answer other than Yes leaves the device untouched.
            var result = MessageBox.Show(Resources.MainViewModel_ExecuteActivateBootloadCommand_ConfirmationMessage, Resources.MainViewModel_ExecuteActivateBootloadCommand_ConfirmationCaption,
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                Log.Debug($@"[{MethodName(GetType().Name)}] Entering Bootloader Mode...");
                // The returned task is not awaited, so the method returns at once while the action
                // waits for the lock on the thread pool. Hid.ActivateBootloader is passed as a
                // method-group Action.
                UpdateAction("Activate Bootloader", Hid.ActivateBootloader);
            }
        }

        /// <summary>
        /// Execute Start Bootloader button
        /// </summary>
        private void ExecuteStartBootloaderCommand(object o)
        {
            try
            {
                Log.Debug($@"[{MethodName(GetType().Name)}] Starting Bootloader Application...");
                // The executable is checked by relative path, so it resolves against the current
                // working directory. A missing file throws FileNotFoundException, which is caught
                // and logged below.
                if (!File.Exists("Valvatia Technologies Bootloader 2.0.exe"))
                    throw new FileNotFoundException();

                // UseShellExecute false starts the file directly. Disposing the Process object
                // frees only this side's handle and leaves the started application running.
                using (var bootloaderApp = new Process()
                {
                    StartInfo =
                    {
                        UseShellExecute = false,
                        FileName = "Valvatia Technologies Bootloader 2.0.exe"
                    }
                })
                {
                    bootloaderApp.Start();
                }
            }
            catch (Exception e)
            {
                Log.Error($@"[{MethodName(GetType().Name)}] Start Bootloader Application error");
                Log.Error($@"[{MethodName(GetType().Name)}] Exception: {e.Message}, inner exception: {e.InnerException?.Message}");
            }
        }
        #endregion

        #region Support Page
        // Checks if a file name conforms to the expected log file pattern.
        private static bool IsLogFileName(string filename)
        {
            // Matches names such as logfile.txt, logfile12.txt and logfile12_3.txt: optional
            // digits after the prefix, then an optional underscore followed by digits.
            var regex = new Regex(@"(^logfile(\d)*(_(\d)+)?.txt$)");
            return regex.IsMatch(filename);
        }

        // Sends a message, with log files attached.
        private static string SendMessageWithLogs(Dictionary<string, string> postData, string fileUrl, string requestUri)
        {
            // Builds a multipart/form-data body in memory, with one part per postData entry plus
            // one file part named logfile. It then posts the body and returns the response text,
            // throwing InvalidOperationException when the response has no stream.
            var request = (HttpWebRequest)WebRequest.Create(requestUri);
            // The random suffix from GetRandomFileName makes the boundary unlikely to occur inside
            // the form values or the file bytes.
            var boundary = "----Boundary" + Path.GetRandomFileName();
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.KeepAlive = true;
            request.Credentials = CredentialCache.DefaultCredentials;

            var memStream = new MemoryStream();
            var writer = new StreamWriter(memStream);

            foreach (var item in postData)
            {
                writer.Write("\r\n--" + boundary + "\r\n");
                writer.Write("Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}", item.Key, item.Value);
            }

            writer.Write("\r\n--" + boundary + "\r\n");
            // Content-Type receives Path.GetExtension, so for logfiles.zip the header reads .zip.
            writer.Write("Content-Disposition: form-data;name=\"{0}\";filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n",
                "logfile", Path.GetFileName(fileUrl), Path.GetExtension(fileUrl));
            // This flush is required: StreamWriter buffers text, and without it the part headers
            // would land in memStream after the raw file bytes.
            writer.Flush();

            var fileStream = new FileStream(fileUrl, FileMode.Open, FileAccess.Read);

            var bytes = new byte[1024];
            int bytesRead;

            // Copies the file in 1024-byte chunks straight into memStream, bypassing the writer.
            while ((bytesRead = fileStream.Read(bytes, 0, bytes.Length)) != 0)
            {
                memStream.Write(bytes, 0, bytesRead);
            }

            fileStream.Close();

            writer.Write("\r\n--" + boundary + "--\r\n");
            // The closing boundary ends with two dashes. This flush makes memStream.Length include
            // it before ContentLength is taken.
            writer.Flush();

            // ContentLength has to be set before GetRequestStream; the whole body is already in
            // memory, so the length is exact.
            request.ContentLength = memStream.Length;
            using (var requestStream = request.GetRequestStream())
            {
                memStream.WriteTo(requestStream);
            }

            memStream.Close();

            // GetResponse throws WebException for error status codes, and that exception reaches
            // the catch in ExecuteSendFeedbackCommand through the awaited task.
            using (var response = request.GetResponse())
            {
                var responseStream = response.GetResponseStream();
                if (responseStream != null)
                {
                    var streamReader = new StreamReader(responseStream);
                    return streamReader.ReadToEnd();
                }
            }
            throw new InvalidOperationException();
        }

        // Creates a zip archive from the collected log files and returns its path.
        private static string CreateLogArchive()
        {
            try
            {
                // The shared logger is closed and flushed first so the log files are complete
                // before zipping; the finally block rebuilds it.
                if (Settings.Default.UseLogger)
                {
                    Log.CloseAndFlush();
                }

                var baseDirectory = App.LogDirectory;
                // The folder exists only once the logger has written to it.
                var logFilePaths = Directory.Exists(baseDirectory)
                    ? Directory.GetFiles(baseDirectory, "logfile*.txt", SearchOption.TopDirectoryOnly)
                    : new string[0];
                // An empty string means there is nothing to attach; ExecuteSendFeedbackCommand
                // then sends a plain form post.
                if (logFilePaths.Length == 0)
                {
                    return string.Empty;
                }

                var zipPath = Path.Combine(baseDirectory, "logfiles.zip");
                // ZipFile.Open in Create mode will not overwrite an existing file, so any previous
                // archive is deleted first. The name logfiles.zip does not match logfile*.txt, so
                // an old archive is never zipped into the new one.
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }

                using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    foreach (var logFilePath in logFilePaths)
                    {
                        // Each entry is named by file name alone, so the archive is flat.
                        archive.CreateEntryFromFile(logFilePath, Path.GetFileName(logFilePath));
                    }
                }

                return zipPath;
            }
            finally
            {
                // Runs on every path, including the early empty return, so logging resumes
                // whenever it was enabled. The initializer replaces the switch's initial
                // Information level with Verbose or Debug, taken from settings.
                if (Settings.Default.UseLogger)
                {
                    // Recreate logger after closing it.
                    var levelSwitch = new LoggingLevelSwitch(LogEventLevel.Information)
                    {
                        MinimumLevel = Settings.Default.VerboseLogLevel ? LogEventLevel.Verbose : LogEventLevel.Debug
                    };

                    // The file sink rolls daily and on size, keeps up to seven files and flushes
                    // every minute. Rolled names keep the logfile prefix and .txt extension, so
                    // the logfile*.txt search above still finds them.
                    Log.Logger = new LoggerConfiguration()
                        .MinimumLevel.ControlledBy(levelSwitch)
                        .WriteTo.File(Path.Combine(App.LogDirectory, "logfile.txt"),
                            restrictedToMinimumLevel: LogEventLevel.Verbose,
                            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                            fileSizeLimitBytes: 10485760,
                            rollingInterval: RollingInterval.Day,
                            retainedFileCountLimit: 7,
                            rollOnFileSizeLimit: true,
                            flushToDiskInterval: TimeSpan.FromMinutes(1))
                        .CreateLogger();
                }
            }
        }

        // Sends feedback message and attached log archive to support.
        private async void ExecuteSendFeedbackCommand(object param)
        {
            // The button stays disabled for the whole send. Every exit re-enables it: the two
            // validation returns do so explicitly, and all other paths reach the last line.
            ButtonSendFeedbackIsEnabled = false;
            LabelFeedbackResponseContent = Resources.MainViewModel_ExecuteSendFeedbackCommand_Sending___;

            try
            {
                // MailAddress throws for a malformed, empty or null address, which lands in the
                // catch and shows the exception text. The equality test rejects input that parses
                // but differs from its bare address, such as one with a display name in angle
                // brackets.
                var address = new MailAddress(Email);
                if (address.Address != Email)
                {
                    LabelFeedbackResponseContent = Resources.MainViewModel_ExecuteSendFeedbackCommand_Email_is_not_valid;
                    ButtonSendFeedbackIsEnabled = true;
                    return;
                }
                if (Message.Length == 0)
                {
                    LabelFeedbackResponseContent = Resources.MainViewModel_ExecuteSendFeedbackCommand_Message_cannot_be_empty;
                    ButtonSendFeedbackIsEnabled = true;
                    return;
                }

                // Both send paths share these fields. attachlogs carries the bool as True or
                // False, and the attachment field is added below once the archive path is known.
                var postData = new Dictionary<string, string>()
                {
                    {"sendto", "support@vendor.example"},
                    {"email", Email},
                    {"message", Message},
                    {"version", ApplicationVersion},
                    {"model", DeviceModel},
                    {"serial", DeviceSerial},
                    {"attachlogs", AttachLogsToSupportRequest.ToString()}
                };

                string logFilePath = null;
                if (AttachLogsToSupportRequest)
                {
                    // Zipping runs on the thread pool so the UI stays responsive; the logger is
                    // briefly closed while it runs.
                    logFilePath = await Task.Run(CreateLogArchive);
                }

                string response;
                if (string.IsNullOrEmpty(logFilePath))
                {
                    postData.Add("attachment", "Not present");
                    var content = new FormUrlEncodedContent(postData);
                    // Without an archive, the fields go out URL-encoded through the shared
                    // HttpClient; only the response body is checked, not the status code.
                    response = await (await HttpClient.PostAsync("https://vendor.example/appsupport.php", content)).Content.ReadAsStringAsync();
                }
                else
                {
                    var fileInfo = new FileInfo(logFilePath);
                    var attachmentName = fileInfo.Name;
                    var attachmentSize = fileInfo.Length;

                    // The attachment field describes the archive, e.g. logfiles.zip, 52311 bytes.
                    // The upload runs on the thread pool because SendMessageWithLogs is
                    // synchronous.
                    postData.Add("attachment", $"{attachmentName}, {attachmentSize} bytes");
                    response = await Task.Run(() => SendMessageWithLogs(postData, logFilePath, @"https://vendor.example/appsupport.php"));
                }

                // Success requires the server body to be exactly Sent; any other text is shown
                // after the localized error prefix.
                LabelFeedbackResponseContent = response == "Sent"
                    ? Resources.MainViewModel_ExecuteSendFeedbackCommand_Message_sent_successfully
                    : Resources.MainViewModel_ExecuteSendFeedbackCommand_Error + " " + response;

                Log.Debug($@"[{MethodName(GetType().Name)}] Sending feedback message, result: {LabelFeedbackResponseContent}");
            }
            catch (Exception e)
            {
                LabelFeedbackResponseContent = Resources.MainViewModel_ExecuteSendFeedbackCommand_Error + " " + e.Message;
                Log.Error($@"[{MethodName(GetType().Name)}] Sending web request error");
                Log.Error($@"[{MethodName(GetType().Name)}] Exception: {e.Message}, inner exception: {e.InnerException?.Message}");
            }
            ButtonSendFeedbackIsEnabled = true;
        }
        #endregion

        /// <summary>
        /// Sends the current FrequencyRange to the device through UpdateAction, so the write waits
        /// for the lock and failures are logged.
        /// </summary>
        private async void SaveOptimizedFrequencyRange(object param) =>
            await UpdateAction($"Set Optimize Frequency Range to {FrequencyRange}", () =>
                Hid.SetOptimizeFrequencyRange(FrequencyRange));
        #region Devices
        /// <summary>
        /// Initialize all connected devices (called once on application start)
        /// </summary>
        public void InitializeDevices()
        {
            try
            {
                // Find all connected Valvatia devices
                Log.Debug($@"[{MethodName(GetType().Name)}] Initializing all connected devices on application start");
                // The device list comes from Enumerate, but presence is decided by IsPresentAny;
                // both must succeed before handles are opened and the list is filled.
                var devices = Hid.Enumerate();
                IsAnyDevicePresent = Hid.IsPresentAny();
                
                if (devices != null && IsAnyDevicePresent)
                {
                    // All handles are opened at once here, while the plug-in path opens only the
                    // new device. This method does not call ProcessDevice; picking the first
                    // device only sets SelectedDevice and raises its change notification.
                    Hid.OpenAllHandles();
                    ConnectedDevices = new ObservableCollection<DeviceInfo>(devices);
                    IsMultipleDeviceDetected = ConnectedDevices.Count > 1;
                    SelectedDevice = ConnectedDevices.FirstOrDefault();
                    Log.Debug($@"[{MethodName(GetType().Name)}] Successfuly initialized {ConnectedDevices.Count} device(s)");
                }
                else
                {
                    CleanAllDevicesInfo();
                    Log.Debug($@"[{MethodName(GetType().Name)}] No connected devices found");
                }
            }
            catch (Exception e)
            {
                Log.Error($@"[{MethodName(GetType().Name)}] Error initializing all connected devices on application start");
                Log.Error($@"[{MethodName(GetType().Name)}] Exception: {e.Message}, inner exception: {e.InnerException?.Message}");
            }
        }

        /// <summary>
        /// Initialize specific connected devices (called on device plugged in)
        /// </summary>
        public void ProcessConnectedDevicePath(string devicePath)
        {
            try
            {
                // Stops the current polling loop before the device list changes; a new loop starts
                // only when ProcessDevice runs.
                _taskCancellation.Cancel();

                Log.Debug($@"[{MethodName(GetType().Name)}] Device connected. Updating list of connected devices");
                var devices = Hid.Enumerate();
                IsAnyDevicePresent = Hid.IsPresentAny();
                if (devices != null && IsAnyDevicePresent)
                {
                    // Only the device at devicePath gets its handles opened and its info read. If
                    // the path does not resolve, all device state is reset and every handle is
                    // closed.
                    var connectedDevice = Hid.GetDeviceByPath(devicePath);
                    if (connectedDevice != null)
                    {
                        Log.Debug($@"[{MethodName(GetType().Name)}] Device {connectedDevice.Serial} found");
                        Hid.OpenDeviceHandles(connectedDevice);
                        Hid.GetDeviceInfo(connectedDevice);
                        ConnectedDevices = new ObservableCollection<DeviceInfo>(devices);
                        IsMultipleDeviceDetected = ConnectedDevices.Count > 1;
                        // The newly plugged device becomes the selection, even when another device
                        // was selected before.
                        SelectedDevice = connectedDevice;
                    }
                    else
                    {
                        CleanAllDevicesInfo();
                        Log.Debug($@"[{MethodName(GetType().Name)}] Device {devicePath} not found");
                    }
                }
                else
                {
                    CleanAllDevicesInfo();
                    Log.Debug($@"[{MethodName(GetType().Name)}] No connected devices found");
                }
            }
            catch (Exception e)
            {
                Log.Error($@"[{MethodName(GetType().Name)}] Error initializing connected device {devicePath}");
                Log.Error($@"[{MethodName(GetType().Name)}] Exception: {e.Message}, inner exception: {e.InnerException?.Message}");
            }
        }

        /// <summary>
        /// Cancels the old polling loop and loads the chosen device: its fixed and live properties,
        /// then odometers with saved or default names. It then raises DeviceChanged and starts a
        /// new loop that first reads network settings. A null selection only raises DeviceChanged
        /// and leaves polling stopped.
        /// </summary>
        public void ProcessDevice(DeviceInfo selectedDevice)
        {
            _taskCancellation.Cancel();

            if (selectedDevice != null)
            {
                try
                {
                    // A device that is no longer present skips loading, but still raises
                    // DeviceChanged and gets a new polling loop.
                    if (Hid.IsPresent(selectedDevice.Path))
                    {
                        Log.Debug($@"[{MethodName(GetType().Name)}] Preparing selected device");
                        IsAnyDevicePresent = true;
                        // The pause event is replaced on every device switch; the device lock is
                        // kept, so a worker holding or awaiting it still excludes the others.
                        _pauseBetweenGetAttenuations = new AutoResetEvent(false);
                        // Capabilities come from the DeviceInfo object, while dates, versions,
                        // default attenuation and frequency range are read through Hid after
                        // SetActiveDevice.
                        Hid.SetActiveDevice(selectedDevice);

                        DeviceStatusForeground = Application.Current.TryFindResource("ColorConnected") as SolidColorBrush;
                        DeviceStatus = Resources.MainViewModel_ProcessDevice_Online;
                        DeviceSerial = selectedDevice.Serial;
                        DeviceModel = selectedDevice.Model;
                        ChannelsCount = selectedDevice.ChannelsCount;
                        MinStep = selectedDevice.MinStep;
                        MaxAttenuation = selectedDevice.MaxAttenuation;
                        AttenuationDivider = selectedDevice.Divider;
                        ManufactDate = Hid.GetManufactDate();
                        FirmwareVersion = Hid.GetFirmwareVersion();
                        FirmwareDate = Hid.GetFirmwareDate();
                        BootloaderVersion = Hid.GetBootloaderVersion();
                        DefaultAttenuation = Hid.GetDefaultAttenuation();
                        FrequencyRange = Hid.GetOptimizeFrequencyRange();
                        // A FrequencyRange of -1 marks a device without frequency optimization and
                        // clears AllowFrequencyOptimization.
                        AllowFrequencyOptimization = FrequencyRange != -1;

                        // Some device do not support groups, so use default group numbers from 1 to channels count
                        var groups = Hid.GetGroups();
                        // An all-zero group array, e.g. [0, 0, 0, 0], means no group support, and
                        // the one-group-per-channel layout replaces it.
                        IsDeviceSupportGroups = groups.Any(g => g != 0);
                        if (!IsDeviceSupportGroups)
                        {
                            groups = CreateDefaultGroupsArray();
                        }
                        var channelNames = InitializeChannelNames(DeviceSerial);
                        // ChannelsCount was already updated above, so InitializeChannelNames and
                        // CreateOdometers size themselves for the new device. The Set All controls
                        // then reset to the device's MinStep and 0.
                        CreateOdometers(groups, channelNames);
                        SaaStepValue = MinStep;
                        SaaValueValue = 0;
                        Log.Debug($@"[{MethodName(GetType().Name)}] Selected device {DeviceSerial} is ready");
                    }
                    DeviceChanged?.Invoke(this, EventArgs.Empty);
                    _taskCancellation = new CancellationTokenSource();
                    // Network settings are read once before polling starts; the token is taken now,
                    // so a later switch cancels this loop rather than handing it its own token.
                    var cancellationToken = _taskCancellation.Token;
                    // UpdateNetwork reads the network settings under the device lock first. The
                    // continuation then runs UpdateValues until the captured token is cancelled,
                    // whether or not that first read succeeded.
                    Task.Run(UpdateNetwork).ContinueWith(t => UpdateValues(cancellationToken));
                }
                catch (Exception e)
                {
                    // If the failure came after the new source was created, this stops the loop
                    // that was just started; otherwise it cancels the already-cancelled old
                    // source.
                    _taskCancellation.Cancel();
                    Log.Error($@"[{MethodName(GetType().Name)}] Error changing selected device to {selectedDevice.Serial}");
                    Log.Error($@"[{MethodName(GetType().Name)}] Exception: {e.Message}, inner exception: {e.InnerException?.Message}");
                }
            }
            else
            {
                Log.Debug($@"[{MethodName(GetType().Name)}] Selected device set to none or No devices available");
                DeviceChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private string[] InitializeChannelNames(string deviceSerial)
        {
            // Try to find known channel names for the device
            var knownDevice = KnownDevices.FirstOrDefault(d => d.DeviceSerial == deviceSerial);
            // Saved names are used only when their count matches the device; names stored for 8
            // channels on a device now reporting 16 fall back to the defaults.
            if (knownDevice != null && knownDevice.ChannelNames.Length == ChannelsCount)
            {
                Log.Debug($@"[{MethodName(GetType().Name)}] Known device detected, applying channel names from user settings:");
                Log.Debug($@"[{MethodName(GetType().Name)}] Device Serial: {knownDevice.DeviceSerial}, Channels: {knownDevice.ChannelNames?.Length ?? 0}");
                Log.Debug($@"[{MethodName(GetType().Name)}] Channel Names: {string.Join(",", knownDevice.ChannelNames ?? Array.Empty<string>())}");
                return knownDevice.ChannelNames;
            }

            {
                // Initialize default channel names
                var names = new string[ChannelsCount];
                // Defaults run from Channel 1 to Channel N, with element channel - 1 holding each
                // channel's name.
                for (var channel = 1; channel <= ChannelsCount; channel++)
                {
                    names[channel - 1] = $@"Channel {channel}";
                }

                Log.Debug($@"[{MethodName(GetType().Name)}] Default channel names applied (Device: {deviceSerial})");
                return names;
            }
        }

        /// <summary>
        /// Copy current UI channel names to the array
        /// </summary>
        private string[] GetCurrentChanelNames()
        {
            // Names come out in collection order, which CreateOdometers builds from channel 1
            // upward.
            return Odometers.Select(o => o.ChannelName).ToArray();
        }
        #endregion

        #region Known Devices
        /// <summary>
        /// Parses the KnownDevices setting, a JSON array of objects with DeviceSerial and
        /// ChannelNames, into Device entries. An empty setting leaves the empty collection made in
        /// the constructor. Malformed JSON resets the list and overwrites the setting with an empty
        /// string.
        /// </summary>
        private void GetKnownDevicesFromSettings()
        {
            var knownDevices = new ObservableCollection<Device>();
            var knownDevicesString = Settings.Default.KnownDevices;
            if (!string.IsNullOrEmpty(knownDevicesString))
            {
                try
                {
                    Log.Debug($@"[{MethodName(GetType().Name)}] Parsing channel names from user settings...");
                    var jsonArray = JArray.Parse(knownDevicesString);
                    var jsonArrayChildren = jsonArray.Children();
                    foreach (var j in jsonArrayChildren)
                    {
                        var deviceSerial = (string)j["DeviceSerial"];
                        var jChannelNameArray = (JArray)j["ChannelNames"];
                        // A missing ChannelNames array gives null names rather than an empty
                        // array.
                        var names = jChannelNameArray?.Select(c => (string)c).ToArray();
                        Log.Verbose($@"[{MethodName(GetType().Name)}] Device Serial: {deviceSerial}, Channels: {names?.Length ?? 0}, Channel Names: {string.Join(",", names ?? Array.Empty<string>())}");

                        var knownDevice = new Device()
                        {
                            DeviceSerial = deviceSerial,
                            ChannelNames = names
                        };
                        knownDevices.Add(knownDevice);
                    }

                    // The list is swapped in only after every entry parses, so a failure midway
                    // never leaves a partial list.
                    KnownDevices = knownDevices;
                }
                catch (Exception e)
                {
                    Log.Error($@"[{MethodName(GetType().Name)}] Unable to parse channel names from user settings ({e})");

                    Log.Error($@"[{MethodName(GetType().Name)}] Falling back to default channel names.");
                    KnownDevices = new ObservableCollection<Device>();
                    // With the list empty, SaveKnownDevicesToSettings stores an empty string, so
                    // the bad JSON is not parsed again on the next start.
                    SaveKnownDevicesToSettings();
                }
            }
        }

        /// <summary>
        /// Called on every channel rename. It takes a snapshot of all current names for
        /// DeviceSerial and saves the whole list, so each rename rewrites the setting.
        /// </summary>
        private void UpdateDeviceChannelNames()
        {
            var knownDevice = new Device()
            {
                DeviceSerial = DeviceSerial,
                ChannelNames = GetCurrentChanelNames()
            };
            UpdateKnownDevices(knownDevice);
            SaveKnownDevicesToSettings();
        }

        private void UpdateKnownDevices(Device device)
        {
            // Only the first entry with the same serial is removed. The new entry is then
            // appended, so an updated device moves to the end of the list.
            var curDevice = KnownDevices.FirstOrDefault(d => d.DeviceSerial == device.DeviceSerial);
            if (curDevice != null)
            {
                KnownDevices.Remove(curDevice);
            }

            KnownDevices.Add(device);
        }

        private void SaveKnownDevicesToSettings()
        {
            // An empty list is stored as an empty string, which GetKnownDevicesFromSettings skips
            // at the next start; otherwise the list is serialized with JArray.FromObject.
            Settings.Default.KnownDevices = KnownDevices.Count > 0 ? JArray.FromObject(KnownDevices).ToString() : string.Empty;
            Settings.Default.Save();
            Settings.Default.Reload();
            Log.Debug($@"[{MethodName(GetType().Name)}] Known Devices stored to User Settings.");
        }
        #endregion

        #region Device Disconnected
        /// <summary>
        /// Stops polling, drops the device found by path from the list and from Hid, then picks a
        /// successor: the first remaining device, or a full reset when none remain.
        /// </summary>
        public void RemoveDevice(string devicePath)
        {
            _taskCancellation.Cancel();

            try
            {
                var device = ConnectedDevices.FirstOrDefault(x => x.Path == devicePath);

                ConnectedDevices.Remove(device);
                Hid.RemoveDevice(device);

                Log.Debug($@"[{MethodName(GetType().Name)}] Device {device?.Serial} disconnected");
                var firstDevice = ConnectedDevices.FirstOrDefault();

                if (firstDevice != null)
                {
                    // Assigning the device that is already selected would raise nothing because of
                    // the setter's guard, so DeviceChanged is raised directly instead.
                    if (SelectedDevice != firstDevice)
                    {
                        SelectedDevice = firstDevice;
                    }
                    else
                    {
                        DeviceChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
                else
                {
                    CleanAllDevicesInfo();
                }
            }
            catch (Exception e)
            {
                Log.Error($@"[{MethodName(GetType().Name)}] Device {devicePath} removal error");
                Log.Error($@"[{MethodName(GetType().Name)}] Exception: {e.Message}, inner exception: {e.InnerException?.Message}");
            }
        }

        private void CleanAllDevicesInfo()
        {
            // Returns the UI to the no-device state. Status goes offline, and one chained
            // assignment sets six text fields to the localized not-available text. Collections are
            // emptied and the selection nulled, then network settings are cleared and all Hid
            // handles closed.
            DeviceStatusForeground = Application.Current.TryFindResource("ColorDisconnected") as SolidColorBrush;
            DeviceStatus = Resources.MainViewModel__DeviceStatus_Offline;
            DeviceSerial =
            DeviceModel =
            ManufactDate =
            FirmwareVersion =
            FirmwareDate =
            BootloaderVersion = Resources.MainViewModel_CleanAllDevicesInfo_Not_available;
            MinStep = 0.25;
            MaxAttenuation = 125;
            DefaultAttenuation = 0;
            IsAnyDevicePresent = false;
            IsMultipleDeviceDetected = false;
            ChannelsCount = 0;
            Odometers = new ObservableCollection<Odometer>();
            ConnectedDevices = new ObservableCollection<DeviceInfo>();
            SelectedDevice = null;
            NetworkViewModel.ClearNetworkSettings();
            Hid.CloseAllHandles();
            Log.Debug($@"[{MethodName(GetType().Name)}] GUI reset to no device state");
        }
        #endregion

        #region Updates
        /// <summary>
        /// Start update from device periodically
        /// </summary>
        private void UpdateValues(CancellationToken cancellationToken)
        {
            // Runs on a pool thread until the token is cancelled. The token is checked only at the
            // top, so after Cancel the loop can still finish one read and one 250 ms wait.
            while (!cancellationToken.IsCancellationRequested)
            {
                if (IsUpdateEnabled)
                {
                    // Views are checked in a fixed order, and only the first active one is updated
                    // per pass. Reads are skipped while a handover runs or its manual button is
                    // pressed. The multi-device view also needs more than one device and is
                    // initialized on first use.
                    if (AttenuationsViewModel.IsActiveView)
                    {
                        if (!(HandoverViewModel.IsHandoverRunning || HandoverViewModel.IsManualHandoverPressed))
                        {
                            UpdateAttenuations();
                        }
                    }
                    else if (HandoverViewModel.IsActiveView)
                    {
                        if (!(HandoverViewModel.IsHandoverRunning || HandoverViewModel.IsManualHandoverPressed))
                        {
                            UpdateHandover();
                        }
                    }
                    else if (IsMultipleDeviceDetected && MultiAttenuationsViewModel.IsActiveView)
                    {
                        if (!MultiAttenuationsViewModel.IsInitialized)
                        {
                            MultiAttenuationsViewModel.InitDevices();
                        }
                        UpdateMultiAttenuations();
                    }
                    else if (NetworkViewModel.IsActiveView)
                    {
                        UpdateNetwork();
                    }
                }
                // This wait is the pacing: about four passes a second plus the read time, unless
                // the pause event is signalled early.
                _pauseBetweenGetAttenuations.WaitOne(250);
            }
        }

        /// <summary>
        /// Get attenuations from all connected devices
        /// </summary>
        private void UpdateMultiAttenuations()
        {
            try
            {
                foreach (var device in MultiAttenuationsViewModel.ConnectedDevices)
                {
                    // For the selected device during a handover, values are copied from the
                    // odometers' AttenuationInput instead of being read from hardware.
                    if ((HandoverViewModel.IsHandoverRunning || HandoverViewModel.IsManualHandoverPressed) && device.DeviceInfo == SelectedDevice)
                    {
                        // Get attenuations for devices with Selected device in Handover Tab being updated
                        for (var ch = 0; ch < Odometers.Count; ch++)
                        {
                            var attenuation = Odometers[ch].AttenuationInput;
                            device.Channels[ch].Attenuation = attenuation;
                        }
                    }
                    else
                    {
                        // Get attenuations from Device
                        _waitGetAttenuationsCompleted.WaitOne();
                        double[] attenuations;
                        // The lock is held only around the read and released in finally, so the
                        // channel updates below run without it.
                        try
                        {
                            attenuations = Hid.GetAttenuations(device.DeviceInfo);
                        }
                        finally
                        {
                            _waitGetAttenuationsCompleted.Set();
                        }
                        Log.Verbose($@"[{MethodName(GetType().Name)}] [Multi Atten Tab] Update attenuations from device {device.DeviceInfo.Serial}, result: {string.Join(", ", device.DeviceInfo.Attenuations)}");
                        // device.Channels must have at least as many entries as the returned
                        // array.
                        for (var ch = 0; ch < attenuations.Length; ch++)
                        {
                            // Update attenuation values
                            var attenuation = attenuations[ch];
                            device.Channels[ch].Attenuation = attenuation;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($@"[{MethodName(GetType().Name)}] [Multi Atten Tab] Error updating values from device");
                Log.Error($@"[{MethodName(GetType().Name)}] Exception: {e.Message}, inner exception: {e.InnerException?.Message}");
            }
        }

        /// <summary>
        /// Get attenuations from selected device only
        /// </summary>
        private void UpdateAttenuations()
        {
            try
            {
                // Unlike the multi-device read, the lock stays held while the odometers are
                // updated. The loop runs to Odometers.Count, so the returned array must have at
                // least that many values.
                _waitGetAttenuationsCompleted.WaitOne();
                var attenuations = Hid.GetAttenuations(SelectedDevice);
                Log.Verbose($@"[{MethodName(GetType().Name)}] [Attenuation Tab] Updating attenuations from device, result: {string.Join(", ", attenuations)}");

                for (var ch = 0; ch < Odometers.Count; ch++)
                {
                    Odometers[ch].Attenuation = attenuations[ch];
                }
            }
            catch (Exception e)
            {
                Log.Error($@"[{MethodName(GetType().Name)}] [Attenuation Tab] Error updating values from device");
                Log.Error($@"[{MethodName(GetType().Name)}] Exception: {e.Message}, inner exception: {e.InnerException?.Message}");
            }
            finally
            {
                _waitGetAttenuationsCompleted.Set();
            }
        }

        public void UpdateNetwork()
        {
            try
            {
                // Telnet sessions and network settings are read in one locked section with a 100
                // ms pause between them, so writes queued in UpdateAction can wait that much
                // longer.
                _waitGetAttenuationsCompleted.WaitOne();
                NetworkViewModel.GetTelnetSessions();
                Thread.Sleep(100);
                NetworkViewModel.GetNetworkSettings();
            }
            catch (Exception e)
            {
                Log.Error($@"[{MethodName(GetType().Name)}] [Attenuation Tab] Error updating values from device");
                Log.Error($@"[{MethodName(GetType().Name)}] Exception: {e.Message}, inner exception: {e.InnerException?.Message}");
            }
            finally
            {
                _waitGetAttenuationsCompleted.Set();
            }
        }

        /// <summary>
        /// Update Handover tab
        /// </summary>
        public void UpdateHandover()
        {
            // Attenuations are refreshed first, which releases the lock, and then the handover
            // view model updates its attenuations; the two steps do not share one locked section.
            UpdateAttenuations();
            HandoverViewModel.UpdateHandoverAttenuations();
        }
        #endregion
    }
}
