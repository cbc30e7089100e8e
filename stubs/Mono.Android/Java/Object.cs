// Stand-in for Java.Lang.Object (Mono.Android): the managed peer of a Java object. Handle is non-zero
// until the peer is disposed, as on a device. Java.Lang.Class names a class of the app.
using System;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        static long _nextHandle;

        public IntPtr Handle { get; private set; } = new IntPtr(System.Threading.Interlocked.Increment(ref _nextHandle));

        public void Dispose()
        {
            Dispose(true);
            Handle = IntPtr.Zero;
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>A class of the app, as a ComponentName names it.</summary>
    public sealed class Class : Object
    {
        Class(Type type)
        {
            Type = type;
        }

        internal Type Type { get; }

        public static Class FromType(Type type) => new Class(type);
    }

    public interface ICharSequence
    {
    }

    public class String : Object, ICharSequence
    {
        readonly string _value;

        public String(string value)
        {
            _value = value;
        }

        public override string ToString() => _value;
    }

    public class Throwable : System.Exception
    {
        public Throwable(string message = null) : base(message)
        {
        }
    }

    public class NullPointerException : Throwable
    {
        public NullPointerException(string message = null) : base(message)
        {
        }
    }
}
