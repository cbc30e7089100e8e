/*
 * Shows Android dialogs on the current activity: alerts, a text input prompt and an action sheet.
 * The most recent dialog is kept in a static field so DismissAlerts can close it. Each show method
 * overwrites that field, so only the latest dialog is tracked; earlier ones stay open until the
 * user closes them.
 */
using System;
using System.Linq;
using Android.App;
using Android.Text.Method;
using Android.Widget;
using Obrabex.Mobile.Common.Contracts;
using Xamarin.Essentials;

namespace Obrabex.Mobile.DeviceServices.Droid
{
	public class AndroidMessaging : IDeviceMessaging
	{
		private static AlertDialog _currentAlert;

		public void ShowAlert(string title, string message, AlertAction positiveAction)
		{
			ShowAlert(title, message, positiveAction, null);
		}

		public void ShowAlert(
			string title,
			string message,
			AlertAction positiveAction,
			AlertAction negativeAction)
		{
			using (AlertDialog.Builder builder = new AlertDialog.Builder(Platform.CurrentActivity))
			{
				builder.SetPositiveButton(positiveAction.Text, (c, ev) =>
				{
					positiveAction.Invoke();
				});

				if (negativeAction != null)
				{
					builder.SetNegativeButton(negativeAction.Text, (c, ev) =>
					{
						negativeAction.Invoke();
					});
				}

				var alert = builder.Create();
				_currentAlert = alert;
				alert.SetTitle(title);
				alert.SetMessage(message);
				alert.SetCanceledOnTouchOutside(false);

				// When the activity is missing, finishing or destroyed, the dialog is not shown,
				// though it stays recorded in _currentAlert.
				if ((Platform.CurrentActivity?.IsFinishing ?? true)
					|| (Platform.CurrentActivity?.IsDestroyed ?? true))
				{
					return;
				}

				alert.Show();
			}
		}

		public void ShowInputAlert(
			string title,
			string message,
			string dismissText,
			TextField field,
			Action<string> callback)
		{
			using (AlertDialog.Builder builder = new AlertDialog.Builder(Platform.CurrentActivity))
			{
				var alert = builder.Create();
				_currentAlert = alert;
				alert.SetTitle(title);
				alert.SetMessage(message);
				EditText input = new EditText(Platform.CurrentActivity);
                // Secret fields mask their text with a password transformation.
                if (field.Type == FieldType.Secret)
                {
                    input.TransformationMethod = new PasswordTransformationMethod();
                }

				input.Hint = field.PlaceHolder;
				alert.SetView(input);
				// The single button passes whatever text is in the input box, possibly empty, to
				// callback.
				alert.SetButton(
					dismissText,
					(sender, args) =>
					{
						callback(input.Text);
					});

				alert.SetCanceledOnTouchOutside(false);
				alert.Show();
			}
		}

		public void ShowActionSheet(string title, string message, AlertAction[] actions)
		{
			using (var builder = new AlertDialog.Builder(Platform.CurrentActivity))
			{
				builder.SetTitle(title);
				builder.SetItems(actions.Select(x => x.Text).ToArray(), (sender, args) =>
				{
					// args.Which is the index of the tapped item and matches its position in
					// actions, because the labels were built in the same order.
					actions[args.Which].Invoke();
				});

				_currentAlert = builder.Create();
				_currentAlert.Show();
			}
		}

		public void DismissAlerts(Action completionHandler)
		{
			if (_currentAlert != null)
			{
				_currentAlert.Dismiss();
				_currentAlert = null;
			}

			// Runs whether or not a dialog was open.
			completionHandler?.Invoke();
		}
	}
}
