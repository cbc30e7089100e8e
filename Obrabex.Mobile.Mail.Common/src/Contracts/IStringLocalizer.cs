/*
 * Turns a given text into its localized form; this is its only method.
 */
namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IStringLocalizer
    {
        string Localize(string text);
    }
}
