// Stand-in for the gong-wpf-dragdrop package, which no registry here serves: attached properties
// that start a drag from an ItemsControl's item and hand the drop target's events to a drop handler.
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace GongSolutions.Wpf.DragDrop
{
    public interface IDragInfo
    {
        IEnumerable SourceCollection { get; }
        object SourceItem { get; }
    }

    public interface IDropInfo
    {
        object Data { get; }
        IDragInfo DragInfo { get; }
        IEnumerable TargetCollection { get; }
        DragDropEffects Effects { get; set; }
        /// <summary>
        /// An Adorner type taking (UIElement, DropInfo), shown on the target while dragging over it.
        /// </summary>
        Type DropTargetAdorner { get; set; }
    }

    public interface IDropTarget
    {
        void DragEnter(IDropInfo dropInfo);
        void DragOver(IDropInfo dropInfo);
        void DragLeave(IDropInfo dropInfo);
        void Drop(IDropInfo dropInfo);
    }

    public class DragInfo : IDragInfo
    {
        public DragInfo(IEnumerable sourceCollection, object sourceItem)
        {
            SourceCollection = sourceCollection;
            SourceItem = sourceItem;
        }

        public IEnumerable SourceCollection { get; }
        public object SourceItem { get; }
    }

    public class DropInfo : IDropInfo
    {
        /// <summary>
        /// The target's collection is the ItemsSource of the ItemsControl dropped on.
        /// </summary>
        public DropInfo(object target, IDragInfo dragInfo)
        {
            DragInfo = dragInfo;
            Data = dragInfo?.SourceItem;
            TargetCollection = (target as ItemsControl)?.ItemsSource;
        }

        public object Data { get; }
        public IDragInfo DragInfo { get; }
        public IEnumerable TargetCollection { get; }
        public DragDropEffects Effects { get; set; }
        public Type DropTargetAdorner { get; set; }
    }

    /// <summary>
    /// Outlines the drop target.
    /// </summary>
    public class DropTargetAdorner : Adorner
    {
        public DropTargetAdorner(UIElement adornedElement, DropInfo dropInfo) : base(adornedElement)
        {
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(null, new Pen(SystemColors.HighlightBrush, 2), new Rect(AdornedElement.RenderSize));
        }
    }

    public static class DragDrop
    {
        private static readonly string DataFormat = typeof(IDragInfo).FullName;
        private static DragInfo _pendingDrag;
        private static Point _dragStart;
        private static Adorner _adorner;

        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
            "IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDragSourceChanged));

        public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
            "IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDropTargetChanged));

        public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
            "DropHandler", typeof(IDropTarget), typeof(DragDrop));

        public static bool GetIsDragSource(UIElement target) => (bool)target.GetValue(IsDragSourceProperty);
        public static void SetIsDragSource(UIElement target, bool value) => target.SetValue(IsDragSourceProperty, value);
        public static bool GetIsDropTarget(UIElement target) => (bool)target.GetValue(IsDropTargetProperty);
        public static void SetIsDropTarget(UIElement target, bool value) => target.SetValue(IsDropTargetProperty, value);
        public static IDropTarget GetDropHandler(UIElement target) => (IDropTarget)target.GetValue(DropHandlerProperty);
        public static void SetDropHandler(UIElement target, IDropTarget value) => target.SetValue(DropHandlerProperty, value);

        private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var source = (ItemsControl)d;
            source.PreviewMouseLeftButtonDown -= DragSource_PreviewMouseLeftButtonDown;
            source.PreviewMouseMove -= DragSource_PreviewMouseMove;
            if ((bool)e.NewValue)
            {
                source.PreviewMouseLeftButtonDown += DragSource_PreviewMouseLeftButtonDown;
                source.PreviewMouseMove += DragSource_PreviewMouseMove;
            }
        }

        private static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var target = (UIElement)d;
            target.AllowDrop = (bool)e.NewValue;
            target.DragEnter -= DropTarget_DragEnter;
            target.DragOver -= DropTarget_DragOver;
            target.DragLeave -= DropTarget_DragLeave;
            target.Drop -= DropTarget_Drop;
            if ((bool)e.NewValue)
            {
                target.DragEnter += DropTarget_DragEnter;
                target.DragOver += DropTarget_DragOver;
                target.DragLeave += DropTarget_DragLeave;
                target.Drop += DropTarget_Drop;
            }
        }

        /// <summary>
        /// Remembers the item pressed; the drag starts once the mouse has moved far enough.
        /// </summary>
        private static void DragSource_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var source = (ItemsControl)sender;
            var container = source.ContainerFromElement((DependencyObject)e.OriginalSource);
            _pendingDrag = container == null
                ? null
                : new DragInfo(source.ItemsSource, source.ItemContainerGenerator.ItemFromContainer(container));
            _dragStart = e.GetPosition(source);
        }

        private static void DragSource_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            var source = (ItemsControl)sender;
            if (_pendingDrag == null || e.LeftButton != MouseButtonState.Pressed) return;
            var moved = e.GetPosition(source) - _dragStart;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;

            var dragInfo = _pendingDrag;
            _pendingDrag = null;
            System.Windows.DragDrop.DoDragDrop(source, new DataObject(DataFormat, dragInfo), DragDropEffects.Move);
        }

        private static void DropTarget_DragEnter(object sender, DragEventArgs e)
        {
            var dropInfo = Handle(sender, e, (handler, info) => handler.DragEnter(info));
            ShowAdorner((UIElement)sender, dropInfo);
        }

        private static void DropTarget_DragOver(object sender, DragEventArgs e)
        {
            var dropInfo = Handle(sender, e, (handler, info) => handler.DragOver(info));
            ShowAdorner((UIElement)sender, dropInfo);
        }

        private static void DropTarget_DragLeave(object sender, DragEventArgs e)
        {
            Handle(sender, e, (handler, info) => handler.DragLeave(info));
            HideAdorner();
        }

        private static void DropTarget_Drop(object sender, DragEventArgs e)
        {
            Handle(sender, e, (handler, info) => handler.Drop(info));
            HideAdorner();
        }

        /// <summary>
        /// Hands the event to the target's drop handler, if it has one, and applies the effects it
        /// chose; without a handler nothing may be dropped.
        /// </summary>
        private static DropInfo Handle(object sender, DragEventArgs e, Action<IDropTarget, DropInfo> action)
        {
            var dropInfo = new DropInfo(sender, e.Data.GetData(DataFormat) as IDragInfo);
            // When the target has no DropHandler, Effects stay at None and the drop is refused
            // here, whereas the package then falls back to its default drop handler.
            var handler = GetDropHandler((UIElement)sender);
            if (handler != null && dropInfo.DragInfo != null)
            {
                action(handler, dropInfo);
            }
            e.Effects = dropInfo.Effects;
            return dropInfo;
        }

        private static void ShowAdorner(UIElement target, DropInfo dropInfo)
        {
            if (dropInfo.DropTargetAdorner == null || (_adorner != null && _adorner.AdornedElement == target)) return;
            HideAdorner();
            _adorner = (Adorner)Activator.CreateInstance(dropInfo.DropTargetAdorner, target, dropInfo);
            AdornerLayer.GetAdornerLayer(target)?.Add(_adorner);
        }

        private static void HideAdorner()
        {
            if (_adorner == null) return;
            AdornerLayer.GetAdornerLayer(_adorner.AdornedElement)?.Remove(_adorner);
            _adorner = null;
        }
    }
}

namespace GongSolutions.Wpf.DragDrop.Utilities
{
    public static class TypeUtilities
    {
        /// <summary>
        /// The collection as a list, or null when it is none.
        /// </summary>
        public static IList TryGetList(IEnumerable enumerable)
        {
            return enumerable as IList;
        }
    }
}
