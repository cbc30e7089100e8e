// Stand-in for Android.Content.Intent and ActivityFlags (Mono.Android): an action, a type, data and extras,
// aimed at an activity or service class of the app (or at none: then another app would take it).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.OS;

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        ClearTop = 0x4000000,
        SingleTop = 0x20000000,
        NewTask = 0x10000000,
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionSendMultiple = "android.intent.action.SEND_MULTIPLE";
        public const string ActionApplicationRestrictionsChanged = "android.intent.action.APPLICATION_RESTRICTIONS_CHANGED";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraEmail = "android.intent.extra.EMAIL";
        public const string ExtraCc = "android.intent.extra.CC";
        public const string ExtraBcc = "android.intent.extra.BCC";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";

        /// <summary>
        /// Extras stay as the very objects put in; on Android an intent that starts another
        /// component is parceled, so that component gets copies.
        /// </summary>
        readonly Dictionary<string, object> _extras = new Dictionary<string, object>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(Context packageContext, Type type)
        {
            ComponentType = type;
        }

        /// <summary>The app class the intent is aimed at; null for an intent another app would take.</summary>
        internal Type ComponentType { get; }

        public string Action { get; set; }

        public string Type { get; set; }

        public Android.Net.Uri Data { get; set; }

        public ActivityFlags Flags { get; set; }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetType(string type)
        {
            Type = type;
            return this;
        }

        public Intent SetData(Android.Net.Uri data)
        {
            Data = data;
            return this;
        }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public bool HasExtra(string name) => _extras.ContainsKey(name);

        public Intent PutExtra(string name, string value) => Put(name, value);

        public Intent PutExtra(string name, string[] value) => Put(name, value);

        public Intent PutExtra(string name, IParcelable value) => Put(name, value);

        public Intent PutParcelableArrayListExtra(string name, IList<IParcelable> value) => Put(name, value.ToList());

        public string GetStringExtra(string name) => Get(name) as string;

        public string[] GetStringArrayExtra(string name) => Get(name) as string[];

        public Java.Lang.Object GetParcelableExtra(string name) => Get(name) as Java.Lang.Object;

        public IList GetParcelableArrayListExtra(string name) => Get(name) as IList;

        Intent Put(string name, object value)
        {
            _extras[name] = value;
            return this;
        }

        object Get(string name) => _extras.TryGetValue(name, out var value) ? value : null;

        public override string ToString() => $"Intent {{ act={Action} typ={Type} dat={Data} cmp={ComponentType?.Name} extras={string.Join(",", _extras.Keys)} }}";
    }
}
