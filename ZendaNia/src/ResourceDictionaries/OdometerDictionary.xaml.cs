/*
 * Code-behind handlers for the odometer resource dictionary. Each handler acts only when the
 * sender is a FrameworkElement whose DataContext is an Odometer, and does nothing otherwise. The
 * channel name is edited through a draft. Starting an edit copies ChannelName into
 * ChannelNameEdit, while saving or losing focus writes the draft back and cancelling discards it.
 * IsEditingChannelName switches between display and edit modes. Starting and finishing an
 * attenuation edit toggle IsAttenuationUpdateEnabled, and mouse enter and leave toggle the group
 * highlight.
 */
using ZendaNia.BaseClasses;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZendaNia.ResourceDictionaries
{
    public partial class OdometerDictionary
    {
        public OdometerDictionary()
        {
            InitializeComponent();
        }

        #region Channel Name


        /// <summary>
        /// Turns attenuation updates off while the user edits. AttenuationInput_OnEditCompleted
        /// turns them back on, so the two must be raised as a pair.
        /// </summary>
        private void AttenuationInput_OnEditStarted(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is Odometer odometer)
                odometer.IsAttenuationUpdateEnabled = false;
        }

        private void AttenuationInput_OnEditCompleted(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is Odometer odometer)
                odometer.IsAttenuationUpdateEnabled = true;
        }

        private void ChannelNameEditButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement senderElement && senderElement.DataContext is Odometer odometer)
            {
                // Seeds the draft from the saved name so the editor starts with the current text,
                // not a leftover draft.
                odometer.ChannelNameEdit = odometer.ChannelName;
                odometer.IsEditingChannelName = true;
            }
        }

        private void ChannelNameSaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement senderElement && senderElement.DataContext is Odometer odometer)
            {
                // Commits the draft. ChannelTextBox_OnLostFocus runs the same two steps, so
                // clicking away also saves.
                odometer.ChannelName = odometer.ChannelNameEdit;
                odometer.IsEditingChannelName = false;
            }
        }

        private void ChannelNameCancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement senderElement && senderElement.DataContext is Odometer odometer)
            {
                // Resets the draft to the saved name, so the next edit starts from the original
                // text.
                odometer.ChannelNameEdit = odometer.ChannelName;
                odometer.IsEditingChannelName = false;
                //Убираем фокус с элемента после Cancel, чтобы еще раз можно было нажать его
                FocusManager.SetFocusedElement(senderElement, null);
            }
        }

        private void ChannelTextBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement senderElement && senderElement.DataContext is Odometer odometer)
            {
                odometer.ChannelName = odometer.ChannelNameEdit;
                odometer.IsEditingChannelName = false;
            }
        }

        private void ChannelTextBox_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Acts only on the change to visible. Focusing and selecting all lets the user type
            // over the whole name at once.
            if (sender is TextBox tb && e.NewValue is bool isVisible && isVisible)
            {
                tb.Focus();
                tb.SelectAll();
            }
        }
        #endregion

        #region Group Highlight
        /// <summary>
        /// Hovering a channel highlights it; MainViewModel copies HighlightedGroup to the rest of its
        /// group.
        /// </summary>
        private void Odometer_OnMouseEnter(object sender, MouseEventArgs e)
        {
            // HighlightGroupTrue here is undone by HighlightGroupFalse on mouse leave of the same
            // element.
            if (sender is FrameworkElement element && element.DataContext is Odometer odometer)
                odometer.HighlightGroupTrue();
        }

        private void Odometer_OnMouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is Odometer odometer)
                odometer.HighlightGroupFalse();
        }
        #endregion
    }
}
