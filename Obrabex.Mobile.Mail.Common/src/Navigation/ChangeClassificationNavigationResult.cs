namespace Obrabex.Mobile.Mail.Common.Navigation
{
    public class ChangeClassificationNavigationResult
    {
        public ChangeClassificationNavigationResult(string id)
        {
            Id = id;
        }

        /// <summary>
        /// The id of the classification chosen.
        /// </summary>
        public string Id { get; }
    }
}
