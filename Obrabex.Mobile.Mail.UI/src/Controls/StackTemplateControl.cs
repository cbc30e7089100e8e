/*
 * Keeps a StackLayout's children in step with a bound item list: one view per item, made from
 * DataTemplate or else a Label showing the item's text, with each view's BindingContext set to its
 * item. Changing ItemsSource or DataTemplate, or changing the list's contents when it raises
 * collection-change events, runs the same rebuild. The rebuild removes views whose item is gone,
 * adds views for new items, then reorders the children to match the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Obrabex.Mobile.Mail.UI.Extensions;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    public class StackTemplateControl : StackLayout
    {
        public static readonly BindableProperty DataTemplateProperty = BindableProperty.Create(
            "DataTemplate",
            typeof(DataTemplate),
            typeof(StackTemplateControl),
            propertyChanged: (b, o, n) =>
            {
                var self = b as StackTemplateControl;
                self.DataTemplateProperty_Changed(b, o, n);
            });

        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
            "ItemsSource",
            typeof(IEnumerable<object>),
            typeof(StackTemplateControl),
            propertyChanged: (b, o, n) =>
            {
                var self = b as StackTemplateControl;
                self.ItemsSourceProperty_Changed(b, o, n);
            });

        protected void ItemsSourceProperty_Changed(BindableObject bindable, object oldValue, object newValue)
        {
            // Moves the change subscription from the old list to the new one, so a replaced list
            // no longer triggers rebuilds.
            if (oldValue is INotifyCollectionChanged ov) ov.CollectionChanged -= itemSourceChanged;
            if (newValue is INotifyCollectionChanged nv) nv.CollectionChanged += itemSourceChanged;
            createView();
        }

        protected void DataTemplateProperty_Changed(BindableObject bindable, object oldValue, object newValue)
        {
            // Clears every child first because the existing views came from the old template, and
            // the rebuild only creates views for items that lack one.
            Children?.Clear();
            createView();
        }

        public DataTemplate DataTemplate
        {
            get => (DataTemplate)GetValue(DataTemplateProperty);
            set => SetValue(DataTemplateProperty, value);
        }

        public IEnumerable<object> ItemsSource
        {
            get => (IEnumerable<object>)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        private void itemSourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            createView();
        }

        private void createView()
        {
            // While no list is bound nothing happens, and any existing children stay as they are.
            if (ItemsSource == null || Children == null) return;

            //Remove views not in binding
            var viewsToRemove = Children.Except(x => ItemsSource.Contains(x.BindingContext)).ToArray();
            foreach (var view in viewsToRemove) Children.Remove(view);

            //Create views for items we need
            var children = Children.Select(c => c.BindingContext);
            var newItems = ItemsSource.Except(x => children.Contains(x));

            foreach (var item in newItems)
            {

                var view = this.DataTemplate?.CreateContent() ?? new Label { Text = item.ToString() };
                var bindableView = view as View;
                bindableView.BindingContext = item;
                Children.Add(bindableView);
            }

            //Order views as in binding
            var ordered = ItemsSource.Select(i => Children.FirstOrDefault(c => Equals(c.BindingContext, i))).Where(v => v != null).Distinct().ToArray();
            // Moves each out-of-place view to its list index. For example, with children [B, A]
            // and list [A, B], A sits at index 1, so it is removed and reinserted at 0.
            for (var i = 0; i < ordered.Length; i++)
            {
                if (Children.IndexOf(ordered[i]) == i) continue;
                Children.Remove(ordered[i]);
                Children.Insert(i, ordered[i]);
            }
        }
    }
}
