/*
 * Holds state for the attenuations view: the MainViewModel it was built with, a channel view mode
 * and a tile-mode flag. Both of these raise a change notification on every set, even when the
 * value is unchanged. The constructor starts the view in tile mode.
 */
using ZendaNia.BaseClasses;
using ZendaNia.Views;

namespace ZendaNia.ViewModels
{
    public class AttenuationsViewModel : NotificationProvider
    {
        public MainViewModel MainViewModel { get; }
        public bool IsActiveView { get; set; }

        private ItemsViewMode _channelsViewMode;
        public ItemsViewMode ChannelsViewMode
        {
            get => _channelsViewMode;
            set
            {
                _channelsViewMode = value;
                OnPropertyChanged(nameof(ChannelsViewMode));
            }
        }

        private bool _isTileViewMode;

        public bool IsTileViewMode
        {
            get => _isTileViewMode;
            set
            {
                _isTileViewMode = value;
                OnPropertyChanged(nameof(IsTileViewMode));
            }
        }

        public AttenuationsViewModel(MainViewModel vm)
        {
            MainViewModel = vm;
            IsTileViewMode = true;
        }

    }
}
