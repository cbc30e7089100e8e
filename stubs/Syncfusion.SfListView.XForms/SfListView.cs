// Stand-in for Syncfusion's SfListView (Syncfusion.SfListView.XForms): a plain list that shows one view per item
// of ItemsSource, made from ItemTemplate (a DataTemplateSelector picks per item) with the item as its binding
// context, keeps the selection, raises the tap, hold and swipe events that the host's input gives it, and holds
// the swipe actions of the item swiped open.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Input;
using Xamarin.Forms;

namespace Syncfusion.ListView.XForms
{
    /// <summary>
    /// Every item gets its own view, and any change to a notifying ItemsSource rebuilds all of
    /// them, whereas the control virtualizes and reuses item views; LoadMoreCommand is only held
    /// and never run here.
    /// </summary>
    public class SfListView : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SfListView), propertyChanged: OnItemsSourceChanged);
        public static readonly BindableProperty ItemTemplateProperty =
            BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(SfListView), propertyChanged: (b, o, n) => ((SfListView)b).ShowItems());
        public static readonly BindableProperty SelectedItemProperty =
            BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SfListView), defaultBindingMode: BindingMode.TwoWay);
        public static readonly BindableProperty SelectedItemsProperty =
            BindableProperty.Create(nameof(SelectedItems), typeof(ObservableCollection<object>), typeof(SfListView), defaultBindingMode: BindingMode.TwoWay,
                defaultValueCreator: b => new ObservableCollection<object>());
        public static readonly BindableProperty SelectionModeProperty =
            BindableProperty.Create(nameof(SelectionMode), typeof(SelectionMode), typeof(SfListView), SelectionMode.Single);
        public static readonly BindableProperty TapCommandProperty =
            BindableProperty.Create(nameof(TapCommand), typeof(ICommand), typeof(SfListView));
        public static readonly BindableProperty LoadMoreCommandProperty =
            BindableProperty.Create(nameof(LoadMoreCommand), typeof(ICommand), typeof(SfListView));
        public static readonly BindableProperty AllowSwipingProperty =
            BindableProperty.Create(nameof(AllowSwiping), typeof(bool), typeof(SfListView), false);
        public static readonly BindableProperty LeftSwipeTemplateProperty =
            BindableProperty.Create(nameof(LeftSwipeTemplate), typeof(DataTemplate), typeof(SfListView));
        public static readonly BindableProperty RightSwipeTemplateProperty =
            BindableProperty.Create(nameof(RightSwipeTemplate), typeof(DataTemplate), typeof(SfListView));

        private readonly StackLayout _items = new StackLayout { Spacing = 0 };

        public SfListView()
        {
            Content = _items;
        }

        public event EventHandler<ItemTappedEventArgs> ItemTapped;
        public event EventHandler<ItemHoldingEventArgs> ItemHolding;
        public event EventHandler<SwipingEventArgs> Swiping;
        public event EventHandler<SwipeEndedEventArgs> SwipeEnded;
        public event EventHandler<ResetSwipeEventArgs> SwipeReset;

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public ObservableCollection<object> SelectedItems { get => (ObservableCollection<object>)GetValue(SelectedItemsProperty); set => SetValue(SelectedItemsProperty, value); }
        public SelectionMode SelectionMode { get => (SelectionMode)GetValue(SelectionModeProperty); set => SetValue(SelectionModeProperty, value); }
        public ICommand TapCommand { get => (ICommand)GetValue(TapCommandProperty); set => SetValue(TapCommandProperty, value); }
        public ICommand LoadMoreCommand { get => (ICommand)GetValue(LoadMoreCommandProperty); set => SetValue(LoadMoreCommandProperty, value); }
        public bool AllowSwiping { get => (bool)GetValue(AllowSwipingProperty); set => SetValue(AllowSwipingProperty, value); }
        public DataTemplate LeftSwipeTemplate { get => (DataTemplate)GetValue(LeftSwipeTemplateProperty); set => SetValue(LeftSwipeTemplateProperty, value); }
        public DataTemplate RightSwipeTemplate { get => (DataTemplate)GetValue(RightSwipeTemplateProperty); set => SetValue(RightSwipeTemplateProperty, value); }

        // The item the user tapped: selects it (single selection) and hands it to ItemTapped and TapCommand.
        public void TapItem(object item)
        {
            // Only Single mode selects here: Multiple and SingleDeselect leave SelectedItem and
            // SelectedItems untouched, whereas the control adds or toggles the tapped item in
            // them.
            if (SelectionMode == SelectionMode.Single)
                SelectedItem = item;
            var args = new ItemTappedEventArgs(item);
            ItemTapped?.Invoke(this, args);
            if (TapCommand?.CanExecute(args) == true)
                TapCommand.Execute(args);
        }

        public void HoldItem(object item) => ItemHolding?.Invoke(this, new ItemHoldingEventArgs(item));

        // The item swiped open and the view of its swipe actions (from LeftSwipeTemplate on a swipe to the right,
        // RightSwipeTemplate on a swipe to the left, bound to the item), until ResetSwipe.
        public object SwipedItem { get; private set; }
        public View SwipeView { get; private set; }

        // A swipe of an item (when AllowSwiping); a handler may cancel it before it ends.
        public void SwipeItem(object item, SwipeDirection direction)
        {
            if (!AllowSwiping)
                return;
            var swiping = new SwipingEventArgs(item, direction);
            Swiping?.Invoke(this, swiping);
            if (swiping.Cancel)
                return;
            SwipedItem = item;
            SwipeView = (direction == SwipeDirection.Right ? LeftSwipeTemplate : RightSwipeTemplate)?.CreateContent() as View;
            if (SwipeView != null)
                SwipeView.BindingContext = item;
            SwipeEnded?.Invoke(this, new SwipeEndedEventArgs(item, direction));
        }

        /// <summary>
        /// The animated argument is ignored here, while the control animates the item back when it
        /// is true.
        /// </summary>
        public void ResetSwipe(bool animated = true)
        {
            SwipedItem = SwipeView = null;
            SwipeReset?.Invoke(this, new ResetSwipeEventArgs());
        }

        private static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var list = (SfListView)bindable;
            if (oldValue is INotifyCollectionChanged oldItems)
                oldItems.CollectionChanged -= list.OnItemsChanged;
            if (newValue is INotifyCollectionChanged newItems)
                newItems.CollectionChanged += list.OnItemsChanged;
            list.ShowItems();
        }

        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e) => ShowItems();

        private void ShowItems()
        {
            _items.Children.Clear();
            if (ItemsSource == null)
                return;
            foreach (var item in ItemsSource)
            {
                var template = ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, this) : ItemTemplate;
                var content = template?.CreateContent() ?? new Label { Text = item?.ToString() };
                var view = content is ViewCell cell ? cell.View : (View)content;
                view.BindingContext = item;
                _items.Children.Add(view);
            }
        }
    }

    public enum SelectionMode
    {
        None,
        Single,
        Multiple,
        SingleDeselect
    }

    public enum SwipeDirection
    {
        Left,
        Right
    }

    public class ItemTappedEventArgs : EventArgs
    {
        public ItemTappedEventArgs(object itemData) => ItemData = itemData;

        public object ItemData { get; }
    }

    public class ItemHoldingEventArgs : EventArgs
    {
        public ItemHoldingEventArgs(object itemData) => ItemData = itemData;

        public object ItemData { get; }
    }

    public class SwipingEventArgs : EventArgs
    {
        public SwipingEventArgs(object itemData, SwipeDirection direction)
        {
            ItemData = itemData;
            SwipeDirection = direction;
        }

        public object ItemData { get; }
        public SwipeDirection SwipeDirection { get; }
        public bool Cancel { get; set; }
    }

    public class SwipeEndedEventArgs : EventArgs
    {
        public SwipeEndedEventArgs(object itemData, SwipeDirection direction)
        {
            ItemData = itemData;
            SwipeDirection = direction;
        }

        public object ItemData { get; }
        public SwipeDirection SwipeDirection { get; }
    }

    public class ResetSwipeEventArgs : EventArgs
    {
    }
}
