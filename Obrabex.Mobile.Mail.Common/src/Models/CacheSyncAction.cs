/*
 * Cache sync actions; the aliases share values, so there are only four distinct values, 0 to 3.
 */
namespace Obrabex.Mobile.Mail.Common.Models
{
    public enum CacheSyncAction
    {
        Add = 0,
        Create = Add,
        Remove = 1,
        Delete = Remove,
        Read = 2,
        ReadFlagChange = Read,
        Reset = 3,
        Update = Reset,
        Updated = Reset
    }
}
