/*
 * Picks a message list template from the MessageType of a MessageListItemViewModel; the templates
 * come from the settable properties and InboxTemplate is the fallback.
 */
namespace Obrabex.Mobile.Mail.UI.Controls
{
    using Obrabex.Mobile.Common.Models;
    using Obrabex.Mobile.Mail.ViewModels;
    using Xamarin.Forms;

    /// <summary> Template selector for message list items. </summary>
    public class MailItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate DraftTemplate { get; set; }

        public DataTemplate InboxTemplate { get; set; }

        public DataTemplate OutboxTemplate { get; set; }

        public DataTemplate ReadTemplate { get; set; }

        public DataTemplate ExternalTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            if (item is MessageListItemViewModel mailItem)
            {
                // Only Draft, Outbox and External have their own templates; every other message
                // type falls through to InboxTemplate.
                switch (mailItem.MessageType)
                {
                    case MessageType.Draft:
                        return DraftTemplate;
                    case MessageType.Outbox:
                        return OutboxTemplate;
                    case MessageType.External:
                        return ExternalTemplate;
                }
            }

            // Also reached when item is not a MessageListItemViewModel, including null; the result
            // is null if InboxTemplate was never set.
            return InboxTemplate;
        }
    }
}
