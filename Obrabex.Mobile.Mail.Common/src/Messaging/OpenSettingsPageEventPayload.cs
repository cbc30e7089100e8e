namespace Obrabex.Mobile.Mail.Common.Messaging
{
    public class OpenSettingsPageEventPayload
    {
        public OpenSettingsPageEventPayload(string viewModelId, bool developerPage = false)
        {
            ViewModelId = viewModelId;
            DeveloperPage = developerPage;
        }

        /// <summary>
        /// Identifies the folder menu that asked for the page.
        /// </summary>
        public string ViewModelId { get; }

        /// <summary>
        /// Open the developer tools rather than the settings.
        /// </summary>
        public bool DeveloperPage { get; }
    }
}
