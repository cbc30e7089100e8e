/*
 * Declares one call that shows a new-message notification, told whether gateway requests exist.
 */
namespace Obrabex.Mobile.Common.Contracts
{
  public interface INotificationHandler
  {
    void ShowNewMessageNotification(bool hasGatewayRequests);
  }
}
