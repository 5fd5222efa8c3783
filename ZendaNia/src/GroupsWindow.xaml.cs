/*
 * Dialog built around a GroupsViewModel passed in by the caller, with its buttons forwarding to
 * that view model. GroupBox drop targets show the theme's mouse-over brushes while something is
 * dragged over them and go back to the static brushes on leave or drop.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZendaNia.ViewModels;

namespace ZendaNia
{
    /// <summary>
    /// Interaction logic for GroupsWindow.xaml
    /// </summary>
    public partial class GroupsWindow : Window
    {
        private GroupsViewModel ViewModel { get; }
        public GroupsWindow(GroupsViewModel groupsViewModel)
        {
            InitializeComponent();
            ViewModel = groupsViewModel;
            DataContext = ViewModel;
        }

        private void TitleBarArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the custom title area move the window; DragMove works here because this handler
            // runs while the left button is down.
            this.DragMove();
        }

        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            ViewModel.CheckSettings();
            // Setting DialogResult closes the window and returns true to a ShowDialog caller,
            // after CheckSettings has run.
            DialogResult = true;
        }

        private void GroupBox_OnDragEnter(object sender, DragEventArgs e)
        {
            // Senders that are not a GroupBox are ignored.
            var box = sender as GroupBox;
            if (box == null) return;
            // TryFindResource returns null for a missing key, which clears the brush instead of
            // throwing.
            box.Foreground = (Brush)TryFindResource("GroupBoxes.ThinBorder.MouseOver.Foreground");
            box.Background = (Brush)TryFindResource("GroupBoxes.ThinBorder.MouseOver.Background");
            box.BorderBrush = (Brush)TryFindResource("GroupBoxes.ThinBorder.MouseOver.Border");
        }

        private void GroupBox_OnDragLeave(object sender, DragEventArgs e)
        {
            var box = sender as GroupBox;
            if (box == null) return;
            box.Foreground = (Brush)TryFindResource("GroupBoxes.ThinBorder.Static.Foreground");
            box.Background = (Brush)TryFindResource("GroupBoxes.ThinBorder.Static.Background");
            box.BorderBrush = (Brush)TryFindResource("GroupBoxes.ThinBorder.Static.Border");
        }

        private void GroupBox_OnDrop(object sender, DragEventArgs e)
        {
            var box = sender as GroupBox;
            if (box == null) return;
            // Drop sets the same static brushes as DragLeave, so the box does not stay highlighted
            // after something is dropped on it.
            box.Foreground = (Brush)TryFindResource("GroupBoxes.ThinBorder.Static.Foreground");
            box.Background = (Brush)TryFindResource("GroupBoxes.ThinBorder.Static.Background");
            box.BorderBrush = (Brush)TryFindResource("GroupBoxes.ThinBorder.Static.Border");
        }

        private void ResetButton_OnClick(object sender, RoutedEventArgs e)
        {
            ViewModel.ResetGroups();
        }

        private void FactoryDefaultsButton_OnClick(object sender, RoutedEventArgs e)
        {
            ViewModel.RestoreDefaultGroups();
        }
    }
}
