namespace Obrabex.Mobile.Mail.UI.Controls
{
    /// <summary>
    /// Turns the items of a token entry's list into the tokens it shows, and a new token back into
    /// the item that the list stores.
    /// </summary>
    public interface ITokenConverter
    {
        Token ConvertTo(object value);

        object ConvertBack(Token token);
    }
}
