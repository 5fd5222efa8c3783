/*
 * Holds the descriptive data of one connected device (model, serial, manufacture and firmware
 * details, channel count, attenuation limits and step) along with its groups and a collection of
 * Odometer objects. Every setter stores the value and then reports the change through the
 * inherited OnPropertyChanged, passing the property name as a string, so renaming a property also
 * means updating that string. No setter validates or compares its value, so writing the same value
 * again still reports a change.
 */
namespace ZendaNia.BaseClasses
{
    using System.Collections.ObjectModel;

    public class ConnectedDevice : NotificationProvider
    {
        private string _manufactDate;
        /// <summary>
        /// Model and serial start as empty strings, while the other text fields start as null, so
        /// readers should expect either.
        /// </summary>
        private string _deviceModel = "";
        private string _deviceSerial = "";
        private string _firmwareVersion;
        private string _firmwareDate;
        private string _bootloaderVersion;
        private int _channelsCount;
        /// <summary>
        /// The limits and step are stored as given, with no range check, and they read 0 until they
        /// are set.
        /// </summary>
        private double _minStep;
        private double _maxAttenuation;
        private double _defaultAttenuation;
        private int[] _groups;
        private ObservableCollection<Odometer> _odometers;

        public string DeviceModel
        {
            get => _deviceModel;
            set
            {
                _deviceModel = value;
                OnPropertyChanged("DeviceModel");
            }
        }

        public string DeviceSerial
        {
            get => _deviceSerial;
            set
            {
                _deviceSerial = value;
                OnPropertyChanged("DeviceSerial");
            }
        }

        public string ManufactDate
        {
            get => _manufactDate;
            set
            {
                _manufactDate = value;
                OnPropertyChanged("ManufactDate");
            }
        }

        public string FirmwareVersion
        {
            get => _firmwareVersion;
            set
            {
                _firmwareVersion = value;
                OnPropertyChanged("FirmwareVersion");
            }
        }

        public string FirmwareDate
        {
            get => _firmwareDate;
            set
            {
                _firmwareDate = value;
                OnPropertyChanged("FirmwareDate");
            }
        }

        public string BootloaderVersion
        {
            get => _bootloaderVersion;
            set
            {
                _bootloaderVersion = value;
                OnPropertyChanged("BootloaderVersion");
            }
        }

        public int ChannelsCount
        {
            get => _channelsCount;
            set
            {
                _channelsCount = value;
                OnPropertyChanged("ChannelsCount");
            }
        }

        public double MinStep
        {
            get => _minStep;
            set
            {
                _minStep = value;
                OnPropertyChanged("MinStep");
            }
        }

        public double MaxAttenuation
        {
            get => _maxAttenuation;
            set
            {
                _maxAttenuation = value;
                OnPropertyChanged("MaxAttenuation");
            }
        }

        public double DefaultAttenuation
        {
            get => _defaultAttenuation;
            set
            {
                _defaultAttenuation = value;
                OnPropertyChanged("DefaultAttenuation");
            }
        }

        /// <summary>
        /// Only replacing the whole array reports a change; writing into an element of the existing
        /// array does not pass through this setter.
        /// </summary>
        public int[] Groups
        {
            get => _groups;
            set
            {
                _groups = value;
                OnPropertyChanged("Groups");
            }
        }

        /// <summary>
        /// This setter reports only the replacement of the whole collection; adding or removing
        /// odometers is signalled by ObservableCollection's own collection events.
        /// </summary>
        public ObservableCollection<Odometer> Odometers
        {
            get => _odometers;
            set
            {
                _odometers = value;
                OnPropertyChanged("Odometers");
            }
        }
    }
}
