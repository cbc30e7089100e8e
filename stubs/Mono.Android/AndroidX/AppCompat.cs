// Stand-in for AndroidX AppCompat, Fragment, Core and DrawerLayout (the Xamarin.AndroidX bindings): the
// activity base classes, Toolbar, AppCompatTextView, DrawerArrowDrawable, GravityCompat, ContextCompat's
// main executor and DrawerLayout's drawer state.
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace AndroidX.Fragment.App
{
    public class FragmentActivity : Activity
    {
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : AndroidX.Fragment.App.FragmentActivity
    {
    }
}

namespace AndroidX.AppCompat.Widget
{
    public class Toolbar : ViewGroup
    {
        public Toolbar(Context context) : base(context)
        {
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
        }
    }

    public class AppCompatTextView : TextView
    {
        public AppCompatTextView(Context context) : base(context)
        {
        }
    }
}

namespace AndroidX.AppCompat.Graphics.Drawable
{
    public class DrawerArrowDrawable : Android.Graphics.Drawables.Drawable
    {
        public DrawerArrowDrawable(Context context)
        {
        }
    }
}

namespace AndroidX.Core.View
{
    public static class GravityCompat
    {
        public const int Start = 8388611;
        public const int End = 8388613;
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        /// <summary>Runs commands on the main thread.</summary>
        public static Java.Util.Concurrent.IExecutor GetMainExecutor(Context context) => new MainExecutor();

        sealed class MainExecutor : Java.Lang.Object, Java.Util.Concurrent.IExecutor
        {
            public void Execute(Java.Lang.IRunnable command) => new Handler(Looper.MainLooper).Post(command.Run);
        }
    }
}

namespace AndroidX.DrawerLayout.Widget
{
    public class DrawerLayout : ViewGroup
    {
        public const int LockModeUnlocked = 0;
        public const int LockModeLockedClosed = 1;
        public const int LockModeLockedOpen = 2;

        bool _open;

        public DrawerLayout(Context context) : base(context)
        {
        }

        public int DrawerLockMode { get; private set; }

        public void SetDrawerLockMode(int lockMode)
        {
            DrawerLockMode = lockMode;
            _open = lockMode == LockModeLockedOpen || (_open && lockMode == LockModeUnlocked);
        }

        /// <summary>
        /// Gravity is ignored. One open flag stands for every drawer, where Android tracks each
        /// drawer by its gravity.
        /// </summary>
        public bool IsDrawerOpen(int gravity) => _open;

        public bool IsDrawerVisible(int gravity) => _open;

        /// <summary>
        /// This call is refused while the drawer is locked closed, and CloseDrawer while it is
        /// locked open. On Android, both calls still move a locked drawer.
        /// </summary>
        public void OpenDrawer(int gravity) => _open = DrawerLockMode != LockModeLockedClosed;

        public void CloseDrawer(int gravity) => _open = DrawerLockMode == LockModeLockedOpen;

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
        }
    }
}
