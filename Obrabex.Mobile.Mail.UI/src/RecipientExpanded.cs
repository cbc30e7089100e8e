namespace Obrabex.Mobile.Mail.UI
{
    /// <summary>
    /// Which recipient field of the compose page is open; None closes them all.
    /// </summary>
    public enum RecipientExpanded
    {
        None,
        To,
        Cc,
        Bcc
    }
}
