using System.Linq;

namespace Obrabex.Mobile.Mail.Common.Navigation
{
    /// <summary>
    /// What a page hands back to the message list: a move of one or more messages, or a delete.
    /// </summary>
    public class MessagesNavigationResult
    {
        public MessagesNavigationResult(MoveMessageNavigationResult moveMessageResult)
        {
            MoveMessageResult = moveMessageResult;
            ResultType = moveMessageResult.MessageIds.Count() == 1
                ? MessagesNavigationResultType.SingleMoveMessage
                : MessagesNavigationResultType.MultipleMoveMessages;
        }

        public MessagesNavigationResult(DeleteMessageNavigationResult deleteMessageResult)
        {
            DeleteMessageResult = deleteMessageResult;
            ResultType = MessagesNavigationResultType.DeleteMessage;
        }

        public MessagesNavigationResultType ResultType { get; }

        public MoveMessageNavigationResult MoveMessageResult { get; }

        public DeleteMessageNavigationResult DeleteMessageResult { get; }
    }
}
