namespace Obrabex.Mobile.Mail.Common.Models
{
    /// <summary>
    /// How much of a message the cache holds; the values are ordered.
    /// </summary>
    public enum CachedState
    {
        None = 0,
        Minimum = 1,
        Preview = 2,
        Full = 3,
        Downloaded = Full
    }
}
