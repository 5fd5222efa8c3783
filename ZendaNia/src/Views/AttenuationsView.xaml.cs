/*
 * Code-behind for a WPF user control that binds to an AttenuationsViewModel taken from its
 * DataContext. It marks that view model active while the control is loaded, opens a modal groups
 * dialog that can rebuild the main view model's odometers, and switches the channel display
 * between tile and list modes.
 */
using System.Windows;
using System.Windows.Controls;
using ZendaNia.BaseClasses;
using ZendaNia.ViewModels;
using Serilog;
using Xceed.Wpf.Toolkit;

namespace ZendaNia.Views;

public partial class AttenuationsView : UserControl
{
    private AttenuationsViewModel ViewModel { get; set; }
    private MainViewModel MainViewModel { get; set; } = null!;

    public AttenuationsView()
    {
        Loaded += AttenuationsView_Loaded;
        Unloaded += AttenuationsView_Unloaded;
        DataContextChanged += AttenuationsView_DataContextChanged;
        InitializeComponent();
    }

    private void AttenuationsView_Unloaded(object sender, RoutedEventArgs e)
    {
        Log.Debug($"[{NotificationProvider.MethodName(GetType().Name, nameof(AttenuationsView_Unloaded))}] " +
                  "Attenuations Tab closed");

        if (ViewModel == null) return;
        ViewModel.IsActiveView = false;
    }

    private void AttenuationsView_Loaded(object sender, RoutedEventArgs e)
    {
        Log.Debug($"[{NotificationProvider.MethodName(GetType().Name, nameof(AttenuationsView_Loaded))}] " +
                  "Attenuations Tab opened");

        if (ViewModel == null) return;
        ViewModel.IsActiveView = true;
    }

    private void AttenuationsView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // A DataContext of any other type leaves ViewModel null, which the Loaded and Unloaded
        // handlers check for.
        ViewModel = DataContext as AttenuationsViewModel;
        MainViewModel = ViewModel?.MainViewModel!;
    }

    private void GroupsButton_OnClick(object sender, RoutedEventArgs e)
    {
        Log.Debug($"[{NotificationProvider.MethodName(GetType().Name, nameof(GroupsButton_OnClick))}] " +
                  "Groups dialog window open");

        var groupsViewModel = new GroupsViewModel(MainViewModel.Odometers);

        var groupsWindow = new GroupsWindow(groupsViewModel);
        // ShowDialog returns bool?, so only an explicit true applies the dialog's changes; false
        // or null leaves the odometers as they were.
        var settingsSaved = groupsWindow.ShowDialog();

        if (settingsSaved == true)
        {
            int[] groups = groupsViewModel.GetGroupsArray();

            // Odometers are rebuilt from the new group array and channel names before the same
            // array is passed to SetGroups.
            MainViewModel.CreateOdometers(groups, groupsViewModel.ChannelNames);
            MainViewModel.SetGroups(groups);
        }

        Log.Debug(
            $"[{NotificationProvider.MethodName(GetType().Name, nameof(GroupsButton_OnClick))}] " +
            $"Groups dialog window closed, changes saved: {settingsSaved}");
    }

    private void TileViewButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The enum mode and the boolean flag are set together so that bindings to either of them
        // agree.
        ViewModel.ChannelsViewMode = ItemsViewMode.Tile;
        ViewModel.IsTileViewMode = true;
    }

    private void ListViewButton_OnClick(object sender, RoutedEventArgs e)
    {
        ViewModel.ChannelsViewMode = ItemsViewMode.List;
        ViewModel.IsTileViewMode = false;
    }
}
