// Stand-in for Android.Views (Mono.Android): View, ViewGroup, IViewParent, Window, MotionEvent and
// VelocityTracker. Nothing is drawn: the launcher shows the Xamarin.Forms pages as text instead.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;

namespace Android.Views
{
    public interface IViewParent
    {
        void RequestDisallowInterceptTouchEvent(bool disallowIntercept);
    }

    public class View : Java.Lang.Object
    {
        readonly IBinder _windowToken = new Binder();

        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public int Id { get; set; }

        public IViewParent Parent { get; internal set; }

        public IBinder WindowToken => _windowToken;

        public int ScrollY { get; set; }

        public float Elevation { get; set; }

        public Android.Graphics.Color BackgroundColor { get; private set; }

        public void SetBackgroundColor(Android.Graphics.Color color) => BackgroundColor = color;

        public bool HasFocus { get; private set; }

        public event EventHandler<TouchEventArgs> Touch;

        public bool RequestFocus() => HasFocus = true;

        public void ClearFocus() => HasFocus = false;

        public virtual bool OnTouchEvent(MotionEvent e) => false;

        /// <summary>
        /// A Touch handler that sets Handled to false makes this return false without calling
        /// OnTouchEvent, unlike Android, which then falls back to OnTouchEvent.
        /// </summary>
        public bool DispatchTouchEvent(MotionEvent e)
        {
            var args = new TouchEventArgs(true, e);
            if (Touch != null)
            {
                Touch(this, args);
                return args.Handled;
            }

            return OnTouchEvent(e);
        }

        public T FindViewById<T>(int id) where T : View => (T)FindView(id);

        internal virtual View FindView(int id) => Id == id ? this : null;

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e)
            {
                Handled = handled;
                Event = e;
            }

            public bool Handled { get; set; }

            public MotionEvent Event { get; }
        }
    }

    public abstract class ViewGroup : View, IViewParent
    {
        readonly List<View> _children = new List<View>();

        protected ViewGroup(Context context) : base(context)
        {
        }

        public int ChildCount => _children.Count;

        public View GetChildAt(int index) => index >= 0 && index < _children.Count ? _children[index] : null;

        /// <summary>
        /// A child that already has a parent is added again here, where Android throws
        /// IllegalStateException.
        /// </summary>
        public void AddView(View child)
        {
            _children.Add(child);
            child.Parent = this;
        }

        public virtual void RequestDisallowInterceptTouchEvent(bool disallowIntercept) => Parent?.RequestDisallowInterceptTouchEvent(disallowIntercept);

        public virtual bool OnInterceptTouchEvent(MotionEvent ev) => false;

        protected abstract void OnLayout(bool changed, int l, int t, int r, int b);

        internal override View FindView(int id)
        {
            if (Id == id)
            {
                return this;
            }

            foreach (var child in _children)
            {
                var found = child.FindView(id);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }

    public class Window : Java.Lang.Object
    {
        public Window(Context context)
        {
            DecorView = new View(context);
        }

        public View DecorView { get; }
    }

    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3,
        PointerDown = 5,
        PointerUp = 6,
        Pointer2Down = 261,
    }

    public sealed class MotionEvent : Java.Lang.Object
    {
        readonly (int Id, float X, float Y)[] _pointers;

        public MotionEvent(MotionEventActions action, long eventTime, params (int Id, float X, float Y)[] pointers)
        {
            Action = action;
            EventTime = eventTime;
            _pointers = pointers;
        }

        public MotionEventActions Action { get; }

        public long EventTime { get; }

        /// <summary>
        /// Always 0 in this stub, unlike Android, which takes the index from the action's pointer
        /// bits; Pointer2Down (261), for instance, carries index 1.
        /// </summary>
        public int ActionIndex => 0;

        public int PointerCount => _pointers.Length;

        public int GetPointerId(int pointerIndex) => _pointers[pointerIndex].Id;

        public float GetX(int pointerIndex) => _pointers[pointerIndex].X;

        public float GetY(int pointerIndex) => _pointers[pointerIndex].Y;
    }

    /// <summary>Velocity of each pointer between its first and last tracked movement.</summary>
    public sealed class VelocityTracker : Java.Lang.Object
    {
        readonly List<MotionEvent> _events = new List<MotionEvent>();
        readonly Dictionary<int, (float X, float Y)> _velocity = new Dictionary<int, (float, float)>();

        VelocityTracker()
        {
        }

        public static VelocityTracker Obtain() => new VelocityTracker();

        public void Clear()
        {
            _events.Clear();
            _velocity.Clear();
        }

        public void AddMovement(MotionEvent e) => _events.Add(e);

        /// <summary>
        /// Android fits a curve to the recent samples. Here, the last event minus the first, with
        /// time floored at 1 ms, gives the velocity: units 1000, x 0 at 0 ms and 50 at 100 ms gives
        /// 500.
        /// </summary>
        public void ComputeCurrentVelocity(int units)
        {
            _velocity.Clear();
            if (_events.Count < 2)
            {
                return;
            }

            var first = _events[0];
            var last = _events[^1];
            var seconds = Math.Max(1, last.EventTime - first.EventTime) / 1000f;
            for (var i = 0; i < Math.Min(first.PointerCount, last.PointerCount); i++)
            {
                var scale = units / 1000f / seconds;
                _velocity[last.GetPointerId(i)] = ((last.GetX(i) - first.GetX(i)) * scale, (last.GetY(i) - first.GetY(i)) * scale);
            }
        }

        public float GetXVelocity(int id) => _velocity.TryGetValue(id, out var v) ? v.X : 0;

        public float GetYVelocity(int id) => _velocity.TryGetValue(id, out var v) ? v.Y : 0;
    }
}

namespace Android.Views.InputMethods
{
    public enum HideSoftInputFlags
    {
        None = 0,
        ImplicitOnly = 1,
        NotAlways = 2,
    }

    public enum ShowFlags
    {
        Implicit = 1,
        Forced = 2,
    }

    public enum ImeAction
    {
        ImeNull = 0,
        None = 1,
        Go = 2,
        Search = 3,
        Send = 4,
        Next = 5,
        Done = 6,
    }

    /// <summary>The soft keyboard: the stand-in device has none on screen, it only keeps whether it is up.</summary>
    public sealed class InputMethodManager : Java.Lang.Object
    {
        public bool IsAcceptingText { get; private set; }

        public bool ShowSoftInput(View view, ShowFlags flags) => IsAcceptingText = view != null;

        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags)
        {
            var wasShown = IsAcceptingText;
            IsAcceptingText = false;
            return wasShown;
        }
    }
}
