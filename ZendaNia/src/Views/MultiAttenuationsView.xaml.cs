/*
 * Code-behind for a WPF control that tells its cached MultiAttenuationsViewModel when the view is
 * active. Loaded sets IsActiveView only when the main view model reports multiple devices
 * detected, and Unloaded clears it.
 */
using System.Windows;
using System.Windows.Controls;
using ZendaNia.BaseClasses;
using ZendaNia.ViewModels;
using Serilog;

namespace ZendaNia.Views
{
    /// <summary>
    /// Interaction logic for MultiAttenuationsView.xaml
    /// </summary>
    public partial class MultiAttenuationsView : UserControl
    {
        private MultiAttenuationsViewModel ViewModel { get; set; }

        public MultiAttenuationsView()
        {
            DataContextChanged += MultiAttenuationsView_DataContextChanged;
            InitializeComponent();
            Loaded += MultiAttenuationsViews_Loaded;
            Unloaded += MultiAttenuationsView_Unloaded;
        }

        private void MultiAttenuationsView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ViewModel = DataContext as MultiAttenuationsViewModel;
        }

        private void MultiAttenuationsView_Unloaded(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null)
            {
                return;
            }
            // Unlike the handover view, the close message is logged only when a view model is
            // present.
            Log.Debug($"[{NotificationProvider.MethodName(GetType().Name)}] Multi Attenuations Tab closed");
            // Cleared on every unload, even when the matching load returned early without setting
            // it.
            ViewModel.IsActiveView = false;
        }

        private void MultiAttenuationsViews_Loaded(object sender, RoutedEventArgs e)
        {
            // The null check comes first so the short-circuit stops MainViewModel being read
            // through a null ViewModel; there is no first-load skip here.
            if (ViewModel == null || !ViewModel.MainViewModel.IsMultipleDeviceDetected)
            {
                return;
            }
            Log.Debug($"[{NotificationProvider.MethodName(GetType().Name)}] Multi Attenuations Tab opened");
            ViewModel.IsActiveView = true;
        }
    }
}
