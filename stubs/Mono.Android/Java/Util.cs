// Stand-in for Java.Util.Locale, Java.Util.Concurrent.IExecutor and Java.IO.File (Mono.Android).
using System.Globalization;

namespace Java.Util
{
    /// <summary>
    /// A culture name with a script, such as zh-Hans-CN, gives zh_Hans_CN here, where Java's
    /// toString gives zh_CN_#Hans.
    /// </summary>
    public class Locale : Java.Lang.Object
    {
        readonly string _name;

        Locale(string name)
        {
            _name = name;
        }

        /// <summary>The device's locale, taken from the host's culture ("en_GB").</summary>
        public static Locale Default => new Locale(CultureInfo.CurrentCulture.Name.Replace('-', '_'));

        public override string ToString() => _name;
    }
}

namespace Java.Util.Concurrent
{
    public interface IExecutor
    {
        void Execute(Java.Lang.IRunnable command);
    }
}

namespace Java.Lang
{
    public interface IRunnable
    {
        void Run();
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public string AbsolutePath => System.IO.Path.GetFullPath(Path);

        public override string ToString() => Path;
    }
}
