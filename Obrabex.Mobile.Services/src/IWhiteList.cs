namespace Obrabex.Mobile.Services
{
    /// <summary>
    /// Defines how to validate tags and attributes in the <see cref="SanitizerServices"/>. 
    /// The methods should be very fast, avoid IO or other heavy methods to keep the performance up.
    /// </summary>
    public interface IWhiteList
    {
        /// <summary>
        /// Checks that a tag is on the whitelist.
        /// Should be in lower case.
        /// </summary>
        bool IsValidTag(string tag);

        /// <summary>
        /// Checks that an attribute is valid. <paramref name="tag"/> and <paramref name="attribute"/> should be 
        /// in lower case.
        /// </summary>
        bool IsValidAttribute(string tag, string attribute);
    }
}
