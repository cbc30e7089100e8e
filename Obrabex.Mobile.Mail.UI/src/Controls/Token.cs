/*
 * Holds an immutable address with an optional display name and a group flag. Its text form is the
 * display name when that is non-empty, otherwise the address.
 */
namespace Obrabex.Mobile.Mail.UI.Controls
{
    public class Token
    {
        public Token(string address, string display, bool isGroup)
        {
            Address = address;
            Display = display;
            IsGroup = isGroup;
        }
        public Token(string address, bool isGroup) : this(address, null, isGroup) { }

        public string Address { get; }
        public string Display { get; }
        public bool IsGroup { get; }

        public override string ToString()
        {
            if (!string.IsNullOrEmpty(Display)) return Display;
            return Address;
        }
    }
}
