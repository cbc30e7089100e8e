/*
 * Loads a named resource, either parsed from JSON into T or as plain text.
 */
namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IResourceLoader
    {
        T LoadJsonResourceFile<T>(string resourceName);
        string LoadTextContent(string resourceName);
    }
}
