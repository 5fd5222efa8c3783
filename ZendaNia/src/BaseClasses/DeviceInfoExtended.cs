/*
 * Two bindable view-model types. Channel pairs a channel number with its attenuation, and
 * DeviceInfoExtended wraps a DeviceInfo together with a collection of such channels and an index.
 * Setters store the value and report the change through OnPropertyChanged by name.
 */
namespace ZendaNia.BaseClasses
{
    using System.Collections.ObjectModel;
    using TelraRa;

    public class Channel : NotificationProvider
    {
        private int _channelNumber;
        private double _attenuation;

        public int ChannelNumber
        {
            get => _channelNumber;
            set
            {
                _channelNumber = value;
                OnPropertyChanged("ChannelNumber");
            }
        }

        public double Attenuation
        {
            get => _attenuation;
            set
            {
                _attenuation = value;
                OnPropertyChanged("Attenuation");
            }
        }
    }

    public class DeviceInfoExtended : NotificationProvider
    {
        private DeviceInfo _deviceInfo;
        private ObservableCollection<Channel> _channels;

        public DeviceInfo DeviceInfo
        {
            get => _deviceInfo;
            set
            {
                _deviceInfo = value;
                OnPropertyChanged("DeviceInfo");
            }
        }

        public ObservableCollection<Channel> Channels
        {
            get => _channels;
            set
            {
                _channels = value;
                OnPropertyChanged("Channels");
            }
        }

        /// <summary>
        /// A plain auto-property that raises no change notification, unlike the other members.
        /// </summary>
        public int Index { get; set; }
    }
}
