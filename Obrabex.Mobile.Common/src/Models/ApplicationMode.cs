/*
 * The mode the user's policy puts the app in. Callers spell the same mode in several ways; each
 * spelling carries its mode's value.
 */
namespace Obrabex.Mobile.Common.Models
{
    public enum ApplicationMode
    {
        /// <summary>
        /// No mode from policy: secure packages only, mail goes through the device.
        /// </summary>
        Default = 0,
        ZeroConfig = Default,
        DirectEmail = Default,

        /// <summary>
        /// Full app: a mailbox may be configured.
        /// </summary>
        Full = 1,
        Search = Full,
        ESI = Full,

        /// <summary>
        /// Reading packages only, no mailbox.
        /// </summary>
        New = 2,
        Unmanaged = New,
        Reader = New,
        ReaderOnly = New,
        Inexpensive = New,

        /// <summary>
        /// Mailbox credentials come from a federated (ADFS) sign-in.
        /// </summary>
        ADFS = 3
    }
}
