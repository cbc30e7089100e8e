namespace Obrabex.Mobile.Mail.Common.Navigation
{
    public class ChangeClassificationNavigationInfo
    {
        public ChangeClassificationNavigationInfo(string id)
        {
            Id = id;
        }

        /// <summary>
        /// The id of the classification selected now.
        /// </summary>
        public string Id { get; }
    }
}
