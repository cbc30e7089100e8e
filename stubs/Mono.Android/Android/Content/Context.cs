// Stand-in for Android.Content.Context, ContextWrapper, ContentResolver and ComponentName (Mono.Android). The
// application's own context (ContextImpl) keeps its files in the data folder the launcher names.
using System;
using System.IO;
using Android.Content.Res;
using Android.Graphics.Drawables;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string InputMethodService = "input_method";
        public const string JobSchedulerService = "jobscheduler";
        public const string NotificationService = "notification";
        public const string RestrictionsService = "restrictions";

        public abstract Java.IO.File FilesDir { get; }

        public abstract Java.IO.File CacheDir { get; }

        public abstract ContentResolver ContentResolver { get; }

        public abstract Context ApplicationContext { get; }

        public abstract AssetManager Assets { get; }

        public abstract Java.Lang.Object GetSystemService(string name);

        public abstract void StartActivity(Intent intent);

        public abstract ComponentName StartService(Intent service);

        /// <summary>
        /// Any id gives a new Drawable here; on Android an id with no drawable resource throws
        /// Resources.NotFoundException.
        /// </summary>
        public Drawable GetDrawable(int id) => new Drawable(id);
    }

    public class ContextWrapper : Context
    {
        public ContextWrapper(Context @base)
        {
            BaseContext = @base;
        }

        public Context BaseContext { get; private set; }

        internal void AttachBaseContext(Context @base) => BaseContext = @base;

        public override Java.IO.File FilesDir => BaseContext.FilesDir;

        public override Java.IO.File CacheDir => BaseContext.CacheDir;

        public override ContentResolver ContentResolver => BaseContext.ContentResolver;

        public override Context ApplicationContext => BaseContext.ApplicationContext;

        public override AssetManager Assets => BaseContext.Assets;

        public override Java.Lang.Object GetSystemService(string name) => BaseContext.GetSystemService(name);

        public override void StartActivity(Intent intent) => BaseContext.StartActivity(intent);

        public override ComponentName StartService(Intent service) => BaseContext.StartService(service);
    }

    /// <summary>The application's context: files and cache in the data folder, the system services.</summary>
    sealed class ContextImpl : Context
    {
        readonly ContentResolver _resolver = new ContentResolver();
        readonly AssetManager _assets = new AssetManager();

        public override Java.IO.File FilesDir => Folder("files");

        public override Java.IO.File CacheDir => Folder("cache");

        static Java.IO.File Folder(string name)
        {
            var path = Path.Combine(App.ActivityThread.DataDir, name);
            Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }

        public override ContentResolver ContentResolver => _resolver;

        public override Context ApplicationContext => App.Application.Context;

        public override AssetManager Assets => _assets;

        public override Java.Lang.Object GetSystemService(string name) => App.ActivityThread.GetSystemService(name);

        public override void StartActivity(Intent intent) => App.ActivityThread.StartActivity(intent);

        public override ComponentName StartService(Intent service) => App.ActivityThread.StartService(service);
    }

    public class ContentResolver : Java.Lang.Object
    {
        public const string SchemeFile = "file";
        public const string SchemeContent = "content";
        public const string SchemeAndroidResource = "android.resource";
    }

    public sealed class ComponentName : Java.Lang.Object
    {
        public ComponentName(Context context, Type cls)
        {
            // ClassName is the .NET type's full name here; on Android it is the component's Java
            // class name, and the context supplies the package.
            ClassName = cls.FullName;
            Type = cls;
        }

        public ComponentName(Context context, Java.Lang.Class cls) : this(context, cls.Type)
        {
        }

        public string ClassName { get; }

        internal Type Type { get; }
    }

    public class BroadcastReceiver : Java.Lang.Object
    {
        /// <summary>
        /// An empty virtual method here; on Android OnReceive is abstract, so each receiver must
        /// override it.
        /// </summary>
        public virtual void OnReceive(Context context, Intent intent)
        {
        }
    }

    /// <summary>Managed configuration: the restrictions the launcher read from the file its setting names.</summary>
    public sealed class RestrictionsManager : Java.Lang.Object
    {
        public Android.OS.Bundle ApplicationRestrictions => App.ActivityThread.Restrictions;
    }

    public interface IDialogInterface
    {
        void Cancel();

        void Dismiss();
    }

    public interface IDialogInterfaceOnClickListener
    {
        void OnClick(IDialogInterface dialog, int which);
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }
}

namespace Android.Content.Res
{
    /// <summary>The app's assets: files under "Assets" beside the app.</summary>
    public sealed class AssetManager : Java.Lang.Object
    {
        public Stream Open(string fileName) => File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Assets", fileName));
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800,
    }

    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3,
    }
}
