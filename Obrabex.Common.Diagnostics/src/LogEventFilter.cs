/*
 * Decides whether a LogEvent passes, using a bit mask of TraceEventType values plus optional
 * wildcards for the message and the source. A leading "!" on a wildcard inverts its result.
 * Setting a wildcard compiles it once into an anchored, case-insensitive regex through
 * WildcardToPattern, and IsMatch applies the mask first and then each regex.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Obrabex.Common.Diagnostics
{
    [Serializable]
    public class LogEventFilter : ILogEventFilter
    {
        /// <summary>
        /// Suspend, Resume and Transfer are left out of the default mask.
        /// </summary>
        private const int DefaultEvents = (int)(
                                                  TraceEventType.Critical
                                                  | TraceEventType.Information
                                                  | TraceEventType.Verbose
                                                  | TraceEventType.Error
                                                  | TraceEventType.Warning
                                                  | TraceEventType.Stop
                                                  | TraceEventType.Start);

        private string _message = "*";
        private string _source = "*";
        private int _eventTypes = DefaultEvents;

        private Regex _messageRegex;
        private bool _messageRegexNot;
        private Regex _sourceRegex;
        private bool _sourceRegexNot;

        public int EventMask
        {
            get => _eventTypes;
            set => _eventTypes = value;
        }


        public string MessageWildcard
        {
            get => _message;
            set
            {
                _message = value;
                // Null, empty or "*" clears the regex so that messages are not checked. "!*"
                // instead compiles an empty pattern that matches everything and, being negated,
                // rejects every event.
                if (!string.IsNullOrEmpty(_message) && _message != "*")
                {
                    _messageRegex = new Regex(WildcardToPattern(_message.TrimStart('!')), RegexOptions.IgnoreCase | RegexOptions.Compiled
                                                                                                 | RegexOptions.Singleline
                                                                                                 | RegexOptions.CultureInvariant);
                    _messageRegexNot = _message[0] == '!';
                }
                else
                    _messageRegex = null;
            }
        }

        public string SourceWildcard
        {
            get => _source;
            set
            {
                _source = value;
                if (!string.IsNullOrEmpty(_source) && _source != "*")
                {
                    // Same rules as MessageWildcard, applied to the event's source.
                    _sourceRegex = new Regex(WildcardToPattern(_source.TrimStart('!')), RegexOptions.IgnoreCase | RegexOptions.Compiled
                                                                                                 | RegexOptions.Singleline
                                                                                                 | RegexOptions.CultureInvariant);
                    _sourceRegexNot = _source[0] == '!';
                }
                else
                    _sourceRegex = null;
            }
        }


        public bool IsMatch(LogEvent le)
        {
            if (le == null)
                return false;

            // The event is rejected when its type bit is not set in the mask.
            if ((_eventTypes & (int)le.EventType) == 0)
                return false;

            if (_messageRegex != null)
            {
                // A null message is matched as an empty string.
                var isMatch = _messageRegex.IsMatch(le.Message ?? string.Empty);
                if (_messageRegexNot ? isMatch : !isMatch)
                    return false;
            }

            if (_sourceRegex != null)
            {
                var isMatch = _sourceRegex.IsMatch(le.Source ?? string.Empty);
                if (_sourceRegexNot ? isMatch : !isMatch)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// True when the filter adds nothing beyond the default type mask.
        /// </summary>
        public bool IsDefault =>
            _eventTypes == DefaultEvents && _messageRegex == null && _sourceRegex == null;


        public static string WildcardToPattern(string wildcard)
        {
            if (wildcard == null || wildcard == "*" || wildcard == string.Empty)
                return string.Empty;

            // A wildcard without "*" matches as a substring: "err" becomes "*err*", and then
            // "^.*?err.*?$".
            if (!wildcard.Contains("*"))
                wildcard = "*" + wildcard + "*";

            // Runs of "*" collapse into one, so "a**b" behaves like "a*b".
            while (wildcard.Contains("**"))
                wildcard = wildcard.Replace("**", "*");

            if (wildcard == "*")
                return string.Empty;

            var builder = new StringBuilder(wildcard.Length);
            builder.Append('^');
            for (var i = 0; i < wildcard.Length; i++)
            {
                var c = wildcard[i];

                switch (c)
                {
                    case '*':
                        builder.Append(".*?");
                        break;
                    case '?':
                        builder.Append(".");
                        break;
                    default:
                        // Every other character is escaped, so regex metacharacters in a wildcard
                        // match literally.
                        builder.Append(Regex.Escape(new string(c, 1)));
                        break;
                }
            }

            builder.Append('$');
            return builder.ToString();
        }




    }
}
