/*
 * Subclass of the drag-and-drop library's DropTargetAdorner with no behaviour of its own, selected
 * by DropTargetHandler.
 */
using GongSolutions.Wpf.DragDrop;
using System.Windows;

namespace ZendaNia.ViewModels
{
    public class DropTargetGroupAdorner : DropTargetAdorner
    {
        public DropTargetGroupAdorner(UIElement adornedElement, DropInfo dropInfo) : base(adornedElement, dropInfo)
        {
        }
    }
}
