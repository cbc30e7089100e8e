namespace Obrabex.Common.Diagnostics
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;

#if XAMARIN
    [Preserve]
#endif
    public class SquareTraceConvertor : ITraceArgumentConvertor
    {
        private static readonly char[] s_escapedChars = new char[] { '\0', '[', ']', '\t' };
        private readonly Func<bool> _verbose;
        private readonly int _lengthLimit;
        private static MySwitch s_briefExceptions = new MySwitch();

        private class MySwitch : BooleanSwitch
        {
            public MySwitch() : base("ExceptionStackTrace", "List of exceptions with verbosity override")
            {
            }

            protected override string[] GetSupportedAttributes()
            {
                return new string[] { "pattern" };
            }
        }

        [Xamarin.Preserve]
        public SquareTraceConvertor(int lengthLimit, bool verbose)
        {
            this._verbose = delegate
            {
                return verbose;
            };
            this._lengthLimit = lengthLimit;
        }

        public SquareTraceConvertor(int lengthLimit, Func<bool> verbose)
        {
            this._verbose = verbose ?? throw new ArgumentNullException(nameof(verbose));
            this._lengthLimit = lengthLimit;
        }

        [Xamarin.Preserve]
        public SquareTraceConvertor(Func<bool> verbose) : this(550, verbose)
        {
        }

        [Xamarin.Preserve]
        public SquareTraceConvertor(bool verbose) : this(550, verbose)
        {
        }

        [Xamarin.Preserve]
        public SquareTraceConvertor() : this(550, false)
        {
        }

        [Xamarin.Preserve]
        public SquareTraceConvertor(TraceSource ts) : this(550, () => ts != null && (ts.Switch.Level & SourceLevels.Verbose) == SourceLevels.Verbose)
        {
        }

        public static string GetExceptionMessage(Exception e)
        {
            if (e == null)
            {
                return null;
            }

            StringBuilder sb = new StringBuilder();
            string prev = null;

            while (e != null)
            {
                if (prev == null || prev != e.Message)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(" => ");
                    }

                    sb.Append(e.Message);
                }

                prev = e.Message;

                e = e.InnerException;
                if (e != null && sb.Length > 8000)
                {
                    sb.Append("...");
                    break;
                }
            }

            return sb.ToString();
        }

        public static string Format(string format, params object[] arguments)
        {
            object[] arr = new object[arguments.Length];
            for (int i = 0; i < arguments.Length; ++i)
            {
                arr[i] = Convert(arguments[i], -1, false);
            }

            return string.Format(CultureInfo.InvariantCulture, format, arr);
        }

        public static string FormatException(Exception exception, bool verbose)
        {
            if (exception == null)
            {
                return "<no error>";
            }

            if (exception.InnerException != null && exception is TargetInvocationException)
            {
                exception = exception.InnerException;
            }

            string prefix = null;
            var ae = exception as AggregateException;
            if (ae != null)
            {
                exception = ae = ae.Flatten();
                if (ae.InnerExceptions.Count == 1)
                {
                    prefix = "AggregateException/";
                    exception = ae.InnerExceptions[0];
                }
            }

            if (s_briefExceptions.Attributes["pattern"] != null)
            {
                try
                {
                    if (Regex.IsMatch(exception.GetType().FullName, s_briefExceptions.Attributes["pattern"], RegexOptions.IgnoreCase))
                    {
                        verbose = s_briefExceptions.Enabled;
                    }
                }
                catch
                {
                }
            }

            string exceptionMessage = verbose ? exception.ToString() : GetExceptionMessage(exception);
            exceptionMessage = exceptionMessage.Replace("\u00A0", " ");

            if (exceptionMessage.Length > 16384)
            {
                exceptionMessage = exceptionMessage.Substring(0, 16384) + "...";
            }

#pragma warning disable S6580 // Explicit format provider
            if (exceptionMessage.StartsWith(exception.GetType().FullName + ":", StringComparison.OrdinalIgnoreCase) ||
                    exceptionMessage.StartsWith(exception.GetType().Name + ":", StringComparison.OrdinalIgnoreCase))
#pragma warning restore S6580
            {
                return prefix + exceptionMessage;
            }
            else
            {
                return string.Format("{0} : {1}", prefix + exception.GetType().Name, exceptionMessage);
            }
        }

        protected virtual string InternalFormatException(Exception exception, bool verbose)
        {
            return FormatException(exception, verbose);
        }

        public virtual object Convert(TraceEventFormatAttribute te, object argValue)
        {
            int ll = te.LengthLimit > 0 ? te.LengthLimit : this._lengthLimit;
            return this.Convert(argValue, ll);
        }

        public object Convert(TraceEventFormatAttribute te, object argValue, int lengthLimit)
        {
            return this.Convert(argValue, lengthLimit);
        }

        public object Convert(object argValue, int lengthLimit)
        {
            if (argValue == null)
            {
                return string.Empty;
            }

            if (argValue is Exception)
            {
                argValue = this.InternalFormatException(argValue as Exception, this._verbose());
                lengthLimit = -1;
            }

            return Convert(argValue, lengthLimit, this._verbose());
        }

        public static object Convert(object argValue, int lengthLimit, bool verbose)
        {
            if (argValue == null)
            {
                return string.Empty;
            }

            if (argValue is Exception)
            {
                argValue = FormatException(argValue as Exception, verbose);
                lengthLimit = -1;
            }
            else if (argValue is DateTime)
            {
                argValue = ((DateTime)argValue).ToString("o");
            }
            else if (argValue is DateTimeOffset)
            {
                argValue = ((DateTimeOffset)argValue).ToString("o");
            }
            else if (argValue.GetType().IsPrimitive)
            {
                return argValue;
            }

            if (!(argValue is string) && argValue.GetType().IsClass)
            {
                try
                {
                    argValue = argValue.ToString();
                }
                catch
                {
                    argValue = "<???>";
                }
            }

            string s = argValue as string;
            if (s != null &&
                (s.StartsWith("http", StringComparison.OrdinalIgnoreCase) &&
                Uri.TryCreate(s, UriKind.Absolute, out Uri uri) &&
                !string.IsNullOrWhiteSpace(uri.UserInfo)))
            {
                try
                {
                    // url has user part - try to remove password
                    UriBuilder ub = new UriBuilder(uri);
                    if (!string.IsNullOrEmpty(ub.Password))
                    {
                        ub.Password = "...";
                        argValue = ub.Uri.AbsoluteUri;
                    }
                }
                catch
                {
                }
            }

            if (argValue is string)
            {
                argValue = Escape((string)argValue, lengthLimit);
            }

            return argValue;
        }

        public static string Escape(string s)
        {
            return Escape(s, -1);
        }

        public static string Escape(string s, int lengthLimit)
        {
            if (s == null)
            {
                return s;
            }

            if (lengthLimit > 3)
            {
                if (s.Length > lengthLimit)
                {
                    s = s.Substring(0, lengthLimit - 3) + "...";
                }
            }

            if (s.IndexOfAny(s_escapedChars) != -1)
            {
                StringBuilder sb = new StringBuilder(s);
                int ii = -1;
                while ((ii = s.IndexOfAny(s_escapedChars, ii + 1)) != -1)
                {
                    switch (s[ii])
                    {
                        case '[': sb[ii] = '［'; break;
                        case ']': sb[ii] = '］'; break;
                        case '\t': sb[ii] = ' '; break;
                        default: sb[ii] = '?'; break;
                    }

                    if (ii == sb.Length - 1)
                    {
                        break;
                    }
                }

                s = sb.ToString();
            }

            return s;
        }
    }
}
