using System;

namespace Xamarin
{
    /// <summary>
    /// Tells the Xamarin linker to keep the marked member or type; the linker matches the
    /// attribute by name, so the assembly declares its own copy.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    internal sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers;
        public bool Conditional;
    }
}
