/*
 * Loads the next page of a list view's items when its last item comes on screen: the items (an
 * InfiniteScrollCollection) load more unless they are loading already or have no more. IsLoadingMore
 * is bound so that the page can show that a load runs.
 */
using System.Collections;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Behaviors
{
    public class InfiniteScrollBehavior : BehaviorBase<ListView>
    {
        public static readonly BindableProperty IsLoadingMoreProperty = BindableProperty.Create(nameof(IsLoadingMore), typeof(bool), typeof(InfiniteScrollBehavior), false);

        public bool IsLoadingMore
        {
            get => (bool)GetValue(IsLoadingMoreProperty);
            set => SetValue(IsLoadingMoreProperty, value);
        }

        protected override void OnAttachedTo(ListView bindable)
        {
            base.OnAttachedTo(bindable);
            bindable.ItemAppearing += OnItemAppearing;
        }

        protected override void OnDetachingFrom(ListView bindable)
        {
            bindable.ItemAppearing -= OnItemAppearing;
            base.OnDetachingFrom(bindable);
        }

        private async void OnItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            if (IsLoadingMore || !(AssociatedObject.ItemsSource is IList items) || items.Count == 0 || e.Item != items[items.Count - 1])
            {
                return;
            }

            dynamic loader = items;
            if (loader.CanLoadMore)
            {
                await loader.LoadMoreAsync();
            }
        }
    }
}
