namespace ZendaNia.BaseClasses
{
    using System.Collections.ObjectModel;

    /// <summary>
    /// One channel group of the groups dialog and the channels in it.
    /// </summary>
    public class Group
    {
        public int GroupNumber { get; }
        public ObservableCollection<GroupSettingsChannel> Channels { get; } = new ObservableCollection<GroupSettingsChannel>();

        public Group(int groupNumber)
        {
            GroupNumber = groupNumber;
        }
    }
}
