namespace Obrabex.Mobile.Mail.Common.Navigation
{
    public class LegalViewNagivationInfo
    {
        public LegalViewNagivationInfo(string title, string resourcePath)
        {
            Title = title;
            ResourcePath = resourcePath;
        }

        public string Title { get; }

        /// <summary>
        /// The manifest name of the embedded page.
        /// </summary>
        public string ResourcePath { get; }
    }
}
