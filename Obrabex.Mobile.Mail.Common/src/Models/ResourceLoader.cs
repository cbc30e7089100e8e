/*
 * Reads embedded resources as text or as JSON, and LoadJsonResourceFile builds on LoadTextContent.
 */
using System.IO;
using Obrabex.Mobile.Mail.Common.Contracts;
using Newtonsoft.Json;

namespace Obrabex.Mobile.Mail.Common.Models
{
    /// <summary>
    /// Reads the resources embedded in this assembly by their manifest names.
    /// </summary>
    public class ResourceLoader : IResourceLoader
    {
        public T LoadJsonResourceFile<T>(string resourceName)
        {
            var content = LoadTextContent(resourceName);
            // A missing resource gives default(T), which is null for reference types, rather than
            // an exception.
            return content == null ? default(T) : JsonConvert.DeserializeObject<T>(content);
        }

        public string LoadTextContent(string resourceName)
        {
            // The name must match the full manifest name exactly; an unknown name gives a null
            // stream and so a null result.
            using (var stream = typeof(ResourceLoader).Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return null;
                }

                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
