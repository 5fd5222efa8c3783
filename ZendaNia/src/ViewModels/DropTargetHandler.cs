/*
 * Drag-and-drop target that moves a group settings channel between lists. DragOver marks every
 * drop as a move and selects DropTargetGroupAdorner, and Drop transfers the item.
 */
using ZendaNia.BaseClasses;
using GongSolutions.Wpf.DragDrop;
using GongSolutions.Wpf.DragDrop.Utilities;
using System.Windows;

namespace ZendaNia.ViewModels
{
    public class DropTargetHandler : IDropTarget
    {
        public void DragEnter(IDropInfo dropInfo)
        {

        }

        public void DragOver(IDropInfo dropInfo)
        {
            dropInfo.Effects = DragDropEffects.Move;
            dropInfo.DropTargetAdorner = typeof(DropTargetGroupAdorner);
        }

        public void DragLeave(IDropInfo dropInfo)
        {

        }

        public void Drop(IDropInfo dropInfo)
        {
            // Drops within the list the item came from are ignored, so no reordering inside one
            // group happens here.
            if (dropInfo.TargetCollection == dropInfo.DragInfo.SourceCollection) return;
            var channel = dropInfo.Data as GroupSettingsChannel;
            TypeUtilities.TryGetList(dropInfo.TargetCollection)?.Add(channel);
            TypeUtilities.TryGetList(dropInfo.DragInfo.SourceCollection)?.Remove(channel);
        }
    }
}
