/*
 * Buttons are AlertAction objects, each carrying its own text, kind and tap handler. The input
 * alert passes the entered text to a callback, and DismissAlerts signals completion through its
 * handler.
 */
using System;

namespace Obrabex.Mobile.Common.Contracts
{
  /// <summary>
  /// Native alerts, input prompts and action sheets.
  /// </summary>
  public interface IDeviceMessaging
  {
    void ShowAlert(string title, string message, AlertAction firstButtonAction);
    void ShowAlert(string title, string message, AlertAction firstButtonAction, AlertAction secondButtonAction);
    void ShowInputAlert(string title, string message, string dismissText, TextField field, Action<string> callback);
    void ShowActionSheet(string title, string message, params AlertAction[] actions);
    void DismissAlerts(Action completionHandler);
  }
}
