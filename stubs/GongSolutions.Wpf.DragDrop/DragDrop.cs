// Stand-in for GongSolutions.Wpf.DragDrop (gong-wpf-dragdrop), which no registry serves. Only the
// two setters TorraNix calls: rows of an ItemsControl whose ItemsSource is a list (such as an
// ObservableCollection) can be dragged to a new place. A move arrives at the list as a Remove at
// the old index followed by an Insert at the new one.
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GongSolutions.Wpf.DragDrop
{
    public static class DragDrop
    {
        private const string format = "GongSolutions.Wpf.DragDrop";
        private static Point startPoint;
        private static int dragIndex = -1;

        public static void SetIsDragSource(UIElement element, bool value)
        {
            element.PreviewMouseLeftButtonDown -= OnMouseDown;
            element.PreviewMouseMove -= OnMouseMove;
            if (value)
            {
                element.PreviewMouseLeftButtonDown += OnMouseDown;
                element.PreviewMouseMove += OnMouseMove;
            }
        }

        public static void SetIsDropTarget(UIElement element, bool value)
        {
            element.AllowDrop = value;
            element.Drop -= OnDrop;
            if (value)
            {
                element.Drop += OnDrop;
            }
        }

        private static void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            startPoint = e.GetPosition(null);
            dragIndex = IndexAt((ItemsControl)sender, e.OriginalSource);
        }

        private static void OnMouseMove(object sender, MouseEventArgs e)
        {
            Vector moved = startPoint - e.GetPosition(null);
            if (e.LeftButton == MouseButtonState.Pressed && dragIndex != -1 &&
                (Math.Abs(moved.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(moved.Y) > SystemParameters.MinimumVerticalDragDistance))
            {
                Tuple<object, int> source = Tuple.Create(sender, dragIndex);
                dragIndex = -1;
                System.Windows.DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(format, source), DragDropEffects.Move);
            }
        }

        private static void OnDrop(object sender, DragEventArgs e)
        {
            // This stub ignores drops from another control, unlike the library, whose default drop
            // handler also moves items between lists.
            if (!(e.Data.GetData(format) is Tuple<object, int> source) || source.Item1 != sender)
                return;
            ItemsControl items = (ItemsControl)sender;
            IList list = items.ItemsSource as IList;
            int to = IndexAt(items, e.OriginalSource);
            if (list == null || to == -1 || to == source.Item2)
                return;
            object item = list[source.Item2];
            list.RemoveAt(source.Item2);
            list.Insert(to, item);
            e.Handled = true;
        }

        private static int IndexAt(ItemsControl items, object source)
        {
            DependencyObject current = source as DependencyObject;
            while (current != null && current != items)
            {
                int index = items.ItemContainerGenerator.IndexFromContainer(current);
                if (index != -1)
                    return index;
                current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
            }
            return -1;
        }
    }
}
