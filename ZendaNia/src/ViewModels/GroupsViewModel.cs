/*
 * Builds and edits the assignment of channels to groups. Channel i, counted from 1, belongs to the
 * group whose number the odometers give at index i-1. Groups is the editable set, and
 * InitialGroupsBackup is a parallel set built from the same data so that ResetGroups can rebuild
 * Groups from it. A change to any group's channel list, a restore of defaults or a group deletion
 * sets IsChanged. GetGroupsArray turns Groups back into the per-channel array. Deleted group
 * numbers persist in Settings.Default.DeletedGroups, which CheckSettings clears after a default
 * restore.
 */
using ZendaNia.BaseClasses;
using ZendaNia.Properties;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;

namespace ZendaNia.ViewModels
{
    public class GroupsViewModel : NotificationProvider
    {
        #region Properties
        /// <summary>
        /// Each read creates a new handler. The handler keeps no state, so separate instances
        /// behave the same.
        /// </summary>
        public static DropTargetHandler DropHandler => new DropTargetHandler();

        private ObservableCollection<Group> _groups;

        public ObservableCollection<Group> Groups
        {
            get => _groups;
            set
            {
                if (_groups != value)
                {
                    _groups = value;
                    OnPropertyChanged(nameof(Groups));
                }
            }
        }

        private ObservableCollection<Group> _initialGroupsBackup;

        public ObservableCollection<Group> InitialGroupsBackup
        {
            get => _initialGroupsBackup;
            set
            {
                if (_initialGroupsBackup != value)
                {
                    _initialGroupsBackup = value;
                    OnPropertyChanged(nameof(InitialGroupsBackup));
                }
            }
        }

        private bool _isChanged;

        public bool IsChanged
        {
            get => _isChanged;
            set
            {
                if (_isChanged != value)
                {
                    _isChanged = value;
                    OnPropertyChanged(nameof(IsChanged));
                }
            }
        }

        /// <summary>
        /// Set by RestoreDefaultGroups and cleared by ResetGroups. CheckSettings reads it to decide
        /// whether the stored deleted groups are cleared.
        /// </summary>
        private bool _deleteSettings;
        private int _channelsCount;
        public int ChannelsCount
        {
            get => _channelsCount;
            set
            {
                if (_channelsCount != value)
                {
                    _channelsCount = value;
                    OnPropertyChanged(nameof(ChannelsCount));
                }
            }
        }

        public string[] ChannelNames { get; }

        #endregion


        public GroupsViewModel(ICollection<Odometer> odometers)
        {
            // Count, names and group numbers all come from the same odometer order, so index k of
            // each describes channel k+1.
            ChannelsCount = odometers.Count;
            ChannelNames = odometers.Select(odometer => odometer.ChannelName).ToArray();
            var groups = odometers.Select(odometer => odometer.Group).ToArray();

            InitGroups(groups);
        }

        public void CheckSettings()
        {
            if (_deleteSettings)
                Settings.Default.DeletedGroups?.Clear();
        }

        public void RestoreDefaultGroups()
        {
            Groups = new ObservableCollection<Group>();

            // Defaults put each channel in its own group with the same number. For example, three
            // channels give groups 1, 2 and 3 holding channels 1, 2 and 3, and the deleted-group
            // list is not consulted.
            for (var i = 1; i <= ChannelsCount; i++)
            {
                var newGroup = new Group(i);
                var defaultChannel = new GroupSettingsChannel(i, ChannelNames[i - 1]);
                newGroup.Channels.Add(defaultChannel);
                newGroup.Channels.CollectionChanged += Channels_CollectionChanged;
                Groups.Add(newGroup);
            }

            // The stored deleted-group list is not cleared here, only later when CheckSettings
            // runs while this flag is set.
            _deleteSettings = true;
            IsChanged = true;
        }

        public void ResetGroups()
        {
            Groups = new ObservableCollection<Group>();

            foreach (var g in InitialGroupsBackup)
            {
                // New Group objects are built, but the channel objects are taken from the backup,
                // so those channel instances are shared with Groups.
                var group = new Group(g.GroupNumber);
                foreach (var c in g.Channels)
                {
                    group.Channels.Add(c);
                    group.Channels.CollectionChanged += Channels_CollectionChanged;
                }

                Groups.Add(group);
            }

            _deleteSettings = false;
            IsChanged = false;
        }


        #region Init
        private void InitGroups(int[] groups)
        {
            Groups = new ObservableCollection<Group>();
            InitialGroupsBackup = new ObservableCollection<Group>();

            // Group numbers stored as deleted are skipped when the empty groups 1 to ChannelsCount
            // are created.
            var deletedGroups = Settings.Default.DeletedGroups?.ToArray(typeof(int));

            for (var i = 1; i <= ChannelsCount; i++)
            {
                // The local function captures i, so each call adds group i to the given collection
                // unless i is in the deleted list.
                void AddGroups(ICollection<Group> groupsCollection)
                {
                    if (deletedGroups == null || System.Array.IndexOf(deletedGroups, i) < 0)
                        groupsCollection.Add(new Group(i));
                }

                AddGroups(Groups);
                AddGroups(InitialGroupsBackup);
            }

            for (var i = 1; i <= ChannelsCount; i++)
            {
                // The same channel instance is placed in both Groups and InitialGroupsBackup.
                var channel = new GroupSettingsChannel(i, ChannelNames[i - 1]);

                void AddChannel(ICollection<Group> groupsCollection)
                {
                    // A channel's group can be absent because it was deleted or its number exceeds
                    // ChannelsCount. It is then created, so every channel lands in a group. For
                    // example, with group numbers [1, 5] and two channels, group 5 is created for
                    // channel 2.
                    var group = groupsCollection.FirstOrDefault(g => g.GroupNumber == groups[i - 1]);
                    if (group == null)
                    {
                        group = new Group(groups[i - 1]);
                        groupsCollection.Add(group);
                    }

                    group.Channels.Add(channel);
                    group.Channels.CollectionChanged += Channels_CollectionChanged;
                }

                AddChannel(Groups);
                AddChannel(InitialGroupsBackup);
            }

            IsChanged = false;
        }
        #endregion

        public int[] GetGroupsArray()
        {
            var result = new int[ChannelsCount];
            foreach (var g in Groups)
            {
                foreach (var c in g.Channels)
                {
                    // Each channel writes its group number at its 0-based slot, and a slot left
                    // unwritten keeps the int default of 0.
                    result[c.ChannelNumber - 1] = g.GroupNumber;
                }
            }

            return result;
        }
        #region Commands

        public ICommand DeleteGroupCommand
        {
            get { return new CommandHandler(param => RemoveGroup((Group)param)); }
        }

        private void RemoveGroup(Group group)
        {
            // Only empty groups are removed. A group that still holds channels is left in place,
            // and IsChanged is not set.
            if (group.Channels.Count == 0)
            {
                group.Channels.CollectionChanged -= Channels_CollectionChanged;
                Groups.Remove(group);

                if (Settings.Default.DeletedGroups == null)
                    Settings.Default.DeletedGroups = new System.Collections.ArrayList();

                // The number is recorded so that InitGroups skips this group the next time it
                // builds the groups.
                Settings.Default.DeletedGroups.Add(group.GroupNumber);
                IsChanged = true;
            }
        }
        #endregion

        #region Event Handlers

        private void Channels_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any add, remove or move in a group's channel list counts as a change.
            IsChanged = true;
        }
        #endregion
    }
}
