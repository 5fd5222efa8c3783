/*
 * Code-behind for the network tab that keeps the view model's IsActiveView in step with whether
 * the tab is loaded. The view model is picked up on each DataContext change. That handler is
 * attached before InitializeComponent, so a DataContext set during it is still caught. The first
 * Loaded event is skipped, so only later loads set IsActiveView true, while unloads set it false
 * when a view model is present.
 */
using ZendaNia.BaseClasses;
using ZendaNia.ViewModels;
using System.Windows;
using System.Windows.Controls;
using Serilog;

namespace ZendaNia.Views
{
    /// <summary>
    /// Interaction logic for NetworkView.xaml
    /// </summary>
    public partial class NetworkView : UserControl
    {
        private bool _isFirstLoad = true;
        private NetworkViewModel ViewModel { get; set; }

        public NetworkView()
        {
            this.DataContextChanged += NetworkView_DataContextChanged;
            InitializeComponent();

            this.Loaded += NetworkViews_Loaded;
            this.Unloaded += NetworkView_Unloaded;
        }

        private void NetworkView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A DataContext of any other type leaves ViewModel null, which makes the load and
            // unload handlers return early.
            ViewModel = this.DataContext as NetworkViewModel;
        }
        private void NetworkView_Unloaded(object sender, RoutedEventArgs e)
        {
            Log.Debug($"[{NotificationProvider.MethodName(this.GetType().Name)}] Network Tab closed");
            if (ViewModel == null)
                return;
            ViewModel.IsActiveView = false;
        }

        private void NetworkViews_Loaded(object sender, RoutedEventArgs e)
        {
            //Control event loaded calls by itself when program is loading
            if (_isFirstLoad)
            {
                _isFirstLoad = false;
                return;
            }

            if (ViewModel == null)
                return;
            Log.Debug($"[{NotificationProvider.MethodName(this.GetType().Name)}] Network Tab opened");
            ViewModel.IsActiveView = true;
        }
    }
}
