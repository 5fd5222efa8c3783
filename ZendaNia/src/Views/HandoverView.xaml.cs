/*
 * Code-behind for a WPF control that keeps its HandoverViewModel told whether the handover tab is
 * showing and whether the manual handover control is held. DataContextChanged caches the view
 * model, Loaded and Unloaded switch IsActiveView, and the mouse handlers set
 * IsManualHandoverPressed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZendaNia.BaseClasses;
using ZendaNia.ViewModels;
using Serilog;

namespace ZendaNia.Views
{
    /// <summary>
    /// Interaction logic for HandoverView.xaml
    /// </summary>
    public partial class HandoverView : UserControl
    {
        /// <summary>
        /// Null whenever DataContext is not a HandoverViewModel, so the load and unload handlers
        /// check it before use.
        /// </summary>
        private HandoverViewModel ViewModel { get; set; }
        /// <summary>
        /// Cleared by the first Loaded event, so only later loads count as the tab being opened.
        /// </summary>
        private bool _isFirstLoad = true;
        public HandoverView()
        {
            Loaded += HandoverView_Loaded;
            Unloaded += HandoverView_Unloaded;
            DataContextChanged += OnDataContextChanged;
            InitializeComponent();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ViewModel = DataContext as HandoverViewModel;
        }

        private void HandoverView_Unloaded(object sender, RoutedEventArgs e)
        {
            Log.Debug($"[{NotificationProvider.MethodName(GetType().Name)}] Handover Tab closed");
            if (ViewModel == null)
            {
                return;
            }
            ViewModel.IsActiveView = false;
            // Leaving the tab resets IsStopPressed as well as IsActiveView.
            ViewModel.IsStopPressed = false;
        }

        private void HandoverView_Loaded(object sender, RoutedEventArgs e)
        {
            // Ignore first load because this is done when loading the app
            if (_isFirstLoad)
            {
                // The first load neither logs nor sets IsActiveView.
                _isFirstLoad = false;
                return;
            }
            Log.Debug($"[{NotificationProvider.MethodName(GetType().Name)}] Handover Tab opened");

            if (ViewModel == null)
            {
                return;
            }
            ViewModel.IsActiveView = true;
        }

        private void ManualHandover_ButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Left button held down
            if (sender is FrameworkElement element && element.DataContext is HandoverViewModel viewModel)
            {
                // Reads the pressed element's own DataContext rather than the cached ViewModel.
                viewModel.IsManualHandoverPressed = true;
            }
        }
        private void ManualHandover_ButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Left button released
            if (sender is FrameworkElement element && element.DataContext is HandoverViewModel viewModel)
            {
                // With the handler above, the flag is true only between a press and a release on
                // the element.
                viewModel.IsManualHandoverPressed = false;
            }
        }
    }
}
