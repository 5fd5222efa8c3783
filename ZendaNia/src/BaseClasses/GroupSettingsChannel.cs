/*
 * Pairs a channel number with a display name, both set only by the constructor, so no change is
 * ever reported.
 */
namespace ZendaNia.BaseClasses
{
    public class GroupSettingsChannel : NotificationProvider
    {
        public int ChannelNumber { get; }
        public string ChannelName { get; }

        public GroupSettingsChannel(int channelNumber, string channelName)
        {
            ChannelNumber = channelNumber;
            ChannelName = channelName;
        }
    }
}
