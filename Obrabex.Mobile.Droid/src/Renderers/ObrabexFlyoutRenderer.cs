/*
 * Flyout page renderer that controls the toolbar's left button and whether swipes reach the
 * drawer. After each layout it shows a menu icon on the first page of the detail navigation stack
 * and a back arrow on deeper pages. It also copies the page's IsGestureEnabled flag into a field
 * that both touch overrides check. With gestures off and the drawer closed, touches pass through
 * to the content.
 */
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Graphics.Drawable;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.View;
using AndroidX.DrawerLayout.Widget;
using Obrabex.Mobile.Mail.UI.Controls;
using Java.Lang;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Application = Android.App.Application;
using Exception = System.Exception;
using ImageButton = Android.Widget.ImageButton;
using Object = Java.Lang.Object;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

[assembly: ExportRenderer(typeof(MailFlyoutPage), typeof(Obrabex.Mobile.Droid.Renderers.ObrabexFlyoutRenderer))]
namespace Obrabex.Mobile.Droid.Renderers
{
    public class ObrabexFlyoutRenderer : FlyoutPageRenderer
    {
        MailFlyoutPage _flyoutPage;
        /// <summary>
        /// Copy of the page's IsGestureEnabled, kept current by the property change handler.
        /// </summary>
        bool _isSwipeOpenEnabled;

        public ObrabexFlyoutRenderer(Context context) : base(context)
        {
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);
            SetNavigationIcon();
        }

        private void SetNavigationIcon()
        {
            var toolbar = FindViewById<Toolbar>(Resource.Id.action_bar);

            if (toolbar != null && toolbar.ChildCount > 0)
            {
                for (int i = 0; i < toolbar.ChildCount; i++)
                {
                    // Only a button whose drawable is still a DrawerArrowDrawable matches; once
                    // this code replaces it with ic_menu or ic_arrow_back, later passes no longer
                    // match it.
                    if (toolbar.GetChildAt(i) is ImageButton imageButton && imageButton.Drawable is DrawerArrowDrawable)
                    {
                        var showBackButton = false;
                        // Reads the app's main page rather than this renderer's element; if that
                        // page is not a FlyoutPage, nothing changes.
                        var detailPage = (Xamarin.Forms.Application.Current.MainPage as FlyoutPage)?.Detail;
                        if (detailPage != null)
                        {
                            var count = detailPage.Navigation.NavigationStack.Count;
                            // Example: a stack holding only the inbox shows the menu icon, while
                            // the inbox plus one opened message shows the back arrow.
                            if (count > 1)
                            {
                                showBackButton = true;
                            }

                            if (!showBackButton)
                            {
                                imageButton.SetImageDrawable(Context.GetDrawable(Resource.Drawable.ic_menu));
                            }
                            else
                            {
                                imageButton.SetImageDrawable(Context.GetDrawable(Resource.Drawable.ic_arrow_back));
                            }
                        }
                    }
                }
            }
        }

        protected override void OnElementChanged(VisualElement oldElement, VisualElement newElement)
        {
            base.OnElementChanged(oldElement, newElement);

            if (oldElement != null)
            {
                oldElement.PropertyChanged -= OnFlyoutPagePropertyChanged;
            }

            if (newElement != null)
            {
                // The element must be a MailFlyoutPage; any other page makes this cast throw.
                _flyoutPage = (MailFlyoutPage)newElement;
                _flyoutPage.PropertyChanged += OnFlyoutPagePropertyChanged;
                // Syncs the cached flag right away, because no property change has fired yet.
                UpdateIsSwipeOpenEnabled();
            }
        }

        void OnFlyoutPagePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == FlyoutPage.IsGestureEnabledProperty.PropertyName)
            {
                UpdateIsSwipeOpenEnabled();
            }
        }

        void UpdateIsSwipeOpenEnabled()
        {
            _isSwipeOpenEnabled = _flyoutPage.IsGestureEnabled;
            if (!_flyoutPage.IsGestureEnabled)
            {
                SetDrawerLockMode(global::AndroidX.DrawerLayout.Widget.DrawerLayout.LockModeUnlocked);
            }
        }

        /// <summary>
        /// With swipes off and the drawer closed, the layout neither intercepts nor handles the
        /// touch, so it reaches the content.
        /// </summary>
        public override bool OnInterceptTouchEvent(MotionEvent ev)
        {
            if (!_isSwipeOpenEnabled && !IsDrawerVisible(GravityCompat.Start))
            {
                return false;
            }

            try
            {
                // Events whose Java peer is gone are not intercepted, and a NullPointerException
                // from the base call is treated the same way.
                return JavaObjectExtensions.IsDisposed(ev) == false && base.OnInterceptTouchEvent(ev);
            }
            catch (NullPointerException)
            {
                return false;
            }
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            // Applies the same rule as the intercept check above.
            if (!_isSwipeOpenEnabled && !IsDrawerVisible(GravityCompat.Start))
            {
                return false;
            }

            return base.OnTouchEvent(e);
        }
    }
}
