namespace Obrabex.Mobile.Mail.Common.Navigation
{
    public class SettingsNavigationInfo
    {
        public SettingsNavigationInfo(string folderViewModelId)
        {
            FolderViewModelId = folderViewModelId;
        }

        /// <summary>
        /// Identifies the folder menu that opened the settings.
        /// </summary>
        public string FolderViewModelId { get; }
    }
}
