using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace QuadaNor
{
    /// <summary>
    /// Drag-and-drop helpers for lists: find the item under an element, its index and container,
    /// and change the items. Changes go to the bound ItemsSource when there is one (an
    /// ItemsControl with ItemsSource refuses Items.Add), so the view model's collection follows.
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// The data item whose container holds element, or null when element is outside every
        /// item (on the list's background, for example).
        /// </summary>
        public static object GetItemData(this ItemsControl itemsControl, DependencyObject element)
        {
            var container = itemsControl.GetItemContainer(element);
            if (container == null)
            {
                return null;
            }
            var item = itemsControl.ItemContainerGenerator.ItemFromContainer(container);
            return item == DependencyProperty.UnsetValue ? null : item;
        }

        public static UIElement GetItemContainer(this ItemsControl itemsControl, DependencyObject element)
        {
            if (element == null)
            {
                return null;
            }
            return ItemsControl.ContainerFromElement(itemsControl, element) as UIElement;
        }

        /// <summary>
        /// The container of the last item, or null for an empty list.
        /// </summary>
        public static UIElement GetLastContainer(this ItemsControl itemsControl)
        {
            if (itemsControl.Items.Count == 0)
            {
                return null;
            }
            return itemsControl.ItemContainerGenerator.ContainerFromIndex(itemsControl.Items.Count - 1) as UIElement;
        }

        /// <summary>
        /// null when the item is not in the list.
        /// </summary>
        public static int? GetItemIndex(this ItemsControl itemsControl, object item)
        {
            int index = itemsControl.Items.IndexOf(item);
            if (index < 0)
            {
                return null;
            }
            return index;
        }

        /// <summary>
        /// screenPoint (a point from PointToScreen) in the coordinates of the item container
        /// under element, i.e. where the item was grabbed; (0,0) when element is in no item.
        /// </summary>
        public static Point PointToItem(this ItemsControl itemsControl, DependencyObject element, Point screenPoint)
        {
            var container = itemsControl.GetItemContainer(element);
            if (container == null)
            {
                return new Point();
            }
            return container.PointFromScreen(screenPoint);
        }

        // The bound collection when the list has one, else the list's own items.
        private static IList items(ItemsControl itemsControl)
        {
            return itemsControl.ItemsSource as IList ?? itemsControl.Items;
        }

        public static void AddItem(this ItemsControl itemsControl, object item)
        {
            items(itemsControl).Add(item);
        }

        public static void InsertItemAt(this ItemsControl itemsControl, int index, object item)
        {
            items(itemsControl).Insert(index, item);
        }

        public static void RemoveItem(this ItemsControl itemsControl, object item)
        {
            items(itemsControl).Remove(item);
        }
    }
}
