/*
 * Tells which result a MessagesNavigationResult carries: one move, several moves, or a delete.
 */
namespace Obrabex.Mobile.Mail.Common.Navigation
{
    public enum MessagesNavigationResultType
    {
        SingleMoveMessage,
        MultipleMoveMessages,
        DeleteMessage
    }
}
